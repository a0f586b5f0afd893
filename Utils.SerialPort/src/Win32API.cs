/*
 * Declares the kernel32 imports and constants with which the serial port code drives the serial
 * driver directly. A handle comes from CreateFile, and the driver is set and queried through
 * DeviceIoControl with the IOCTL_SERIAL_* codes. Data moves through ReadFile and WriteFile, and
 * CloseHandle releases the handle. On a handle opened with FILE_FLAG_OVERLAPPED these calls take
 * the address of an unmanaged OVERLAPPED and may return before the work is done;
 * GetOverlappedResult then collects the byte count and CancelIo abandons pending work. Every
 * import sets the last error for Marshal.GetLastWin32Error, and the int results mean success when
 * nonzero.
 */
using System;
using System.Runtime.InteropServices;

namespace Utils.SerialPort {
  /// <summary>
  /// The kernel32 functions used to access the serial port driver.
  /// </summary>
  /// <remarks>
  /// The library is named without its extension, so the same imports find kernel32.dll on Windows
  /// and a libkernel32.so beside this assembly elsewhere.
  /// </remarks>
  internal static class Win32API {
    /// <summary>
    /// Returns the port handle, or -1 (INVALID_HANDLE_VALUE) on failure rather than 0.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern nint CreateFile(string fileName, NativeAccessMode desiredAccess, 
      NativeAccessMode shareMode, IntPtr securityAttributes, NativeCreationDisposition creationDisposition, 
      NativeFileFlag flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern int CloseHandle(nint handle);

    /// <summary>
    /// For codes that take no data, such as IOCTL_SERIAL_SET_DTR, pass IntPtr.Zero with size 0;
    /// bytesReturned tells how much output the driver wrote.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, IntPtr inBuffer, int inBufferSize, 
      IntPtr outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    /// <summary>
    /// Carries one 32-bit value each way, as the wait mask, purge and DTR/RTS codes need; both
    /// sizes are then 4.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, ref uint inBuffer, int inBufferSize, 
      ref uint outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    /// <summary>
    /// This and the overloads below pass a sequential class as a pointer: [In] copies its fields to
    /// native memory before the call and [In, Out] copies the result back afterwards. The sizes are
    /// the structure's, for example 4 bytes for SERIAL_BAUD_RATE and 3 for SERIAL_LINE_CONTROL.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_BAUD_RATE inBuffer, int inBufferSize, 
      [In, Out] SERIAL_BAUD_RATE outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_LINE_CONTROL inBuffer, int inBufferSize, 
      [In, Out] SERIAL_LINE_CONTROL outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_HANDFLOW inBuffer, int inBufferSize, 
      [In, Out] SERIAL_HANDFLOW outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_TIMEOUTS inBuffer, int inBufferSize, 
      [In, Out] SERIAL_TIMEOUTS outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_CHARS inBuffer, int inBufferSize, 
      [In, Out] SERIAL_CHARS outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_QUEUE_SIZE inBuffer, int inBufferSize, 
      [In, Out] SERIAL_QUEUE_SIZE outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    /// <summary>
    /// The two U1 booleans make the marshaled structure 18 bytes of fields, padded to 20.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_STATUS inBuffer, int inBufferSize, 
      [In, Out] SERIAL_STATUS outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern int DeviceIoControl(nint device, uint ioControlCode, [In] SERIAL_COMMPROP inBuffer, int inBufferSize, 
      [In, Out] SERIAL_COMMPROP outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    /// <summary>
    /// With an OVERLAPPED on an overlapped handle, a zero return with ERROR_IO_PENDING means the
    /// read was queued, and numberOfBytesRead counts only a read that finished at once. That is why
    /// SerialPortTransfer keeps BytesTransferred for the synchronous case.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int ReadFile(nint file, nint buffer, int numberOfBytesToRead, 
      out int numberOfBytesRead, nint overlapped);

    /// <summary>
    /// The buffer address must stay valid until the write completes, which the pinned GCHandle of
    /// SerialPortTransfer provides.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int WriteFile(nint file, nint buffer, int numberOfBytesToWrite, 
      out int numberOfBytesWritten, nint overlapped);

    /// <summary>
    /// With wait true it blocks until the event that OVERLAPPED.Initialize put in hEvent is
    /// signaled; with false it fails with ERROR_IO_INCOMPLETE while the operation is still pending.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int GetOverlappedResult(nint file, nint overlapped, out int numberOfBytesTransferred, bool wait);

