using System.Runtime.InteropServices;

namespace Utils.SerialPort {
  /// <summary>
  /// The baud rate of a serial port (SERIAL_BAUD_RATE).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_BAUD_RATE {
    /// <summary>
    /// The baud rate in bits per second.
    /// </summary>
    public int BaudRate;
  }

  /// <summary>
  /// The line control of a serial port (SERIAL_LINE_CONTROL).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_LINE_CONTROL {
    /// <summary>
    /// The number of stop bits: 0 for 1, 1 for 1.5, 2 for 2 stop bits.
    /// </summary>
    public byte StopBits;

    /// <summary>
    /// The parity: 0 none, 1 odd, 2 even, 3 mark, 4 space.
    /// </summary>
    public byte Parity;

    /// <summary>
    /// The number of data bits, from 5 to 8.
    /// </summary>
    public byte WordLength;
  }

  /// <summary>
  /// The handshake flow control of a serial port (SERIAL_HANDFLOW).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_HANDFLOW {
    /// <summary>
    /// The SERIAL_DTR_*, SERIAL_CTS_HANDSHAKE, SERIAL_DSR_HANDSHAKE, SERIAL_DCD_HANDSHAKE and SERIAL_DSR_SENSITIVITY flags.
    /// </summary>
    public uint ControlHandShake;

    /// <summary>
    /// The SERIAL_AUTO_*, SERIAL_RTS_* and the other flow replacement flags.
    /// </summary>
    public uint FlowReplace;

    /// <summary>
    /// The number of bytes in the receive buffer below which the port lets the sender send again.
    /// </summary>
    public int XonLimit;

    /// <summary>
    /// The number of free bytes in the receive buffer below which the port stops the sender.
    /// </summary>
    public int XoffLimit;
  }

  /// <summary>
  /// The read and write time-outs of a serial port in milliseconds (SERIAL_TIMEOUTS).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_TIMEOUTS {
    /// <summary>
    /// The longest time between two received bytes; 0xFFFFFFFF with both read totals 0 returns at once.
    /// </summary>
    public uint ReadIntervalTimeout;

    /// <summary>
    /// Multiplied by the number of requested bytes for the total read time-out.
    /// </summary>
    public uint ReadTotalTimeoutMultiplier;

    /// <summary>
    /// Added to the total read time-out.
    /// </summary>
    public uint ReadTotalTimeoutConstant;

    /// <summary>
    /// Multiplied by the number of bytes to write for the total write time-out.
    /// </summary>
    public uint WriteTotalTimeoutMultiplier;

    /// <summary>
    /// Added to the total write time-out.
    /// </summary>
    public uint WriteTotalTimeoutConstant;
  }

  /// <summary>
  /// The special characters of a serial port (SERIAL_CHARS).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_CHARS {
    /// <summary>
    /// The end-of-file character.
    /// </summary>
    public byte EofChar;

    /// <summary>
    /// The character that replaces a byte received with an error.
    /// </summary>
    public byte ErrorChar;

    /// <summary>
    /// The character that replaces a break.
    /// </summary>
    public byte BreakChar;

    /// <summary>
    /// The character whose reception signals EV_RXFLAG.
    /// </summary>
    public byte EventChar;

    /// <summary>
    /// The XON character.
    /// </summary>
    public byte XonChar;

    /// <summary>
    /// The XOFF character.
    /// </summary>
    public byte XoffChar;
  }

  /// <summary>
  /// The sizes of the driver's receive and transmit queues (SERIAL_QUEUE_SIZE).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_QUEUE_SIZE {
    /// <summary>
    /// The size of the receive queue in bytes.
    /// </summary>
    public int InSize;

    /// <summary>
    /// The size of the transmit queue in bytes.
    /// </summary>
    public int OutSize;
  }

  /// <summary>
  /// The status of a serial port (SERIAL_STATUS).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_STATUS {
    /// <summary>
    /// The errors that occurred since the last status query; the query clears them.
    /// </summary>
    public SerialError Errors;

    /// <summary>
    /// The SERIAL_TX_WAITING_* reasons why transmission is held.
    /// </summary>
    public uint HoldReasons;

    /// <summary>
    /// The number of bytes in the receive queue.
    /// </summary>
    public int AmountInInQueue;

    /// <summary>
    /// The number of bytes in the transmit queue.
    /// </summary>
    public int AmountInOutQueue;

    /// <summary>
    /// True when the end-of-file character has been received.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool EofReceived;

    /// <summary>
    /// True when a character is waiting to be sent ahead of the transmit queue.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool WaitForImmediate;
  }

  /// <summary>
  /// The properties of a serial port (SERIAL_COMMPROP).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class SERIAL_COMMPROP {
    /// <summary>
    /// The size of this structure in bytes.
    /// </summary>
    public ushort PacketLength;

    /// <summary>
    /// The version of this structure.
    /// </summary>
    public ushort PacketVersion;

    /// <summary>
    /// The SERIAL_SP_* services of the driver.
    /// </summary>
    public uint ServiceMask;

    /// <summary>
    /// Reserved.
    /// </summary>
    public uint Reserved1;

    /// <summary>
    /// The largest transmit queue in bytes; 0 for no limit.
    /// </summary>
    public int MaxTxQueueSize;

    /// <summary>
    /// The largest receive queue in bytes; 0 for no limit.
    /// </summary>
    public int MaxRxQueueSize;

    /// <summary>
    /// The largest baud rate (SERIAL_BAUD_*).
    /// </summary>
    public uint MaxBaud;

    /// <summary>
    /// The SERIAL_SP_* provider type.
    /// </summary>
    public uint ProvSubType;

    /// <summary>
    /// The SERIAL_PCF_* capabilities.
    /// </summary>
    public uint ProvCapabilities;

    /// <summary>
    /// The SERIAL_SP_* settable parameters.
    /// </summary>
    public uint SettableParams;

    /// <summary>
    /// The SERIAL_BAUD_* settable baud rates.
    /// </summary>
    public uint SettableBaud;

    /// <summary>
    /// The SERIAL_DATABITS_* settable word lengths.
    /// </summary>
    public ushort SettableData;

    /// <summary>
    /// The SERIAL_STOPBITS_* and SERIAL_PARITY_* settable stop bits and parities.
    /// </summary>
    public ushort SettableStopParity;

    /// <summary>
    /// The size of the transmit queue in bytes.
    /// </summary>
    public int CurrentTxQueueSize;

    /// <summary>
    /// The size of the receive queue in bytes.
    /// </summary>
    public int CurrentRxQueueSize;

    /// <summary>
    /// Provider specific data.
    /// </summary>
    public uint ProvSpec1;

    /// <summary>
    /// Provider specific data.
    /// </summary>
    public uint ProvSpec2;

    /// <summary>
    /// Provider specific data.
    /// </summary>
    public ushort ProvChar;
  }
}
