// Stand-in for a plug-in that emulates a Xilinx USB cable: emulating the cable itself is the work
// of the real plug-ins. Attach takes the chosen port of the SwUSB bus device on a worker thread and
// reports the result; Remove frees the port; logging is only reported on standard output.
using System;
using System.Threading;
using LogsysSwUSB.Driver;
using LogsysUSB;
using XilinxUSBCablePlugin;

namespace XilinxISE_StandIn
{
	public class XilinxUSBCablePlugin : IXilinxUSBCablePlugin
	{
		private SwUSBDriver swUSBDriver;
		private int usbPort;
		private bool enableLogging;

		public event EventHandler AttachSucceeded;
		public event EventHandler AttachFailed;

		public string ISEVersionString
		{
			get { return "Stand-in (no Xilinx ISE)"; }
		}

		public bool EnableLogging
		{
			get { return this.enableLogging; }
			set
			{
				this.enableLogging = value;
				Console.WriteLine("Stand-in plug-in: logging of USB transfers " + (value ? "on" : "off"));
			}
		}

		public void Attach(SwUSBDriver swUSBDriver, int usbPort, LogsysUSBDevice logsysUSBDevice)
		{
			Thread thread = new Thread(delegate()
			{
				try
				{
					swUSBDriver.AttachDevice(usbPort);
					this.swUSBDriver = swUSBDriver;
					this.usbPort = usbPort;
				}
				catch(Exception)
				{
					if(this.AttachFailed != null)
					{
						this.AttachFailed(this, EventArgs.Empty);
					}
					return;
				}
				if(this.AttachSucceeded != null)
				{
					this.AttachSucceeded(this, EventArgs.Empty);
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		public void Remove()
		{
			if(this.swUSBDriver != null)
			{
				this.swUSBDriver.RemoveDevice(this.usbPort);
				this.swUSBDriver = null;
			}
		}
	}
}
