using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

using Utils.AsyncronousIO;
using Utils.PnPMessage;

namespace Utils.SerialPort {
  ///<summary>
  /// This class represents the serial port.
  /// </summary>
  public class SerialPort : IDisposable {
    /// <summary>
    /// event occurs when bytes are received in the RX buffer
    /// </summary>
    public event SerialDataReceivedEventHandler DataReceived;

    /// <summary>
    /// event occures when an error of the serial port is detected
    /// </summary>
    public event SerialErrorReceivedEventHandler ErrorReceived;

    /// <summary>
    ///  event occures on a change of a state of the serial port pins
    /// </summary>
    public event SerialPinChangedEventHandler PinChanged;

    // Handle to the serial port object.
    private nint serialPortHandle = (nint) (-1);

    // Thread used for handling serial port events.
    private Thread eventThread;

    // This event is set to terminate the eventThread.
    private ManualResetEvent evKillEventThread = new ManualResetEvent(false);

    // lock object for thread
    private object threadLockObject = new object();

    // Is the serial port object open?
    private bool isOpened = false;

    // Is the serial port object disposed?
    private int isDisposed = 0;

    // Used for posting callback notifications to the right context (e.g. GUI)
    private SynchronizationContext synchronizationContext;

    // Caches the serial errors which occurred since the last poll of the serial port status.
    private SerialError serialPortErrors = SerialError.None;

    // Defines the treshold of the bytes in the RX buffer to fire a SerialDataReceived event
    private int receivedBytesTreshold = 1;

    /// <summary>
    /// Gets a value indicating whether the serial port is open.
    /// </summary>
    public bool IsOpened {
      get {
        return isOpened;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the serial port object is disposed.
    /// </summary>
    public bool IsDisposed {
      get {
        return isDisposed != 0;
      }
    }

    /// <summary>
    /// Gets or sets the minimal number of bytes in the RX buffer that fires the DataReceived event.
    /// </summary>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The value of the property is set for a value which is not positive.
    /// </exception>
    public int ReceivedBytesTreshold {
      get {
        return receivedBytesTreshold;
      }
      set {
        // Zero or negative values are rejected, since a threshold below 1 would raise DataReceived
        // for an empty queue.
        if (value <= 0) {
          throw new ArgumentOutOfRangeException("ReceivedByteTreshold");
        }
        // The event thread reads this value under the same lock on every receive event.
        lock (threadLockObject) {
          receivedBytesTreshold = value;
        }
      }
    }

    /// <summary>
    /// Instantiate the SerialPort object: open the specified serial port and start 
    /// the thread for event monitoring.
    /// </summary>
    /// <param name="portName">
    /// The name of the serial port to open. The name of the serial port can be obtained 
    /// by calling the static method <see cref="GetPortNames"/>.
    /// </param>
    /// <exception cref="System.ArgumentNullException">
    /// The <paramref name="portName"/> parameter is null.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occurred while opening the serial port.
    /// </exception>
    /// <exception cref="System.Exception">
    /// Some other exception prevented the method from returning successfully (e.g. TypeInitializationException, 
    /// OutOfMemoryException, ThreadStartException).
    /// </exception>
    public SerialPort(string portName) {
      if (portName == null) {
        throw new ArgumentNullException("portName");
      }
      // The context of the constructing thread is captured once. All events and async callbacks
      // are later posted to it, or, when it is null, raised on the event thread or the thread
      // pool.
      synchronizationContext = SynchronizationContext.Current;
      try {
        // The device namespace prefix is added here, so callers pass bare names as returned by
        // GetPortNames. The handle is opened with FILE_FLAG_OVERLAPPED, so every read, write and
        // IOCTL on it must supply an OVERLAPPED.
        serialPortHandle = Win32API.CreateFile(@"\\.\" + portName,
          NativeAccessMode.GENERIC_READ | NativeAccessMode.GENERIC_WRITE, NativeAccessMode.NoAccess, 
          IntPtr.Zero, NativeCreationDisposition.OPEN_EXISTING, NativeFileFlag.FILE_FLAG_OVERLAPPED, 
          IntPtr.Zero);
        // -1 is the invalid-handle value returned by CreateFile on failure. The field starts with
        // it, so the cleanup code can tell whether a handle was ever opened.
        if (serialPortHandle == (nint) (-1)) {
          // An error occurred while opening the serial port.
          throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open the serial port.");
        }
        // isOpened must be true before the event thread starts, since every helper the thread
        // calls checks it.
        isOpened = true;
        eventThread = new Thread(EventThreadProc);
        eventThread.IsBackground = true;
        eventThread.Start();
      }
      catch (Exception e) {
        // If the thread could not start, the handle is closed here. isDisposed is set to 1 so a
        // later Dispose or the finalizer does not close it again.
        if (serialPortHandle != (nint) (-1)) {
          Win32API.CloseHandle(serialPortHandle);
          isOpened = false;
          isDisposed = 1;
        }
        throw e;
      }
    }

    /// <summary>
    /// Instantiate the SerialPort object: open the specified serial port with the specified values
    /// for baud rate, line control, and flow control. Create and start the thread for event 
    /// monitoring.
    /// </summary>
    /// <param name="portName">
    /// The name of the serial port to open. The name of the serial port can be obtained 
    /// by calling the static method <see cref="GetPortNames"/>.
    /// </param>
    /// <param name="baudRate">
    /// The value for the baud (transmit) rate for the communication, expressed in bits per second. 
    /// This value must be positive.
    /// </param>
    /// <param name="lineCoding">
    /// The line coding is composed of the data bits, parity, and number of stop bits.
    /// </param>
    /// <param name="handflow">
    /// The flow control setting.
    /// </param>
    /// <exception cref="System.ArgumentNullException">
    /// The <paramref name="portName"/> parameter is null.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occurred while opening the serial port.
    /// </exception>
    /// <exception cref="System.Exception">
    /// Some other exception prevented the method from returning successfully (e.g. TypeInitializationException, 
    /// OutOfMemoryException, ThreadStartException).
    /// </exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The value for <paramref name="baudRate"/> is not positive.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occurred while querying or setting the state of the serial port.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public SerialPort(string portName, int baudRate, SERIAL_LINE_CONTROL lineCoding, SERIAL_HANDFLOW handflow) {
      if (portName == null) {
        throw new ArgumentNullException("portName");
      }
      synchronizationContext = SynchronizationContext.Current;
      try {
        serialPortHandle = Win32API.CreateFile(@"\\.\" + portName,
          NativeAccessMode.GENERIC_READ | NativeAccessMode.GENERIC_WRITE, NativeAccessMode.NoAccess, 
          IntPtr.Zero, NativeCreationDisposition.OPEN_EXISTING, NativeFileFlag.FILE_FLAG_OVERLAPPED, 
          IntPtr.Zero);
        if (serialPortHandle == (nint) (-1)) {
          throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open the serial port.");
        }
        // isOpened is set before the settings below, because their setters refuse to run on a port
        // that is not marked open.
        isOpened = true;
        // The settings are applied before the event thread starts. A failure in any of them closes
        // the handle through the catch below, and no thread is left running.
        this.BaudRate = baudRate;
        this.LineCoding = lineCoding;
        this.Handflow = handflow;
        eventThread = new Thread(EventThreadProc);
        eventThread.IsBackground = true;
        eventThread.Start();
      }
      catch (Exception e) {
        if (serialPortHandle != (nint) (-1)) {
          Win32API.CloseHandle(serialPortHandle);
          isOpened = false;
          isDisposed = 1;
        }
        throw e;
      }
    }

    /// <summary>
    /// The destructor.
    /// </summary>
    /// <remarks>
    /// Disposes a managed and unmanaged objects.
    /// </remarks>
    ~SerialPort() {
      // Only the native handle is released from the finalizer; see Dispose(bool).
      Dispose(false);
    }

    void IDisposable.Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Retrieves the names of the serial ports on the computer.
    /// </summary>
    /// <returns>
    /// an array of type <see cref="System.String"/> that contains the names of the 
    /// serial ports on the computer.
    /// </returns>
    public static string[] GetPortNames() {
      // The interface GUID is passed as given. Each symbolic link found is resolved to the
      // PortName registry value of its device.
      Guid guid = new Guid("{86e0d1e0-8089-11d0-9ce4-08003e301f73}");
      List<string> symLinks = SymbolicLink.GetSymbolicLinks(guid);
      string[] portName = new string[symLinks.Count];
      for (int i = 0; i < symLinks.Count; ++i) {
        object complName = SymbolicLink.GetDeviceRegistryValue(symLinks[i], @"Device Parameters", "PortName");
        // A registry value that is missing or not a string leaves a null entry, so the array
        // length always matches the number of links found.
        portName[i] = complName as string;
      }
      // An empty array is returned as is when no ports are found; null entries, if any, sort
      // before all names.
      if (portName.Length > 0) {
        // sorts the array of port names in place, i.e. modifies the existing array
        Array.Sort(portName);
      }
      return portName;
    }

    /// <summary>
    /// Closes the serial port.
    /// </summary>
    public void Close() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// This method can be overridden in derived classes but the base
    /// implementation should always be called.
    /// </summary>
    /// <remarks>
    /// Disposes a managed and unmanaged objects.
    /// </remarks>
    /// <param name="disposing">
    /// The value true is passed from the Close and Dispose methods and the value false 
    /// from the destructor. Only the first call disposes the object.
    /// </param>
    protected virtual void Dispose(bool disposing) {
      // In case of multiple calls from different threads only the first one
      // will execute the disposal code.
      if (Interlocked.Exchange(ref isDisposed, 1) == 0) {
        // Managed objects such as the thread and the wait handles are only touched when called
        // from Close or Dispose. From the finalizer they may already have been finalized, so that
        // path only closes the native handle.
        if (disposing) {
          // stop the thread for event monitoring
          OVERLAPPED overlapped = null;
          ManualResetEvent overlappedResetEvent = null;
          try {
            if (eventThread != null) {
              if (eventThread.IsAlive) {
                // The kill event is set before the abort so a thread blocked in WaitAny on that
                // event wakes up. Join then waits for its finally block, which cancels pending I/O
                // and frees its OVERLAPPED, before this method closes the handle.
                evKillEventThread.Set();
                eventThread.Abort();
                eventThread.Join();
              }
            }
            // Closing the kill event is safe only after Join, once no thread can still wait on it.
            evKillEventThread.Close();

            // clear input and output buffers
            overlapped = new OVERLAPPED();
            overlappedResetEvent = new ManualResetEvent(false);
            uint flags = 0x0f;
            // This purge runs after the event thread has stopped and before the handle is closed.
            // It uses the low-level overload directly, with its own OVERLAPPED and a single-event
            // array. The flags 0x0f abort and clear both directions.
            DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_PURGE, ref flags, true, overlapped, new EventWaitHandle[] { overlappedResetEvent }, 0, "Unable to execute the purge operation.");
          }
          catch (System.Exception) {
            // Even if an exception has occurred, the serial port has to be closed, the unmanaged data released etc.
          }
          finally {
            if (overlapped != null) {
              overlapped.Dispose();
            }
            if (overlappedResetEvent != null) {
              overlappedResetEvent.Close();
            }
          }
        }
        // Close the serial port.
        if (serialPortHandle != (nint) (-1)) {
          // isOpened is cleared before the handle is closed, so completion callbacks and event
          // dispatchers that check it stop touching the port. The handle is then set to -1 so no
          // later path closes it a second time.
          isOpened = false;
          Win32API.CloseHandle(serialPortHandle);
          serialPortHandle = (nint) (-1);
        }
      }
    }

