using System;
using System.IO;

using Xunit;

// PNP_DEVICES is one variable for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
  /// <summary>
  /// A temporary PNP_DEVICES folder: each file in it is a plugged device.
  /// </summary>
  sealed class DeviceFolder : IDisposable {
    public const string SerialInterface = "Interface={86e0d1e0-8089-11d0-9ce4-08003e301f73}";
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public DeviceFolder() {
      Directory.CreateDirectory(folder);
      Environment.SetEnvironmentVariable("PNP_DEVICES", folder);
    }

    public void Plug(string name, params string[] lines) {
      File.WriteAllLines(Path.Combine(folder, name), lines);
    }

    public void Unplug(string name) {
      File.Delete(Path.Combine(folder, name));
    }

    public void Dispose() {
      Directory.Delete(folder, true);
    }
  }
}
