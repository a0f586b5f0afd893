using System;
using System.Runtime.InteropServices;
using System.Threading;

using Utils.AsyncronousIO;

namespace Utils.SerialPort {
  /// <summary>
  /// Represents an asynchronous read or write operation on a serial port.
  /// </summary>
  public class SerialPortTransfer : IAsyncResult, IDisposable {
    private SerialPort serialPort;
    private bool isRead;
    private object asyncState;
    private ManualResetEvent completionEvent = new ManualResetEvent(false);
    private OVERLAPPED overlapped = new OVERLAPPED();
    private GCHandle bufferHandle;
    private int isEndReadWriteCalled = 0;
    private int isDisposed = 0;

    /// <summary>
    /// Creates the transfer with its OVERLAPPED structure and completion event.
    /// </summary>
    /// <param name="serialPort">The serial port that started the operation.</param>
    /// <param name="isRead">True for a read, false for a write.</param>
    /// <param name="state">The user-provided state object.</param>
    internal SerialPortTransfer(SerialPort serialPort, bool isRead, object state) {
      this.serialPort = serialPort;
      this.isRead = isRead;
      asyncState = state;
      overlapped.Initialize(completionEvent);
    }

    /// <summary>
    /// Gets the serial port that started the operation.
    /// </summary>
    public SerialPort SerialPort {
      get {
        return serialPort;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the operation is a read.
    /// </summary>
    public bool IsRead {
      get {
        return isRead;
      }
    }

    /// <summary>
    /// Gets the user-provided state object.
    /// </summary>
    public object AsyncState {
      get {
        return asyncState;
      }
    }

    /// <summary>
    /// Gets the event that is set when the operation completes.
    /// </summary>
    public WaitHandle AsyncWaitHandle {
      get {
        return completionEvent;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the operation completed when it was started.
    /// </summary>
    public bool CompletedSynchronously { get; internal set; }

    /// <summary>
    /// Gets a value indicating whether the operation has completed.
    /// </summary>
    public bool IsCompleted { get; internal set; }

    /// <summary>
    /// The number of bytes transferred by an operation that completed synchronously.
    /// </summary>
    internal int BytesTransferred { get; set; }

    /// <summary>
    /// The address of the unmanaged OVERLAPPED structure of the operation.
    /// </summary>
    internal nint Overlapped {
      get {
        return overlapped.UnmanagedPointer;
      }
    }

    /// <summary>
    /// Pins the buffer until the transfer is disposed.
    /// </summary>
    /// <returns>The address of the byte at <paramref name="offset"/>.</returns>
    internal nint LockAndGetPointer(byte[] buffer, int offset) {
      bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
      return Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset);
    }

    /// <summary>
    /// Marks the transfer as ended.
    /// </summary>
    /// <returns>False the first time it is called, true afterwards.</returns>
    internal bool IsEndReadWriteCalled() {
      return Interlocked.Exchange(ref isEndReadWriteCalled, 1) != 0;
    }

    /// <summary>
    /// Unpins the buffer and releases the OVERLAPPED structure and the event. Only the first call releases them.
    /// </summary>
    public void Dispose() {
      if (Interlocked.Exchange(ref isDisposed, 1) == 0) {
        if (bufferHandle.IsAllocated) {
          bufferHandle.Free();
        }
        overlapped.Dispose();
        completionEvent.Close();
      }
    }
  }
}
