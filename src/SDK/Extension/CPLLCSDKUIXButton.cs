/*
 * Holds the data for one UI button, such as those built by openButton, closeButton and stopButton
 * in CPLLCSDKUIX. That data is an icon and text, the uiText, uiFeedback and uiMoving strings, an
 * active flag, and switches and parameters for action, navigation, status icon and attributes.
 * Every string starts empty rather than null, and every property is a plain get and set with no
 * checks.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKUIXButton
    {
        private int _index;
        private string _id = string.Empty;
        private string _icon = string.Empty;
        private string _text = string.Empty;
        private string _uiText = string.Empty;
        private string _uiFeedback = string.Empty;
        private string _uiMoving = string.Empty;
        private bool _active;
        /// <summary>
        /// The only flag that defaults to true; a new button has an action unless this is cleared.
        /// </summary>
        private bool _hasAction = true;
        private string _actionParameters = string.Empty;
        private bool _hasNavigation;
        private string _navigation = string.Empty;
        private string _navigationParameters = string.Empty;
        private bool _noAttributes;
        private bool _hasStatusIcon;
        public CPLLCSDKUIXButton()
        {
        }

        public int index 
        {
            get => _index;
            set => _index = value;
        }

        public string id 
        {
            get => _id;
            set => _id = value;
        }

        public string icon 
        {
            get => _icon;
            set => _icon = value;
        }

        public string text 
        {
            get => _text;
            set => _text = value;
        }

        public string uiText 
        {
            get => _uiText;
            set => _uiText = value;
        }

        public string uiFeedback 
        {
            get => _uiFeedback;
            set => _uiFeedback = value;
        }

        public string uiMoving 
        {
            get => _uiMoving;
            set => _uiMoving = value;
        }

        public bool active 
        {
            get => _active;
            set => _active = value;
        }

        public bool hasAction 
        {
            get => _hasAction;
            set => _hasAction = value;
        }

        public string actionParameters 
        {
            get => _actionParameters;
            set => _actionParameters = value;
        }

        public bool hasNavigation 
        {
            get => _hasNavigation;
            set => _hasNavigation = value;
        }

        public string navigation 
        {
            get => _navigation;
            set => _navigation = value;
        }

        public string navigationParameters 
        {
            get => _navigationParameters;
            set => _navigationParameters = value;
        }

        public bool noAttributes 
        {
            get => _noAttributes;
            set => _noAttributes = value;
        }

        public bool hasStatusIcon 
        {
            get => _hasStatusIcon;
            set => _hasStatusIcon = value;
        }

        /// <summary>
        /// Compact one-line form for logging; the UI strings and parameter fields are left out, and
        /// empty strings show as adjacent spaces.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4} {5} {6}", index, id, icon, text, active, navigation, hasAction);
        }
    }
}
