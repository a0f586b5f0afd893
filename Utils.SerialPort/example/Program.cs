/*
 * Lists the serial ports and returns at once when there are none. Otherwise it opens the first one
 * at 9600 baud and writes a line, giving the DataReceived handler time to report before reading
 * into a buffer of the same size. It then raises DTR and RTS and prints the four input line
 * states, and closes the port in finally even when a step throws.
 */
using System;
using System.Text;
using System.Threading;

using Utils.SerialPort;

namespace SerialPortExample {
  /// <summary>
  /// Lists the serial ports, then opens the first one, sends a line through it and reads it back.
  /// </summary>
  static class Program {
    static void Main() {
      string[] portNames = SerialPort.GetPortNames();
      Console.WriteLine("Serial ports: " + string.Join(", ", portNames));
      if (portNames.Length == 0) {
        return;
      }
      // Every field starts at 0, which SERIAL_LINE_CONTROL defines as 1 stop bit and no parity, so
      // with WordLength 8 the port runs 8N1, as printed below.
      SERIAL_LINE_CONTROL lineCoding = new SERIAL_LINE_CONTROL();
      lineCoding.WordLength = 8;
      SerialPort port = new SerialPort(portNames[0], 9600, lineCoding, new SERIAL_HANDFLOW());
      try {
        Console.WriteLine("Opened " + portNames[0] + " at " + port.BaudRate + " baud, " + port.LineCoding.WordLength + "N1");
        port.DataReceived += delegate (object sender, SerialDataReceivedEventArgs e) {
          Console.WriteLine("DataReceived: " + e.BytesInRxBuffer + " bytes in the receive buffer");
        };
        byte[] line = Encoding.ASCII.GetBytes("Hello, serial port!\r\n");
        Console.WriteLine("Written: " + port.Write(line, 0, line.Length) + " bytes");
        // Give the event thread the time to report the received bytes.
        Thread.Sleep(300);
        // Sized to the 21 bytes written, so at most that many are read; only the count returned is
        // decoded below.
        byte[] buffer = new byte[line.Length];
        int count = port.Read(buffer, 0, buffer.Length);
        Console.Write("Read back " + count + " bytes: " + Encoding.ASCII.GetString(buffer, 0, count));
        port.DtrState = true;
        port.RtsState = true;
        Console.WriteLine("DTR and RTS set: CTS=" + port.CtsState + " DSR=" + port.DsrState + 
          " RI=" + port.RiState + " DCD=" + port.DcdState);
      }
      finally {
        port.Close();
        Console.WriteLine("Closed " + portNames[0]);
      }
    }
  }
}
