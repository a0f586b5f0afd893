using System;

namespace Utils.SerialPort {
  /// <summary>
  /// The errors of a serial port (SERIAL_ERROR_*).
  /// </summary>
  [Flags]
  public enum SerialError : uint {
    None = 0x00,
    Break = 0x01,
    Framing = 0x02,
    Overrun = 0x04,
    QueueOverrun = 0x08,
    Parity = 0x10
  }

  /// <summary>
  /// The serial port events the event thread waits for (EV_*).
  /// </summary>
  [Flags]
  internal enum SerialEvent : uint {
    RxChar = 0x0001,
    RxFlag = 0x0002,
    CTSChanged = 0x0008,
    DSRChanged = 0x0010,
    RLSDChanged = 0x0020,
    BreakReceived = 0x0040,
    Error = 0x0080,
    Ring = 0x0100
  }

  /// <summary>
  /// The changes of the serial port input lines (EV_*).
  /// </summary>
  [Flags]
  public enum SerialPinChange : uint {
    None = 0x0000,
    CTSChanged = 0x0008,
    DSRChanged = 0x0010,
    CDChanged = 0x0020,
    Break = 0x0040,
    Ring = 0x0100
  }

  /// <summary>
  /// The data of the <see cref="SerialPort.DataReceived"/> event.
  /// </summary>
  public class SerialDataReceivedEventArgs : EventArgs {
    /// <summary>
    /// The number of bytes in the receive buffer.
    /// </summary>
    public int BytesInRxBuffer { get; set; }

    /// <summary>
    /// True when the event character has been received.
    /// </summary>
    public bool IsEventCharReceived { get; set; }

    /// <summary>
    /// True when the end-of-file character has been received.
    /// </summary>
    public bool IsEofCharReceived { get; set; }
  }

  /// <summary>
  /// The data of the <see cref="SerialPort.ErrorReceived"/> event.
  /// </summary>
  public class SerialErrorReceivedEventArgs : EventArgs {
    /// <summary>
    /// The errors that occurred.
    /// </summary>
    public SerialError Error { get; set; }
  }

  /// <summary>
  /// The data of the <see cref="SerialPort.PinChanged"/> event.
  /// </summary>
  public class SerialPinChangedEventArgs : EventArgs {
    /// <summary>
    /// The input lines that changed.
    /// </summary>
    public SerialPinChange PinChange { get; set; }
  }

  /// <summary>
  /// Handles the <see cref="SerialPort.DataReceived"/> event.
  /// </summary>
  public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

  /// <summary>
  /// Handles the <see cref="SerialPort.ErrorReceived"/> event.
  /// </summary>
  public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);

  /// <summary>
  /// Handles the <see cref="SerialPort.PinChanged"/> event.
  /// </summary>
  public delegate void SerialPinChangedEventHandler(object sender, SerialPinChangedEventArgs e);
}
