namespace SOLNOTEC.SDK.Extension
{
    /// <summary>A device wrapper that reads its attributes from the device it shows.</summary>
    public interface ICPLLCDevice
    {
        void RetrieveAttributes();
    }

    /// <summary>A device wrapper that an extension hands its host's calls on to.</summary>
    public interface ICPLLCDeviceExtension
    {
        void establishActions();
        void establishEvents();
        void handleInitialization();
        void updateUI();
        void updateUIInitialize();
    }
}
