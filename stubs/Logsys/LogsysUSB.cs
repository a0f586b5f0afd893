// Stand-in for the LOGSYS development cable and its driver. A cable is a device file in the
// PNP_DEVICES folder with an interface added by LogsysUSBDeviceList.AddGuid and the value
// ProductName. The control endpoint answers the cable's vendor requests: 0x10 (in) activates
// function wValue, 0x11 (out) deactivates it, 0x03 (in) answers the active function and 0x02 (out)
// switches the 5V power on (wValue 1) or off (0). A cable keeps its state while it is plugged in.
using System;
using System.Collections.Generic;
using Utils.PnPMessage;

namespace LogsysUSB
{
	public delegate void DeviceListChangedDelegate(object sender, EventArgs e);
	public delegate void LogsysUSBDeviceRemovedDelegate(object sender, EventArgs e);

	public enum USBTransferDirection
	{
		HostToDevice = 0x00,
		DeviceToHost = 0x80
	}

	public enum USBRequestType
	{
		Vendor = 0x40
	}

	public enum Recipient
	{
		Device = 0x00
	}

	public enum USBTransferState
	{
		Succeeded,
		Failed
	}

	public class LogsysUSBSetupPacket
	{
		public USBTransferDirection Direction;
		public USBRequestType RequestType;
		public Recipient Recipient;
		public byte bRequest;
		public ushort wValue;
		public ushort wIndex;
	}

	public class LogsysUSBTransfer
	{
		public byte EndpointAddress;
		public LogsysUSBSetupPacket SetupPacket = new LogsysUSBSetupPacket();
		public USBTransferState TransferState;
		public uint USBDStatus;
	}

	public class LogsysUSBDeviceListItem
	{
		internal string SymbolicLink;

		public string ProductName { get; internal set; }
	}

	public class LogsysUSBDeviceList
	{
		private List<Guid> guids = new List<Guid>();
		private List<LogsysUSBDeviceListItem> devices = new List<LogsysUSBDeviceListItem>();

		public event DeviceListChangedDelegate DeviceListChanged;

		// The interfaces added by AddGuid must be registered with the handler by the caller.
		public LogsysUSBDeviceList(PnPMessageHandler pnpMessageHandler)
		{
			pnpMessageHandler.DeviceArrival += this.DeviceChangeEventHandler;
			pnpMessageHandler.DeviceRemoval += this.DeviceChangeEventHandler;
		}

		public LogsysUSBDeviceListItem[] ConnectedDevices
		{
			get { return this.devices.ToArray(); }
		}

		public LogsysUSBDeviceListItem this[int index]
		{
			get { return this.devices[index]; }
		}

		public void AddGuid(Guid interfaceGuid, bool refresh)
		{
			this.guids.Add(interfaceGuid);
			if(refresh)
			{
				this.Refresh();
			}
		}

		public void Refresh()
		{
			this.devices.Clear();
			foreach(Guid interfaceGuid in this.guids)
			{
				foreach(string link in SymbolicLink.GetSymbolicLinks(interfaceGuid))
				{
					LogsysUSBDeviceListItem item = new LogsysUSBDeviceListItem();
					item.SymbolicLink = link;
					item.ProductName = SymbolicLink.GetDeviceRegistryValue(link, null, "ProductName") as string;
					this.devices.Add(item);
				}
			}
			if(this.DeviceListChanged != null)
			{
				this.DeviceListChanged(this, EventArgs.Empty);
			}
		}

		private void DeviceChangeEventHandler(Guid interfaceGuid, string symbolicLink)
		{
			if(this.guids.Contains(interfaceGuid))
			{
				this.Refresh();
			}
		}
	}

	public class LogsysUSBDevice
	{
		// The state of each plugged-in cable by its symbolic link: the active function and the 5V power.
		private static Dictionary<string, ushort[]> cableStates = new Dictionary<string, ushort[]>();

		private string symbolicLink;
		private PnPMessageHandler pnpMessageHandler;
		private bool isOpen;

