/*
 * Builds the step-by-step setup definition a Crestron data-driven driver presents, and keeps a
 * typed attribute per item so the driver can read and write those values later. The add and
 * establish methods append item definitions to the most recent step made by addStep, and most of
 * them also register an attribute under the same id in configAttributes. Update pushes controller
 * values into those attributes, and the typed getters read them back. storeSaved sends driver-side
 * changes to the controller, queuing them between holdSaved and releaseSaved. Static helpers build
 * error dictionaries from registered kind-to-item mappings and patch item definitions in place.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Drivers.Interfaces;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.Logging;
using System.Linq;
using SOLNOTEC.Support;
using System.IO;
using System.Reflection;
using SOLNOTEC.BaseClass;
using System.Diagnostics;
using Crestron.SimplSharp;
using System.Net.Http;
using Crestron.DeviceDrivers.EntityModel.Messaging;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Each instance owns one step definition and one attribute dictionary. At least one step must
    /// exist before any item is added, because every item is appended to whichever step is
    /// currently last.
    /// </summary>
    public class CPLLCIO
    {
        /// <summary>
        /// Tailwind Console Informational messages
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// Tailwind Console Exception messages
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Driver Arguments (MUST NOT CHANGE ONCE ESTABLISHED)
        /// </summary>
        private DataDrivenConfigurationControllerArgs rawArgs { get; set; }

        /// <summary>
        /// Driver Configuration Steps (Journey)
        /// </summary>
        private DataDrivenConfigurationControllerArgs configArgs { get; set; }

        /// <summary>
        /// Updated Definition (Journey)
        /// </summary>
        private ConfigurationStepsDefinition configDef { get; set; }

        /// <summary>
        /// Driver Configuration writable Attributes
        /// </summary>
        private Dictionary<string, ICPLLCAttribute> configAttributes { get; set; }

        /// <summary>
        /// Driver Configuration Controller
        /// </summary>
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>
        /// Keys that have been received from the configuration controller.
        /// </summary>
        private readonly HashSet<string> receivedKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Values waiting to be sent while holding
        /// </summary>
        private readonly Dictionary<string, DriverEntityValue?> savedValues = new Dictionary<string, DriverEntityValue?>();

        /// <summary>
        /// Controller to notify once holding is released
        /// </summary>
        private DataDrivenConfigurationController HeldController { get; set; }

        /// <summary>
        /// Fallback polling interval in seconds. Only addPollingSeconds sets it, and
        /// getPollingSeconds uses it whenever the configured value works out to zero or less.
        /// </summary>
        private int pollingSeconds;

        /// <summary>
        /// Error kinds passed to errorsOn and errorAdd. When no item names have been mapped to a
        /// kind, errorAdd uses the kind string itself as the key in the error dictionary.
        /// </summary>
        public const string cErrAddress = "ipaddress";
        public const string cErrLogin = "username";
        public const string cErrToken = "token";
        public const string cErrURL = "url";

        /// <summary>
        /// Choice lists given to AvailableValues of the serial step's enum items. The lists hold
        /// strings even for the numeric items built by addLongEnum.
        /// </summary>
        private static string[] parityOptions = new string[] { "None", "Odd", "Even" };
        private static string[] baudOptions = new string[]
            {
                "2400",       // 2400
                "4800",       // 4800
                "9600",       // 9600
                "19200",      // 19200
                "38400",      // 38400
                "57600",      // 57600
                "115200",     // 115200
                "230400",     // 230400
                "460800",     // 460800
                "921600",     // 921600
                "1500000",    // 1500000
                "2000000",    // 2000000
                "3000000",    // 3000000
                "4000000",    // 4000000
                "5000000",    // 5000000
            };
        private static string[] dataBitsOptions = new string[] { "7", "8", "9" };
        private static string[] stopBitsOptions = new string[] { "1", "2" };
        private static string[] flowControlOptions = new string[] { "None", "Both", "Rx.Only", "Tx.Only" };
        private static string[] softwareFlowOptions = new string[] { "None", "XOff", "Tx.Only", "XOn/Off" };
        private static string[] auxiliaryOptions = new string[] { "None", "RS232", "RS485" };
        /// <summary>
        /// Empty, so the serial Port item is built with no predefined choices.
        /// </summary>
        private static string[] portOptions = new string[] { };

        /// <summary>
        /// Supplies the description and the value of the export item built by addDevelopedBy.
        /// </summary>
        private static string DEVELOPEDBY = "Developed by Example Integrations";
        private static string DEVELOPEDLINK = "http://www.integrator.example";

        /// <summary>
        /// Holds the last list passed to fillIn. It is static, so every instance in the process
        /// sees the same value.
        /// </summary>
        private static List<ConfigurationItemDefinition> filledInItems = null;

        /// <summary>
        /// New TailWind driver using existing driver setup
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="model"></param>
        /// <param name="id"></param>
        /// <param name="logger"></param>
        public CPLLCIO(Dictionary<string, ICPLLCAttribute> attributes, string model, string id, IComponentLogger logger)
        {
            // clean-slate variable state
            try
            {
                //ONLY SO filledInItems CAN BE STORED/EXTRACTED
                rawArgs = null;
                //USE attribute settings again
                this.configAttributes = attributes;
                //ALLOW ACCESSIBLE
                this.restored = true;
                //JOURNEY HAS NOWHERE TO GO YET
                this.configDef = new ConfigurationStepsDefinition
                {
                    Items = new List<ConfigurationItemDefinition>(),
                    Steps = new List<ConfigurationStepDefinition>(),
                    FirstStep = null
                };
                //ADD-STEP(S) WILL INCRIMENTALLY UPDATE JOURNEY PLAN
                this.configArgs = new DataDrivenConfigurationControllerArgs(model, id, configDef, null, null, null, logger);
            } catch (Exception)
            {
            }
        }

        /// <summary>
        /// DO NOT USE, NO LONGER USED
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="cfg"></param>
        public CPLLCIO(Dictionary<string, ICPLLCAttribute> attributes, DataDrivenConfigurationControllerArgs cfg)
        {
            // store existing arguments
            this.rawArgs = cfg;
            // use attribute settings again
            this.configAttributes = attributes;
            // start fresh journey
            this.configDef = new ConfigurationStepsDefinition
            {
                Items = new List<ConfigurationItemDefinition>(),
                Steps = new List<ConfigurationStepDefinition>(),
                FirstStep = null
            };

            // Keeps model, controller id, transport items, lookups and logger from cfg but pairs
            // them with the new empty definition, so no steps from cfg carry over. restored stays
            // false on this path, so storeSaved only stores values locally until Update runs. A
            // null cfg throws here.
            this.configArgs = new DataDrivenConfigurationControllerArgs(this.rawArgs.DeviceModel, this.rawArgs.ControllerId, configDef, this.rawArgs.TransportConfigurationItems, this.rawArgs.ConditionLookup, this.rawArgs.TransformationLookup, this.rawArgs.Logger);
        }

        /// <summary>
        /// Returns the arguments built in the constructor. configDef was handed to them while it
        /// was still empty, and the add and establish calls fill it in afterwards.
        /// </summary>
        public DataDrivenConfigurationControllerArgs Args { get { return this.configArgs; } }

        /// <summary>
        /// Apply values received from the configuration controller
        /// </summary>
        /// <param name="values"></param>
        public void Update(IDictionary<string, DriverEntityValue?> values)
        {
            // An exception anywhere in the pass is reported through onException. Values handled
            // before the failure keep their new state, and restored is then left as it was.
            try
            {
                foreach (var attribute in this.configAttributes)
                {
                    // Clears every Changed flag first, so flags left over from an earlier batch do
                    // not carry into this one.
                    attribute.Value.Changed = false;
                }
                foreach (var value in values)
                {
                    // Keys with no registered attribute, such as message boxes and export items,
                    // are skipped and are not recorded as received.
                    if (!this.configAttributes.ContainsKey(value.Key))
                    {
                        continue;
                    }
                    // Recorded before conversion, so a key counts as received even when its value
                    // then fails to convert.
                    lock (this.receivedKeys)
                    {
                        this.receivedKeys.Add(value.Key);
                    }
                    // Dispatches on the attribute's declared type. A type not listed here is
                    // skipped: its key still counts as received, but the attribute keeps its old
                    // value.
                    switch (this.configAttributes[value.Key].Type)
                    {
                        case PropertyTypes.String:
                            this.convert<string>(value.Key, value.Value);
                            break;
                        case PropertyTypes.Double:
                            this.convert<double>(value.Key, value.Value);
                            break;
                        case PropertyTypes.Int16:
                            this.convert<short>(value.Key, value.Value);
                            break;
                        case PropertyTypes.Int32:
                            this.convert<int>(value.Key, value.Value);
                            break;
                        case PropertyTypes.Int64:
                            this.convert<long>(value.Key, value.Value);
                            break;
                        case PropertyTypes.Boolean:
                            this.convert<bool>(value.Key, value.Value);
                            break;
                    }
                }
                // Marks the instance restored. From now on storeSaved may notify the controller
                // instead of only storing values locally.
                this.restored = true;
                // Lists every attribute, sorted by key, after each batch. This is the same output
                // Dump gives.
                foreach (var key in configAttributes.Keys.OrderBy(key => key))
                {
                    this.onConsole?.Invoke($"{configAttributes[key]}");
                }
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("[ CPLLCIO.Update() ]", ex);
            }
        }

        /// <summary>
        /// Reports whether Update has seen this key, with a registered attribute, at least once.
        /// The set only grows. A null key is looked up as the empty key instead of throwing.
        /// </summary>
        public bool wasReceived(string key)
        {
            lock (this.receivedKeys)
            {
                return this.receivedKeys.Contains(key ?? string.Empty);
            }
        }

        private void convert<T>(string key, DriverEntityValue? received)
        {
            // The cast needs the attribute to have been registered with exactly T. Update picks T
            // from the attribute's declared type.
            var attr = (SOLNOTECAttribute<T>)this.configAttributes[key];
            // A null value clears string attributes to empty. Attributes of any other type keep
            // their current value.
            if (received == null)
            {
                if (typeof(T) == typeof(string))
                {
                    attr.Value = (T)(object)string.Empty;
                }
                return;
            }
            try
            {
                // Tries three forms in order: a direct T value, then a string parsed with the
                // invariant culture, then a double converted to T. For example, the string "12"
                // for an Int32 attribute takes the second branch and stores 12, and a double 3.0
                // for an Int64 attribute takes the third and stores 3. If no branch matches, the
                // value stays unchanged.
                if (received.Value.TryGetValue(out T value))
                {
                    attr.Value = value;
                }
                else if (received.Value.TryGetValue(out string s) && s != null)
                {
                    attr.Value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
                }
                else if (received.Value.TryGetValue(out double d))
                {
                    attr.Value = (T)Convert.ChangeType(d, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // A failed conversion, such as "abc" into an Int32, only logs the key, the raw
                // value and the target type name. The attribute keeps its previous value, and
                // Update goes on with the remaining keys.
                this.onConsole?.Invoke($"[ CPLLCIO.convert({key}, '{received.Value}' as {typeof(T).Name}) ]");
            }
        }

        /// <summary>
        /// Gives the same sorted attribute listing that Update prints, at any time the driver wants
        /// it.
        /// </summary>
        public void Dump()
        {
            foreach (var key in configAttributes.Keys.OrderBy(key => key))
            {
                this.onConsole?.Invoke($"{configAttributes[key]}");
            }
        }

        /// <summary>
        /// Adds a new Step to the journey
        /// </summary>
        /// <param name="step">Name of step</param>
        public ConfigurationStepDefinition addStep(string step)
        {
            // With no steps yet, this name becomes the start of the journey.
            if (this.configDef.Steps.Count == 0)
            {
                this.configDef.FirstStep = step;
            }
            var stepdef = new ConfigurationStepDefinition
            {
                Items = new List<string>(),
                StepId = step,
                NextStep = null
            };
            // Items added later go to whichever step is last in this list. All of a step's items
            // must therefore be added before the next step is added.
            this.configDef.Steps.Add(stepdef);
            var count = this.configDef.Steps.Count;
            if (count == 1)
            {
                this.configDef.FirstStep = step;
            } else
            {
                // Links the previous step to this one, so steps run in the order they were added.
                // For example, addStep("IP") then addStep("Serial") gives FirstStep IP and
                // IP.NextStep Serial. Serial.NextStep stays null until another step follows.
                this.configDef.Steps[count-2].NextStep = step;
            }
            return stepdef;
        }

        /// <summary>
        /// Adds a new Step with IP requirements to the journey
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="ipPort"></param>
        public void establishIP(string ipAddress, int ipPort)
        {
            // Starts a new IP step. The address and port items below belong to it.
            this.addStep("IP");
            this.addString("Address", "IP Address", "IP Address", ipAddress, "^[PlaceholderAddress]");
            // Maps the ipaddress error kind to the Address item, so invalidIPAddress called with
            // this instance marks that field.
            this.errorsOn(cErrAddress, new String[] { "Address" });
            var p = this.addNumber("Port", "TCP/IP Port", "TCP/IP Port", ipPort, "^[Port]" );
            // Limits the port to the TCP range 1 to 65535. The limits are set directly here
            // because this addNumber overload takes no range arguments.
            p.MaxValue = 65535;
            p.MinValue = 1;
        }

        /// <summary>
        /// Adds a new Step with IP, login, password requirements to the journey
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="ipPort"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void establishIP(string ipAddress, int ipPort, string username, string password)
        {
            // Reuses the IP step, so Username and Password land in the same step, after Address
            // and Port.
            this.establishIP(ipAddress, ipPort);
            this.addString("Username", "Username", "Username", username, "^[ManagerUsername]");
            this.addString("Password", "Password", "Password", password, "Password");
            // Maps the username error kind to both login fields. errorsOn skips names that are
            // already mapped, so a later addLogin call adds no duplicates.
            this.errorsOn(cErrLogin, new string[] { "Username", "Password" });
        }

        /// <summary>
        /// Adds a new Step with Serial requirements to the journey
        /// </summary>
        /// <param name="baud"></param>
        /// <param name="databits"></param>
        /// <param name="stopbits"></param>
        /// <param name="parity"></param>
        public void establishSerial(long baud = 9600, long databits = 8, long stopbits = 1, string parity = "None")
        {
            // Builds one serial step with eight enum items. Port is required and editable. All the
            // others are optional and read-only, and Persistent follows Required, so only Port is
            // persistent. Numeric defaults come from the arguments.
            this.addStep("Serial");
            this.addStringEnum("Port", "Serial Port", string.Empty, "COM1", true, false, portOptions);
            this.addStringEnum("Auxiliary", "Auxiliary Control", "None", "^[PortConnType]", false, true, auxiliaryOptions);
            // Baud, data bits and stop bits are registered as long attributes. Their defaults are
            // turned into text, so 9600 becomes "9600", which is one of the baudOptions entries.
            this.addLongEnum("Baud", "Connection Speed - Baud Rate", baud, "^[Baud]", false, true, baudOptions);
            this.addLongEnum("Data", "Data Transferred - Bytes", databits, "^[DataBits]", false, true, dataBitsOptions);
            this.addLongEnum("Stop", "Number of Stop Bits", stopbits, "^[StopBits]", false, true, stopBitsOptions);
            this.addStringEnum("Parity", "Parity Control", parity, "^[Parity]", false, true, parityOptions);
            this.addStringEnum("FlowControl", "Flow Control", "None", "^[Flow]", false, true, flowControlOptions);
            this.addStringEnum("Software", "Software Based Flow", "None", "^[SoftFlow]", false, true, softwareFlowOptions);
        }

        /// <summary>
        /// Establish LogoMoon sign-in
        /// </summary>
        /// <param name="url"></param>
        public void establishLM(string url = "https://SOLNOTEC.net")
        {
            // Gives the sign-in items a step of their own. If addLM already ran for an earlier
            // step, it adds nothing, and this step is left with no items.
            this.addStep("LM");
            this.addLM(url);
        }

        /// <summary>
        /// Guards addLM so the URL and token items are registered at most once per instance.
        /// </summary>
        private bool logoMoonAdded { get; set; } = false;

        /// <summary>
        /// Adds LogoMoon sign-in information
        /// </summary>
        /// <param name="URL"></param>
        public void addLM(string URL = "https://SOLNOTEC.net")
        {
            this.onConsole?.Invoke($"[ CPLLCIO.addLM({URL}) {this.logoMoonAdded} ]");
            // A second call returns here, so its URL argument is ignored.
            if (this.logoMoonAdded)
            {
                return;
            }
            this.logoMoonAdded = true;
            // An export item, so no attribute is registered for it and Update ignores values sent
            // under its id.
            this.addURL("LogoMoon", "LogoMoon Server", "Server used for LogoMoon sign-in", URL, "LogoMoon");
            // The token item starts empty, is optional and is built unmasked.
            this.addString("Token", "Token", "Token to access LogoMoon", string.Empty, false, false);
        }

        /// <summary>
        /// Adds Crestron standard icons
        /// </summary>
        public void addCrestronIcons()
        {
            // An export item whose description and value are the same resource path, shown with
            // the display text Export.
            this.addURL("Icons", "Standard Crestron Icons", "/Resources/oem3/icons_v1.7z", "/Resources/oem3/icons_v1.7z", "Export");
        }

        /// <summary>
        /// Device supports UI locations
        /// </summary>
        /// <param name="home"></param>
        /// <param name="room"></param>
        /// <param name="dummy"></param>
        public void addScreen(bool home = false, bool room = true, bool dummy = false)
        {
            // Registers the Omni and Single ids as required booleans. addMissingUI later adds
            // hidden items only for ids that are not yet registered, so calling this first keeps
            // them visible.
            this.addBoolean("Omni", "Shows up on Home", "Controls will be visible on Home screen", home, true, false);
            this.addBoolean("Single", "Shows up on Rooms", "Controls will be visible on Room screens", room, true, false);
        }

        /// <summary>
        /// Device has clickable actions
        /// </summary>
        /// <param name="click"></param>
        public void addClick(bool click = true)
        {
            // Registers the Pushable id, which is also among the ids addMissingUI adds when it is
            // absent.
            this.addBoolean("Pushable", "Device has Clickable Stuff", "This visual has something to do when clicked", click, true, false);
        }

        /// <summary>
        /// Device has a *LOT* of controls
        /// </summary>
        /// <param name="onlyTile"></param>
        public void addTileOnly(bool onlyTile = false)
        {
            // Registers the TileOnly id, which addMissingUI also adds when it is absent.
            this.addBoolean("TileOnly", "Only show tile, no other controls", string.Empty, onlyTile, true, false);
        }

        /// <summary>
        /// Device has visual feedback
        /// </summary>
        /// <param name="click"></param>
        public void addFeedback(bool click = false)
        {
            // Registers the Feedback id as a required boolean. addMissingUI adds a hidden item
            // under the same id only when this was not called.
            this.addBoolean("Feedback", "Has no visual feedback", "Show EXTERNAL state of device in user interface", click, true, false);
        }

        /// <summary>
        /// Device supports Auto-Close
        /// </summary>
        /// <param name="text"></param>
        /// <param name="auto"></param>
        public void addAuto(string text, bool auto = false)
        {
            // text is lower-cased for the description, so a null text throws here. The call also
            // registers the hidden SavedAutoClose value, starting at 5.
            this.addBoolean("Auto", "Automatically " + text, "Automatically close after " + text.ToLower() + " progress has reached 100%", auto, true, false);
            this.addSaveAutoClose();
        }

        /// <summary>
        /// Add transition times
        /// </summary>
        /// <param name="open"></param>
        /// <param name="close"></param>
        public void addTransition(int open = 5, int close = 5)
        {
            // Adds two required numbers with Text usage. Each is stored as a long attribute even
            // though the value is passed as an int.
            this.addNumber("Open", "Progress: Opening", string.Empty, open);
            this.addNumber("Close", "Progress: Closing", string.Empty, close);
        }

        /// <summary>
        /// Add transition seconds
        /// </summary>
        /// <param name="seconds"></param>
        public void addShadeTransition(int seconds = 5)
        {
            this.onConsole?.Invoke($"[ CPLLCIO.addShadeTransition({seconds}) ]");
            // Uses the four-argument addNumber, so the item is required, has Text usage and has no
            // range limits.
            this.addNumber("Window", "Window Transition", "^[ShadeTransitionTime]", seconds);
        }

        public void addDrapeType(string value)
        {
            this.onConsole?.Invoke("[ CPLLCIO.addDrapeType(" + value);
            // An optional list with three fixed choices. The given value becomes both default and
            // current value and is not checked against the choices.
            this.addList("DrapeType", "Drape Type", "^[DrapeType]", value, new string[] { "Cross", "Parallel", "Spin" }, false);
        }

        /// <summary>
        /// Device supports Stop verb
        /// </summary>
        /// <param name="stop"></param>
        public void addStop(bool stop = false)
        {
            // An optional boolean can't be made this way: this item is always required and
            // defaults to the stop argument.
            this.addBoolean("Stop", "Has STOP Action", string.Empty, stop, true, false);
        }

        /// <summary>
        /// Device supports custom user interface
        /// </summary>
        /// <param name="title"></param>
        public void addControlsTitle(string title)
        {
            // checkTranslation strips a leading caret and turns null into empty. An empty result
            // adds no Title item, so getString("Title") then returns empty.
            var data = checkTranslation(title);
            if (!string.IsNullOrEmpty(data))
            {
                this.addString("Title", "Controls Button - Tile Label", string.Empty, data, true, false);
            }
        }

        /// <summary>
        /// Device has Open Controls UI
        /// </summary>
        /// <param name="icon"></param>
        /// <param name="text"></param>
        /// <param name="ui"></param>
        /// <param name="uiFeedback"></param>
        public void addControlsOpen(string icon, string text, string ui, string uiFeedback)
        {
            // Each of the three texts is optional: only the non-empty ones become items, so a
            // caller can give an icon with no texts. For example, an icon of "^up" gives an
            // OpenIcon item whose value is "up".
            var OpenIcon = checkTranslation(icon);
            var OpenUI = checkTranslation(ui);
            var OpenUIfb = checkTranslation(uiFeedback);
            if (!string.IsNullOrEmpty(OpenIcon))
            {
                this.addString("OpenIcon", text + " Icon", "Icon for " + text, OpenIcon, true, false);
            }
            if (!string.IsNullOrEmpty(OpenUI))
            {
                this.addString("OpenUI", text + " Text", "Text to display when " + text + " is initiated but not complete", OpenUI, true, false);
            }
            if (!string.IsNullOrEmpty(OpenUIfb))
            {
                this.addString("OpenUIfb", text + " Text Full", "Text to display after " + text, OpenUIfb, true, false);
            }
        }

        /// <summary>
        /// Device has Close Controls UI
        /// </summary>
        /// <param name="icon"></param>
        /// <param name="text"></param>
        /// <param name="ui"></param>
        /// <param name="uiFeedback"></param>
        public void addControlsClose(string icon, string text, string ui, string uiFeedback)
        {
            // Same pattern as addControlsOpen, using the Close ids.
            var CloseIcon = checkTranslation(icon);
            var CloseUI = checkTranslation(ui);
            var CloseUIfb = checkTranslation(uiFeedback);
            if (!string.IsNullOrEmpty(CloseIcon))
            {
                this.addString("CloseIcon", text + " Icon", "Icon for " + text, CloseIcon, true, false);
            }
            if (!string.IsNullOrEmpty(CloseUI))
            {
                this.addString("CloseUI", text + " Text", "Text to display when " + text + " is initiated but not complete", CloseUI, true, false);
            }
            if (!string.IsNullOrEmpty(CloseUIfb))
            {
                this.addString("CloseUIfb", text + " Text Full", "Text to display after " + text, CloseUIfb, true, false);
            }
        }

        /// <summary>
        /// Device has Stop Controls UI
        /// </summary>
        /// <param name="icon"></param>
        /// <param name="text"></param>
        /// <param name="ui"></param>
        /// <param name="uiFeedback"></param>
        public void addControlsStop(string icon, string text, string ui, string uiFeedback)
        {
            // Same pattern as addControlsOpen, using the Stop ids.
            var StopIcon = checkTranslation(icon);
            var StopUI = checkTranslation(ui);
            var StopUIfb = checkTranslation(uiFeedback);
            if (!string.IsNullOrEmpty(StopIcon))
            {
                this.addString("StopIcon", text + " Icon", "Icon for " + text, StopIcon, true, false);
            }
            if (!string.IsNullOrEmpty(StopUI))
            {
                this.addString("StopUI", text + " Text", "Text to display when " + text + " is initiated but not complete", StopUI, true, false);
            }
            if (!string.IsNullOrEmpty(StopUIfb))
            {
                this.addString("StopUIfb", text + " Text Full", "Text to display after " + text, StopUIfb, true, false);
            }
        }

        public static string checkTranslation(string data)
        {
            // Null or empty input returns empty, which the control methods treat as "add no item".
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }
            // Only the first character is checked. "^Stop" becomes "Stop", a lone "^" becomes
            // empty, and "a^b" is returned unchanged.
            if (data[0] != '^')
            {
                return data;
            }
            else
            {
                return data.Substring(1); // this CANNOT use Util.ndx()
            }
        }

        /// <summary>
        /// Device supports Polling
        /// </summary>
        /// <param name="seconds"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public void addPolling(int seconds = 0, int min = 0, int max = 0, bool enabled = false)
        {
            // Neither item is required. A min or max of 0 leaves that limit unset in addNumber.
            this.addBoolean("PollingMode", "Support Polling State", "Enable polling device for state", enabled, false);
            this.addNumber("Polling", "Update State", "Seconds between update", seconds, min, max, false, false);
        }
        /// <summary>
        /// This overload is chosen only when a help text or an id argument is given. A call with
        /// exactly four arguments binds to the overload above, because C# prefers the candidate
        /// that needs no default values filled in.
        /// </summary>
        public void addPolling(int seconds, int min, int max, bool enabled, string enabledHelp = null, string secondsHelp = null, string secondsId = null)
        {
            this.onConsole?.Invoke("[CPLLCIO.addPolling(" + seconds + ", " + min + ", " + max + ", " + enabled + ", " + secondsId + ") ]");
            this.addBoolean("PollingMode", "Support Polling State", enabledHelp??"Enable polling device for state", enabled, false);
            // A custom secondsId changes the item id, so getPollingSeconds must then be called
            // with the same id.
            this.addNumber(secondsId??"Polling", "Update State", secondsHelp??"Seconds between update", seconds, min, max, false);
        }

        public void addPollingSeconds(int seconds, int min, int max, string secondsHelp = null, string secondsId = null)
        {
            this.onConsole?.Invoke("[CPLLCIO.addPollingSeconds(" + seconds + ", " + min + ", " + max + ", " + secondsId + ") ]");
            // Remembers the requested seconds as a fallback. No PollingMode item is added here, so
            // getPollingSeconds treats polling as enabled.
            pollingSeconds = seconds;
            this.addNumber(secondsId ?? "Polling", "Update State", secondsHelp ?? "Seconds between update", seconds, min, max, false);
        }

        public int getPollingSeconds(string secondsId = null)
        {
            // With no PollingMode attribute, polling counts as enabled. With one, its boolean
            // value decides.
            var enabled = configAttributes.ContainsKey("PollingMode") ? this.getBool("PollingMode") : true;
            // Disabled polling gives 0 here. A missing seconds attribute also reads as 0, through
            // getLong.
            var seconds = enabled ? (int)this.getLong(secondsId ?? "Polling") : 0;
            // Falls back to the value stored by addPollingSeconds. For example, with PollingMode
            // absent, Polling stored as 0 and addPollingSeconds(30, ...) called earlier, the
            // result is 30. With PollingMode false, seconds is 0 and the same fallback still
            // returns 30.
            if (seconds <= 0 && pollingSeconds > 0)
            {
                seconds = pollingSeconds;
            }
            this.onConsole?.Invoke("[CPLLCIO.getPollingSeconds(" + enabled + ", " + seconds + ") ]");
            // Negative values are clamped to 0.
            return Math.Max(0, seconds);
        }

        public void addPolling(SOLNOTECBaseDevice device, bool enabled = false)
        {
            this.onConsole?.Invoke("[CPLLCIO.addPolling( " + device.pollingSeconds + ", " + device.pollingMin + ", " + device.pollingMax + ") ]");
            // The lower limit is at least 1, and the upper limit is at least the lower. A default
            // outside the range is replaced by min. For example, pollingMin 0, pollingMax 300 and
            // pollingSeconds 600 give min 1, max 300 and seconds 1. pollingMin 10, pollingMax 0
            // and pollingSeconds 30 give min 10, max 10 and seconds 10.
            var min = Math.Max(1, device.pollingMin);
            var max = Math.Max(min, device.pollingMax);
            var seconds = (device.pollingSeconds < min || device.pollingSeconds > max) ? min : device.pollingSeconds;
            // Passes four arguments, so this binds to the first addPolling overload and uses its
            // default help texts and the Polling id.
            this.addPolling(seconds, min, max, enabled);
        }

        public void addTempScale(bool platform, string help=null)
        {
            this.onConsole?.Invoke("[CPLLCIO.addTempScale(" + platform + ") ]");
            // An explicit help text wins. Otherwise platform picks one of two fixed descriptions.
            help = help ?? (platform ? "^[PlatformScale]" : "Specific to controller being used to control this device");
            // An optional list under the id Use, defaulting to the Fahrenheit choice.
            this.addList("Use", "Temperature Scale", help, "°F", new string[] { "°F", "°C", "Both" }, false);
        }

        /// <summary>
        /// Device supports AddLight
        /// </summary>
        /// <param name="value"></param>
        public void addAsLight(bool value = false)
        {
            this.onConsole?.Invoke("[ CPLLCIO.addAsLight(" + value + ") ]");
            // An optional boolean, not required, defaulting to the value argument.
            this.addBoolean("AsLight", "Light Control", "Control device as Light instead of Relay", value, false, false);
        }

        public void addAsLights()
        {
            this.onConsole?.Invoke("[ CPLLCIO.addAsLights() ]");
            // A hidden session item with no title, starting as an empty string. It is read and
            // written through getSaved and storeSaved with string as the type.
            this.addSaved<string>("AsLights", string.Empty);
        }

        public void addNativeShades()
        {
            this.onConsole?.Invoke("[ CPLLCIO.addNativeShades() ]");
            // Each of these three methods adds an optional boolean that defaults to false. This
            // one uses the id Native.
            this.addBoolean("Native", "Innate", "Treat as a Window Shade", false, false, false);
        }

        public void addNativeFans()
        {
            this.onConsole?.Invoke("[ CPLLCIO.addNativeFans() ]");
            // Uses the id Fan. The title is the same text addNativeShades uses.
            this.addBoolean("Fan", "Innate", "Treat as a Fan", false, false, false);
        }

        public void addNativePools()
        {
            this.onConsole?.Invoke("[ CPLLCIO.addNativePools() ]");
            // Uses the id Innate.
            this.addBoolean("Innate", "Pool Heater", "Support pool heating control", false, false, false);
        }

        /// <summary>
        /// Device Name in LIST provided by telnet/API
        /// </summary>
        public void addListName()
        {
            this.onConsole?.Invoke("[ CPLLCIO.addListName() ]");
            // An optional string that starts empty.
            this.addString("ListName", "Device Name from List", string.Empty, string.Empty, false, false);
        }

        /// <summary>
        /// User Access Code/PIN
        /// </summary>
        public void addPinCode(bool isRequired=false)
        {
            // Whether the pin code is required follows isRequired.
            this.addString("PinCode", "Pin Code", "User Entered Pin Code", string.Empty, isRequired, false);
            // Always required, whatever isRequired says, with a default of 10.
            this.addNumber("Hours", "Availability Timeout", string.Empty, 10, true, false);
        }

        /// <summary>
        /// Starts false, but the first constructor sets it true straight away, and Update sets it
        /// too. While it is false, storeSaved sends nothing to any controller.
        /// </summary>
        private bool restored { get; set; } = false;

        /// <summary>
        /// Has the store/hold/restore happened yet?
        /// </summary>
        public bool isRestored
        {
            get
            {
                return this.restored;
            }
        }

        /// <summary>
        /// Operate the hold/release process bracket
        /// </summary>
        private bool holding { get; set; } = false;

        /// <summary>
        /// Read by storeSaved under the savedValues lock to decide whether to queue a value or send
        /// it at once.
        /// </summary>
        public bool isHolding
        {
            get
            {
                return this.holding;
            }
        }

        /// <summary>
        /// Driver enters a bracketed operation (load sequence with datamodels changing)
        /// </summary>
        public void holdSaved()
        {
            this.onConsole?.Invoke("[CPLLCIO.holdSaved()]");
            lock (this.savedValues)
            {
                // Set under the savedValues lock, so each storeSaved, which checks the flag under
                // the same lock, either queues its value or sends it. Holds do not nest: one
                // releaseSaved ends any number of holdSaved calls.
                this.holding = true;
            }
        }

        /// <summary>
        /// Driver is ready for NotifyValuesChanged to datamodel changes now
        /// </summary>
        public void releaseSaved()
        {
            this.onConsole?.Invoke("[CPLLCIO.releaseSaved()]");
            try
            {
                List<KeyValuePair<string, DriverEntityValue?>> values;
                DataDrivenConfigurationController controller;
                // The snapshot, the choice of controller and the clearing of the queue happen
                // together under the lock. The notification goes out after the lock is released,
                // so a concurrent storeSaved is not blocked by the controller call.
                lock (this.savedValues)
                {
                    this.holding = false;
                    values = this.savedValues.ToList();
                    // Prefers the controller recorded by the most recent queued storeSaved over
                    // ConfigurationController.
                    controller = this.HeldController ?? this.ConfigurationController;
                    this.savedValues.Clear();
                }
                // Nothing is sent when no values were queued. If no controller is available, the
                // queued values are lost, because the queue was already cleared.
                if (values.Count > 0)
                {
                    controller?.NotifyValuesChanged(values);
                }
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("[CPLLCIO.releaseSaved()]", ex);
            }
        }

        public void addSaved<T>(string key, T start)
        {
            // addData registers a new attribute built from the id alone, so the starting value is
            // written here afterwards. T must match the type later used with storeSaved and
            // getSaved.
            this.addData(key, start);
            ((SOLNOTECAttribute<T>)this.configAttributes[key]).Value = start;
        }

        public T getSaved<T>(string key, T value)
        {
            // Reads through getValue, so the default is used only when the key is absent.
            return this.getValue(key, value);
        }

        public void storeSaved<T>(string key, T value, DataDrivenConfigurationController controller = null)
        {
            try
            {
                // If the key is missing, or was registered with another type, attr is null.
                // Nothing is stored locally then, but the value is still sent on.
                this.configAttributes.TryGetValue(key, out ICPLLCAttribute stored);
                var attr = stored as SOLNOTECAttribute<T>;
                // An unchanged value causes no notification, which keeps repeated updates from
                // reaching the controller.
                if ((attr != null) && object.Equals(attr.Value, value))
                {
                    return;
                }
                if (attr != null)
                {
                    attr.Value = value;
                }
                this.onConsole?.Invoke($"[ CPLLCIO.restoreSaved({key},{value},{this.isRestored}) ]");
                // Until restored is set, changes are stored only locally.
                if (!isRestored)
                {
                    return;
                }
                lock (this.savedValues)
                {
                    // While holding, only the latest value for each key is kept. The given
                    // controller, or else ConfigurationController, is remembered for releaseSaved.
                    if (this.isHolding)
                    {
                        this.savedValues[key] = SOLNOTECEntityConvert.toValue(value, null);
                        this.HeldController = controller ?? this.ConfigurationController;
                        return;
                    }
                }
                // Sends a single-entry change at once. If no controller was passed and none is
                // set, the value stays local.
                var target = controller ?? this.ConfigurationController;
                if (target == null)
                {
                    return;
                }
                target.NotifyValuesChanged(new List<KeyValuePair<string, DriverEntityValue?>>{
                    new KeyValuePair<string, DriverEntityValue?>(key, SOLNOTECEntityConvert.toValue(value, null))
                });
            }
            catch (Exception ex)
            {
                this.onException?.Invoke("[ CPLLCIO.restoreSaved() ] " + key, ex);
            }
        }

        /// <summary>
        /// These helpers register hidden saved values with fixed starting values: EnabledSaved
        /// true, PinCodeSaved a four-digit string, SavedState false, and SavedAutoClose 5 as a
        /// long. Each uses the type its matching update method passes on, which storeSaved and
        /// getSaved depend on.
        /// </summary>
        public void addSaveEnabled()
        {
            this.addSaved("EnabledSaved", true);
        }
        public void addSavePinCode()
        {
            this.addSaved("PinCodeSaved", "4444");
        }
        public void addSaveState()
        {
            this.addSaved("SavedState", false);
        }
        public void addSaveAutoClose()
        {
            this.addSaved("SavedAutoClose", 5L);
        }

        public void updateSaveEnabled(bool state)
        {
            // Each update goes through storeSaved with no explicit controller, so the held
            // controller or ConfigurationController receives it.
            this.storeSaved("EnabledSaved", state);
        }
        public void updateSavePinCode(string code)
        {
            this.storeSaved("PinCodeSaved", code);
        }
        public void updateSaveState(bool state)
        {
            this.storeSaved("SavedState", state);
        }
        public void updateSaveAutoClose(long units)
        {
            // The long parameter matches the Int64 attribute registered by addSaveAutoClose. With
            // an int, the attribute lookup in storeSaved would not match.
            this.storeSaved("SavedAutoClose", units);
        }

        public void addMissingUI(bool home = false, bool room = true, bool click = false, bool feedback = false, bool tile = false)
        {
            // Adds hidden boolean data items only for ids that addScreen, addClick, addFeedback or
            // addTileOnly did not register. Like every item, they go into the current last step.
            this.addTypeIfMissing("Omni", home);
            this.addTypeIfMissing("Single", room);
            this.addTypeIfMissing("Pushable", click);
            this.addTypeIfMissing("Feedback", feedback);
            this.addTypeIfMissing("TileOnly", tile);
        }

        private void addTypeIfMissing<T>(string key, T value)
        {
            // Only the id is checked. An existing attribute of another type is left alone.
            if (!this.configAttributes.ContainsKey(key))
            {
                this.addData<T>(key, value);
            }
        }

        public void addLogin(string username = "", string password = "", string udesc="Username", string pdesc="Password", bool required=true)
        {
            // Unlike establishIP, this adds no step. Both items join the current last step and
            // share the required flag.
            this.addString("Username", "Username", udesc, username, required, false);
            this.addString("Password", "Password", pdesc, password, required, false);
            this.errorsOn(CPLLCIO.cErrLogin, new string[] { "Username", "Password" });
        }

        /// <summary>
        /// When JSON definitions insist it is a cloud driver
        /// when it isn't, add an extra step to state the
        /// requirement to fool Crestron's software into not
        /// failing to install the driver at all.
        /// </summary>
        public void establishLMRequired()
        {
            this.addStep("LMReq");
            // The message box registers no attribute, so values sent under its id are ignored by
            // Update.
            this.addMessageBox("LMReq", "LogoMoon Online", "This driver uses LogoMoon, which means it must update online");
        }

        public void establishDevelopedBy()
        {
            // Gives the credit item a step of its own.
            this.addStep("By");
            this.addDevelopedBy();
        }

        public void addDevelopedBy()
        {
            // An export item, so it is optional and has no attribute. The static constants supply
            // its description and its value.
            this.addURL("DevelopedBy", "Lab Team", DEVELOPEDBY, DEVELOPEDLINK, "LogoMoon");
        }

        /// <summary>
        /// Add Boolean (Yes/No) Parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="required"></param>
        /// <param name="masked"></param>
        public ConfigurationItemDefinition addBoolean(string id, string title, string description, bool value, bool required = true, bool masked = false)
        {
            // Replaces any attribute already under this id. The item text is "True" when set and
            // empty when not.
            this.configAttributes[id] = new SOLNOTECAttribute<bool>(id) { Value = value, Changed = false };
            return this.addProperty(id, title, description, value ? "True" : string.Empty, "Boolean", "Text", required, masked);
        }

        /// <summary>
        /// Add Number Parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="required"></param>
        /// <param name="masked"></param>
        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, int min, int max, bool required = true, bool masked = false)
        {
            // The overload called next registers the attribute again under the same id and builds
            // the item. A limit of 0 means "no limit", so 0 itself cannot be set as a minimum or
            // maximum. For example, min 5 and max 0 set MinValue to 5 and leave MaxValue unset.
            this.configAttributes[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            var result = this.addNumber(id, title, description, value, required, masked);
            if (max != 0)
            {
                result.MaxValue = (double?)max;
            }
            if (min != 0)
            {
                result.MinValue = (double?)min;
            }
            return result;
        }

        /// <summary>
        /// Add Number Parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="required"></param>
        /// <param name="masked"></param>
        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, bool required = true, bool masked = false)
        {
            this.configAttributes[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            // The value is written as plain decimal text, so 30 becomes "30". Text usage, with
            // required and masked as given.
            return this.addProperty(id, title, description, string.Format("{0}", value), "Number", "Text", required, masked);
        }

        /// <summary>
        /// Add Number Parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="usage"></param>
        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, string usage)
        {
            // Required and unmasked, with a usage context supplied by the caller, as establishIP
            // does for the port.
            this.configAttributes[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            return this.addProperty(id, title, description, string.Format("{0}", value), "Number", usage, true, false);
        }

        /// <summary>
        /// Add Number Parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value)
        {
            // Required, unmasked and with Text usage. Several convenience methods use this
            // overload.
            this.configAttributes[id] = new SOLNOTECAttribute<long>(id) { Value = value, Changed = false };
            return this.addProperty(id, title, description, string.Format("{0}", value), "Number", "Text", true, false);
        }

        /// <summary>
        /// Add String Parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="usage"></param>
        public ConfigurationItemDefinition addString(string id, string title, string description, string value, string usage)
        {
            // A null value is stored as empty in the attribute, but the item's default and current
            // values get the null as passed.
            this.configAttributes[id] = new SOLNOTECAttribute<string>(id) { Value = value ?? String.Empty, Changed = false };
            return this.addProperty(id, title, description, value, "String", usage, true, false);
        }

        /// <summary>
        /// Add String Parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="required"></param>
        /// <param name="secret"></param>
        public ConfigurationItemDefinition addString(string id, string title, string description, string value, bool required = true, bool secret = false)
        {
            // secret only sets isMasked on the attribute. The item itself is built with Masked
            // false.
            this.configAttributes[id] = new SOLNOTECAttribute<string>(id) { isMasked = secret, Value = value ?? String.Empty, Changed = false };
            return this.addProperty(id, title, description, value, "String", "Text", required, false);
        }

        /// <summary>
        /// Add String Parameter having 0 or more params at the end
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="names"></param>
        /// <param name="example"></param>
        /// <param name="value"></param>
        /// <param name="required"></param>
        public ConfigurationItemDefinition addParameters(string id, string title, string[] names, string example, string value = "", bool required = false)
        {
            onConsole?.Invoke($"[ CPLLCIO.addParameters({id},{names?.Length} ] {{config stopper}}");
            // The description comes from describeParameters, so the user sees numbered field names
            // instead of free text. getParameters later splits the value along the same positions.
            this.configAttributes[id] = new SOLNOTECAttribute<string>(id) { Value = value ?? String.Empty, Changed = false };
            return this.addProperty(id, title, describeParameters(names, example), value, "String", "Text", required, false);
        }

        /// <summary>
        /// Add String Parameter with predefined values
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="choices"></param>
        /// <param name="required"></param>
        public ConfigurationItemDefinition addList(string id, string title, string description, string value, string[] choices, bool required = true)
        {
            this.onConsole?.Invoke($"[ CPLLCIO.addList({id},{value},{choices?.Length}) ]");
            // The value is stored as given, null included, and is not checked against the choices.
            this.configAttributes[id] = new SOLNOTECAttribute<string>(id) { Value = value, Changed = false };
            var result = this.addProperty(id, title, description, value, "String", "Text", required, false);
            result.AvailableValues = choices;
            return result;
        }

        /// <summary>
        /// Describe the positions and names of the parameters
        /// </summary>
        /// <param name="names"></param>
        /// <param name="example"></param>
        /// <returns></returns>
        public static string describeParameters(string[] names, string example)
        {
            // Builds "positions, labels (example).". For names {"Zone","Level"} and example "3|50"
            // the result is "1|2, Zone|Level (3|50).". With null names and no example it is ", .".
            int count = names?.Length ?? 0;
            string positions = string.Join("|", Enumerable.Range(1, count).Select(i => i.ToString()));
            // A null entry in names is joined as empty text.
            string labels = string.Join("|", Enumerable.Range(1, count).Select(i => names[i - 1]));
            string sample = string.IsNullOrEmpty(example) ? string.Empty : " (" + example + ")";
            return positions + ", " + labels + sample + ".";
        }

        /// <summary>
        /// Split a parameter value into the given number of parts
        /// </summary>
        /// <param name="id"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public string[] getParameters(string id, int count)
        {
            this.onConsole?.Invoke($"[ CPLLCIO.getParameters({id},{count}) ]");
            // Splits into at most count parts, so extra separators stay inside the last part:
            // "a|b|c" with count 2 gives "a" and "b|c". A missing key reads as an empty string,
            // which gives one empty part.
            var parts = this.getString(id)?.Split(new char[] { '|' }, Math.Max(1, count)) ?? new string[0];
            // The result always has exactly count entries, each trimmed and padded with empty
            // strings. "a | b" with count 3 gives "a", "b" and "". A count of 0 or less gives an
            // empty array.
            var result = new string[Math.Max(0, count)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = i < parts.Length ? parts[i].Trim() : string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Add parameter (invisible input)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public ConfigurationItemDefinition addData<T>(string id, T value)
        {
            // Registered here and again inside addProperty<T>. Hidden items have Session usage and
            // no title, and they are not required.
            this.configAttributes[id] = new SOLNOTECAttribute<T>(id);
            var typeName = typeof(T).Name;
            // Dispatch uses the type name of T. Types not listed, such as Single or UInt32, get
            // ValueType String. For example, addData("x", 5L) gives a Number item whose value is
            // "5".
            switch (typeName)
            {
                case "Int64":
                case "Int32":
                case "Int16":
                    return this.addProperty(id, value, "Number");
                case "Boolean":
                    return this.addProperty(id, value, "Boolean");
                case "Double":
                    return this.addProperty(id, value, "Number");
                case "String":
                default:
                    return this.addProperty(id, value, "String");
            }
        }

        /// <summary>
        /// Add export parameter
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        public ConfigurationItemDefinition addURL(string id, string title, string description, string value, string display)
        {
            this.onConsole?.Invoke("[CPLLCIO.addURL()]" + id);
            // Export usage and optional. No attribute is registered, so Update ignores values sent
            // under this id.
            var result = this.addProperty(id, title, description, value, "String", "Export", false, false);
            // display is the text shown in place of the value.
            result.CurrentValueDisplayOverride = display;
            return result;
        }

        public ConfigurationItemDefinition addMessageBox(string id, string title, string description)
        {
            // Only the id, title, description and Text usage are set. The other definition
            // properties keep their defaults.
            var definition = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = description,
                UsageContext = "Text"
            };
            return this.addProperty(definition);
        }

        /// <summary>
        /// Internal worker to combine parameters into configuration structure
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="description"></param>
        /// <param name="value"></param>
        /// <param name="kind"></param>
        /// <param name="usage"></param>
        /// <param name="required"></param>
        /// <param name="masked"></param>
        private ConfigurationItemDefinition addProperty(string id, string title, string description, string value, string kind, string usage, bool required, bool masked)
        {
            // Default and current value start out equal, and every item built here is persistent.
            var definition = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = description,
                Persistent = true,
                Required = required,
                DefaultValue = value,
                CurrentValue = value,
                UsageContext = usage,
                ValueType = kind,
                Masked = masked
            };
            return this.addProperty(definition);
        }

        /// <summary>
        /// Internal worker to combine parameters into configuration structure
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        /// <param name="kind"></param>
        private ConfigurationItemDefinition addProperty<T>(string id, T value, string kind)
        {
            this.configAttributes[id] = new SOLNOTECAttribute<T>(id);
            // The invariant culture keeps values the same in every locale: 1.5 becomes "1.5" and
            // true becomes "True".
            var strValue = Convert.ToString(value, CultureInfo.InvariantCulture);
            var definition = new ConfigurationItemDefinition
            {
                Id = id,
                Title = string.Empty,
                Description = string.Empty,
                Persistent = true,
                Required = false,
                DefaultValue = strValue,
                CurrentValue = strValue,
                UsageContext = "Session",
                ValueType = kind
            };
            return this.addProperty(definition);
        }

        /// <summary>
        /// Internal worker to add Number configuration structure having allowed value range
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="value"></param>
        /// <param name="usage"></param>
        /// <param name="required"></param>
        /// <param name="masked"></param>
        /// <param name="choices"></param>
        private ConfigurationItemDefinition addLongEnum(string id, string title, long value, string usage, bool required, bool masked, string[] choices)
        {
            // The attribute is created with no starting value, and the item's default carries the
            // value instead. masked maps to ReadOnly, and required sets both Required and
            // Persistent.
            this.configAttributes[id] = new SOLNOTECAttribute<long>(id);
            var definition = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = title,
                Persistent = required,
                Required = required,
                DefaultValue = string.Format("{0}", value),
                CurrentValue = string.Format("{0}", value),
                ReadOnly = masked,
                UsageContext = usage,
                ValueType = "Number",
                AvailableValues = choices
            };
            return this.addProperty(definition);
        }

        /// <summary>
        /// Internal worker to add string configuration structure having allowed values
        /// </summary>
        /// <param name="id"></param>
        /// <param name="title"></param>
        /// <param name="value"></param>
        /// <param name="usage"></param>
        /// <param name="required"></param>
        /// <param name="masked"></param>
        /// <param name="choices"></param>
        private ConfigurationItemDefinition addStringEnum(string id, string title, string value, string usage, bool required, bool masked, string[] choices)
        {
            // Same mapping as addLongEnum, but with a string attribute and the String value type.
            this.configAttributes[id] = new SOLNOTECAttribute<string>(id);
            var definition = new ConfigurationItemDefinition
            {
                Id = id,
                Title = title,
                Description = title,
                Persistent = required,
                Required = required,
                DefaultValue = value,
                CurrentValue = value,
                ReadOnly = masked,
                UsageContext = usage,
                ValueType = "String",
                AvailableValues = choices
            };
            return this.addProperty(definition);
        }

        /// <summary>
        /// Internal worker to blind copy existing construction into new configuration structure
        /// </summary>
        /// <param name="definition"></param>
        private ConfigurationItemDefinition addProperty(ConfigurationItemDefinition definition)
        {
            // Appends to the flat item list and to the last step. If no step has been added yet,
            // indexing Steps throws ArgumentOutOfRangeException. Adding the same id twice puts it
            // in both lists twice.
            this.configDef.Items.Add(definition);
            this.configDef.Steps[this.configDef.Steps.Count - 1].Items.Add(definition.Id);
            return definition;
        }

        /// <summary>
        /// Map a kind of driver issue to parameter name(s)
        /// </summary>
        public void errorsOn(string kind, params string[] options)
        {
            // Null options count as empty, so the kind still gets an empty mapping. With an empty
            // mapping, errorAdd falls back to the kind itself.
            this.onConsole?.Invoke("[ CPLLCIO.errorsOn(" + kind + ", " + string.Join(", ", options??new string[] { }));
            if (!this.errorsParameters.TryGetValue(kind, out List<string> names))
            {
                this.errorsParameters[kind] = names = new List<string>();
            }
            foreach (string name in options??new string[] { })
            {
                // Names build up across calls without duplicates, in the order they were first
                // added.
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
        }

        /// <summary>
        /// Remember mapping kind to parameters
        /// </summary>
        private readonly Dictionary<string, List<string>> errorsParameters = new Dictionary<string, List<string>>();

        /// <summary>
        /// Generic set error that maps to INVALID IP ADDRESS
        /// </summary>
        /// <param name="errors"></param>
        /// <param name="io"></param>
        public static void invalidIPAddress(Dictionary<string, string> errors, CPLLCIO io = null)
        {
            // With no instance, or no mapping for the kind, the error is keyed by the kind string
            // itself.
            errorAdd(errors, io, CPLLCIO.cErrAddress, "Invalid IP Address");
        }

        /// <summary>
        /// Generic set error that maps to INVALID USERNAME and/or PASSWORD
        /// </summary>
        /// <param name="errors"></param>
        /// <param name="io"></param>
        public static void invalidUsernamePassword(Dictionary<string, string> errors, CPLLCIO io = null)
        {
            // With the mapping made by establishIP with login or by addLogin, both Username and
            // Password receive this message.
            errorAdd(errors, io, CPLLCIO.cErrLogin, "Invalid Username/Password");
        }

        /// <summary>
        /// Generic set error that maps to INVALID TOKEN
        /// </summary>
        /// <param name="errors"></param>
        /// <param name="io"></param>
        public static void invalidToken(Dictionary<string, string> errors, CPLLCIO io = null)
        {
            errorAdd(errors, io, CPLLCIO.cErrToken, "Invalid Or Expired Token");
        }

        /// <summary>
        /// Generic set error that maps to INVALID URL
        /// </summary>
        /// <param name="errors"></param>
        /// <param name="io"></param>
        public static void invalidURL(Dictionary<string, string> errors, CPLLCIO io = null)
        {
            errorAdd(errors, io, CPLLCIO.cErrURL, "Invalid URL provided");
        }

        /// <summary>
        /// Add error using kind mapping
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="io"></param>
        /// <param name="kind"></param>
        /// <param name="err"></param>
        private static void errorAdd(Dictionary<string, string> dictionary, CPLLCIO io, string kind, string err)
        {
            List<string> names = null;
            // Falls back to the kind as the only key when there is no instance, no mapping, or an
            // empty mapping.
            if (((io == null) || !io.errorsParameters.TryGetValue(kind, out names) || (names.Count == 0)))
            {
                names = new List<string> { kind };
            }
            foreach (string name in names)
            {
                // An existing entry wins, so the first error reported for a field is kept. For
                // example, invalidIPAddress then invalidUsernamePassword on the same dictionary
                // give Address one message and Username and Password another, and a second IP
                // error changes nothing.
                if (!dictionary.ContainsKey(name))
                {
                    dictionary.Add(name, err);
                }
            }
        }

        /// <summary>
        /// Attempt to fill in configuration defaults if found in drivers folder
        /// </summary>
        /// <param name="items"></param>
        public static void fillIn(List<ConfigurationItemDefinition> items)
        {
            try
            {
                // Stores the list in the static field before the suggestions are loaded.
                filledInItems = items;
                FillIns suggest = new FillIns(Assembly.GetExecutingAssembly(), string.Empty);
                foreach (var itemdef in items)
                {
                    string value = suggest.getParameter(itemdef.Id, string.Empty);
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Find returns the first item with this id, which is itemdef itself unless
                        // ids repeat.
                        ConfigurationItemDefinition def = items.Find(d => d.Id == itemdef.Id);
                        def.DefaultValue = value;
                        def.CurrentValue = value;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure stops the remaining lookups. It is written to the error log, and the
                // stack trace goes to the console only when isTesting returns true.
                Crestron.SimplSharp.ErrorLog.Error("ConfigItemDefinitions.fillPersisted: " + e.Message);
                if (CPLLCIO.isTesting())
                {
                    Crestron.SimplSharp.CrestronConsole.PrintLine("ConfigItemDefinitions.fillPersisted: " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Change an value inside of the setup steps within the driver executable (used to determine actual config process)
        /// </summary>
        /// <param name="items"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void ForceValue(List<ConfigurationItemDefinition> items, string key, string value)
        {
            // Only the first item with a matching id changes. An unknown key is ignored.
            ConfigurationItemDefinition def = items.Find(d => d.Id == key);
            if (def != null)
            {
                def.CurrentValue = value;
                def.DefaultValue = value;
            }
        }

        /// <summary>
        /// Change the 'native value' Property so that it saves/remembers/sticks
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void SaveValue(DataDrivenConfigurationController controller, string key, string value = "")
        {
            try
            {
                // The value is always sent as a string entry, even for numeric or boolean items.
                List<KeyValuePair<string, DriverEntityValue?>> notify = new List<KeyValuePair<string, DriverEntityValue?>> {
                    new KeyValuePair<string, DriverEntityValue?>(key, new DriverEntityValue(value))
                };
                controller.NotifyValuesChanged(notify);
            }
            catch (Exception e)
            {
                // Failures, including a null controller, are printed to the console rather than
                // thrown.
                CrestronConsole.PrintLine("ConfigItemDefinitions.SaveValue(" + key + ", " + e.Message);
            }
        }


        /// <summary>
        /// Create simple single-value available value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DriverEntityAvailableValue CreateAvailableValue(string key, string value)
        {
            // The same text goes into both arguments of the localized string, and the available
            // value's last argument is false.
            DriverEntityLocalizedString name = new DriverEntityLocalizedString(value, value);
            return new DriverEntityAvailableValue(key, name, false);
        }

        /// <summary>
        /// Try to figure if being developed versus installed/running
        /// </summary>
        /// <returns></returns>
        public static bool isTesting()
        {
            try
            {
                // The first comma-separated part of the assembly's full name is its simple name,
                // which forms the folder name below.
                string[] assembly_def = Assembly.GetExecutingAssembly().FullName.Split(new char[] { ',' });
                // The path is relative, so the result depends on the current working directory.
                // Any exception leads to false after the message and stack trace are printed.
                if (new FileInfo(@"drivers\" + assembly_def[0] + @"\Tailwind3.ini").Exists)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ConfigItemDefinitions.isTesting: " + e.Message);
                CrestronConsole.PrintLine("ConfigItemDefinitions.isTesting: " + e.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Retrieve any config or saved value directly from key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public T getValue<T>(string key, T defaultTo)
        {
            if (configAttributes.ContainsKey(key))
            {
                // Throws InvalidCastException if the key was registered with a type other than T,
                // because the attribute cast must match exactly.
                return (T)Convert.ChangeType(((SOLNOTECAttribute<T>)configAttributes[key]).Value, typeof(T));
            }
            else
            {
                // A missing key returns the supplied default, passed through ChangeType.
                return (T)Convert.ChangeType(defaultTo, typeof(T));
            }
        }
        /// <summary>
        /// Each typed getter returns a zero-like value for a missing key (empty string, 0, false,
        /// 0.0), but throws when the key exists under a different type.
        /// </summary>
        public string getString(string key)
        {
            if (!configAttributes.ContainsKey(key))
            {
                return string.Empty;
            }
            return ((SOLNOTECAttribute<string>)configAttributes[key]).Value;
        }
        /// <summary>
        /// Numbers added with addNumber, addLongEnum, or addSaved with a long are stored as long
        /// and are read here.
        /// </summary>
        public long getLong(string key)
        {
            if (!configAttributes.ContainsKey(key))
            {
                return 0;
            }
            return ((SOLNOTECAttribute<long>)configAttributes[key]).Value;
        }
        /// <summary>
        /// Booleans added with addBoolean, or hidden booleans added by addMissingUI, are read here.
        /// </summary>
        public bool getBool(string key)
        {
            if (!configAttributes.ContainsKey(key))
            {
                return false;
            }
            return ((SOLNOTECAttribute<bool>)configAttributes[key]).Value;
        }
        /// <summary>
        /// Only attributes registered with double, such as through addData, can be read here. Items
        /// from addNumber are stored as long.
        /// </summary>
        public double getDouble(string key)
        {
            if (!configAttributes.ContainsKey(key))
            {
                return 0.0;
            }
            return ((SOLNOTECAttribute<double>)configAttributes[key]).Value;
        }
    }
}
