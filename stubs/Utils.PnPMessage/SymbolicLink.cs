// Stand-in for the Windows device enumeration (SetupDi and the device registry keys).
// A device is a text file in the folder named by the environment variable PNP_DEVICES, with
// Name=Value lines; its line Interface={guid} names its device interface class. The symbolic link
// of a device is the full path of its file.
using System;
using System.Collections.Generic;
using System.IO;

namespace Utils.PnPMessage {
  /// <summary>
  /// Finds the present devices of an interface class and reads their values.
  /// </summary>
  public static class SymbolicLink {
    /// <summary>
    /// Lists the symbolic links of the present devices of an interface class.
    /// </summary>
    public static List<string> GetSymbolicLinks(Guid interfaceGuid) {
      List<string> links = new List<string>();
      string folder = Environment.GetEnvironmentVariable("PNP_DEVICES");
      if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) {
        return links;
      }
      string[] files = Directory.GetFiles(folder);
      Array.Sort(files, StringComparer.Ordinal);
      foreach (string file in files) {
        string value = ReadValue(file, "Interface");
        Guid guid;
        if (value != null && Guid.TryParse(value, out guid) && guid == interfaceGuid) {
          links.Add(Path.GetFullPath(file));
        }
      }
      return links;
    }

    /// <summary>
    /// Reads a value of a device; the stand-in keeps all values of a device in one list, so
    /// <paramref name="subKey"/> is not used. Returns null when the device or the value is missing.
    /// </summary>
    public static object GetDeviceRegistryValue(string symbolicLink, string subKey, string valueName) {
      return ReadValue(symbolicLink, valueName);
    }

    internal static string ReadValue(string file, string name) {
      try {
        foreach (string line in File.ReadAllLines(file)) {
          int separator = line.IndexOf('=');
          if (separator > 0 && line.Substring(0, separator).Trim() == name) {
            return line.Substring(separator + 1).Trim();
          }
        }
      }
      catch (IOException) {
      }
      catch (UnauthorizedAccessException) {
      }
      return null;
    }
  }
}
