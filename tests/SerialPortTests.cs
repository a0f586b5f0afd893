/*
 * Exercises the SerialPort wrapper against a simulated device tree. Each test gets a fresh fixture
 * that plugs three devices, two under the serial interface and one under another interface GUID,
 * and then opens COM2. The tests drive settings, modem lines, synchronous and asynchronous I/O and
 * the three events through that port. The assertions rely on written bytes coming back as received
 * data and on output lines showing up on input lines. Event callbacks feed BlockingCollection
 * queues read with timeouts, so a missing callback fails a test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Utils.SerialPort;
using Xunit;

namespace Tests {
  public class SerialPortTests : IDisposable {
    private readonly DeviceFolder devices = new DeviceFolder();
    private readonly SerialPort port;

    public SerialPortTests() {
      devices.Plug("a", DeviceFolder.SerialInterface, "PortName=COM4");
      devices.Plug("b", DeviceFolder.SerialInterface, "PortName=COM2");
      // COM9 is plugged under a different interface, so it must be absent from GetPortNames and
      // must fail to open.
      devices.Plug("c", "Interface={5EC78E73-AFDC-465F-B4EC-301E00C42EE8}", "PortName=COM9");
      // The shared port sits on device b, which the unplug test removes while the port is open.
      port = new SerialPort("COM2");
    }

    public void Dispose() {
      // The port is closed before the device folder is disposed. A test may already have closed
      // it, and a repeated Close is expected to return quietly.
      port.Close();
      devices.Dispose();
    }

    [Fact]
    public void GetPortNames_ListsTheSerialPortsSorted() {
      // COM2 precedes COM4 even though device a (COM4) was plugged first, and COM9 is left out.
      Assert.Equal(new[] { "COM2", "COM4" }, SerialPort.GetPortNames());
    }

    [Fact]
    public void Constructors_OpenTheNamedPortOnly() {
      SERIAL_LINE_CONTROL lineCoding = new SERIAL_LINE_CONTROL { WordLength = 7, Parity = 2 };
      SerialPort configured = new SerialPort("COM4", 19200, lineCoding, new SERIAL_HANDFLOW { ControlHandShake = 1 });
      Assert.True(configured.IsOpened);
      Assert.Equal(19200, configured.BaudRate);
      Assert.Equal(7, configured.LineCoding.WordLength);
      Assert.Equal(2, configured.LineCoding.Parity);
      Assert.Equal(1u, configured.Handflow.ControlHandShake);
      configured.Close();

      // A null name is rejected by both constructors, and a baud rate of zero is out of range.
      Assert.Throws<ArgumentNullException>(() => new SerialPort(null));
      Assert.Throws<ArgumentNullException>(() => new SerialPort(null, 9600, lineCoding, new SERIAL_HANDFLOW()));
      Assert.Throws<ArgumentOutOfRangeException>(() => new SerialPort("COM4", 0, lineCoding, new SERIAL_HANDFLOW()));
      // COM9 exists only under the other interface, so opening it fails with a Win32Exception
      // carrying a fixed message and native error code 2.
      Win32Exception e = Assert.Throws<Win32Exception>(() => new SerialPort("COM9"));
      Assert.Equal("Unable to open the serial port.", e.Message);
      Assert.Equal(2, e.NativeErrorCode);
    }

    [Fact]
    public void Settings_AreSetAndReadBack() {
      port.BaudRate = 115200;
      Assert.Equal(115200, port.BaudRate);
      Assert.Throws<ArgumentOutOfRangeException>(() => port.BaudRate = 0);

      // Each structure is written and then read back field by field, so a field dropped in either
      // direction shows up as a mismatch.
      port.LineCoding = new SERIAL_LINE_CONTROL { StopBits = 2, Parity = 1, WordLength = 7 };
      SERIAL_LINE_CONTROL lineCoding = port.LineCoding;
      Assert.Equal(new byte[] { 2, 1, 7 }, new[] { lineCoding.StopBits, lineCoding.Parity, lineCoding.WordLength });

      port.Handflow = new SERIAL_HANDFLOW { ControlHandShake = 0x08, FlowReplace = 0x80, XonLimit = 10, XoffLimit = 20 };
      SERIAL_HANDFLOW handflow = port.Handflow;
      Assert.Equal(new long[] { 0x08, 0x80, 10, 20 }, new long[] { handflow.ControlHandShake, handflow.FlowReplace, handflow.XonLimit, handflow.XoffLimit });

      port.Timeouts = new SERIAL_TIMEOUTS { ReadIntervalTimeout = 1, ReadTotalTimeoutMultiplier = 2, ReadTotalTimeoutConstant = 3,
        WriteTotalTimeoutMultiplier = 4, WriteTotalTimeoutConstant = 5 };
      SERIAL_TIMEOUTS timeouts = port.Timeouts;
      Assert.Equal(new uint[] { 1, 2, 3, 4, 5 }, new[] { timeouts.ReadIntervalTimeout, timeouts.ReadTotalTimeoutMultiplier,
        timeouts.ReadTotalTimeoutConstant, timeouts.WriteTotalTimeoutMultiplier, timeouts.WriteTotalTimeoutConstant });

      port.SpecialChars = new SERIAL_CHARS { EofChar = 0x1a, ErrorChar = 1, BreakChar = 2, EventChar = 10, XonChar = 0x11, XoffChar = 0x13 };
      SERIAL_CHARS chars = port.SpecialChars;
      Assert.Equal(new byte[] { 0x1a, 1, 2, 10, 0x11, 0x13 }, new[] { chars.EofChar, chars.ErrorChar, chars.BreakChar,
        chars.EventChar, chars.XonChar, chars.XoffChar });
    }

    [Fact]
    public void OutputLines_DriveTheInputLinesThroughTheLoopback() {
      port.DtrState = true;
      // Raising DTR alone reads DSR, RI and DCD as true and CTS as false, so the loopback ties DTR
      // to those three inputs.
      Assert.Equal(new[] { true, false, false, true, true, true }, new[] { port.DtrState, port.RtsState, port.CtsState,
        port.DsrState, port.RiState, port.DcdState });
      port.DtrState = false;
      // DTR is dropped before RTS is raised, so only CTS should follow.
      port.RtsState = true;
      Assert.Equal(new[] { false, true, true, false, false, false }, new[] { port.DtrState, port.RtsState, port.CtsState,
        port.DsrState, port.RiState, port.DcdState });
    }

    [Fact]
    public void WriteThenRead_ReturnsTheBytesAtTheOffset() {
      // Offset 1 skips the leading 9, so bytes 1 to 5 are written and the count 5 is returned.
      Assert.Equal(5, port.Write(new byte[] { 9, 1, 2, 3, 4, 5 }, 1, 5));
      byte[] buffer = new byte[6];
      // Reading 3 bytes at offset 2 fills buffer[2..4] with 1, 2, 3 and leaves 4 and 5 queued,
      // hence 2 bytes remain.
      Assert.Equal(3, port.Read(buffer, 2, 3));
      Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 0 }, buffer);
      Assert.Equal(2, port.BytesInRxBuffer);
    }

    [Fact]
    public void BeginWriteAndBeginRead_CompleteThroughTheirCallbacks() {
      BlockingCollection<object> results = new BlockingCollection<object>();
      object result;
      // The callback calls EndWrite and hands the count to the test thread through the collection,
      // and the 5000 ms take bounds the wait.
      port.BeginWrite(new byte[] { 1, 2, 3, 4 }, 0, 4, written => results.Add(port.EndWrite(written)), null);
      Assert.True(results.TryTake(out result, 5000));
      Assert.Equal(4, result);

      byte[] buffer = new byte[4];
      // The state object passed last must come back as AsyncState, paired with the byte count.
      port.BeginRead(buffer, 0, 4, read => results.Add(new object[] { port.EndRead(read), read.AsyncState }), "state");
      Assert.True(results.TryTake(out result, 5000));
      Assert.Equal(new object[] { 4, "state" }, result);
      Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer);
    }

    [Fact]
    public void ReadAndWrite_RejectBadArgumentsAndForeignResults() {
      Assert.Throws<ArgumentNullException>(() => port.Write(null, 0, 1));
      // Offset 4 on a 4-byte array is out of range even with count 0. Offset 2 with count 3 runs
      // past the end and raises a plain ArgumentException.
      Assert.Throws<ArgumentOutOfRangeException>(() => port.Read(new byte[4], 4, 0));
      Assert.Throws<ArgumentOutOfRangeException>(() => port.Write(new byte[4], -1, 1));
      Assert.Throws<ArgumentException>(() => port.Read(new byte[4], 2, 3));
      Assert.Throws<ArgumentNullException>(() => port.EndRead(null));

      // A write result is ended once, by EndWrite on the port that began it. EndRead, another
      // port's EndWrite and a second EndWrite are all rejected.
      IAsyncResult write = port.BeginWrite(new byte[] { 1 }, 0, 1, null, null);
      Assert.Throws<ArgumentException>(() => port.EndRead(write));
      SerialPort other = new SerialPort("COM4");
      Assert.Throws<ArgumentException>(() => other.EndWrite(write));
      other.Close();
      Assert.Equal(1, port.EndWrite(write));
      Assert.Throws<ArgumentException>(() => port.EndWrite(write));
    }

    [Fact]
    public void BuffersPropertiesAndPurge() {
      port.RxBufferSize = 100;
      port.TxBufferSize = 200;
      Assert.Equal(100, port.RxBufferSize);
      Assert.Equal(200, port.TxBufferSize);
      Assert.Throws<ArgumentOutOfRangeException>(() => port.TxBufferSize = 0);
      SERIAL_COMMPROP properties = port.Properties;
      // PacketLength reports the marshalled size of the structure, and the receive queue size
      // reflects the RxBufferSize set above.
      Assert.Equal(Marshal.SizeOf(properties), properties.PacketLength);
      Assert.Equal(100, properties.CurrentRxQueueSize);

      port.Write(new byte[10], 0, 10);
      Assert.Equal(10, port.BytesInRxBuffer);
      // All ten bytes land in the receive queue through the loopback, and nothing is left waiting
      // to be sent.
      Assert.Equal(0, port.BytesInTxBuffer);
      // Only the last flag is set, and it empties the receive buffer.
      port.Purge(false, false, false, true);
      Assert.Equal(0, port.BytesInRxBuffer);
    }

    [Fact]
    public void DataReceived_IsRaisedOnceTheThresholdIsReached() {
      Assert.Throws<ArgumentOutOfRangeException>(() => port.ReceivedBytesTreshold = 0);
      // With a threshold of 4 and newline as the event char, three bytes stay below the threshold
      // and raise nothing within 500 ms. The fourth byte, a newline, meets both conditions.
      port.ReceivedBytesTreshold = 4;
      port.SpecialChars = new SERIAL_CHARS { EventChar = (byte) '\n' };
      BlockingCollection<SerialDataReceivedEventArgs> received = new BlockingCollection<SerialDataReceivedEventArgs>();
      port.DataReceived += (sender, e) => received.Add(e);
      SerialDataReceivedEventArgs args;

      port.Write(new byte[] { 1, 2, 3 }, 0, 3);
      Assert.False(received.TryTake(out args, 500));
      port.Write(new byte[] { (byte) '\n' }, 0, 1);
      Assert.True(received.TryTake(out args, 5000));
      Assert.Equal(4, args.BytesInRxBuffer);
      Assert.True(args.IsEventCharReceived);
    }

    [Fact]
    public void PinChanged_ReportsTheLinesThatFollowRtsAndDtr() {
      BlockingCollection<SerialPinChange> changes = new BlockingCollection<SerialPinChange>();
      port.PinChanged += (sender, e) => changes.Add(e.PinChange);
      SerialPinChange change;

      // RTS alone should report a CTS change. DTR then changes DSR, CD and Ring together, and they
      // arrive as one flags value.
      port.RtsState = true;
      Assert.True(changes.TryTake(out change, 5000));
      Assert.Equal(SerialPinChange.CTSChanged, change);
      port.DtrState = true;
      Assert.True(changes.TryTake(out change, 5000));
      Assert.Equal(SerialPinChange.DSRChanged | SerialPinChange.CDChanged | SerialPinChange.Ring, change);
    }

    [Fact]
    public void ErrorReceived_ReportsAnInputQueueOverrunOnce() {
      BlockingCollection<SerialError> errors = new BlockingCollection<SerialError>();
      port.ErrorReceived += (sender, e) => errors.Add(e.Error);
      // An 8-byte receive buffer and a 10-byte write force an overrun. Only 8 bytes are kept, and
      // the error is reported once, with no second report within 300 ms.
      port.RxBufferSize = 8;
      SerialError error;

      port.Write(new byte[10], 0, 10);
      Assert.True(errors.TryTake(out error, 5000));
      Assert.Equal(SerialError.QueueOverrun, error);
      Assert.Equal(8, port.BytesInRxBuffer);
      Assert.False(errors.TryTake(out error, 300));
    }

    [Fact]
    public void Close_StopsTheEventThreadAndRefusesLaterCalls() {
      // The private eventThread field is read by reflection to check that it runs before Close and
      // has stopped after it.
      Thread eventThread = (Thread) typeof(SerialPort).GetField("eventThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(port);
      Assert.True(eventThread.IsAlive);
      port.Close();
      Assert.False(eventThread.IsAlive);
      Assert.False(port.IsOpened);
      // After Close, getters and setters throw ObjectDisposedException, while the second Close
      // below must not throw.
      Assert.Throws<ObjectDisposedException>(() => port.BaudRate);
      Assert.Throws<ObjectDisposedException>(() => port.BytesInRxBuffer);
      Assert.Throws<ObjectDisposedException>(() => port.DtrState = true);
      port.Close();
    }

    [Fact]
    public void Close_ReturnsAfterTheEventThreadMetAnUnpluggedDevice() {
      Thread eventThread = (Thread) typeof(SerialPort).GetField("eventThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(port);
      // Removing device b takes the open port's device away underneath it.
      devices.Unplug("b");
      // The event thread ends on the failed device control, with nothing pending on its OVERLAPPED.
      eventThread.Join(5000);
      // Close runs on a background thread, so if it blocks, the 5000 ms join fails the test
      // without keeping the process alive.
      Thread closing = new Thread(port.Close) { IsBackground = true };
      closing.Start();
      Assert.True(closing.Join(5000));
      Assert.False(eventThread.IsAlive);
    }
  }
}
