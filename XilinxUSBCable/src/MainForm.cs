using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Utils.PnPMessage;
using XilinxUSBCablePlugin;
using LogsysSwUSB.Driver;
using LogsysUSB;

namespace XilinxUSBCable
{

	public partial class MainForm : Form
	{
		private List<IXilinxUSBCablePlugin> pluginList = new List<IXilinxUSBCablePlugin>();
		private PnPMessageHandler pnpMsgHandler;
		private IXilinxUSBCablePlugin currentPlugin;
		private SwUSBDriverList swUSBBusDeviceList;
		private SwUSBDriver swUSBBusDevice;
		private LogsysUSBDeviceList logsysDevCableList;
		private LogsysUSBDevice logsysDevCable;
		private LogsysUSBControlEndpoint ep0;
		private ToolStripMenuItem selectedSwUSBBusDeviceMenuItem;
		private ToolStripMenuItem selectedDevcableMenuItem;
		private ToolStripMenuItem selectedISEVersionMenuItem;
		private ToolStripMenuItem selectedUSBPortMenuItem;
		private Guid logsysDevCableGuid = new Guid("{5EC78E73-AFDC-465F-B4EC-301E00C42EE8}");
		private LogsysUSBTransfer ep0Transfer = new LogsysUSBTransfer();
		private int usbPortNumber = -1;
		private bool isOpened;
		private bool isJTAGEnabled;
		private object lockObject = new object();
		private bool isAttached;
		private AboutBox aboutBox;

		public MainForm()
		{
			InitializeComponent();

			// Check command line arguments.
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			for(int i=1; i<commandLineArgs.Length; i++)
			{
				if(commandLineArgs[i] == "-enablelog")
				{
					// Enable logging of USB transfers.
					logUsbTransfersMenuItem.Visible = true;
				}
				else if(commandLineArgs[i] == "-enableportselect")
				{
					// Allow user to select a port to attach the Xilinx USB cable to.
					usbportToolStripMenuItem.Visible = true;
				}
				else if(commandLineArgs[i] == "-disablepwrswitch")
				{
					// Hide the option to enable/disable power on the Xilinx USB cable.
					powerToolStripMenuItem.Visible = false;
				}
			}

			// Check if the 'Load at Windows startup' checkbox has to be checked.
			startupToolStripMenuItem.Checked = CheckLoadAtStartup();

			// Load plugins.
			LoadPlugins();

			// Prevent closing the context menu if a user selects a device.
			swusbToolStripMenuItem.DropDown.Closing += new ToolStripDropDownClosingEventHandler(ContextMenuStripClosingEventHandler);
			// Each device submenu stays open while items are clicked, just like the root menu.
			devcableToolStripMenuItem.DropDown.Closing += new ToolStripDropDownClosingEventHandler(ContextMenuStripClosingEventHandler);
			iseToolStripMenuItem.DropDown.Closing += new ToolStripDropDownClosingEventHandler(ContextMenuStripClosingEventHandler);
			usbportToolStripMenuItem.DropDown.Closing += new ToolStripDropDownClosingEventHandler(ContextMenuStripClosingEventHandler);

			// Register for monitoring of PnP events for devices related to existing GUIDs.
			pnpMsgHandler = new PnPMessageHandler();
			// The PnP handler must know the cable interface GUID before the lists are created, so
			// that arrival and removal events reach them.
			pnpMsgHandler.RegisterInterface(logsysDevCableGuid);

			// Create an instance of the LOGSYS SwUSB bus device list, and register for list change notifications.
			swUSBBusDeviceList = new SwUSBDriverList(pnpMsgHandler);
			swUSBBusDeviceList.DriverListChanged += new EventHandler(SwUSBBusDeviceListChangedEventHandler);

			// Refresh the list of SwUSB bus devices.
			swUSBBusDeviceList.Refresh();

			// Create an instance of the LOGSYS development cable list, and register for list change notifications.
			logsysDevCableList = new LogsysUSBDeviceList(pnpMsgHandler);
			// The list is refreshed only after its change handler is attached, so the first fill
			// already updates the menu.
			logsysDevCableList.AddGuid(logsysDevCableGuid, false);
			logsysDevCableList.DeviceListChanged += new DeviceListChangedDelegate(LogsysDevCableListChangedEventHandler);

			// Refresh the list of development cables.
			logsysDevCableList.Refresh();
		}

