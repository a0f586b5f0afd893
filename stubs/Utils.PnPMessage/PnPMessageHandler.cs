// Stand-in for the Windows device-change notifications (WM_DEVICECHANGE). It looks at the folder
// named by PNP_DEVICES on a timer of the thread that created it, so arrivals and removals are
// raised on that thread, as the window messages are: adding a device file plugs the device in,
// deleting it unplugs it.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Utils.PnPMessage {
  /// <summary>
  /// Handles a device arrival or removal of an interface class.
  /// </summary>
  public delegate void DeviceChangeDelegate(Guid interfaceGuid, string symbolicLink);

  /// <summary>
  /// Reports the arrivals and removals of the devices of the registered interface classes.
  /// </summary>
  public class PnPMessageHandler {
    private readonly Dictionary<Guid, List<string>> presentDevices = new Dictionary<Guid, List<string>>();
    private readonly Timer timer = new Timer();

    /// <summary>
    /// Occurs when a device of a registered interface class is plugged in.
    /// </summary>
    public event DeviceChangeDelegate DeviceArrival;

    /// <summary>
    /// Occurs when a device of a registered interface class is unplugged.
    /// </summary>
    public event DeviceChangeDelegate DeviceRemoval;

    public PnPMessageHandler() {
      timer.Interval = 200;
      timer.Tick += delegate { Poll(); };
      timer.Start();
    }

    /// <summary>
    /// Reports the arrivals and removals of the devices of this interface class from now on.
    /// </summary>
    public void RegisterInterface(Guid interfaceGuid) {
      if (!presentDevices.ContainsKey(interfaceGuid)) {
        presentDevices.Add(interfaceGuid, SymbolicLink.GetSymbolicLinks(interfaceGuid));
      }
    }

    private void Poll() {
      foreach (Guid interfaceGuid in new List<Guid>(presentDevices.Keys)) {
        List<string> before = presentDevices[interfaceGuid];
        List<string> now = SymbolicLink.GetSymbolicLinks(interfaceGuid);
        presentDevices[interfaceGuid] = now;
        foreach (string link in before) {
          if (!now.Contains(link) && DeviceRemoval != null) {
            DeviceRemoval(interfaceGuid, link);
          }
        }
        foreach (string link in now) {
          if (!before.Contains(link) && DeviceArrival != null) {
            DeviceArrival(interfaceGuid, link);
          }
        }
      }
    }
  }
}