    #region Control values accessors

    /// <summary>
    /// Gets or sets the baud rate, i.e the number of bits per second transmitted. 
    /// </summary>
    /// <value>
    /// Baud rate in bits per second. The value must be positive.
    /// </value>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The value of the property is set for a value which is not positive.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occurred while setting the baud rate.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int BaudRate {
      get {
        // 9600 is only the starting value of the request structure; a successful query always
        // overwrites it.
        int baudRate = 9600;
        DeviceIoControlBaudRate(ref baudRate, false, "Unable to query the baud rate.");
        return baudRate;
      }
      set {
        if (value <= 0) {
          throw new ArgumentOutOfRangeException("BaudRate");
        }
        DeviceIoControlBaudRate(ref value, true, "Unable to set the baud rate.");
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method with the IOCTL_SERIAL_SET_BAUD_RATE 
    /// or IOCTL_SERIAL_GET_BAUD_RATE device control code.
    /// </summary>
    /// <param name="baudRate">
    /// The baud rate to set (if the <paramref name="set"/> parameter is true) or 
    /// the baud rate queried when the call returns.
    /// </param>
    /// <param name="set">
    /// If true, this method sets the baud rate with the value provided by the 
    /// <paramref name="baudRate"/> parameter. Otherwise, the baud rate value is queried 
    /// and returned by the <paramref name="baudRate"/> parameter.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the baud rate.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlBaudRate(ref int baudRate, bool set, string exceptionMsg) {
      // Every helper checks both flags, because a port that failed to open has isDisposed set
      // while isOpened is false.
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        SERIAL_BAUD_RATE baudRateMsg = new SERIAL_BAUD_RATE();
        baudRateMsg.BaudRate = baudRate;
        uint ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_GET_BAUD_RATE;
        if (set) {
          ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_BAUD_RATE;
        }
        // The same structure is used for input and output. A set sends it to the driver and a get
        // receives the result into it.
        success = Win32API.DeviceIoControl(serialPortHandle, ioctlCode, baudRateMsg, 
          Marshal.SizeOf(baudRateMsg), baudRateMsg, Marshal.SizeOf(baudRateMsg), out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          // Error 997 means the request was queued. The code then waits on the event and takes the
          // final status from GetOverlappedResult; any other error fails at once.
          if (lastWin32Error != 997) {
            // The IO operation failed, and not with the ERROR_IO_PENDING error.
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        // A query is valid only if the driver returned the full structure size. A set is judged
        // only by success.
        if (success == 0 || (!set && retVal != Marshal.SizeOf(baudRateMsg))) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
        if (!set) {
          // The caller's value is changed only after a successful query, so on failure the ref
          // argument is left untouched.
          baudRate = baudRateMsg.BaudRate;
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    /// <summary>
    /// Gets or sets the Line Control.
    /// </summary>
    /// <value>
    /// The data field must be set with valid byte size. 
    /// All the other parameters except that one can be set to SERIAL_LCR_DEFAULT value.
    /// </value>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while reading or setting the line control.
    /// </exception>
    public SERIAL_LINE_CONTROL LineCoding {
      get {
        SERIAL_LINE_CONTROL lineCoding = new SERIAL_LINE_CONTROL();
        // The new structure is filled in place by the query, which is why it is returned after the
        // call.
        DeviceIoControlLineCoding(lineCoding, false, "Unable to query the line coding.");
        return lineCoding;
      }
      set {
        DeviceIoControlLineCoding(value, true, "Unable to set the line coding.");
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method with the IOCTL_SERIAL_SET_LINE_CONTROL 
    /// or IOCTL_SERIAL_GET_LINE_CONTROL device control code.
    /// </summary>
    /// <param name="lineCoding">
    /// A <see cref="SERIAL_LINE_CONTROL"/> structure which contains the line control to set (if 
    /// the <paramref name="set"/> parameter is true) or the line control queried when the call returns.
    /// </param>
    /// <param name="set">
    /// If true, this method sets the line control with the value provided by the 
    /// <paramref name="lineCoding"/> parameter. Otherwise, the line control value is queried 
    /// and returned by the <paramref name="lineCoding"/> parameter.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the line control.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlLineCoding(SERIAL_LINE_CONTROL lineCoding, bool set, 
      string exceptionMsg) {
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        uint ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_GET_LINE_CONTROL;
        if (set) {
          ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_LINE_CONTROL;
        }
        // The class instance is marshalled both in and out, so on a get the fields of the passed
        // object receive the driver's values.
        success = Win32API.DeviceIoControl(serialPortHandle, ioctlCode, lineCoding, 
          Marshal.SizeOf(lineCoding), lineCoding, Marshal.SizeOf(lineCoding), out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (lastWin32Error != 997) {
            // The IO operation failed, and not with the ERROR_IO_PENDING error.
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        if (success == 0 || (!set && retVal != Marshal.SizeOf(lineCoding))) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    /// <summary>
    /// Gets or sets the handshake flow control.
    /// </summary>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while reading or setting the handshake flow control.
    /// </exception>
    public SERIAL_HANDFLOW Handflow {
      get {
        SERIAL_HANDFLOW flowControl = new SERIAL_HANDFLOW();
        DeviceIoControlHandflow(flowControl, false, "Unable to query the handshake flow control settings.");
        return flowControl;
      }
      set {
        DeviceIoControlHandflow(value, true, "Unable to set the handshake flow control settings.");
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method with the IOCTL_SERIAL_SET_HANDFLOW 
    /// or IOCTL_SERIAL_GET_HANDFLOW device control code.
    /// </summary>
    /// <param name="handflow">
    /// A <see cref="SERIAL_HANDFLOW"/> structure which contains the hanshake flow control settings 
    /// to set (if the <paramref name="set"/> parameter is true) or the hanshake flow control settings 
    /// queried when the call returns.
    /// </param>
    /// <param name="set">
    /// If true, this method sets the handshake flow control with the value provided by the 
    /// <paramref name="handflow"/> parameter. Otherwise, the handshake flow control value is queried 
    /// and returned by the <paramref name="handflow"/> parameter.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the handshake flow control.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlHandflow(SERIAL_HANDFLOW handflow, bool set, string exceptionMsg) {
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        uint ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_GET_HANDFLOW;
        if (set) {
          ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_HANDFLOW;
        }
        success = Win32API.DeviceIoControl(serialPortHandle, ioctlCode, handflow, 
          Marshal.SizeOf(handflow), handflow, Marshal.SizeOf(handflow), out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (lastWin32Error != 997) {
            // The IO operation failed, and not with the ERROR_IO_PENDING error.
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        if (success == 0 || (!set && retVal != Marshal.SizeOf(handflow))) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    /// <summary>
    /// The state of the DTR line.
    /// </summary>
    /// <value>
    /// True if the DTR line is high; false if it is low.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the DTR line.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public bool DtrState {
      get {
        uint data = 0;
        DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_GET_DTRRTS, ref data, false, "Unable to query the DTR line state.");
        // DTR and RTS share one query, and each getter masks out its own bit.
        return (data & NativeMsCtlCode.SERIAL_DTR_STATE) != 0;
      }
      set {
        // Setting and clearing use separate control codes with no data, so the new state is chosen
        // by picking the code.
        uint ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_DTR;
        if (!value) {
          ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_CLR_DTR;
        }
        DeviceIoControlNone(ioctlCode, "Unable to set the DTR line state.");
      }
    }

    /// <summary>
    /// The state of the RTS line.
    /// </summary>
    /// <value>
    /// True if the RTS line is high; false if it is low.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the RTS line.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public bool RtsState {
      get {
        uint data = 0;
        DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_GET_DTRRTS, ref data, false, "Unable to query the RTS line state.");
        return (data & NativeMsCtlCode.SERIAL_RTS_STATE) != 0;
      }
      set {
        uint ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_RTS;
        if (!value) {
          ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_CLR_RTS;
        }
        DeviceIoControlNone(ioctlCode, "Unable to set the RTS line state.");
      }
    }

    /// <summary>
    /// The state of the CTS (Clear To Send) line.
    /// </summary>
    /// <value>
    /// True if the CTS line is high; false if it is low.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while querying the state of the CTS line.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public bool CtsState {
      get {
        uint data = 0;
        // The four input-line getters each run a separate modem-status query, so reading several
        // lines gives separate snapshots.
        DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_GET_MODEMSTATUS, ref data, false, "Unable to query the modem status.");
        return (data & NativeMsCtlCode.SERIAL_CTS_STATE) != 0;
      }
    }

    /// <summary>
    /// The state of the DSR (Data Set Ready) line.
    /// </summary>
    /// <value>
    /// True if the DSR line is high; false if it is low.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while querying the state of the DSR line.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public bool DsrState {
      get {
        uint data = 0;
        DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_GET_MODEMSTATUS, ref data, false, "Unable to query the modem status.");
        return (data & NativeMsCtlCode.SERIAL_DSR_STATE) != 0;
      }
    }

    /// <summary>
    /// The state of the RI (Ring Indicator) line.
    /// </summary>
    /// <value>
    /// True if the RI line is high; false if it is low.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while querying the state of the RI line.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public bool RiState {
      get {
        uint data = 0;
        DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_GET_MODEMSTATUS, ref data, false, "Unable to query the modem status.");
        return (data & NativeMsCtlCode.SERIAL_RI_STATE) != 0;
      }
    }

    /// <summary>
    /// The state of the DCD (Dcarrier Detect) line.
    /// </summary>
    /// <value>
    /// True if the DCD line is high; false if it is low.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while querying the state of the DCD line.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public bool DcdState {
      get {
        uint data = 0;
        DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_GET_MODEMSTATUS, ref data, false, "Unable to query the modem status.");
        return (data & NativeMsCtlCode.SERIAL_DCD_STATE) != 0;
      }
    }