		// Load plugins.
		private void LoadPlugins()
		{
			try
			{
				string pluginFolder = Application.StartupPath + "\\plugins";
				string[] files = Directory.GetFiles(pluginFolder, "XilinxISE_*.dll", SearchOption.TopDirectoryOnly);
				if(files.Length == 0)
				{
					throw new Exception();
				}

				// Create an instance of a specific emulator class.
				FileInfo pluginFileInfo;
				string pluginName;
				Assembly asm;
				IXilinxUSBCablePlugin plugin;
				foreach(string file in files)
				{
					try
					{
						pluginFileInfo = new FileInfo(file);
						// This strips the ".dll" extension, 4 characters, so "XilinxISE_x.dll"
						// gives "XilinxISE_x". The plug-in class must be named
						// XilinxUSBCablePlugin inside a namespace with that same name.
						pluginName = pluginFileInfo.Name.Substring(0, pluginFileInfo.Name.Length - 4);
						asm = Assembly.LoadFile(file);
						// A missing type makes CreateInstance return null, and the cast or the
						// event hookup then throws. Such files are skipped by the catch below.
						plugin = (IXilinxUSBCablePlugin)asm.CreateInstance(pluginName + ".XilinxUSBCablePlugin");
						plugin.AttachSucceeded += new EventHandler(AttachSucceededEventHandler);
						plugin.AttachFailed += new EventHandler(AttachFailedEventHandler);
						pluginList.Add(plugin);
					}
					catch(Exception)
					{
					}
				}

				if(pluginList.Count == 0)
				{
					throw new Exception();
				}

				// Populate the Xilinx ISE version submenu.
				int i;
				ToolStripMenuItem menuItem;
				MenuItemData data;
				{
					i = 0;
					foreach(IXilinxUSBCablePlugin tmpPlugin in pluginList)
					{
						menuItem = new ToolStripMenuItem();
						menuItem.CheckOnClick = false;
						menuItem.Text = tmpPlugin.ISEVersionString;
						data = new MenuItemData(i, tmpPlugin.ISEVersionString, iseToolStripMenuItem);
						menuItem.Tag = data;
						iseToolStripMenuItem.DropDownItems.Add(menuItem);
						i++;
					}

					// Select the 1st version in the submenu.
					menuItem = (ToolStripMenuItem)iseToolStripMenuItem.DropDownItems[0];
					this.SelectMenuItem(menuItem, null);
					selectedISEVersionMenuItem = menuItem;
				}
			}
			catch(Exception)
			{
				// Every failure, including an empty folder or a folder that cannot be read, ends
				// in this one message. The constructor does not catch it, so the form cannot be
				// created without at least one plug-in. Its tray icon is removed here, as in
				// MainForm_FormClosing.
				notifyIcon1.Dispose();
				throw new Exception("No plug-in DLLs found in the \\plugins directory.");
			}
		}


		private bool CheckLoadAtStartup()
		{
			string subKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
			RegistryKey key = null;
			try
			{
				key = Registry.CurrentUser.OpenSubKey(subKey, false);
				// Startup counts as enabled only if the Run entry points to this exact executable;
				// a copy elsewhere does not count.
				string productName = key.GetValue("Xilinx Platform Cable USB emulator", null) as string;
				if(productName == null)
				{
					return false;
				}

				if(productName != Application.ExecutablePath)
				{
					return false;
				}

				// Load the driver at startup.
				return true;
			}
			catch(Exception)
			{
				// A missing key or any registry error is reported as "not loading at startup".
				return false;
			}
			finally
			{
				if(key != null)
				{
					key.Close();
				}
			}
		}

		private void LoadAtStartup(bool load)
		{
			string subKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
			RegistryKey key = null;
			try
			{
				// If the Run key cannot be opened, key is null and the next call throws; the
				// caller catches that.
				key = Registry.CurrentUser.OpenSubKey(subKey, true);
				if(load == true)
				{
					key.SetValue("Xilinx Platform Cable USB emulator", Application.ExecutablePath, RegistryValueKind.String);
				}
				else
				{
					// The true flag makes DeleteValue throw if the value is missing; the click
					// handler reports that as a registry error.
					key.DeleteValue("Xilinx Platform Cable USB emulator", true);
				}
			}
			finally
			{
				if(key != null)
				{
					key.Close();
				}
			}
		}

		private void MainForm_Shown(object sender, EventArgs e)
		{
			// Make the form not visible.
			Hide();
		}

		// This event handler is called when the program is about to close.
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Close open devices.
			this.CloseDevices();
			// Remove the tray icon now: Mono's NotifyIcon is not added to components, and its
			// finalizer would remove it at exit from the finalizer thread, which hangs or crashes.
			notifyIcon1.Dispose();
		}

