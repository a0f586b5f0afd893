using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Utils.AsyncronousIO {
  /// <summary>
  /// Owns an unmanaged Win32 OVERLAPPED structure, which stays at the same address until it is disposed.
  /// </summary>
  public class OVERLAPPED : IDisposable {
    // Internal, InternalHigh, the 8-byte offset union, then hEvent.
    private static readonly int eventOffset = 2 * IntPtr.Size + 8;
    private static readonly int size = eventOffset + IntPtr.Size;

    private nint unmanagedPointer = Marshal.AllocHGlobal(size);

    /// <summary>
    /// Gets the address of the unmanaged OVERLAPPED structure.
    /// </summary>
    public nint UnmanagedPointer {
      get {
        return unmanagedPointer;
      }
    }

    /// <summary>
    /// Gets whether the I/O operation started with this structure is still pending, that is
    /// whether its Internal member holds STATUS_PENDING.
    /// </summary>
    public bool IsPending {
      get {
        return Marshal.ReadIntPtr(unmanagedPointer) == (nint) 0x103;
      }
    }

    /// <summary>
    /// Clears the structure and sets the event that is signaled when the operation completes.
    /// </summary>
    /// <param name="completionEvent">
    /// The event to be set by the system when the I/O operation completes.
    /// </param>
    public void Initialize(EventWaitHandle completionEvent) {
      for (int offset = 0; offset < eventOffset; offset += 4) {
        Marshal.WriteInt32(unmanagedPointer, offset, 0);
      }
      Marshal.WriteIntPtr(unmanagedPointer, eventOffset, completionEvent.SafeWaitHandle.DangerousGetHandle());
    }

    /// <summary>
    /// Frees the unmanaged structure.
    /// </summary>
    public void Dispose() {
      if (unmanagedPointer != 0) {
        Marshal.FreeHGlobal(unmanagedPointer);
        unmanagedPointer = 0;
      }
    }
  }
}