    /// <summary>
    /// Gets or sets the value that indicates the parameters that can be used to control the 
    /// time-out (in milliseconds) for read and write operations.
    /// </summary>
    /// <value>
    /// The structure <see cref="SERIAL_TIMEOUTS"/> containing the time-out values.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the serial port timeouts.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public SERIAL_TIMEOUTS Timeouts {
      get {
        SERIAL_TIMEOUTS timeouts = new SERIAL_TIMEOUTS();
        DeviceIoControlTimeouts(timeouts, false, "Unable to query the timeout values.");
        return timeouts;
      }
      set {
        DeviceIoControlTimeouts(value, true, "Unable to set the timeout values.");
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method in order to get or set the time-out parameters
    /// for the communications device.
    /// </summary>
    /// <param name="timeouts">
    /// Contains the communication time-out parameter values to set (if the <paramref name="set"/> 
    /// parameter is true) or the communication time-out parameter values queried when the call returns.
    /// </param>
    /// <param name="set">
    /// If true, this method sets the timeout values with the values provided by the <paramref name="timeouts"/>
    /// parameter. Otherwise, the timeout values are queried and returned by the <paramref name="timeouts"/>
    /// parameter.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the timeout values.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlTimeouts(SERIAL_TIMEOUTS timeouts, bool set, string exceptionMsg) {
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        uint ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_GET_TIMEOUTS;
        if (set) {
          ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_TIMEOUTS;
        }
        success = Win32API.DeviceIoControl(serialPortHandle, ioctlCode, timeouts, 
          Marshal.SizeOf(timeouts), timeouts, Marshal.SizeOf(timeouts), out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (lastWin32Error != 997) {
            // The IO operation failed, and not with the ERROR_IO_PENDING error.
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        if (success == 0 || (!set && retVal != Marshal.SizeOf(timeouts))) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    /// <summary>
    /// Gets or sets value that specifies the driver's special characters.
    /// </summary>
    /// <value>
    /// The structure <see cref="SERIAL_CHARS"/> containing the driver's special characters.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting (in case of setter) or reading (in case of getter) 
    /// the serial port's special characters.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public SERIAL_CHARS SpecialChars {
      get {
        SERIAL_CHARS specialChars = new SERIAL_CHARS();
        DeviceIoControlChars(specialChars, false, "Unable to query the special characters.");
        return specialChars;
      }
      set {
        DeviceIoControlChars(value, true, "Unable to set the special characters.");
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method in order to get or set the serial port special characters.
    /// </summary>
    /// <param name="specialChars">
    /// Contains the serial port special character values to set (if the <paramref name="set"/> 
    /// parameter is true) or the serial port special character values queried when the call returns.
    /// </param>
    /// <param name="set">
    /// If true, this method sets the serial port special characters with the values 
    /// provided by the <paramref name="specialChars"/> parameter. Otherwise, the serial port special 
    /// character values are queried and returned by the <paramref name="specialChars"/> parameter.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or reading the serial port's special characters.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlChars(SERIAL_CHARS specialChars, bool set, string exceptionMsg) {
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        uint ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_GET_CHARS;
        if (set) {
          ioctlCode = (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_CHARS;
        }
        success = Win32API.DeviceIoControl(serialPortHandle, ioctlCode, specialChars, 
          Marshal.SizeOf(specialChars), specialChars, Marshal.SizeOf(specialChars), out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (lastWin32Error != 997) {
            // the IO operation failed, and not with the error ERROR_IO_PENDING
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        if (success == 0 || (!set && retVal != Marshal.SizeOf(specialChars))) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }
    #endregion

    #region Status and buffer preperties accessors

    /// <summary>
    /// Gets the number of bytes (decimal) in the outgoing transmit buffer but not yet transmitted.
    /// </summary>
    /// <value>
    /// A decimal value.
    /// If there is no space for a new byte in the outgoing transmit buffer, writing to a port is blocked
    /// (until this count drops enough to provide space for a new character in the outgoing transmit buffer).
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while querying the serial port's status.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int BytesInTxBuffer {
      get {
        SERIAL_STATUS status = new SERIAL_STATUS();
        DeviceIoControlStatus(status, "Unable to query the serial port status.");
        // This also passes through the status helper, which merges any reported errors into the
        // cache for the next error event.
        return status.AmountInOutQueue;
      }
    }

    /// <summary>
    /// Gets the number of bytes (decimal) waiting in the incoming receive buffer.
    /// </summary>
    /// <value>
    /// A decimal value.
    /// The Rx Char event occurs only after the first byte is received in the incoming receive buffer.
    /// A read operation usually reads all of the waiting bytes from the buffer.
    /// Writing to a port is performed from the driver's buffer and is not
    /// limited by the size of the incoming receive buffer.
    /// </value>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while querying the serial port's status.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int BytesInRxBuffer {
      get {
        SERIAL_STATUS status = new SERIAL_STATUS();
        DeviceIoControlStatus(status, "Unable to query the serial port status.");
        return status.AmountInInQueue;
      }
    }

    /// <summary>
    /// Gets or sets the size of the outgoing transmit buffer.
    /// </summary>
    /// <value>
    /// A decimal value.
    /// If application needs to perform a lot of writing before receiving or 
    /// transmitting any data, than the size of the outgoing transmit buffer should
    /// be increased.
    /// </value>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The value of the property is set for a value which is not positive.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the serial port's buffer size.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int TxBufferSize {
      get {
        SERIAL_COMMPROP serialProperties = new SERIAL_COMMPROP();
        DeviceIoControlProperties(serialProperties, "Unable to query the serial port properties.");
        return serialProperties.CurrentTxQueueSize;
      }
      set {
        if (value <= 0) {
          throw new ArgumentOutOfRangeException("TxBufferSize");
        }
        // Both sizes must be sent together, so the current receive size is read first to keep it
        // unchanged. The same applies in reverse for RxBufferSize.
        SERIAL_COMMPROP serialProperties = new SERIAL_COMMPROP();
        DeviceIoControlProperties(serialProperties, "Unable to query the serial port properties.");
        DeviceIoControlSetBufferSize(value, serialProperties.CurrentRxQueueSize, "Unable to set the buffer size.");
      }
    }

    /// <summary>
    /// Gets or sets the size of the incoming receive buffer.
    /// </summary>
    /// <value>
    /// A decimal value.
    /// The incoming receive buffer serves as a place where incoming characters are 
    /// held until they are read.
    /// </value>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The value of the property is set for a value which is not positive.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the serial port's buffer size.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int RxBufferSize {
      get {
        SERIAL_COMMPROP serialProperties = new SERIAL_COMMPROP();
        DeviceIoControlProperties(serialProperties, "Unable to query the serial port properties.");
        return serialProperties.CurrentRxQueueSize;
      }
      set {
        if (value <= 0) {
          throw new ArgumentOutOfRangeException("RxBufferSize");
        }
        SERIAL_COMMPROP serialProperties = new SERIAL_COMMPROP();
        DeviceIoControlProperties(serialProperties, "Unable to query the serial port properties.");
        DeviceIoControlSetBufferSize(serialProperties.CurrentTxQueueSize, value, "Unable to set the buffer size.");
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method in order to set the sizes of outgoing transmit buffer
    /// and incoming receive buffer.
    /// </summary>
    /// <param name="txBufferSize">
    /// The size of the outgoing transmit buffer.
    /// </param>
    /// <param name="rxBufferSize">
    /// The size of the incomming receive buffer.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while setting or querying the serial port's buffer size.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlSetBufferSize(int txBufferSize, int rxBufferSize, string exceptionMsg) {
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        SERIAL_QUEUE_SIZE queueSize = new SERIAL_QUEUE_SIZE();
        queueSize.InSize = rxBufferSize;
        queueSize.OutSize = txBufferSize;
        success = Win32API.DeviceIoControl(serialPortHandle, (uint) NativeDeviceIoId.IOCTL_SERIAL_SET_QUEUE_SIZE, queueSize,
          Marshal.SizeOf(queueSize), queueSize, Marshal.SizeOf(queueSize), out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (lastWin32Error != 997) {
            // the IO operation failed, and not with the error ERROR_IO_PENDING
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        // This IOCTL returns no data, so only success is checked.
        if (success == 0) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }
    #endregion

    /// <summary>
    /// Discards all characters from the output or input buffer of the serial port and causes 
    /// all pending (in progress) asynchronous read and write operations to return immediately.
    /// </summary>
    /// <param name="abortTx">
    /// Specify whether the IO write operations that are still pending to return immediately.
    /// </param>
    /// <param name="abortRx">
    /// Specify whether the IO read operations that are still pending to return immediately.
    /// </param>
    /// <param name="clearTx">
    /// Specify whether to clear the serial port's outgoing transmit buffer.
    /// </param>
    /// <param name="clearRx">
    /// Specify whether to clear the serial port's incoming receive buffer.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while execuing the purge operation.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public void Purge(bool abortTx, bool abortRx, bool clearTx, bool clearRx) {
      // With all flags false the purge request is still sent, with an empty action mask.
      uint data = 0;
      if (abortTx) {
        data |= NativePurgeAction.SERIAL_PURGE_TXABORT;
      }
      if (abortRx) {
        data |= NativePurgeAction.SERIAL_PURGE_RXABORT;
      }
      if (clearTx) {
        data |= NativePurgeAction.SERIAL_PURGE_TXCLEAR;
      }
      if (clearRx) {
        data |= NativePurgeAction.SERIAL_PURGE_RXCLEAR;
      }
      DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_PURGE, ref data, true, 
        "Unable to execute the purge operation.");
    }

    /// <summary>
    /// Gets the serial port device properties.
    /// </summary>
    public SERIAL_COMMPROP Properties {
      get {
        SERIAL_COMMPROP properties = new SERIAL_COMMPROP();
        DeviceIoControlProperties(properties, "Unable to query the serial port properties.");
        return properties;
      }
    }

    #region Performs operations on an asynchronous state objects.

    /// <summary>
    /// Performs basic operations on state objects that allow an asynchronous operation.
    /// </summary>
    /// <param name="state">
    /// The state object that represents an asynchronous I/O operation on a serial port.
    /// </param>
    /// <param name="timedOut">
    /// This parameter is supplied by the system. It is true if the wait timed out, 
    /// otherwise it is false.
    /// </param>
    private void OnAsyncOperationCompleted(Object state, bool timedOut) {
      // This runs on a thread-pool wait thread when the OVERLAPPED event signals. The state is the
      // two-element array built in BeginRead or BeginWrite: index 0 is the transfer and index 1 is
      // the user callback. timedOut is never true here, because the wait was registered with a
      // timeout of -1.
      object[] callBackParam = state as object[];
      SerialPortTransfer transferContext = callBackParam[0] as SerialPortTransfer;
      AsyncCallback completedCallback = callBackParam[1] as AsyncCallback;
      // IsCompleted is set here so pollers of the IAsyncResult see completion even when no
      // callback is given.
      transferContext.IsCompleted = true;
      // If the port was closed while the operation was in flight, the transfer is disposed and the
      // user callback is not run. EndRead or EndWrite is then never expected for it.
      if (isDisposed != 0 || !isOpened) {
        // The serial port object has been closed so the user is not interested in the 
        // result of this operation. He should be notified that serial port is closed though.
        transferContext.Dispose();
        return;
      }
      if (completedCallback != null) {
        // The user callback is not invoked on the wait thread. It is re-posted to the context
        // captured at construction, such as a GUI thread, or else to the thread pool, and runs in
        // the single-argument overload.
        if (synchronizationContext != null) {
          // post the call to the proper synchronization context
          synchronizationContext.Post(OnAsyncOperationCompleted, state);
        }
        else {
          // post the call to the Thread poll thread
          ThreadPool.QueueUserWorkItem(OnAsyncOperationCompleted, state);
        }
      }
    }

    /// <summary>
    /// Calls the completed callback.
    /// </summary>
    /// <param name="state">
    /// The state object that represents an asynchronous I/O operation on a serial 
    /// port.
    /// </param>
    private void OnAsyncOperationCompleted(object state) {
      object[] callBackParam = state as object[];
      SerialPortTransfer transferContext = callBackParam[0] as SerialPortTransfer;
      AsyncCallback completedCallback = callBackParam[1] as AsyncCallback;
      // This is checked again because the port can close between posting and running. A callback
      // that arrives late must not see a closed port as valid.
      if (isDisposed != 0 || !isOpened) {
        // The serial port object has been closed so the user is not interested in the 
        // result of this operation. He should be notified that serial port is closed though.
        transferContext.Dispose();
        return;
      }
      completedCallback(transferContext);
    }
    #endregion

    #region Public write methods

    /// <summary>
    /// Begin an asynchronous write.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to read data from.
    /// </param>
    /// <param name="offset">
    /// The zero-based offset in the <paramref name="buffer"/> at which to begin 
    /// writing from.
    /// </param>
    /// <param name="count">
    /// The maximum number of bytes to write.
    /// </param>
    /// <param name="callback">
    /// The method to be called when the asynchronous write operation is completed.
    /// </param>
    /// <param name="state">
    /// A user-provided object that distinguishes this particular asynchronous 
    /// write request from other requests.
    /// </param>
    /// <returns>
    /// An IAsyncResult that represents the asynchronous call.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">
    /// The <paramref name="buffer"/> parameter is null.
    /// </exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The <paramref name="offset"/> parameter or <paramref name="count"/> parameter 
    /// is out of range.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while starting the write operation.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, Object state) {
      if (buffer == null) {
        throw new ArgumentNullException("buffer");
      }
      // This rejects an offset equal to the length, which also makes any empty buffer invalid. For
      // example, with buffer length 10, offset 8 and count 3, 8 + 3 = 11 exceeds 10 and the next
      // check throws.
      if (offset < 0 || offset >= buffer.Length) {
        throw new ArgumentOutOfRangeException("offset");
      }
      if (buffer.Length < offset + count) {
        throw new ArgumentException("Buffer is too small.", "buffer");
      }
      int success = 0;
      int bytesWritten = 0;
      int errorCode = 0;
      SerialPortTransfer transferContext = new SerialPortTransfer(this, false, state);
      object[] callbackParams = new object[] { transferContext, callback };
      try {
        // The buffer is locked through the transfer object because the driver writes to or reads
        // from this address after BeginWrite returns. The lock must last until the transfer is
        // disposed.
        nint unsafeBuffer = transferContext.LockAndGetPointer(buffer, offset);
        success = Win32API.WriteFile(serialPortHandle, unsafeBuffer, count, 
          out bytesWritten, transferContext.Overlapped);
        // The error code is read immediately after WriteFile; any later interop call could
        // overwrite it.
        errorCode = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (errorCode != 997) {
            // the IO operation failed, and not with the error ERROR_IO_PENDING
            throw new Win32Exception(errorCode, "Unable to start the write operation.");
          }
          // A pending write completes through a one-shot registered wait (executeOnlyOnce is true)
          // with no timeout. The completion handler then marshals the callback.
          ThreadPool.RegisterWaitForSingleObject(transferContext.AsyncWaitHandle, OnAsyncOperationCompleted, callbackParams, -1, true);
        }
        else {
          // When WriteFile finishes at once, the byte count is stored on the transfer, because
          // EndWrite does not call GetOverlappedResult in this case.
          transferContext.CompletedSynchronously = true;
          transferContext.IsCompleted = true;
          transferContext.BytesTransferred = bytesWritten;
          if (callback != null) {
            // Even a synchronous completion posts the callback rather than calling it inline. The
            // caller therefore receives the IAsyncResult before the callback can run.
            if (synchronizationContext != null) {
              // post the call to the proper synchronization context
              synchronizationContext.Post(OnAsyncOperationCompleted, callbackParams);
            }
            else {
              // post the call to the Thread poll thread
              ThreadPool.QueueUserWorkItem(OnAsyncOperationCompleted, callbackParams);
            }
          }
          else {
            // Dispose the transfer object since we know it completed synchronously and 
            // therefore no one else can use it again.
            transferContext.Dispose();
          }
        }
        return transferContext;
      }
      catch (System.Exception e) {
        // Any failure after construction releases the locked buffer and OVERLAPPED before the
        // exception is passed on.
        if (transferContext != null) {
          transferContext.Dispose();
        }
        throw e;
      }
    }

    /// <summary>
    /// Waits for the pending asynchronous write to complete.
    /// </summary>
    /// <param name="asyncResult">
    /// The IAsyncResult object returned by calling the BeginWrite() method.
    /// </param>
    /// <returns>
    /// The number of bytes actually written.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">
    /// One or more of supplied parameters is null.
    /// </exception>
    /// <exception cref="System.ArgumentException">
    /// The IAsyncResult object was not created by calling BeginWrite() on this class.
    /// </exception>
    /// <exception cref="System.ArgumentException">
    /// The EndWrite() method has been already called with this IAsyncResult object.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured during the asynchronous write operation.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int EndWrite(IAsyncResult asyncResult) {
      SerialPortTransfer transContext = asyncResult as SerialPortTransfer;
      // The cast is done first, but the null check must precede the type check so that a null
      // argument reports ArgumentNullException rather than ArgumentException.
      if (asyncResult == null) {
        throw new ArgumentNullException("asyncResult");
      }
      // The transfer must belong to this port and be of the matching direction. A read transfer
      // passed here, or a transfer from another SerialPort, is rejected.
      if (transContext == null || transContext.SerialPort != this || 
        transContext.IsRead) {
        throw new ArgumentException(
          "The IAsyncResult object was not created by calling BeginWrite() on this class.", 
          "asyncResult");
      }
      // This call also marks the transfer as ended, so a second EndWrite with the same object is
      // refused.
      if (transContext.IsEndReadWriteCalled()) {
        throw new ArgumentException(
          "The EndWrite() method has been already called with this IAsyncResult object.", 
          "asyncResult");
      }
      int success = 0;
      int bytesWritten = 0;
      int errorCode = 0;
      try {
        if (!transContext.CompletedSynchronously) {
          // EndWrite blocks until the overlapped event is set, so it can be called before
          // completion.
          transContext.AsyncWaitHandle.WaitOne();
          transContext.IsCompleted = true;
          // bWait is false because the event has already signalled, so the result is available
          // without another wait.
          success = Win32API.GetOverlappedResult(serialPortHandle, 
            transContext.Overlapped, out bytesWritten, false);
          errorCode = Marshal.GetLastWin32Error();
          if (success == 0) {
            throw new Win32Exception(errorCode, "Write error.");
          }
          return bytesWritten;
        }
        else {
          return transContext.BytesTransferred;
        }
      }
      finally {
        // dispose ressources used by this asynchronous IO operation
        transContext.Dispose();
      }
    }