		// This event handler is called whenever the LOGSYS SwUSB bus device list is changed.
		private void SwUSBBusDeviceListChangedEventHandler(object sender, EventArgs e)
		{
			this.UpdateSwUSBBusDeviceList();
		}

		// This event handler is called whenever the LOGSYS development cable list is changed.
		private void LogsysDevCableListChangedEventHandler(object sender, EventArgs e)
		{
			this.UpdateLogsysDevCableList();
		}

		// These event handlers are called whenever a related device is removed.
		private void SwUSBBusDeviceRemovedEventHandler(object sender, EventArgs e)
		{
			// Close open devices.
			this.CloseDevices();
		}
		private void LogsysDevCableRemovedEventHandler(object sender, EventArgs e)
		{
			// Close open devices.
			this.CloseDevices();
		}

		// Update the menu of LOGSYS SwUSB bus devices.
		private void UpdateSwUSBBusDeviceList()
		{
			// Force a closure of the submenu.
			swusbToolStripMenuItem.HideDropDown();

			// Clear the submenu.
			swusbToolStripMenuItem.DropDownItems.Clear();

			ToolStripMenuItem menuItem;
			StringBuilder sb;
			int i;
			MenuItemData data;
			SwUSBDriverListItem[] devices = swUSBBusDeviceList.AvailableDevices;
			i = 1;
			foreach(SwUSBDriverListItem device in devices)
			{
				sb = new StringBuilder();
				sb.Append(i.ToString());
				sb.Append(". ");
				sb.Append(device.FriendlyName);
				sb.Append(" (ver.: ");
				sb.Append(device.DriverVersionString);
				sb.Append(")");
				menuItem = new ToolStripMenuItem();
				string text = sb.ToString();
				menuItem.CheckOnClick = false;
				menuItem.Text = text;
				data = new MenuItemData(i-1, text, swusbToolStripMenuItem);
				menuItem.Tag = data;
				swusbToolStripMenuItem.DropDownItems.Add(menuItem);
				i++;
			}

			if(swusbToolStripMenuItem.DropDownItems.Count > 0)
			{
				// Determine the menu item to be select automatically.
				swusbToolStripMenuItem.Enabled = true;
				menuItem = (ToolStripMenuItem)swusbToolStripMenuItem.DropDownItems[0];
				// The first item is selected by default when there was no previous selection or
				// the previous device is gone.
				if(selectedSwUSBBusDeviceMenuItem != null)
				{
					// Check if the previously selected item was not detached. If so, select it automatically.
					foreach(ToolStripItem item in swusbToolStripMenuItem.DropDownItems)
					{
						data = (MenuItemData)item.Tag;
						// Items are matched by their display text, which includes the list
						// position, so a device that moves to a new position in the list is not
						// selected again.
						MenuItemData prevData = (MenuItemData)selectedSwUSBBusDeviceMenuItem.Tag;
						if(data.Text == prevData.Text)
						{
							menuItem = (ToolStripMenuItem)item;
							break;
						}
					}
				}
				this.SelectMenuItem(menuItem, null);
				selectedSwUSBBusDeviceMenuItem = menuItem;

				// If we have devices in all 2 lists, we enable the Open menu item.
				if(devcableToolStripMenuItem.DropDownItems.Count > 0)
				{
					if(isOpened == false)
					{
						openToolStripMenuItem.Enabled = true;
						closeToolStripMenuItem.Enabled = false;
					}
				}
				else
				{
					openToolStripMenuItem.Enabled = false;
					closeToolStripMenuItem.Enabled = false;
				}
			}
			else
			{
				swusbToolStripMenuItem.Enabled = false;
				selectedSwUSBBusDeviceMenuItem = null;
				openToolStripMenuItem.Enabled = false;
				closeToolStripMenuItem.Enabled = false;
			}
		}

