namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>Names of the shade's entity properties, actions and events: each member's name is its key.</summary>
    public enum TagType
    {
        /// <summary>
        /// A member's name is its key, so renaming one changes the key. Inserting a member shifts
        /// the numeric values of every member after it.
        /// </summary>
        Type,
        MoveType,
        Direction,
        Up,
        Down,
        Stop,
        TiltOpen,
        TiltClose,
        TiltStop,
        JogOpen,
        JogClose,
        MoveState,
        ShadeLevel,
        ShadeAvailableState,
        CurrentState
    }
}