    /// <summary>
    /// Writes a specified number of bytes to the serial port using data from a buffer. 
    /// </summary>
    /// <param name="buffer">
    /// The buffer to read data from.
    /// </param>
    /// <param name="offset">
    /// The byte offset in the <paramref name="buffer"/> parameter at which to 
    /// begin copying bytes to the serial port.
    /// </param>
    /// <param name="count">
    /// The number of bytes to write.
    /// </param>
    /// <returns>
    /// The number of bytes written.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">
    /// The <paramref name="buffer"/> parameter is null.
    /// </exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The <paramref name="offset"/> parameter or <paramref name="count"/> parameter 
    /// is out of range.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while writing bytes to the serial port.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int Write(byte[] buffer, int offset, int count) {
      // The synchronous write is built on the asynchronous path, with no callback and no state. It
      // waits on the handle and then collects the count through EndWrite.
      IAsyncResult asyncResult = BeginWrite(buffer, offset, count, null, null);
      if (!asyncResult.CompletedSynchronously) {
        asyncResult.AsyncWaitHandle.WaitOne();
      }
      return EndWrite(asyncResult);
    }
    #endregion

    #region Public read methods

    /// <summary>
    /// Begin an asynchronous read.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to write the data into.
    /// </param>
    /// <param name="offset">
    /// The zero-based  byte offset in the <paramref name="buffer"/> at which to begin 
    /// writing data from the serial port.
    /// </param>
    /// <param name="count">
    /// The maximum number of bytes to read.
    /// </param>
    /// <param name="callback">
    /// The method to be called when the asynchronous read operation is completed.
    /// </param>
    /// <param name="state">
    /// A user-provided object that distinguishes this particular asynchronous read 
    /// request from other requests.
    /// </param>
    /// <returns>
    /// An IAsyncResult that represents the asynchronous call.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">
    /// The <paramref name="buffer"/> parameter is null.
    /// </exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The <paramref name="offset"/> parameter or <paramref name="count"/> parameter 
    /// is out of range.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured while starting the read operation.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, Object state) {
      if (buffer == null) {
        throw new ArgumentNullException("buffer");
      }
      // The same bounds rules as BeginWrite apply: the offset must point inside the buffer, and
      // offset plus count must not exceed its length.
      if (offset < 0 || offset >= buffer.Length) {
        throw new ArgumentOutOfRangeException("offset");
      }
      if (buffer.Length < offset + count) {
        throw new ArgumentException("Buffer is too small.", "buffer");
      }
      int success = 0;
      int bytesRead = 0;
      int errorCode = 0;
      SerialPortTransfer transferContext = new SerialPortTransfer(this, true, state);
      object[] callbackParams = new object[] { transferContext, callback };
      try {
        // The driver fills this pinned memory after BeginRead returns, so the buffer stays locked
        // until the transfer is disposed.
        nint unsafeBuffer = transferContext.LockAndGetPointer(buffer, offset);
        success = Win32API.ReadFile(serialPortHandle, unsafeBuffer, count, 
          out bytesRead, transferContext.Overlapped);
        errorCode = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (errorCode != 997) {
            // the IO operation failed, and not with the error ERROR_IO_PENDING
            throw new Win32Exception(errorCode, "Unable to start the read operation.");
          }
          // As with writes, a pending read is finished by a one-shot registered wait with no
          // timeout.
          ThreadPool.RegisterWaitForSingleObject(transferContext.AsyncWaitHandle, OnAsyncOperationCompleted, callbackParams, -1, true);
        }
        else {
          // The count from an immediate completion is kept on the transfer, because EndRead only
          // calls GetOverlappedResult for pending reads.
          transferContext.CompletedSynchronously = true;
          transferContext.IsCompleted = true;
          transferContext.BytesTransferred = bytesRead;
          if (callback != null) {
            if (synchronizationContext != null) {
              // post the call to the proper synchronization context
              synchronizationContext.Post(OnAsyncOperationCompleted, callbackParams);
            }
            else {
              // post the call to the Thread poll thread
              ThreadPool.QueueUserWorkItem(OnAsyncOperationCompleted, callbackParams);
            }
          }
          else {
            // Dispose the transfer object since we know it completed synchronously and 
            // therefore no one else can use it again.
            transferContext.Dispose();
          }
        }
        return transferContext;
      }
      catch (System.Exception e) {
        if (transferContext != null) {
          transferContext.Dispose();
        }
        throw e;
      }
    }

    /// <summary>
    /// Waits for the pending asynchronous read to complete.
    /// </summary>
    /// <param name="asyncResult">
    /// The IAsyncResult object returned by calling the BeginRead() method.
    /// </param>
    /// <returns>
    /// The number of bytes actually read.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">
    /// One or more of supplied parameters is null.
    /// </exception>
    /// <exception cref="System.ArgumentException">
    /// The IAsyncResult object was not created by calling BeginRead() on this class.
    /// </exception>
    /// <exception cref="System.ArgumentException">
    /// The EndRead() method has been already called with this IAsyncResult 
    /// object.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error has occured during the asynchronous read operation.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int EndRead(IAsyncResult asyncResult) {
      SerialPortTransfer transContext = asyncResult as SerialPortTransfer;
      if (asyncResult == null) {
        throw new ArgumentNullException("asyncResult");
      }
      // Only a read transfer created by this port is accepted here.
      if (transContext == null || transContext.SerialPort != this || 
        !transContext.IsRead) {
        throw new ArgumentException(
          "The IAsyncResult object was not created by calling BeginRead() on this class.", 
          "asyncResult");
      }
      if (transContext.IsEndReadWriteCalled()) {
        throw new ArgumentException(
          "The EndRead() method has been already called with this IAsyncResult object.", 
          "asyncResult");
      }
      int success = 0;
      int bytesRead = 0;
      int errorCode = 0;
      try {
        if (!transContext.CompletedSynchronously) {
          transContext.AsyncWaitHandle.WaitOne();
          // bWait is false because the event was already waited on. Unlike EndWrite, IsCompleted
          // is not set on this path.
          success = Win32API.GetOverlappedResult(serialPortHandle, 
            transContext.Overlapped, out bytesRead, false);
          errorCode = Marshal.GetLastWin32Error();
          if (success == 0) {
            throw new Win32Exception(errorCode, "Read error.");
          }
          return bytesRead;
        }
        else {
          return transContext.BytesTransferred;
        }
      }
      finally {
        // dispose ressources used by this asynchronous IO operation
        transContext.Dispose();
      }
    }

    /// <summary>
    /// Reads the specified number of bytes from the serial port.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to write the data into.
    /// </param>
    /// <param name="offset">
    /// The zero-based  byte offset in the <paramref name="buffer"/> at which to begin 
    /// writing data from the serial port.
    /// </param>
    /// <param name="count">
    /// The maximum number of bytes to read.
    /// </param>
    /// <returns>
    /// The number of bytes read.
    /// </returns>
    /// <exception cref="System.ArgumentNullException">
    /// The <paramref name="buffer"/> parameter is null.
    /// </exception>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// The <paramref name="offset"/> parameter or <paramref name="count"/> parameter 
    /// is out of range.
    /// </exception>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while reading bytes from the serial port.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    public int Read(byte[] buffer, int offset, int count) {
      // The synchronous read reuses BeginRead and EndRead. How soon it returns depends on the
      // Timeouts currently set on the port.
      IAsyncResult asyncResult = BeginRead(buffer, offset, count, null, null);
      if (!asyncResult.CompletedSynchronously) {
        asyncResult.AsyncWaitHandle.WaitOne();
      }
      return EndRead(asyncResult);
    }
    #endregion

    /// <summary>
    /// Performs a call to the DeviceIoControl method.
    /// </summary>
    /// <param name="ioctlCode">
    /// The device control code.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while perfoming the device control. The message of the
    /// exception describes the problem in detai by providing the message defined by
    /// the <paramref name="exceptionMsg"/> paremeter.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlNone(uint ioctlCode, string exceptionMsg) {
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        success = Win32API.DeviceIoControl(serialPortHandle, ioctlCode, IntPtr.Zero, 
          0, IntPtr.Zero, 0, out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (lastWin32Error != 997) {
            // The IO operation failed, and not with the error ERROR_IO_PENDING
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        if (success == 0) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method in order to get or set a 
    /// 4-byte unsigned integer value.
    /// </summary>
    /// <param name="ioctlCode">
    /// The device control code.
    /// </param>
    /// <param name="data">
    /// The 4-byte unsigned integer value to set (if the <paramref name="set"/> 
    /// parameter is true) or the 4-byte unsigned integer value queried when the 
    /// call returns.
    /// </param>
    /// <param name="set">
    /// If true, this method sets the state of the device property with 
    /// the value provided by the <paramref name="data"/> parameter. 
    /// Otherwise, the the state of the device property value is 
    /// queried and returned by the <paramref name="data"/> parameter.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while perfoming the device control. The message of the
    /// exception describes the problem in detai by providing the message defined by
    /// the <paramref name="exceptionMsg"/> paremeter.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlUint(uint ioctlCode, ref uint data, bool set, string exceptionMsg) {
      // This wrapper owns a fresh OVERLAPPED and event per call. The inner overload never returns
      // early here, because the single-event array only holds the completion event.
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      try {
        overlapped = new OVERLAPPED();
        overlappedResetEvent = new ManualResetEvent(false);
        DeviceIoControlUint(ioctlCode, ref data, set, overlapped, new EventWaitHandle[] { 
          overlappedResetEvent }, 0, exceptionMsg);
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method in order to get or set the state of a 4-byte
    /// unsigned integer value. This method returns immediately.
    /// </summary>
    /// <param name="ioctlCode">
    /// The device control code.
    /// </param>
    /// <param name="data">
    /// The 4-byte unsigned integer value to set (if the <paramref name="set"/> 
    /// parameter is true) or the 4-byte unsigned integer value queried when the 
    /// call returns.
    /// </param>
    /// <param name="set">
    /// If true, this method sets the device property value with 
    /// the value provided by the <paramref name="data"/> parameter. 
    /// Otherwise, the the device property value is 
    /// queried and returned by the <paramref name="data"/> parameter.
    /// </param>
    /// <param name="overlapped">
    /// A pinned <see cref="OVERLAPPED"/> structure.
    /// </param>
    /// <param name="events">
    /// An array of WaitHandle elements contaitnig handles of events that we want to wait on.
    /// </param>
    /// <param name="completionEventIndex">
    /// The zero-based index within the <paramref name="events"/> for the event 
    /// that will be set by the system when some device I/O operation completes.
    /// </param>
    /// <param name="exceptionMsg">
    /// A string to be assigned to Win32Exception message if an error occurs.
    /// </param>
    /// <returns>
    /// The index of the event from the events array whose state was set to signaled.
    /// </returns>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while perfoming the device control. The message of the
    /// exception describes the problem in detai by providing the message defined by
    /// the <paramref name="exceptionMsg"/> paremeter.
    /// </exception>
    private int DeviceIoControlUint(uint ioctlCode, ref uint data, bool set, OVERLAPPED overlapped, EventWaitHandle[] events, int completionEventIndex, string exceptionMsg) {
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      // The OVERLAPPED is re-initialised on every call with the chosen completion event. This lets
      // the event thread reuse one structure across the whole loop, but only one operation may use
      // it at a time.
      overlapped.Initialize(events[completionEventIndex]);
      success = Win32API.DeviceIoControl(serialPortHandle, ioctlCode, ref data, 
        4, ref data, 4, out retVal, overlapped.UnmanagedPointer);
      lastWin32Error = Marshal.GetLastWin32Error();
      if (success == 0) {
        if (lastWin32Error != 997) {
          // The IO operation failed, and not with the error ERROR_IO_PENDING
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
        // Waiting on all events lets the kill event interrupt a blocking IOCTL such as
        // wait-on-mask. When another event wins, the IOCTL is left pending and the OVERLAPPED is
        // still owned by the driver. The caller must cancel or wait out that operation before
        // freeing it, as EventThreadProc does in its finally block.
        int waitResult = WaitHandle.WaitAny(events);
        if (waitResult != completionEventIndex) {
          // Returning the winning index instead of throwing lets the event thread tell a shutdown
          // request apart from an I/O failure.
          return waitResult;
        }
        success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
        lastWin32Error = Marshal.GetLastWin32Error();
      }
      // A query must return exactly 4 bytes; a shorter result would leave data partly unset. A set
      // sends data in and may legitimately return nothing, so only success is checked for it.
      if (success == 0 || (!set && retVal != 4)) {
        throw new Win32Exception(lastWin32Error, exceptionMsg);
      }
      return completionEventIndex;
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method in order to get the serial port
    /// status structure.
    /// </summary>
    /// <param name="status">
    /// The structure containing the serial port state.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while perfoming the device control. The message of the
    /// exception describes the problem in detai by providing the message defined by
    /// the <paramref name="exceptionMsg"/> paremeter.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlStatus(SERIAL_STATUS status, string exceptionMsg) {
      // Each call allocates its own OVERLAPPED and event, so status polls from user threads never
      // share the event thread's structures.
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      try {
        overlapped = new OVERLAPPED();
        overlappedResetEvent = new ManualResetEvent(false);
        DeviceIoControlStatus(status, overlapped, new EventWaitHandle[] { 
          overlappedResetEvent }, 0, exceptionMsg);
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method asyncronously in order to get 
    /// the serial port status structure. This method returns immediately.
    /// </summary>
    /// <param name="status">
    /// The structure containing the serial port state.
    /// </param>
    /// <param name="overlapped">
    /// A pinned <see cref="OVERLAPPED"/> structure.
    /// </param>
    /// <param name="events">
    /// An array of WaitHandle elements contaitnig handles of 
    /// events that we want to wait on.
    /// </param>
    /// <param name="completionEventIndex">
    /// The zero-based index within the <paramref name="events"/> for the event 
    /// that will be set by the system when some device I/O operation completes.
    /// </param>
    /// <param name="exceptionMsg">
    /// A string to be assigned to Win32Exception message if an error occurs.
    /// </param>
    /// <returns>
    /// The index of the event from the events array whose state was set to signaled.
    /// </returns>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while perfoming the device control. The message of the
    /// exception describes the problem in detai by providing the message defined by
    /// the <paramref name="exceptionMsg"/> paremeter.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private int DeviceIoControlStatus(SERIAL_STATUS status, OVERLAPPED overlapped, EventWaitHandle[] events, int completionEventIndex, string exceptionMsg) {
      // The event thread enters here through the four-argument overload and bypasses the guard in
      // the two-argument wrapper; this check covers both paths.
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      overlapped.Initialize(events[completionEventIndex]);
      success = Win32API.DeviceIoControl(serialPortHandle, (uint) NativeDeviceIoId.IOCTL_SERIAL_GET_COMMSTATUS, 
        status, Marshal.SizeOf(status), status, Marshal.SizeOf(status), out retVal, overlapped.UnmanagedPointer);
      lastWin32Error = Marshal.GetLastWin32Error();
      if (success == 0) {
        if (lastWin32Error != 997) {
          // The IO operation failed, and not with the error ERROR_IO_PENDING
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
        // Same contract as in DeviceIoControlUint: a non-completion index means the status request
        // may still be pending on this OVERLAPPED.
        int waitResult = WaitHandle.WaitAny(events);
        if (waitResult != completionEventIndex) {
          return waitResult;
        }
        success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
        lastWin32Error = Marshal.GetLastWin32Error();
      }
      // Unlike the uint helper, the size is always checked, because this call is only ever a
      // query.
      if (success == 0 || retVal != Marshal.SizeOf(status)) {
        throw new Win32Exception(lastWin32Error, exceptionMsg);
      }
      // Errors are accumulated, not replaced, so that status polls from any thread keep the bits
      // until the event thread reports and clears them. This is the same lock the event thread
      // uses when it takes and resets the cache.
      try {
        Monitor.Enter(threadLockObject);
        serialPortErrors = serialPortErrors | status.Errors;

      }
      finally {
        Monitor.Exit(threadLockObject);
      }
      return completionEventIndex;
    }

    /// <summary>
    /// Performs a call to the DeviceIoControl method in order to get the serial port
    /// device properties structure.
    /// </summary>
    /// <param name="properties">
    /// The reference to the typed structure that stores the serial port properties.
    /// </param>
    /// <param name="exceptionMsg">
    /// The message of the Win32Exception if an error occurs.
    /// </param>
    /// <exception cref="System.ComponentModel.Win32Exception">
    /// An error occured while perfoming the device control. The message of the
    /// exception describes the problem in detai by providing the message defined by
    /// the <paramref name="exceptionMsg"/> paremeter.
    /// </exception>
    /// <exception cref="System.ObjectDisposedException">
    /// The serial port is closed.
    /// </exception>
    private void DeviceIoControlProperties(SERIAL_COMMPROP properties, string exceptionMsg) {
      if (isDisposed != 0 || !isOpened) {
        throw new ObjectDisposedException(null, "Cannot access a closed SerialPort object.");
      }
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      int success = 0;
      int retVal = 0;
      int lastWin32Error = 0;
      try {
        overlappedResetEvent = new ManualResetEvent(false);
        overlapped = new OVERLAPPED();
        overlapped.Initialize(overlappedResetEvent);
        success = Win32API.DeviceIoControl(serialPortHandle, 
          (uint) NativeDeviceIoId.IOCTL_SERIAL_GET_PROPERTIES, properties, 
          Marshal.SizeOf(properties), properties, Marshal.SizeOf(properties), out retVal, overlapped.UnmanagedPointer);
        lastWin32Error = Marshal.GetLastWin32Error();
        if (success == 0) {
          if (lastWin32Error != 997) {
            // The IO operation failed, and not with the error ERROR_IO_PENDING
            throw new Win32Exception(lastWin32Error, exceptionMsg);
          }
          overlappedResetEvent.WaitOne();
          success = Win32API.GetOverlappedResult(serialPortHandle, overlapped.UnmanagedPointer, out retVal, false);
          lastWin32Error = Marshal.GetLastWin32Error();
        }
        if (success == 0 || retVal != Marshal.SizeOf(properties)) {
          throw new Win32Exception(lastWin32Error, exceptionMsg);
        }
      }
      finally {
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }

    #region On data received, error received and pin changed

    private void OnDataReceived(object state) {
      if (isDisposed != 0 || !isOpened) {
        return;
      }
      // The delegate is copied to a local so an unsubscribe on another thread between the null
      // check and the call cannot cause a null call.
      SerialDataReceivedEventHandler del = DataReceived;
      if (del != null) {
        object[] eventState = state as object[];
        SerialDataReceivedEventArgs args = new SerialDataReceivedEventArgs();
        // The indices must match the packing order in the three-argument overload: count, then
        // event character, then end-of-file character.
        args.BytesInRxBuffer = (int) eventState[0];
        args.IsEventCharReceived = (bool) eventState[1];
        args.IsEofCharReceived = (bool) eventState[2];
        del(this, args);
      }
    }

    private void OnDataReceived(int bytesInRxBuffer, bool isEventCharReceived, bool isEofCharReceived) {
      object[] state = new object[3] {
        bytesInRxBuffer,
        isEventCharReceived,
        isEofCharReceived
      };
      // Without a captured context, the handler runs synchronously on the event thread. A slow
      // handler then delays the next wait-on-mask and the reporting of later events.
      if (synchronizationContext != null) {
        synchronizationContext.Post(OnDataReceived, state);
      }
      else {
        OnDataReceived(state);
      }
    }

    /// <summary>
    /// A closed port drops the notification, including ones posted before Close but run after it.
    /// </summary>
    private void OnErrorReceived(object state) {
      if (isDisposed != 0 || !isOpened) {
        return;
      }
      SerialErrorReceivedEventHandler del = ErrorReceived;
      if (del != null) {
        SerialErrorReceivedEventArgs args = new SerialErrorReceivedEventArgs();
        args.Error = (SerialError) state;
        del(this, args);
      }
    }

    private void OnErrorReceived(SerialError error) {
      if (synchronizationContext != null) {
        // The error value is boxed for Post and unboxed again in the handler above.
        synchronizationContext.Post(OnErrorReceived, error);
      }
      else {
        OnErrorReceived((object) error);
      }
    }

    /// <summary>
    /// This follows the same close check and delegate copy as OnDataReceived.
    /// </summary>
    private void OnPinChanged(object state) {
      if (isDisposed != 0 || !isOpened) {
        return;
      }
      SerialPinChangedEventHandler del = PinChanged;
      if (del != null) {
        SerialPinChangedEventArgs args = new SerialPinChangedEventArgs();
        args.PinChange = (SerialPinChange) state;
        del(this, args);
      }
    }

    private void OnPinChanged(SerialPinChange pinChange) {
      if (synchronizationContext != null) {
        synchronizationContext.Post(OnPinChanged, pinChange);
      }
      else {
        OnPinChanged((object) pinChange);
      }
    }
    #endregion

    /// <summary>
    /// Thread procedure for listening to serial port events.
    /// </summary>
    private void EventThreadProc() {
      OVERLAPPED overlapped = null;
      ManualResetEvent overlappedResetEvent = null;
      SERIAL_STATUS serialStatus = new SERIAL_STATUS();
      int waitResult = 0;
      try {
        overlapped = new OVERLAPPED();
        overlappedResetEvent = new ManualResetEvent(false);
        serialStatus = new SERIAL_STATUS();
        // The order of this array is part of the protocol with the helpers below. Index 0 is the
        // kill event and index 1 is the I/O completion event, which is why every call passes 1 as
        // the completion index. Any result other than 1 means the kill event won the wait and the
        // thread must leave.
        EventWaitHandle[] events = new EventWaitHandle[2] {
          evKillEventThread,
          overlappedResetEvent
        };
        SerialEvent serialEvents = SerialEvent.CTSChanged | SerialEvent.DSRChanged |
          SerialEvent.RLSDChanged | SerialEvent.BreakReceived | SerialEvent.Ring;
        // This value is taken before the receive and error flags are added, so it holds only the
        // pin and line-state bits. It is later used to decide whether a PinChanged notification is
        // needed at all.
        uint eventFlags = ((uint) serialEvents);
        serialEvents |= SerialEvent.RxChar | SerialEvent.RxFlag | SerialEvent.Error;
        uint eventMask = (uint) serialEvents;
        // The mask must be in place before the first wait-on-mask call; otherwise the driver has
        // nothing to report. A return other than 1 means Dispose asked the thread to stop during
        // setup.
        waitResult = DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_SET_WAIT_MASK, 
          ref eventMask, true, overlapped, events, 1, "Unable to set the wait mask.");
        if (waitResult != 1) {
          return;
        }
        // Each pass waits for the next driver event and then reads the status once. That single
        // status read feeds the error, pin and receive checks, so all three see the same snapshot.
        while (true) {
          uint eventData = 0;
          // The wait only returns on completion or on the kill event, so this loop blocks
          // indefinitely when the line is idle. eventData receives the bit set of events that
          // fired; it is reset to 0 each pass so stale bits never carry over.
          waitResult = DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_WAIT_ON_MASK, 
            ref eventData, false, overlapped, events, 1, "WaitOnMask error.");
          if (waitResult != 1) {
            return;
          }
          // The status is read after every event, not just on errors. A read of the status also
          // clears the driver's error state, and its errors are merged into serialPortErrors
          // inside DeviceIoControlStatus.
          waitResult = DeviceIoControlStatus(serialStatus, overlapped, events, 1,
            "Unable to query the serial port status.");
          if (waitResult != 1) {
            return;
          }
          if ((eventData & NativeEvent.EV_ERR) != 0) {
            // Errors may also have been collected by status polls from other threads, such as
            // BytesInRxBuffer, since the last event. These are OR-ed in and the cache is cleared
            // under the lock, so each error bit is reported once and none is lost between a poll
            // and this event.
            SerialError serialErrors = serialStatus.Errors;
            try {
              Monitor.Enter(threadLockObject);
              serialErrors = serialErrors | serialPortErrors;
              serialPortErrors = SerialError.None;
            }
            finally {
              Monitor.Exit(threadLockObject);
            }
            OnErrorReceived(serialErrors);
          }
          // Several pin bits can arrive in one wait result, so they are combined into one
          // PinChanged notification rather than raised one by one. The carrier-detect line is
          // reported by the driver as RLSD and mapped to CDChanged.
          if ((eventData & eventFlags) != 0) {
            SerialPinChange pinChange = SerialPinChange.None;
            if ((eventData & NativeEvent.EV_CTS) != 0) {
              pinChange = pinChange | SerialPinChange.CTSChanged;
            }
            if ((eventData & NativeEvent.EV_DSR) != 0) {
              pinChange = pinChange | SerialPinChange.DSRChanged;
            }
            if ((eventData & NativeEvent.EV_RLSD) != 0) {
              pinChange = pinChange | SerialPinChange.CDChanged;
            }
            if ((eventData & NativeEvent.EV_RING) != 0) {
              pinChange = pinChange | SerialPinChange.Ring;
            }
            if ((eventData & NativeEvent.EV_BREAK) != 0) {
              pinChange = pinChange | SerialPinChange.Break;
            }
            OnPinChanged(pinChange);
          }
          // DataReceived is raised only when the queued byte count reaches the threshold. For
          // example, with a threshold of 4 and 3 bytes queued, nothing is raised until a later
          // character brings the count to 4 or more. The initial 1 is only a fallback, since the
          // threshold is always read under the lock.
          if ((eventData & NativeEvent.EV_RXCHAR) != 0) {
            int bytesInRxBuffer = 1;
            // The event-character flag is taken from the same wait result as EV_RXCHAR, so it
            // refers to the same batch of received bytes.
            bool isEventCharReceived = ((eventData & NativeEvent.EV_RXFLAG) != 0);
            try {
              Monitor.Enter(threadLockObject);
              bytesInRxBuffer = receivedBytesTreshold;
            }
            finally {
              Monitor.Exit(threadLockObject);
            }
            // AmountInInQueue comes from the status read in this pass. Bytes that arrive after it
            // are counted on the next event.
            if (serialStatus.AmountInInQueue >= bytesInRxBuffer) {
              OnDataReceived(serialStatus.AmountInInQueue, isEventCharReceived, serialStatus.EofReceived);
            }
          }
        }
      }
      catch (ThreadAbortException) {
        // The Dispose() method aborts this thread when it must close.
      }
      catch (Exception) {
        // Don't let this thread crash the whole application.
      }
      finally {
        // Try to reset the event mask to default value.
        try {
          // Clearing the wait mask stops the driver from reporting further events on this handle.
          // This uses the overload that makes its own OVERLAPPED and event, so it does not touch
          // the pair that a cancelled wait may still own. Any failure here is ignored, because the
          // handle may already be unusable.
          uint eventMask = 0;
          DeviceIoControlUint((uint) NativeDeviceIoId.IOCTL_SERIAL_SET_WAIT_MASK, ref eventMask, 
            true, "Unable to set the wait mask.");
        }
        catch (Exception) {
        }
        // CancelIo succeeds also when nothing is pending, so the event is waited on only while this
        // thread's OVERLAPPED still holds a pending operation, which signals the event once it is
        // cancelled. Waiting first keeps the structure from being freed while the driver can still
        // use it. This happens when the loop was left through the kill event with a wait-on-mask
        // call still outstanding; after a failed call nothing is pending and the event stays unset.
        if (Win32API.CancelIo(serialPortHandle) != 0 && overlapped.IsPending) {
          // The I/O operations are still pending on another thread, so we cannot free the 
          // overlapped structures until the I/O operations complete. 
          // We have to wait on, otherwise memory corruption could occur. 
          overlappedResetEvent.WaitOne();
        }
        if (overlapped != null) {
          overlapped.Dispose();
        }
        if (overlappedResetEvent != null) {
          overlappedResetEvent.Close();
        }
      }
    }
  }
}
