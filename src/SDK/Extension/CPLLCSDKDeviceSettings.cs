/*
 * Plain settings an extension fills in to describe itself to the host: extension, device or
 * testing, its licence key and bundle, whether it has actions and events, its UI, title, icons and
 * cover type, and which prompts and defaults apply. hasUi is the only computed member, true once
 * ui is non-empty.
 */
namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// How an extension presents itself to the host, and what it is licensed as.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension;
        public bool isDevice;
        public bool isTesting;

        /// <summary>
        /// A non-empty key makes CPLLCSDKExtensionBase add a licence key field to the
        /// configuration.
        /// </summary>
        public string licenseKey = string.Empty;
        public string licenseBundle = string.Empty;

        public bool hasActions;
        public bool hasEvents;

        public string ui = string.Empty;
        public string uiTitle = string.Empty;
        public string iconOpen = string.Empty;
        public string iconClose = string.Empty;
        public string coverType = string.Empty;

        public bool promptScreen;
        public bool promptPin;
        public bool promptTileOnly;
        public bool promptClick;
        public bool promptFields;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptPolling;
        public bool promptIcons;

        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;

        public bool hasUi => !string.IsNullOrEmpty(ui);
    }
}
