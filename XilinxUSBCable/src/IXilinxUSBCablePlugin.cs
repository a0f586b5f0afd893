using System;
using LogsysSwUSB.Driver;
using LogsysUSB;

namespace XilinxUSBCablePlugin
{
	/// <summary>
	/// The contract of a plug-in that emulates a Xilinx USB cable for one Xilinx ISE version
	/// </summary>
	public interface IXilinxUSBCablePlugin
	{
		/// <summary>
		/// The Xilinx ISE version shown in the menu
		/// </summary>
		string ISEVersionString { get; }

		/// <summary>
		/// Enables or disables the logging of USB transfers
		/// </summary>
		bool EnableLogging { get; set; }

		/// <summary>
		/// Occurs when the cable was attached; it may be raised on another thread
		/// </summary>
		event EventHandler AttachSucceeded;

		/// <summary>
		/// Occurs when the cable could not be attached; it may be raised on another thread
		/// </summary>
		event EventHandler AttachFailed;

		/// <summary>
		/// Starts attaching the emulated cable to a port of the SwUSB bus device
		/// </summary>
		/// <param name="swUSBDriver">The opened SwUSB bus device</param>
		/// <param name="usbPort">The port of the bus device</param>
		/// <param name="logsysUSBDevice">The opened development cable with its JTAG function enabled</param>
		void Attach(SwUSBDriver swUSBDriver, int usbPort, LogsysUSBDevice logsysUSBDevice);

		/// <summary>
		/// Removes the emulated cable
		/// </summary>
		void Remove();
	}
}
