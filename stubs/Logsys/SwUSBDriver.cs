// Stand-in for the LOGSYS SwUSB bus device and its driver. A bus device is a device file in the
// PNP_DEVICES folder with the interface of SwUSBDriverList.InterfaceGuid and the values
// FriendlyName, DriverVersion, Ports (the number of its USB ports) and, optionally, InUse (the
// comma-separated numbers of the ports that other devices already hold).
using System;
using System.Collections.Generic;
using Utils.PnPMessage;

namespace LogsysSwUSB.Driver
{
	public delegate void USBPortStatusChangedDelegate(object sender, USBPortStatusChangedEventArgs e);

	public class USBPortStatusChangedEventArgs : EventArgs
	{
		private bool[] portStatus;

		public USBPortStatusChangedEventArgs(int numberOfUSBPorts, bool[] portStatus)
		{
			this.portStatus = new bool[numberOfUSBPorts];
			Array.Copy(portStatus, this.portStatus, numberOfUSBPorts);
		}

		// True when the port is free.
		public bool this[int usbPort]
		{
			get { return this.portStatus[usbPort]; }
		}
	}

	public class SwUSBDriverListItem
	{
		internal string SymbolicLink;

		public string FriendlyName { get; internal set; }
		public string DriverVersionString { get; internal set; }
	}

	public class SwUSBDriverList
	{
		public static readonly Guid InterfaceGuid = new Guid("{2B1E7A64-5C3D-4F08-9E21-7D4A6B0C8F35}");

		private List<SwUSBDriverListItem> devices = new List<SwUSBDriverListItem>();

		public event EventHandler DriverListChanged;

		public SwUSBDriverList(PnPMessageHandler pnpMessageHandler)
		{
			pnpMessageHandler.RegisterInterface(InterfaceGuid);
			pnpMessageHandler.DeviceArrival += this.DeviceChangeEventHandler;
			pnpMessageHandler.DeviceRemoval += this.DeviceChangeEventHandler;
		}

		public SwUSBDriverListItem[] AvailableDevices
		{
			get { return this.devices.ToArray(); }
		}

		public SwUSBDriverListItem this[int index]
		{
			get { return this.devices[index]; }
		}

		public void Refresh()
		{
			this.devices.Clear();
			foreach(string link in SymbolicLink.GetSymbolicLinks(InterfaceGuid))
			{
				SwUSBDriverListItem item = new SwUSBDriverListItem();
				item.SymbolicLink = link;
				item.FriendlyName = SymbolicLink.GetDeviceRegistryValue(link, null, "FriendlyName") as string;
				item.DriverVersionString = SymbolicLink.GetDeviceRegistryValue(link, null, "DriverVersion") as string;
				this.devices.Add(item);
			}
			if(this.DriverListChanged != null)
			{
				this.DriverListChanged(this, EventArgs.Empty);
			}
		}

		private void DeviceChangeEventHandler(Guid interfaceGuid, string symbolicLink)
		{
			if(interfaceGuid == InterfaceGuid)
			{
				this.Refresh();
			}
		}
	}

	public class SwUSBDriver
	{
		private string symbolicLink;
		private PnPMessageHandler pnpMessageHandler;
		private bool[] portStatus;
		private bool isClosed;

		public event EventHandler DeviceRemoved;
		public event USBPortStatusChangedDelegate USBPortStatusChanged;

		public SwUSBDriver(SwUSBDriverListItem item, PnPMessageHandler pnpMessageHandler)
		{
			this.symbolicLink = item.SymbolicLink;
			string ports = SymbolicLink.GetDeviceRegistryValue(this.symbolicLink, null, "Ports") as string;
			if(ports == null)
			{
				throw new Exception("The SwUSB bus device is not present.");
			}
			this.portStatus = new bool[int.Parse(ports)];
			for(int i = 0; i < this.portStatus.Length; i++)
			{
				this.portStatus[i] = true;
			}
			string inUse = SymbolicLink.GetDeviceRegistryValue(this.symbolicLink, null, "InUse") as string;
			foreach(string port in (inUse ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				this.portStatus[int.Parse(port)] = false;
			}
			this.pnpMessageHandler = pnpMessageHandler;
			this.pnpMessageHandler.DeviceRemoval += this.DeviceRemovalEventHandler;
		}

		public int NumberOfUSBPorts
		{
			get { return this.portStatus.Length; }
		}

		// One value a port, true when the port is free.
		public bool[] USBPortStatus
		{
			get
			{
				lock(this.portStatus)
				{
					return (bool[])this.portStatus.Clone();
				}
			}
		}

		// Attaches a device to a free port.
		public void AttachDevice(int usbPort)
		{
			this.SetPortStatus(usbPort, false);
		}

		// Removes the device attached to a port.
		public void RemoveDevice(int usbPort)
		{
			this.SetPortStatus(usbPort, true);
		}

		public void Close()
		{
			this.isClosed = true;
			this.pnpMessageHandler.DeviceRemoval -= this.DeviceRemovalEventHandler;
		}

		private void SetPortStatus(int usbPort, bool free)
		{
			lock(this.portStatus)
			{
				if(this.isClosed)
				{
					throw new ObjectDisposedException("SwUSBDriver");
				}
				if(this.portStatus[usbPort] == free)
				{
					throw new InvalidOperationException(free ? "No device is attached to the port." : "The port is in use.");
				}
				this.portStatus[usbPort] = free;
			}
			if(this.USBPortStatusChanged != null)
			{
				this.USBPortStatusChanged(this, new USBPortStatusChangedEventArgs(this.NumberOfUSBPorts, this.USBPortStatus));
			}
		}

		private void DeviceRemovalEventHandler(Guid interfaceGuid, string symbolicLink)
		{
			if(symbolicLink == this.symbolicLink)
			{
				if(this.DeviceRemoved != null)
				{
					this.DeviceRemoved(this, EventArgs.Empty);
				}
			}
		}
	}
}
