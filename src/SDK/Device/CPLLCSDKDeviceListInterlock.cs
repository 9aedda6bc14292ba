/*
 * Makes the base button list use an interlocked UI list, exposing its current entry and mode
 * switch and logging each call to the console.
 */
namespace SOLNOTEC.SDK.Device
{
  public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
  {
    public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
    {

    }
    protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
    {
      onConsole?.Invoke(string.Format("new list from {0} for {1} with {2} items", getDevice().Name, item, number));
      return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(getOwner(), getSettings().coverType, 100, item, number);
    }
    /// <summary>
    /// Yields an empty string if _list is not an interlock list or Current is null.
    /// </summary>
    public string Current { get { return (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }
    /// <summary>
    /// Logs even when _list is not an interlock list and the mode is ignored.
    /// </summary>
    public void setMode(string mode) { onConsole?.Invoke("setMode from " + getDevice().Name + " for " + mode); (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode); }
  }
}
