using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Bootstrap { }
namespace SOLNOTEC.SDK.Options { }

namespace SOLNOTEC.SDK.Platform
  {
    public partial class CPLLCSDKPlatform
      {
      public const string PropertyId = "platform";                                   // Controller id of the platform's own entity
      public const string HVAC_OVERVIEW_NAME = "HVAC Overview";                      // Default name of the paired hvac overview
      public const string STEP_KEY_SERIAL = "Serial";                                // CPLLCIO.establishSerial's step
      public const string OPTION_HOME_IDS = "AsLights";                              // CPLLCIO.addAsLights: ids of keyed relays paired as lights
      /// <summary>
      /// This separates the ids inside one AsLights value. For example, ids a and b are stored as
      /// "a|b".
      /// </summary>
      public const string OPTION_HOME_IDS_SEPARATOR = "|";
      public const string OPTION_TEMP_SCALE = "Use";                                 // CPLLCIO.addTempScale
      public const string OPTION_SWITCH_NATIVE_SHADES_KEY = "Native";                // CPLLCIO.addNativeShades
      public const string OPTION_SWITCH_NATIVE_FANS_KEY = "Fan";                     // CPLLCIO.addNativeFans
      public const string OPTION_HOME_SWITCH_KEY = "Token";                         // The licence key prompt: CPLLCIO.addLM's portal token
      public const string OPTION_SERIAL_CHANNEL_KEY = "Port";                        // CPLLCIO.establishSerial's port
      /// <summary>
      /// For example, messages "A" and "B" for one option become "A; B".
      /// </summary>
      public const string OPTION_FAILURE = "; ";                                     // Between two messages for one option
      /// <summary>
      /// This is fixed text that reports a default was applied in place of the entered value.
      /// </summary>
      public const string OPTION_SAFE_DEFAULT = "Using the safe default";            // An error that only says a default stands in

      /// <summary>The configuration values.</summary>
      protected CPLLCIO getIO() { return config; }
      /// <summary>
      /// This replaces the configuration values that getIO returns.
      /// </summary>
      protected void setIO(CPLLCIO io) { config = io; }
      /// <summary>The configuration values of the platform, by id.</summary>
      protected Dictionary<string, ICPLLCAttribute> getDriverModel() { return configurablesAttributeMap; }
      /// <summary>The configuration the host made the platform from.</summary>
      protected DataDrivenConfigurationControllerArgs getResources() { return configurationArgs; }
      /// <summary>The errors of the configuration step being applied.</summary>
      protected Dictionary<string, string> getStepErrors() { return propertyErrors; }
      /// <summary>Paired relays may be keyed to pair as lights: the platform asked for keyed relays.</summary>
      internal bool hasPoweredProtection() { return isKeyedToHome; }
      /// <summary>The platform's settings: isServer while it is debugging.</summary>
      protected CPLLCSDKDeviceSettings Settings { get { return new CPLLCSDKDeviceSettings { isServer = isDebugging }; } }
      }
  }