		// Update the menu of LOGSYS development cables.
		private void UpdateLogsysDevCableList()
		{
			// Force a closure of the submenu.
			devcableToolStripMenuItem.HideDropDown();

			// Clear the submenu.
			devcableToolStripMenuItem.DropDownItems.Clear();

			ToolStripMenuItem menuItem;
			string text;
			int i;
			MenuItemData data;
			LogsysUSBDeviceListItem[] devices = logsysDevCableList.ConnectedDevices;
			i = 1;
			foreach(LogsysUSBDeviceListItem device in devices)
			{
				menuItem = new ToolStripMenuItem();
				text = i.ToString() + ". " + device.ProductName;
				menuItem.CheckOnClick = false;
				menuItem.Text = text;
				data = new MenuItemData(i-1, text, devcableToolStripMenuItem);
				menuItem.Tag = data;
				devcableToolStripMenuItem.DropDownItems.Add(menuItem);
				i++;
			}

			if(devcableToolStripMenuItem.DropDownItems.Count > 0)
			{
				// Determine the menu item to be select automatically.
				devcableToolStripMenuItem.Enabled = true;
				menuItem = (ToolStripMenuItem)devcableToolStripMenuItem.DropDownItems[0];
				if(selectedDevcableMenuItem != null)
				{
					// Check if the previously selected item was not detached. If so, select it automatically.
					foreach(ToolStripItem item in devcableToolStripMenuItem.DropDownItems)
					{
						data = (MenuItemData)item.Tag;
						// Items are matched by display text, as in the SwUSB list, so the position
						// number is part of the key.
						MenuItemData prevData = (MenuItemData)selectedDevcableMenuItem.Tag;
						if(data.Text == prevData.Text)
						{
							menuItem = (ToolStripMenuItem)item;
							break;
						}
					}
				}
				this.SelectMenuItem(menuItem, null);
				selectedDevcableMenuItem = menuItem;

				// If we have devices in all 2 lists, we enable the Open menu item.
				if(swusbToolStripMenuItem.DropDownItems.Count > 0)
				{
					if(isOpened == false)
					{
						openToolStripMenuItem.Enabled = true;
						closeToolStripMenuItem.Enabled = false;
					}
				}
				else
				{
					openToolStripMenuItem.Enabled = false;
					closeToolStripMenuItem.Enabled = false;
				}
			}
			else
			{
				devcableToolStripMenuItem.Enabled = false;
				selectedDevcableMenuItem = null;
				openToolStripMenuItem.Enabled = false;
				closeToolStripMenuItem.Enabled = false;
			}
		}

		// This event handler is called whenever a USB port status in the LOGSYS SwUSB bus device changed.
		private void SwUSBPortStatusChangedEventHandler(object sender, USBPortStatusChangedEventArgs e)
		{
			// Marshal the event back into the GUI thread if needed.
			if(this.InvokeRequired)
			{
				USBPortStatusChangedDelegate USBPortStatusChangedHandler = new USBPortStatusChangedDelegate(SwUSBPortStatusChangedEventHandler);
				Object[] args = new Object[2] {sender, e};
				this.Invoke(USBPortStatusChangedHandler, args);
				return;
			}

			StringBuilder sb;
			// The loop runs over the submenu items, so the port count must match the items built
			// in OpenDevices.
			for(int i=0; i<usbportToolStripMenuItem.DropDownItems.Count; i++)
			{
				sb = new StringBuilder();
				sb.Append("USB port ");
				sb.Append(i.ToString());
				// e[i] is true when the port is free. A busy port that matches usbPortNumber is
				// ours; any other busy port belongs to someone else.
				if(e[i] == true)
				{
					sb.Append(" (free)");
				}
				else
				{
					if(i == usbPortNumber)
					{
						sb.Append(" (opened)");
					}
					else
					{
						sb.Append(" (in use)");
					}
				}
				usbportToolStripMenuItem.DropDownItems[i].Text = sb.ToString();
			}
		}