    /// <summary>
    /// Cancels the pending I/O that the calling thread issued on the handle. Cancelled operations
    /// still complete, with ERROR_OPERATION_ABORTED, so their OVERLAPPED and buffers must live
    /// until then.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int CancelIo(nint file);
  }

  /// <summary>
  /// Access rights and share modes of CreateFile.
  /// </summary>
  [Flags]
  internal enum NativeAccessMode : uint {
    /// <summary>
    /// As the share mode, 0 makes any other open of the port fail while this handle is open.
    /// </summary>
    NoAccess = 0,
    /// <summary>
    /// Combined with GENERIC_READ for a handle that both reads and writes.
    /// </summary>
    GENERIC_WRITE = 0x40000000,
    GENERIC_READ = 0x80000000
  }

  /// <summary>
  /// The actions of CreateFile on files that exist or do not exist.
  /// </summary>
  internal enum NativeCreationDisposition : uint {
    /// <summary>
    /// Opens only a device that exists; the call fails instead of creating anything.
    /// </summary>
    OPEN_EXISTING = 3
  }

  /// <summary>
  /// File flags of CreateFile.
  /// </summary>
  [Flags]
  internal enum NativeFileFlag : uint {
    /// <summary>
    /// Makes ReadFile, WriteFile and DeviceIoControl on the handle asynchronous, each needing an
    /// OVERLAPPED with its own event.
    /// </summary>
    FILE_FLAG_OVERLAPPED = 0x40000000
  }

  /// <summary>
  /// The serial port device control codes: CTL_CODE(FILE_DEVICE_SERIAL_PORT, function, METHOD_BUFFERED, FILE_ANY_ACCESS).
  /// </summary>
  internal enum NativeDeviceIoId : uint {
    /// <summary>
    /// Worked example: 0x1b0004 = (0x1b &lt;&lt; 16) | (1 &lt;&lt; 2) | 0, which is function 1 with
    /// METHOD_BUFFERED and FILE_ANY_ACCESS both 0; each next function adds 4, so 0x1b0008 is
    /// function 2.
    /// </summary>
    IOCTL_SERIAL_SET_BAUD_RATE = 0x1b0004,
    IOCTL_SERIAL_SET_QUEUE_SIZE = 0x1b0008,
    IOCTL_SERIAL_SET_LINE_CONTROL = 0x1b000c,
    IOCTL_SERIAL_SET_TIMEOUTS = 0x1b001c,
    IOCTL_SERIAL_GET_TIMEOUTS = 0x1b0020,
    IOCTL_SERIAL_SET_DTR = 0x1b0024,
    IOCTL_SERIAL_CLR_DTR = 0x1b0028,
    IOCTL_SERIAL_SET_RTS = 0x1b0030,
    IOCTL_SERIAL_CLR_RTS = 0x1b0034,
    /// <summary>
    /// The mask set here picks the EV_* bits on which IOCTL_SERIAL_WAIT_ON_MASK completes; setting
    /// a new mask also ends a wait that is pending.
    /// </summary>
    IOCTL_SERIAL_SET_WAIT_MASK = 0x1b0044,
    IOCTL_SERIAL_WAIT_ON_MASK = 0x1b0048,
    IOCTL_SERIAL_PURGE = 0x1b004c,
    IOCTL_SERIAL_GET_BAUD_RATE = 0x1b0050,
    IOCTL_SERIAL_GET_LINE_CONTROL = 0x1b0054,
    IOCTL_SERIAL_GET_CHARS = 0x1b0058,
    IOCTL_SERIAL_SET_CHARS = 0x1b005c,
    IOCTL_SERIAL_GET_HANDFLOW = 0x1b0060,
    IOCTL_SERIAL_SET_HANDFLOW = 0x1b0064,
    IOCTL_SERIAL_GET_MODEMSTATUS = 0x1b0068,
    IOCTL_SERIAL_GET_COMMSTATUS = 0x1b006c,
    IOCTL_SERIAL_GET_PROPERTIES = 0x1b0074,
    IOCTL_SERIAL_GET_DTRRTS = 0x1b0078
  }

  /// <summary>
  /// The events reported by IOCTL_SERIAL_WAIT_ON_MASK (EV_*).
  /// </summary>
  internal static class NativeEvent {
    /// <summary>
    /// These bits equal those of SerialEvent, and EV_CTS, EV_DSR, EV_RLSD, EV_BREAK and EV_RING
    /// equal SerialPinChange's CTSChanged, DSRChanged, CDChanged, Break and Ring, so a reported
    /// mask can be masked and cast to either enum.
    /// </summary>
    public const uint EV_RXCHAR = 0x0001;
    public const uint EV_RXFLAG = 0x0002;
    public const uint EV_CTS = 0x0008;
    public const uint EV_DSR = 0x0010;
    public const uint EV_RLSD = 0x0020;
    public const uint EV_BREAK = 0x0040;
    public const uint EV_ERR = 0x0080;
    public const uint EV_RING = 0x0100;
  }

  /// <summary>
  /// The line states returned by IOCTL_SERIAL_GET_DTRRTS and IOCTL_SERIAL_GET_MODEMSTATUS.
  /// </summary>
  internal static class NativeMsCtlCode {
    /// <summary>
    /// DTR and RTS are output lines read through IOCTL_SERIAL_GET_DTRRTS, while the upper four bits
    /// are input lines from IOCTL_SERIAL_GET_MODEMSTATUS; a line is on when its bit is set in the
    /// returned uint.
    /// </summary>
    public const uint SERIAL_DTR_STATE = 0x01;
    public const uint SERIAL_RTS_STATE = 0x02;
    public const uint SERIAL_CTS_STATE = 0x10;
    public const uint SERIAL_DSR_STATE = 0x20;
    public const uint SERIAL_RI_STATE = 0x40;
    public const uint SERIAL_DCD_STATE = 0x80;
  }

  /// <summary>
  /// The actions of IOCTL_SERIAL_PURGE.
  /// </summary>
  internal static class NativePurgeAction {
    /// <summary>
    /// The abort bits end pending writes or reads and the clear bits empty the driver's queues;
    /// they can be combined, so 0x0F does all four.
    /// </summary>
    public const uint SERIAL_PURGE_TXABORT = 0x01;
    public const uint SERIAL_PURGE_RXABORT = 0x02;
    public const uint SERIAL_PURGE_TXCLEAR = 0x04;
    public const uint SERIAL_PURGE_RXCLEAR = 0x08;
  }
}
