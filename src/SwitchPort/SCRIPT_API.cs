namespace SOLNOTEC.SwitchPort
{
    /// <summary>Names the host's script API uses.</summary>
    public static class SCRIPT_API
    {
        /// <summary>Action parameters, command functions and UI action ids of the light.</summary>
        public static class SAPIC
        {
            /// <summary>
            /// An action passes a level under "value", while the device reports it under "level".
            /// </summary>
            public const string actionLevelParameter = "value";
            public const string deviceLevelParameter = "level";
            public const string hueParameter = "hue";
            public const string saturationParameter = "saturation";
            public const string colorTemperatureParameter = "colorTemperature";
            public const string temperatureParameter = "temperature";
            public const string onTimeParameter = "time";
            public const string warmDimParameter = "warmDim";
            public const string tuningModeParameter = "tuningMode";

            /// <summary>A CommandFunction parameter; its values arrive as the enum's camelCase names.</summary>
            public const string commandFunctionParameter = "function";
            public const string commandFunctionDescription = "Start, stop or step";
            /// <summary>
            /// These are camelCase forms of the CommandFunction members; for example, Start becomes
            /// "start".
            /// </summary>
            public const string commandStart = "start";
            public const string commandStop = "stop";
            public const string commandStep = "step";

            /// <summary>
            /// These are UI action ids, not parameter names.
            /// </summary>
            public const string levelUIOn = "LevelOn";
            public const string levelUIOff = "LevelOff";
            public const string warmDimUIOn = "WarmDimOn";
            public const string warmDimUIOff = "WarmDimOff";
        }
    }
}