		// Open selected devices.
		private void openToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.OpenDevices();
		}

		// Close selected devices.
		private void closeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.CloseDevices();
		}

		// This menu item is used to enable/disable 5V power on the Xilinx USB cable.
		private void powerToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if(powerToolStripMenuItem.Checked == false)
				{
					// Enable 5V power on the cable.
					this.SwitchPower(true);
					powerToolStripMenuItem.Checked = true;
				}
				else
				{
					// Disable 5V power on the cable.
					this.SwitchPower(false);
					powerToolStripMenuItem.Checked = false;
				}
			}
			catch(Exception)
			{
				contextMenuStrip1.Close();
				string msg = "Failed to switch on/off the 5V power.";
				notifyIcon1.ShowBalloonTip(5000, "Xilinx Platform Cable USB emulator", msg, ToolTipIcon.Error);
			}
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Close the form.
			this.Close();
		}

		// Attach a Xilinx USB cable using selected open devices and ISE version.
		private void attachToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.AttachUSBDevice();
		}

		// Remove a Xilinx USB cable.
		private void removeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.RemoveUSBDevice();
		}

		// Enable/disable logging of USB transfers.
		private void logUsbTransfersMenuItem_Click(object sender, EventArgs e)
		{
			// This shares the lock with attach and remove so that currentPlugin and isAttached are
			// read together.
			lock(lockObject)
			{
				logUsbTransfersMenuItem.Checked = !logUsbTransfersMenuItem.Checked;
				// Logging is applied only to an attached plug-in. AttachUSBDevice resets it to off
				// on each attach.
				if(isAttached == true)
				{
					currentPlugin.EnableLogging = logUsbTransfersMenuItem.Checked;
				}
			}
		}

		// Enable/disable loading of the driver at Windows startup.
		private void startupToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				if(startupToolStripMenuItem.Checked == false)
				{
					// Enable loading at startup.
					this.LoadAtStartup(true);
					startupToolStripMenuItem.Checked = true;
				}
				else
				{
					// Disable loading at startup.
					this.LoadAtStartup(false);
					startupToolStripMenuItem.Checked = false;
				}
			}
			catch(Exception ex)
			{
				contextMenuStrip1.Close();
				string msg = "Failed to access the registry.\r\nMessage: " + ex.Message;
				notifyIcon1.ShowBalloonTip(5000, "Xilinx Platform Cable USB emulator", msg, ToolTipIcon.Error);
			}
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Only one About box is shown at a time; a new one is created only after the old one
			// was closed and disposed.
			if(aboutBox == null)
			{
				contextMenuStrip1.Close();
				aboutBox = new AboutBox();
				aboutBox.Show(this);
			}
			else
			{
				if(aboutBox.IsDisposed == true)
				{
					contextMenuStrip1.Close();
					aboutBox = new AboutBox();
					aboutBox.Show(this);
				}
			}
		}

		// Process the event when the context menu is about to close.
		private void ContextMenuStripClosingEventHandler(Object sender, ToolStripDropDownClosingEventArgs e)
		{
			switch(e.CloseReason)
			{
				case ToolStripDropDownCloseReason.AppFocusChange:
					e.Cancel = false;
					break;

				case ToolStripDropDownCloseReason.CloseCalled:
					e.Cancel = false;
					break;

				// Item clicks and other closes are cancelled so the menu stays open while the user
				// makes choices. Only a focus change or an explicit Close() dismisses it.
				default:
					e.Cancel = true;
					break;
			}
		}
		
		// Event handler for a dropdown menu item click.
		private void DropDownItemClickedEventHandler(object sender, ToolStripItemClickedEventArgs e)
		{
			ToolStripMenuItem menuItem = (ToolStripMenuItem)e.ClickedItem;
			MenuItemData data;
			data = (MenuItemData)menuItem.Tag;
			// Device choices are locked while devices are open, and ISE version and port choices
			// are locked while a cable is attached. Clicks in those states are ignored.
			if((data.Parent == swusbToolStripMenuItem) && (isOpened == false))
			{
				this.SelectMenuItem(menuItem, selectedSwUSBBusDeviceMenuItem);
				selectedSwUSBBusDeviceMenuItem = menuItem;
			}
			else if((data.Parent == devcableToolStripMenuItem) && (isOpened == false))
			{
				this.SelectMenuItem(menuItem, selectedDevcableMenuItem);
				selectedDevcableMenuItem = menuItem;
			}
			else if((data.Parent == iseToolStripMenuItem) && (isAttached == false))
			{
				this.SelectMenuItem(menuItem, selectedISEVersionMenuItem);
				selectedISEVersionMenuItem = menuItem;
			}
			else if((data.Parent == usbportToolStripMenuItem) && (isAttached == false))
			{
				this.SelectMenuItem(menuItem, selectedUSBPortMenuItem);
				selectedUSBPortMenuItem = menuItem;
			}
		}
		
		// Set selected menu item as bold and checked, and set previous menu item as not bold and not checked.
		private void SelectMenuItem(ToolStripMenuItem item, ToolStripMenuItem previousItem)
		{
			MenuItemData data = (MenuItemData)item.Tag;
			if(previousItem != null)
			{
				MenuItemData prevData = (MenuItemData)previousItem.Tag;
				// Reselecting the same item is a no-op, so the item is not restyled or unchecked.
				if(prevData.Text == data.Text)
				{
					return;
				}

				previousItem.Font = new Font(previousItem.Font, FontStyle.Regular);
				previousItem.Checked = false;
			}

			item.Font = new Font(item.Font, FontStyle.Bold);
			item.Checked = true;
		}

		// Open selected devices.
		private void OpenDevices()
		{
			try
			{
				openToolStripMenuItem.Enabled = false;
				closeToolStripMenuItem.Enabled = true;

				// Open a selected LOGSYS SwUSB bus device.
				MenuItemData data = (MenuItemData)selectedSwUSBBusDeviceMenuItem.Tag;
				SwUSBDriverListItem swUSBBusDeviceItem = swUSBBusDeviceList[data.Index];
				swUSBBusDevice = new SwUSBDriver(swUSBBusDeviceItem, pnpMsgHandler);
				swUSBBusDevice.DeviceRemoved += new EventHandler(SwUSBBusDeviceRemovedEventHandler);
				swUSBBusDevice.USBPortStatusChanged += new USBPortStatusChangedDelegate(SwUSBPortStatusChangedEventHandler);

				// Open a selected LOGSYS development cable.
				data = (MenuItemData)selectedDevcableMenuItem.Tag;
				LogsysUSBDeviceListItem logsysDevCableItem = logsysDevCableList[data.Index];
				logsysDevCable = new LogsysUSBDevice(logsysDevCableItem, pnpMsgHandler);
				logsysDevCable.DeviceRemoved += new LogsysUSBDeviceRemovedDelegate(LogsysDevCableRemovedEventHandler);
				ep0 = logsysDevCable.ControlEndpoint;

				// Enable the JTAG function in the LOGSYS development cable.
				this.EnableXilinxJTAG();
				// This is set only after the enable succeeded, so CloseDevices disables JTAG only
				// when it was really enabled.
				isJTAGEnabled = true;

				// Update the LOGSYS SwUSB bus device USB port status submenu.
				usbportToolStripMenuItem.DropDownItems.Clear();
				ToolStripMenuItem menuItem;
				string text;
				for(int i=0; i<swUSBBusDevice.NumberOfUSBPorts; i++)
				{
					menuItem = new ToolStripMenuItem();
					text = "USB port " + i.ToString();
					menuItem.CheckOnClick = false;
					menuItem.Text = text;
					data = new MenuItemData(i, text, usbportToolStripMenuItem);
					menuItem.Tag = data;
					usbportToolStripMenuItem.DropDownItems.Add(menuItem);
				}

				// Select the 1st port in the submenu.
				menuItem = (ToolStripMenuItem)usbportToolStripMenuItem.DropDownItems[0];
				this.SelectMenuItem(menuItem, null);
				selectedUSBPortMenuItem = menuItem;

				// Update the USB port submenu.
				this.SwUSBPortStatusChangedEventHandler(this, new USBPortStatusChangedEventArgs(swUSBBusDevice.NumberOfUSBPorts, swUSBBusDevice.USBPortStatus));

				// Enable the power menu item and make it unchecked.
				powerToolStripMenuItem.Enabled = true;
				powerToolStripMenuItem.Checked = false;

				usbportToolStripMenuItem.Enabled = true;
				attachToolStripMenuItem.Enabled = true;
				removeToolStripMenuItem.Enabled = false;
				isOpened = true;
			}
			catch(Exception e)
			{
				// Close opened devices.
				this.CloseDevices();

				contextMenuStrip1.Close();
				string msg = "Failed to open the selected devices.\r\nMessage: " + e.Message;
				notifyIcon1.ShowBalloonTip(5000, "Xilinx Platform Cable USB emulator", msg, ToolTipIcon.Error);
			}
		}

		// Close selected devices.
		private void CloseDevices()
		{
			try
			{
				// Close the LOGSYS SwUSB bus device.
				if(swUSBBusDevice != null)
				{
					// The emulated cable is removed before the bus device it was attached through
					// is closed, so the plug-in never uses a closed driver.
					this.RemoveUSBDevice();
					swUSBBusDevice.Close();
					swUSBBusDevice = null;
				}

				// Close the LOGSYS development cable.
				if(logsysDevCable != null)
				{
					// Disable the 5V power on the cable.
					try
					{
						// Power is switched off before JTAG is disabled and before the cable is
						// closed, because both need ep0. Errors here are ignored so that closing
						// always continues.
						SwitchPower(false);
					}
					catch(Exception)
					{
					}

					// Disable the JTAG function in the cable. A failure to disable it is ignored,
					// like the power switch above, so that the cable is still closed.
					if(isJTAGEnabled == true)
					{
						try
						{
							this.DisableXilinxJTAG();
						}
						catch(Exception)
						{
						}
						isJTAGEnabled = false;
					}

					logsysDevCable.Close();
					ep0 = null;
					logsysDevCable = null;
				}

				// Clear the LOGSYS SwUSB bus device USB port status submenu.
				usbportToolStripMenuItem.DropDownItems.Clear();
				selectedUSBPortMenuItem = null;

				usbportToolStripMenuItem.Enabled = false;
				attachToolStripMenuItem.Enabled = false;
				removeToolStripMenuItem.Enabled = false;
				powerToolStripMenuItem.Enabled = false;
				powerToolStripMenuItem.Checked = false;

				if((swusbToolStripMenuItem.DropDownItems.Count > 0) && (devcableToolStripMenuItem.DropDownItems.Count > 0))
				{
					closeToolStripMenuItem.Enabled = false;
					openToolStripMenuItem.Enabled = true;
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				// This is reset in finally so that a failed or partial close never leaves the
				// menus locked as if the devices were still open.
				isOpened = false;
			}
		}

		// Switch on or off 5V power on the Xilinx USB cable.
		private void SwitchPower(bool enable)
		{
			// wValue 1 turns power on and 0 turns it off. Request 2 carries no data stage.
			ushort wValue = 0;
			if(enable == true)
			{
				wValue = 1;
			}

			ep0Transfer.EndpointAddress = 0;
			ep0Transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
			ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
			ep0Transfer.SetupPacket.Recipient = Recipient.Device;
			ep0Transfer.SetupPacket.bRequest = 2;
			ep0Transfer.SetupPacket.wValue = wValue;
			ep0Transfer.SetupPacket.wIndex = 0;
			ep0.TransferData(null, 0, 0, ep0Transfer, 500);

			// Any result other than Succeeded is turned into an exception, which the caller
			// reports or ignores.
			if(ep0Transfer.TransferState != USBTransferState.Succeeded)
			{
				throw new Exception();
			}
		}

		// Enable Xilinx JTAG function in the LOGSYS development cable.
		private void EnableXilinxJTAG()
		{
			byte[] buff = new Byte[2];

			// Enable JTAG.
			ep0Transfer.EndpointAddress = 0;
			ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
			ep0Transfer.SetupPacket.Recipient = Recipient.Device;
			ep0Transfer.SetupPacket.bRequest = 0x10;
			ep0Transfer.SetupPacket.wValue = 0x06;
			ep0Transfer.SetupPacket.wIndex = 0;
			ep0.TransferData(buff, 0, 1, ep0Transfer, 1000);
			// The enable request reads one byte back, and a zero in that byte counts as refusal
			// even when the transfer itself reported no error.
			if((ep0Transfer.USBDStatus != 0) || (buff[0] == 0))
			{
				throw new Exception("Failed to enable the JTAG function.");
			}

			// Sleep for 2 ms (this is important).
			Thread.Sleep(2);

			// Check if JTAG is enabled.
			ep0Transfer.EndpointAddress = 0;
			ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
			ep0Transfer.SetupPacket.Recipient = Recipient.Device;
			ep0Transfer.SetupPacket.bRequest = 0x03;
			ep0Transfer.SetupPacket.wValue = 0x00;
			ep0Transfer.SetupPacket.wIndex = 0;
			ep0.TransferData(buff, 0, buff.Length, ep0Transfer, 1000);
			if(ep0Transfer.TransferState != USBTransferState.Succeeded)
			{
				throw new Exception("Failed to enable the JTAG function.");
			}

			// The readback with request 0x03 must echo the same 0x06 that was written as wValue in
			// the enable request; any other value means the function did not switch over.
			if(buff[0] != 0x06)
			{
				throw new Exception("Failed to enable the JTAG function.");
			}
		}

		// Disable Xilinx JTAG function in the LOGSYS development cable.
		private void DisableXilinxJTAG()
		{
			byte[] buff = new Byte[2];

			// Disable JTAG.
			ep0Transfer.EndpointAddress = 0;
			ep0Transfer.SetupPacket.Direction = USBTransferDirection.HostToDevice;
			ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
			ep0Transfer.SetupPacket.Recipient = Recipient.Device;
			ep0Transfer.SetupPacket.bRequest = 0x11;
			ep0Transfer.SetupPacket.wValue = 0x00;
			ep0Transfer.SetupPacket.wIndex = 0;
			ep0.TransferData(null, 0, 0, ep0Transfer, 1000);
			// A failed transfer here returns instead of throwing, so CloseDevices still goes on to
			// close the cable when the device has already gone away.
			if(ep0Transfer.TransferState != USBTransferState.Succeeded)
			{
				return;
			}

			// Sleep for 2 ms (this is important).
			Thread.Sleep(2);

			// Check if JTAG is disabled.
			ep0Transfer.EndpointAddress = 0;
			ep0Transfer.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			ep0Transfer.SetupPacket.RequestType = USBRequestType.Vendor;
			ep0Transfer.SetupPacket.Recipient = Recipient.Device;
			ep0Transfer.SetupPacket.bRequest = 0x03;
			ep0Transfer.SetupPacket.wValue = 0x00;
			ep0Transfer.SetupPacket.wIndex = 0;
			ep0.TransferData(buff, 0, buff.Length, ep0Transfer, 1000);
			if(ep0Transfer.TransferState != USBTransferState.Succeeded)
			{
				return;
			}

			// Only a successful readback that does not report zero raises an error, and
			// CloseDevices swallows that error.
			if(buff[0] != 0x00)
			{
				throw new Exception("Failed to disable the JTAG function.");
			}
		}

		// Attach a Xilinx USB cable using selected open devices and ISE version.
		private void AttachUSBDevice()
		{
			lock(lockObject)
			{
				if(isAttached == true)
				{
					return;
				}

				try
				{
					MenuItemData data;
					data = (MenuItemData)selectedUSBPortMenuItem.Tag;
					MenuItemData data2;
					data2 = (MenuItemData)selectedISEVersionMenuItem.Tag;
					// The ISE menu items were created in the same order as pluginList, so the menu
					// index is also the plug-in index.
					currentPlugin = pluginList[data2.Index];
					// The flag is set before Attach so that a second click, or a later
					// RemoveUSBDevice, sees the cable as in use. Attach may finish on another
					// thread and then report through AttachSucceeded or AttachFailed.
					isAttached = true;
					usbPortNumber = data.Index;
					attachToolStripMenuItem.Enabled = false;
					// Both menu items stay disabled until the plug-in raises AttachSucceeded or
					// AttachFailed.
					removeToolStripMenuItem.Enabled = false;

					// Each attach starts with logging off, both in the menu and in the plug-in.
					logUsbTransfersMenuItem.Checked = false;
					currentPlugin.EnableLogging = false;

					currentPlugin.Attach(swUSBBusDevice, data.Index, logsysDevCable);
					contextMenuStrip1.Close();
				}
				catch(Exception)
				{
					isAttached = false;
					usbPortNumber = -1;
					removeToolStripMenuItem.Enabled = false;
					attachToolStripMenuItem.Enabled = true;
					contextMenuStrip1.Close();
					notifyIcon1.ShowBalloonTip(5000, "Xilinx Platform Cable USB emulator", "Failed to attach the Xilinx USB cable.", ToolTipIcon.Error);
				}
			}
		}

		// Remove a Xilinx USB cable.
		private void RemoveUSBDevice()
		{
			lock(lockObject)
			{
				// Calling this when nothing is attached does nothing, so CloseDevices can always
				// call it.
				if(isAttached == true)
				{
					currentPlugin.Remove();
					isAttached = false;
					usbPortNumber = -1;
					removeToolStripMenuItem.Enabled = false;
					attachToolStripMenuItem.Enabled = true;
				}
			}
		}

		// Called when the plugin successfully attached a Xilinx USB cable.
		private void AttachSucceededEventHandler(Object sender, EventArgs e)
		{
			// Marshal the event back into the GUI thread if needed.
			if(this.InvokeRequired)
			{
				EventHandler cableAttachedHandler = new EventHandler(AttachSucceededEventHandler);
				Object[] args = new Object[2] {sender, e};
				this.Invoke(cableAttachedHandler, args);
				return;
			}

			// This confirms the flag that AttachUSBDevice set optimistically and enables Remove
			// only now.
			isAttached = true;
			attachToolStripMenuItem.Enabled = false;
			removeToolStripMenuItem.Enabled = true;
		}

		// Called when the plugin fails to attach a Xilinx USB cable.
		private void AttachFailedEventHandler(Object sender, EventArgs e)
		{
			// Marshal the event back into the GUI thread if needed.
			if(this.InvokeRequired)
			{
				EventHandler cableAttachedHandler = new EventHandler(AttachFailedEventHandler);
				Object[] args = new Object[2] {sender, e};
				this.Invoke(cableAttachedHandler, args);
				return;
			}

			// This undoes the optimistic state set in AttachUSBDevice.
			isAttached = false;
			usbPortNumber = -1;
			removeToolStripMenuItem.Enabled = false;
			attachToolStripMenuItem.Enabled = true;
			contextMenuStrip1.Close();
			notifyIcon1.ShowBalloonTip(5000, "Xilinx Platform Cable USB emulator", "Failed to attach the Xilinx USB cable.", ToolTipIcon.Error);
		}
	}

}