		public event LogsysUSBDeviceRemovedDelegate DeviceRemoved;

		public LogsysUSBDevice(LogsysUSBDeviceListItem item, PnPMessageHandler pnpMessageHandler)
		{
			if(SymbolicLink.GetDeviceRegistryValue(item.SymbolicLink, null, "ProductName") == null)
			{
				throw new Exception("The LOGSYS development cable is not present.");
			}
			this.symbolicLink = item.SymbolicLink;
			lock(cableStates)
			{
				if(!cableStates.ContainsKey(this.symbolicLink))
				{
					cableStates.Add(this.symbolicLink, new ushort[2]);
				}
			}
			this.isOpen = true;
			this.ControlEndpoint = new LogsysUSBControlEndpoint(this);
			this.pnpMessageHandler = pnpMessageHandler;
			this.pnpMessageHandler.DeviceRemoval += this.DeviceRemovalEventHandler;
		}

		public LogsysUSBControlEndpoint ControlEndpoint { get; private set; }

		// The state of the cable, or null when it is closed or unplugged.
		internal ushort[] State
		{
			get
			{
				ushort[] state = null;
				lock(cableStates)
				{
					if(this.isOpen)
					{
						cableStates.TryGetValue(this.symbolicLink, out state);
					}
				}
				return state;
			}
		}

		public void Close()
		{
			this.isOpen = false;
			this.pnpMessageHandler.DeviceRemoval -= this.DeviceRemovalEventHandler;
		}

		private void DeviceRemovalEventHandler(Guid interfaceGuid, string symbolicLink)
		{
			if(symbolicLink == this.symbolicLink)
			{
				lock(cableStates)
				{
					this.isOpen = false;
					cableStates.Remove(this.symbolicLink);
				}
				if(this.DeviceRemoved != null)
				{
					this.DeviceRemoved(this, EventArgs.Empty);
				}
			}
		}
	}

	public class LogsysUSBControlEndpoint
	{
		private const uint USBD_STATUS_STALL_PID = 0xC0000004;
		private const uint USBD_STATUS_DEVICE_GONE = 0xC0007000;

		private LogsysUSBDevice device;

		internal LogsysUSBControlEndpoint(LogsysUSBDevice device)
		{
			this.device = device;
		}

		public void TransferData(byte[] buffer, int offset, int length, LogsysUSBTransfer transfer, int timeout)
		{
			LogsysUSBSetupPacket setup = transfer.SetupPacket;
			bool isIn = (setup.Direction == USBTransferDirection.DeviceToHost) && (length >= 1);
			bool isOut = (setup.Direction == USBTransferDirection.HostToDevice);
			ushort[] state = this.device.State;
			transfer.TransferState = USBTransferState.Failed;
			transfer.USBDStatus = USBD_STATUS_DEVICE_GONE;
			if(state == null)
			{
				return;
			}
			transfer.USBDStatus = USBD_STATUS_STALL_PID;
			if((transfer.EndpointAddress != 0) || (setup.RequestType != USBRequestType.Vendor) || (setup.Recipient != Recipient.Device))
			{
				return;
			}
			lock(state)
			{
				if((setup.bRequest == 0x10) && isIn)
				{
					// Activate a function, unless another one is active.
					bool isFree = (state[0] == 0) || (state[0] == setup.wValue);
					if(isFree)
					{
						state[0] = setup.wValue;
					}
					buffer[offset] = (byte)(isFree ? 1 : 0);
				}
				else if((setup.bRequest == 0x11) && isOut)
				{
					state[0] = 0;
				}
				else if((setup.bRequest == 0x03) && isIn)
				{
					buffer[offset] = (byte)state[0];
				}
				else if((setup.bRequest == 0x02) && isOut && (setup.wValue <= 1))
				{
					state[1] = setup.wValue;
				}
				else
				{
					return;
				}
			}
			transfer.TransferState = USBTransferState.Succeeded;
			transfer.USBDStatus = 0;
		}
	}
}
