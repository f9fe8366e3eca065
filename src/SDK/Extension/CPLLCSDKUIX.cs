/*
 * Builds the markup strings for UI pages by plain string concatenation. Values are encoded as
 * prefixed tokens: translate, fixedName, variable and command prepend zx, nx, vx and cx, fixedBool
 * yields zt or zf, and bind wraps a property as $busy!{name}. uiAttribute emits one name="value"
 * line ending in CRLF and drops the attribute entirely when its value is null or empty, so callers
 * can pass optional values freely. Callers concatenate the page, header, tile, group and footer
 * pieces in document order, and the button factories turn device settings into CPLLCSDKUIXButton
 * objects.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using System;

namespace SOLNOTEC.SDK.Extension
{
    public static partial class CPLLCSDKUIX
    {
        /// <summary>
        /// Every attribute line and page line ends with this CRLF pair.
        /// </summary>
        public const string cEOL = "\r\n";

        public static string uiRemoveSpaces(string input)
        {
            return input.Replace(" ", string.Empty);
        }

        /// <summary>
        /// TrimEnd strips every trailing s, not just one: Rooms becomes Room, but Glass becomes
        /// Gla.
        /// </summary>
        public static string uiSingular(string input)
        {
            return input.TrimEnd('s');
        }

        /// <summary>
        /// Temp becomes $busy!{Temp}; an empty property still gives a non-empty binding.
        /// </summary>
        public static string bind(string property)
        {
            return "$busy!{" + property + '}';
        }

        public static string translate(string key)
        {
            return "zx" + key;
        }

        public static string fixedName(string name)
        {
            return "nx" + name;
        }

        public static string fixedBool(bool value)
        {
            return value ? "zt" : "zf";
        }

        public static string variable(string name)
        {
            return "vx" + name;
        }

        public static string command(string name)
        {
            return "cx" + name;
        }

        /// <summary>
        /// Null or empty comes back unchanged, so uiAttribute drops it. The home constant, targets
        /// already carrying nx, and #Go to page forms pass through, which keeps a target from being
        /// prefixed twice. Anything else gets nx, so Lights becomes nxLights.
        /// </summary>
        public static string navigate(string target)
        {
            if (string.IsNullOrEmpty(target)) return target;
            return target == SOLNOTECHaiPageConstants.kHome || target.StartsWith("nx") || target.StartsWith("#Go to page ")
                ? target
                : "nx" + target;
        }

        /// <summary>
        /// kShowTile follows home; the other attributes are fixed values.
        /// </summary>
        public static string uiHeader(bool home = false, bool room = true)
        {
            string hs = fixedBool(home);
            return "<component id=\"$discover!navpanel!attributes\">"
                + $"<attribute name=\"kIsEmpty\" value=\"zf\"{cEOL}/>"
                + $"<attribute name=\"kIsEditing\" value=\"zf\"{cEOL}/>"
                + $"<attribute name=\"kConfigurationMode\" value=\"zf\"{cEOL}/>"
                + $"<attribute name=\"kShowTile\" value=\"{hs}\"{cEOL}/>"
                + $"<attribute name=\"isGlobalPanelDismiss\" value=\"zt\"{cEOL}/>"
                + $"</component>";
        }

        public static string uiHeader(bool home = false, bool room = true, bool click = false, bool tile = false, bool pin = false)
        {
            // Normalizes the flags: home or pin turns click off, and tile is kept only while click
            // is on, so tile is never true without click.
            click = home || pin ? false : click;
            tile = click == false ? false : tile;
            string hs = fixedBool(home);
            // With tile false the kColor element ends with > before ToolTip; with tile true
            // nothing is appended there.
            string cl = tile == false ? ">" : string.Empty;
            if (tile == false && click == false) cl = ">";
            // hitSelected is added to ToolTip only when click survives normalization. With home
            // false, click true and tile true, there is no > after kColor and hitSelected is
            // present. With home true, click and tile fall to false, > is added and there is no
            // hitSelected.
            string hc = click == false ? string.Empty : " hitSelected=\"#Username 1\"";
            // Unlike the two-argument form, isGlobalPanelDismiss and kShowOccupancy follow home
            // here too.
            return "<component id=\"$discover!navpanel!attributes\">"
                + $"<attribute name=\"kIsEmpty\" value=\"zf\"{cEOL}/>"
                + $"<attribute name=\"kIsEditing\" value=\"zf\"{cEOL}/>"
                + $"<attribute name=\"kConfigurationMode\" value=\"zf\"{cEOL}/>"
                + $"<attribute name=\"kShowTile\" value=\"{hs}\"{cEOL}/>"
                + $"<attribute name=\"kColor\" value=\"tx#rgba(0, 0, 0, 0.8)\"{cEOL}{cl}"
                + $"<attribute name=\"ToolTip\" value=\"zf\"{hc}{cEOL}/>"
                + $"<attribute name=\"isGlobalPanelDismiss\" value=\"{hs}\"{cEOL}/>"
                + $"<attribute name=\"kShowOccupancy\" value=\"{hs}\"{cEOL}/>"
                + $"</component>";
        }

        /// <summary>
        /// Opens a tile element at the given indent, adds one attribute per line and self-closes
        /// it. Empty icon, status, action, navigation or text values are left out. action gains the
        /// cx prefix only when present, and navigation goes through navigate. kShowTile and
        /// isInGlobalLocalSwitch are always written, because fixedBool never returns empty.
        /// </summary>
        public static string uiTile(
            bool home, bool room, string icon, string status = null, string action = null, string navigation = null,
            string secondaryIcon = null, string altIconText = null, int indent = 3)
        {
            return uiBeginOfLine("tile", indent)
                + uiAttribute("Icon", icon)
                + uiAttribute("AltIconText", altIconText)
                + uiAttribute("Sensor", status)
                + uiAttribute("Action", string.IsNullOrEmpty(action) ? null : command(action))
                + uiAttribute("Navigation", navigate(navigation))
                + uiAttribute("SecondaryIcon", secondaryIcon)
                + uiAttribute("kShowTile", fixedBool(home))
                + uiAttribute("isInGlobalLocalSwitch", fixedBool(room))
                + uiEndofLine();
        }

        /// <summary>
        /// Opens a page with its is_default flag and the navigation subpage reference, without an
        /// init element.
        /// </summary>
        public static string uiPageBegin(string page, bool isDefault = false)
        {
            var p = fixedBool(isDefault);
            return $"<page name=\"{page}\" is_default=\"{p}\">{cEOL}"
                   + $"    <controlSubpageReference value=\"#Navigation computed\"/>{cEOL}";
        }

        /// <summary>
        /// Main becomes Main (); the titled page overload uses this as its init method name.
        /// </summary>
        public static string uiPageSubTitle(string page)
        {
            return page + " ();";
        }

        /// <summary>
        /// Opens the page, its CDATA title and an init element named after the page;
        /// inputParameters is added only when non-empty. uiPageEnd closes that init and then the
        /// page.
        /// </summary>
        public static string uiPageBegin(string page, string title, string inputParameters = null)
        {
            return $"<page name=\"{page}\">{cEOL}"
                   + "<title><![CDATA[" + title + "]]></title>" + cEOL
                   + "<init method=\"" + uiPageSubTitle(page) + "\""
                   + (string.IsNullOrEmpty(inputParameters) ? string.Empty : " inputParameters=\"" + inputParameters + "\"") + ">"
                   + $"    <controlSubpageReference value=\"#Navigation computed\"/>{cEOL}";
        }

        public static string uiPageEnd()
        {
            return "    </init>" + cEOL
                + "  </page>" + cEOL;
        }

        public static string uiAlertsBegin(int indent = 3)
        {
            return new string(' ', indent) + "<AlertLogic>";
        }

        public static string uiAlertsEnd(int indent = 3)
        {
            return new string(' ', indent) + "</AlertLogic>";
        }

        /// <summary>
        /// With no alerts, an empty alertsReference is written; otherwise the alerts are wrapped in
        /// AlertLogic at indent 3. The result always ends with &lt;/root&gt;.
        /// </summary>
        public static string uiFooter(string alerts = "")
        {
            return "<template name=\"navpanel\"/>"
                   + (string.IsNullOrEmpty(alerts)
                       ? $"<alertsReference value=\"\"/>{cEOL}"
                       : uiAlertsBegin() + alerts + uiAlertsEnd())
                   + "</root>";
        }

        public static string uiControlGroupBegin(int indent = 12)
        {
            return new string(' ', indent) + "<controlGroup>";
        }

        /// <summary>
        /// The visible overloads add a visible attribute bound to the given property; bind never
        /// yields empty, so the attribute is always written.
        /// </summary>
        public static string uiControlGroupBegin(string visible, int indent = 12)
        {
            return new string(' ', indent) + "<controlGroup" + uiVisible(visible) + ">";
        }

        public static string uiButtonGroupBegin(int indent = 15)
        {
            return new string(' ', indent) + "<buttonGroup>";
        }

        public static string uiButtonGroupBegin(string visible, int indent = 15)
        {
            return new string(' ', indent) + "<buttonGroup" + uiVisible(visible) + ">";
        }

        public static string uiButtonGroupEnd(int indent = 15)
        {
            return new string(' ', indent) + "</buttonGroup>";
        }

        public static string uiControlGroupEnd(int indent = 12)
        {
            return new string(' ', indent) + "</controlGroup>";
        }

        /// <summary>
        /// Writes the indent, &lt; and the element name, then a line break, leaving the element
        /// open for uiAttribute lines until uiEndofLine closes it. indent must not be negative here
        /// or in the other indent helpers, since new string rejects negative counts.
        /// </summary>
        public static string uiBeginOfLine(string element, int indent)
        {
            return new string(' ', indent) + "<" + element + cEOL;
        }

        public static string uiBeginOfLine(int indent)
        {
            return new string(' ', indent) ?? string.Empty;
        }

        public static string uiNewLine(int indent)
        {
            return cEOL + new string(' ', indent);
        }

        /// <summary>
        /// With close false only the line break is emitted, leaving the element open for child
        /// content that uiEndElement later closes.
        /// </summary>
        public static string uiEndofLine(bool close = true)
        {
            return (close ? "/>" : string.Empty) + cEOL;
        }

        /// <summary>
        /// Adds no line break after the closing tag.
        /// </summary>
        public static string uiEndElement(string element, int indent)
        {
            return new string(' ', indent) + "</" + element + ">";
        }

        /// <summary>
        /// Central rule of this class: a null or empty value produces no text at all, so the
        /// attribute is omitted. Icon with value x gives Icon="x" followed by CRLF.
        /// </summary>
        public static string uiAttribute(string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return name + "=\"" + value + '"' + cEOL;
        }

        /// <summary>
        /// Always emits, because the binding wraps even an empty property.
        /// </summary>
        public static string uiBound(string name, string property)
        {
            return uiAttribute(name, bind(property));
        }

        /// <summary>
        /// Always emits too, since the cx prefix makes the value non-empty even for a null command.
        /// </summary>
        public static string uiCommand(string name, string command)
        {
            return uiAttribute(name, CPLLCSDKUIX.command(command));
        }

        public static string uiFixedBool(string name, bool value)
        {
            return uiAttribute(name, fixedBool(value));
        }

        /// <summary>
        /// Unlike uiAttribute, writes the id even when it is empty.
        /// </summary>
        public static string uiId(string id)
        {
            return "id=\"" + id + '"' + cEOL;
        }

        /// <summary>
        /// Each helper from here binds one named attribute to a property through uiBound; the
        /// attribute names keep their casing as written, such as Icon against statusIcon.
        /// </summary>
        public static string uiIcon(string property)
        {
            return uiBound("Icon", property);
        }

        public static string uiStatus(string property)
        {
            return uiBound("Sensor", property);
        }

        public static string uiStatusIcon(string property)
        {
            return uiBound("statusIcon", property);
        }

        public static string uiLabel(string property)
        {
            return uiBound("Label", property);
        }

        public static string uiSecondaryLabel(string property)
        {
            return uiBound("SecondaryLabel", property);
        }

        public static string uiValue(string property)
        {
            return uiBound("Value", property);
        }

        public static string uiToggleValue(string property)
        {
            return uiBound("ToggleValue", property);
        }

        public static string uiSliderValue(string property)
        {
            return uiBound("SliderValue", property);
        }

        public static string uiTitle(string property)
        {
            return uiBound("Title", property);
        }

        public static string uiLine1Label(string property)
        {
            return uiBound("Line1Label", property);
        }

        public static string uiLine2Label(string property)
        {
            return uiBound("Line2Label", property);
        }

        public static string uiLine3Label(string property)
        {
            return uiBound("Line3Label", property);
        }

        public static string uiButtonLabel(string property)
        {
            return uiBound("buttonLabel", property);
        }

        public static string uiVisible(string property)
        {
            return uiBound("visible", property);
        }

        public static string uiEnabled(string property)
        {
            return uiBound("isEnabled", property);
        }

        public static string uiFormat(string property)
        {
            return uiBound("Format", property);
        }

        public static string uiRadialValue(string property)
        {
            return uiBound("radialValue", property);
        }

        public static string uiGaugeFillColor(string property)
        {
            return uiBound("GaugeFillColor", property);
        }

        public static string uiErrorText(string property)
        {
            return uiBound("ErrorText", property);
        }

        public static string uiSource(string property)
        {
            return uiBound("Source", property);
        }

        public static string uiMessageLabel(string property)
        {
            return uiBound("messageLabel", property);
        }

        public static string uiProceedButtonLabel(string property)
        {
            return uiBound("proceedButtonLabel", property);
        }

        public static string uiCancelButtonLabel(string property)
        {
            return uiBound("cancelButtonLabel", property);
        }

        /// <summary>
        /// Uses a $popup.items!{...} reference instead of the $busy binding.
        /// </summary>
        public static string uiItemLabel(string subProperty)
        {
            return uiAttribute("itemsLabel", "$popup.items!{" + subProperty + '}');
        }

        /// <summary>
        /// The action helpers all pass through uiCommand, so the command name gains cx.
        /// </summary>
        public static string uiAction(string command)
        {
            return uiCommand("Action", command);
        }

        public static string uiButtonAction(string command)
        {
            return uiCommand("ButtonAction", command);
        }

        public static string uiProceedAction(string command)
        {
            return uiCommand("proceedAction", command);
        }

        public static string uiButtonPressAction(string command)
        {
            return uiCommand("buttonPressAction", command);
        }

        public static string uiDNAVAction(string name, string command)
        {
            return uiCommand(name, command);
        }

        /// <summary>
        /// An empty target yields nothing, since navigate returns it unchanged and uiAttribute
        /// drops it.
        /// </summary>
        public static string uiNavigation(string target)
        {
            return uiAttribute("Navigation", navigate(target));
        }

        /// <summary>
        /// Parameter strings are written verbatim and omitted when empty.
        /// </summary>
        public static string uiActionParameters(string parameters)
        {
            return uiAttribute("paramList", parameters);
        }

        public static string uiNavigationParameters(string parameters)
        {
            return uiAttribute("NavigationParams", parameters);
        }

        public static string uiInputParameters(string parameters)
        {
            return uiAttribute("InputParams", parameters);
        }

        /// <summary>
        /// Removes every zx, the prefix translate adds, wherever it occurs: zxOpen becomes Open.
        /// Null input throws.
        /// </summary>
        public static string cleanIt(string input)
        {
            return input.Replace(CPLLCSDKUIX.translate(string.Empty), string.Empty);
        }

        /// <summary>
        /// Copies the open icon and text, strips zx from the three UI strings and sets active from
        /// hasOpen; closeButton mirrors this with the close settings.
        /// </summary>
        public static CPLLCSDKUIXButton openButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton ()
            {
                icon = settings.iconOpen,
                text = settings.textOpen,
                uiText = cleanIt(settings.uiOpen),
                uiFeedback = cleanIt(settings.uiOpenFeedback),
                uiMoving = cleanIt(settings.uiClosing),
                active = settings.hasOpen
            };
        }

        public static CPLLCSDKUIXButton closeButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton ()
            {
                icon = settings.iconClose,
                text = settings.textClose,
                uiText = cleanIt(settings.uiClose),
                uiFeedback = cleanIt(settings.uiCloseFeedback),
                uiMoving = cleanIt(settings.uiOpening),
                active = settings.hasClose
            };
        }

        /// <summary>
        /// Unlike open and close, active comes from the device's hasStop, and uiStop serves as both
        /// the text and the moving text.
        /// </summary>
        public static CPLLCSDKUIXButton stopButton(
            SOLNOTECBaseDeviceOpenCloseStop device, CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton ()
            {
                icon = settings.iconStop,
                text = settings.textStop,
                uiText = cleanIt(settings.uiStop),
                uiFeedback = cleanIt(settings.uiStopFeedback),
                uiMoving = cleanIt(settings.uiStop),
                active = device.hasStop
            };
        }
    }
}
