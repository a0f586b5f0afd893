using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LogsysUSB;
using Microsoft.Win32;
using Utils.Exclusion;
using Utils.PnPMessage;
using XilinxUSBCable;
using XilinxUSBCablePlugin;
using Xunit;

namespace Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so the constructor and Dispose bracket every
	/// single test with its own folder and forms.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		/// <summary>
		/// The bus GUID equals SwUSBDriverList.InterfaceGuid, so the form's bus list finds files
		/// carrying this line.
		/// </summary>
		private const string BusInterface = "Interface={2B1E7A64-5C3D-4F08-9E21-7D4A6B0C8F35}";
		private const string CableInterface = "Interface={5EC78E73-AFDC-465F-B4EC-301E00C42EE8}";
		/// <summary>
		/// The field initializer creates the folder and sets PNP_DEVICES before the constructor
		/// body plugs any device.
		/// </summary>
		private DeviceFolder devices = new DeviceFolder();
		/// <summary>
		/// Holds every form Start made, including those no longer in form, so Dispose can stop all
		/// their timers.
		/// </summary>
		private List<MainForm> forms = new List<MainForm>();
		private MainForm form;

		public MainFormTests()
		{
			// Ports=4 with InUse=3 makes ports 0 to 2 free and port 3 in use, as the port-list
			// tests expect.
			devices.Plug("bus", BusInterface, "FriendlyName=Bus", "DriverVersion=2.1", "Ports=4", "InUse=3");
			devices.Plug("cable", CableInterface, "ProductName=Cable");
		}

		public void Dispose()
		{
			// Closing here also removes balloon tips and about boxes that a test left open.
			foreach(Form open in OpenForms())
			{
				open.Close();
			}
			foreach(MainForm started in forms)
			{
				// The device-change timer of the form's handler would go on after the test.
				((IDisposable)Field(Field(started, "pnpMsgHandler"), "timer")).Dispose();
			}
			// The folder goes last, once no started form's timer polls it any more.
			devices.Dispose();
		}

		internal static object Field(object target, string name)
		{
			// Only fields declared on the object's runtime type are found; a wrong name makes
			// GetField return null and the call throw NullReferenceException.
			return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		internal static ToolStripMenuItem Item(MainForm form, string name)
		{
			// Internal and static so that Probe can read the items of a form it built itself.
			return (ToolStripMenuItem)Field(form, name);
		}

		private ToolStripMenuItem Item(string name)
		{
			return Item(form, name);
		}

		// Creates and shows the form as Program does; its Shown handler hides it.
		private MainForm Start()
		{
			MainForm started = new MainForm();
			forms.Add(started);
			started.Show();
			// The Shown handler runs only through the message loop, so the test pumps until it has
			// hidden the form.
			Pump(() => !started.Visible);
			return form = started;
		}

		private static void Pump(Func<bool> until)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// DoEvents lets the handler's WinForms timer fire every 200 ms and delivers queued
			// messages; the 20 ms sleep keeps the loop from spinning.
			while(!until() && (watch.ElapsedMilliseconds < 5000))
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			// After five seconds this fails the test instead of hanging it, checking the condition
			// once more.
			Assert.True(until());
		}

		private static Form[] OpenForms()
		{
			// A copy, because closing a form removes it from Application.OpenForms while a caller
			// loops over the result.
			return Application.OpenForms.Cast<Form>().ToArray();
		}

		// Under Mono a balloon tip is an open form with the tip as its text.
		private static bool Balloon(string text)
		{
			return OpenForms().Any(open => open.Text.StartsWith(text));
		}

		private static string[] Texts(ToolStripMenuItem item)
		{
			return item.DropDownItems.Cast<ToolStripItem>().Select(subItem => subItem.Text).ToArray();
		}

		// Sends a vendor request to the first cable through a handle of its own.
		private byte CableRequest(byte request, ushort value, bool isIn)
		{
			// Opens a second handle on the form's first cable, leaving the form's own handle
			// untouched.
			LogsysUSBDeviceList list = (LogsysUSBDeviceList)Field(form, "logsysDevCableList");
			LogsysUSBDevice cable = new LogsysUSBDevice(list[0], (PnPMessageHandler)Field(form, "pnpMsgHandler"));
			LogsysUSBTransfer transfer = new LogsysUSBTransfer();
			transfer.SetupPacket.Direction = isIn ? USBTransferDirection.DeviceToHost : USBTransferDirection.HostToDevice;
			transfer.SetupPacket.RequestType = USBRequestType.Vendor;
			transfer.SetupPacket.Recipient = Recipient.Device;
			transfer.SetupPacket.bRequest = request;
			transfer.SetupPacket.wValue = value;
			byte[] buffer = new byte[1];
			// In requests read one byte, which is returned; out requests send no data.
			cable.ControlEndpoint.TransferData(buffer, 0, isIn ? 1 : 0, transfer, 1000);
			cable.Close();
			Assert.Equal(USBTransferState.Succeeded, transfer.TransferState);
			return buffer[0];
		}

		private static string RunProbe(string arguments, out int exitCode)
		{
			// Runs this test assembly as a program under mono, so Probe.Main handles the arguments
			// in a fresh process.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Assembly.GetExecutingAssembly().Location + "\" " + arguments);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using(Process probe = Process.Start(start))
			{
				// All output is read before waiting, so a child that fills the redirected pipe
				// cannot block both processes.
				string output = probe.StandardOutput.ReadToEnd();
				Assert.True(probe.WaitForExit(30000));
				exitCode = probe.ExitCode;
				return output;
			}
		}

		private void OpenAndAttach(int usbPort)
		{
			Item("openToolStripMenuItem").PerformClick();
			Item("usbportToolStripMenuItem").DropDownItems[usbPort].PerformClick();
			Item("attachToolStripMenuItem").PerformClick();
			Pump(() => Item("removeToolStripMenuItem").Enabled);
		}

		[Fact]
		public void Start_ShowsTheTrayIconWithTheFoundPlugins()
		{
			Start();
			NotifyIcon icon = (NotifyIcon)Field(form, "notifyIcon1");
			Assert.True(icon.Visible);
			Assert.Same(Field(form, "contextMenuStrip1"), icon.ContextMenuStrip);
			ToolStripMenuItem version = (ToolStripMenuItem)Item("iseToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().Single();
			Assert.Equal("Stand-in (no Xilinx ISE)", version.Text);
			Assert.True(version.Checked);
		}

		[Fact]
		public void Start_WithoutAPlugin_Fails()
		{
			string plugins = Path.Combine(Application.StartupPath, "plugins");
			// The real plugins folder is moved aside and restored in finally, so later tests still
			// find the plug-in.
			Directory.Move(plugins, plugins + ".hidden");
			try
			{
				// A DLL without the plug-in class does not count.
				Directory.CreateDirectory(plugins);
				File.Copy(typeof(LogsysUSBDevice).Assembly.Location, Path.Combine(plugins, "XilinxISE_Other.dll"));
				// The constructor itself throws, so no form is shown or tracked.
				Exception e = Assert.Throws<Exception>(() => new MainForm());
				Assert.Equal("No plug-in DLLs found in the \\plugins directory.", e.Message);
			}
			finally
			{
				// The substitute folder must go before the original can be moved back under the
				// same name.
				Directory.Delete(plugins, true);
				Directory.Move(plugins + ".hidden", plugins);
			}
		}

		[Fact]
		public void Exclusion_IsSeenByOtherProcessesWhileItsHolderRuns()
		{
			int exitCode;
			Guid held = Guid.NewGuid();
			// This process's own check leaves a claim that later checks here still report as
			// absent; the probe started next sees it and exits with 1.
			Assert.False(Exclusion.IsInstancePresent(held, ExclusionKind.AllGlobalNames));
			Assert.False(Exclusion.IsInstancePresent(held, ExclusionKind.AllGlobalNames));
			RunProbe("claim " + held, out exitCode);
			Assert.Equal(1, exitCode);

			// A probe's claim ends with its process, so a second probe on the same id still gets
			// 0.
			Guid released = Guid.NewGuid();
			RunProbe("claim " + released, out exitCode);
			Assert.Equal(0, exitCode);
			RunProbe("claim " + released, out exitCode);
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void Options_ShowOrHideTheirItems()
		{
			int exitCode;
			// Each option set needs a probe process started with those arguments; the words give
			// Available for the log, port and power items in that order.
			Assert.Equal("hidden hidden shown ", RunProbe("menu", out exitCode));
			Assert.Equal("shown shown hidden ", RunProbe("menu -enablelog -enableportselect -disablepwrswitch", out exitCode));
		}

		[Fact]
		public void DeviceLists_FollowThePluggedDevicesAndKeepTheSelection()
		{
			Start();
			ToolStripMenuItem buses = Item("swusbToolStripMenuItem");
			ToolStripMenuItem cables = Item("devcableToolStripMenuItem");
			// Items number the devices from 1, joining FriendlyName and DriverVersion for buses
			// and showing the cable's ProductName.
			Assert.Equal(new[] { "1. Bus (ver.: 2.1)" }, Texts(buses));
			Assert.Equal(new[] { "1. Cable" }, Texts(cables));
			Assert.True(Item("openToolStripMenuItem").Enabled);

			devices.Plug("cable2", CableInterface, "ProductName=Second");
			// The new file is seen on a later poll of the form's handler, within the pump's five
			// seconds.
			Pump(() => cables.DropDownItems.Count == 2);
			cables.DropDownItems[1].PerformClick();
			// Device files are listed in ordinal order of their paths: cable, cable2, cable3. So
			// cable2 stays at index 1 and keeps the check after the list is rebuilt.
			devices.Plug("cable3", CableInterface, "ProductName=Third");
			Pump(() => cables.DropDownItems.Count == 3);
			Assert.Equal(new[] { false, true, false }, cables.DropDownItems.Cast<ToolStripMenuItem>().Select(item => item.Checked));

			// Removing the only bus empties its menu and disables Open; plugging it back, now
			// without InUse, enables Open again.
			devices.Unplug("bus");
			Pump(() => buses.DropDownItems.Count == 0);
			Assert.False(buses.Enabled);
			Assert.False(Item("openToolStripMenuItem").Enabled);
			devices.Plug("bus", BusInterface, "FriendlyName=Bus", "DriverVersion=2.1", "Ports=4");
			Pump(() => Item("openToolStripMenuItem").Enabled);
		}

		[Fact]
		public void OpenSelectedDevices_EnablesJTAGAndListsThePorts()
		{
			Start();
			Item("openToolStripMenuItem").PerformClick();
			// The four port items follow Ports=4 and InUse=3 in the bus file.
			Assert.Equal(new[] { "USB port 0 (free)", "USB port 1 (free)", "USB port 2 (free)", "USB port 3 (in use)" },
				Texts(Item("usbportToolStripMenuItem")));
			// After a successful open, request 0x03 answers 0x06; after Close or Exit the same
			// request answers 0.
			Assert.Equal(0x06, CableRequest(0x03, 0, true));
			Assert.Equal(new[] { false, true, true, true }, new[] { Item("openToolStripMenuItem").Enabled,
				Item("closeToolStripMenuItem").Enabled, Item("powerToolStripMenuItem").Enabled, Item("attachToolStripMenuItem").Enabled });
		}

		[Fact]
		public void OpenSelectedDevices_FailsWhileTheCableRunsAnotherFunction()
		{
			Start();
			// Sent before opening, this makes the form's open fail. Request 0x03 then still
			// answers the wValue given here, 0x05, not the 0x06 seen after a successful open.
			Assert.Equal(1, CableRequest(0x10, 0x05, true));
			Item("openToolStripMenuItem").PerformClick();
			Assert.True(Balloon("Failed to open the selected devices."));
			Assert.Equal(0x05, CableRequest(0x03, 0, true));
			Assert.True(Item("openToolStripMenuItem").Enabled);
			Assert.False(Item("closeToolStripMenuItem").Enabled);
			Assert.Empty(Texts(Item("usbportToolStripMenuItem")));
		}

		[Fact]
		public void EnablePower_TogglesAndReportsAFailure()
		{
			Start();
			Item("openToolStripMenuItem").PerformClick();
			ToolStripMenuItem power = Item("powerToolStripMenuItem");
			power.PerformClick();
			Assert.True(power.Checked);
			power.PerformClick();
			Assert.False(power.Checked);

			// The cable no longer answers.
			((LogsysUSBDevice)Field(form, "logsysDevCable")).Close();
			// The failed switch leaves the check mark off and reports through a balloon tip.
			power.PerformClick();
			Assert.False(power.Checked);
			Assert.True(Balloon("Failed to switch on/off the 5V power."));
		}

		[Fact]
		public void AttachAndRemove_TakeAndFreeTheChosenPort()
		{
			Start();
			// Port 1 is free in the bus file; once attached, its item reads opened and Attach
			// stays disabled until Remove.
			OpenAndAttach(1);
			ToolStripMenuItem ports = Item("usbportToolStripMenuItem");
			Assert.Equal("USB port 1 (opened)", ports.DropDownItems[1].Text);
			Assert.False(Item("attachToolStripMenuItem").Enabled);

			Item("removeToolStripMenuItem").PerformClick();
			Assert.Equal("USB port 1 (free)", ports.DropDownItems[1].Text);
			Assert.True(Item("attachToolStripMenuItem").Enabled);
			Assert.False(Item("removeToolStripMenuItem").Enabled);
		}

		[Fact]
		public void Attach_ToAPortInUse_Fails()
		{
			Start();
			Item("openToolStripMenuItem").PerformClick();
			Item("usbportToolStripMenuItem").DropDownItems[3].PerformClick();
			// Port 3 is listed in InUse, so SwUSBDriver.AttachDevice throws on the plug-in's
			// thread and the plug-in raises AttachFailed. The balloon appears only after that,
			// hence the pump.
			Item("attachToolStripMenuItem").PerformClick();
			Pump(() => Balloon("Failed to attach the Xilinx USB cable."));
			Assert.True(Item("attachToolStripMenuItem").Enabled);
			Assert.False(Item("removeToolStripMenuItem").Enabled);
			Assert.Equal("USB port 3 (in use)", Item("usbportToolStripMenuItem").DropDownItems[3].Text);
		}

		[Fact]
		public void LogUsbTransfers_ReachesTheAttachedPlugin()
		{
			Start();
			OpenAndAttach(0);
			// currentPlugin is the attached plug-in; the menu check and its EnableLogging must
			// follow each other on every click.
			IXilinxUSBCablePlugin plugin = (IXilinxUSBCablePlugin)Field(form, "currentPlugin");
			ToolStripMenuItem log = Item("logUsbTransfersMenuItem");
			log.PerformClick();
			Assert.True(log.Checked);
			Assert.True(plugin.EnableLogging);
			log.PerformClick();
			Assert.False(plugin.EnableLogging);
		}

		[Fact]
		public void CloseSelectedDevices_RemovesTheCableAndSwitchesOffJTAG()
		{
			Start();
			OpenAndAttach(0);
			// Power is switched on first, so the test also checks that closing clears its check
			// mark.
			Item("powerToolStripMenuItem").PerformClick();
			Item("closeToolStripMenuItem").PerformClick();
			Assert.False((bool)Field(form, "isAttached"));
			Assert.Equal(0, CableRequest(0x03, 0, true));
			Assert.Empty(Texts(Item("usbportToolStripMenuItem")));
			Assert.Equal(new[] { true, false, false, false, false }, new[] { Item("openToolStripMenuItem").Enabled,
				Item("closeToolStripMenuItem").Enabled, Item("powerToolStripMenuItem").Enabled,
				Item("powerToolStripMenuItem").Checked, Item("attachToolStripMenuItem").Enabled });
		}

		[Fact]
		public void UnpluggingAnOpenDevice_ClosesTheDevices()
		{
			Start();
			OpenAndAttach(0);
			// Deleting the cable's file raises DeviceRemoval on a later poll, which makes the form
			// close both devices; the emptied port list marks that.
			devices.Unplug("cable");
			Pump(() => Item("usbportToolStripMenuItem").DropDownItems.Count == 0);
			Assert.False((bool)Field(form, "isOpened"));
			Assert.False((bool)Field(form, "isAttached"));
			Assert.False(Item("closeToolStripMenuItem").Enabled);

			devices.Plug("cable", CableInterface, "ProductName=Cable");
			Pump(() => Item("openToolStripMenuItem").Enabled);
			// The reopened bus reads its file anew, where port 0 is not in InUse.
			Item("openToolStripMenuItem").PerformClick();
			Assert.Equal("USB port 0 (free)", Item("usbportToolStripMenuItem").DropDownItems[0].Text);
		}

		[Fact]
		public void LoadAtWindowsStartup_SetsAndDeletesTheRunValue()
		{
			const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
			const string valueName = "Xilinx Platform Cable USB emulator";
			// The Run key always exists on Windows.
			Registry.CurrentUser.CreateSubKey(runKey).Close();
			Func<object> runValue = () => Registry.CurrentUser.OpenSubKey(runKey).GetValue(valueName);
			try
			{
				// A form started after the value was set shows the item checked, while the first
				// form's item changes only through its own clicks.
				ToolStripMenuItem startup = Item(Start(), "startupToolStripMenuItem");
				Assert.False(startup.Checked);
				startup.PerformClick();
				Assert.True(startup.Checked);
				Assert.Equal(Application.ExecutablePath, runValue());
				ToolStripMenuItem stale = Item(Start(), "startupToolStripMenuItem");
				Assert.True(stale.Checked);

				startup.PerformClick();
				Assert.False(startup.Checked);
				Assert.Null(runValue());
				// The other form's check mark is stale now: deleting the missing value fails.
				stale.PerformClick();
				// When the registry call fails, the check mark stays as it was.
				Assert.True(stale.Checked);
				Assert.True(Balloon("Failed to access the registry."));
			}
			finally
			{
				// DeleteValue with false does not throw on a missing value, so cleanup works
				// whatever point the test reached.
				Registry.CurrentUser.OpenSubKey(runKey, true).DeleteValue(valueName, false);
			}
		}

		[Fact]
		public void About_ShowsOneAboutBoxAtATime()
		{
			Start();
			ToolStripMenuItem about = Item("aboutToolStripMenuItem");
			about.PerformClick();
			// A second click while the box is open must not open another; Single fails on two.
			about.PerformClick();
			Form box = OpenForms().Single(open => open.Text == "About Xilinx Platform Cable USB emulator");
			string[] texts = box.Controls.Cast<Control>().Select(control => control.Text).ToArray();
			Assert.Contains("Xilinx Platform Cable USB emulator", texts);
			Assert.Contains("Version 1.0.0.0", texts);
			Assert.Contains("Copyright © the Xilinx Platform Cable USB emulator authors", texts);

			// The box's only button closes and disposes it, after which a click opens exactly one
			// new box.
			box.Controls.OfType<Button>().Single().PerformClick();
			Assert.True(box.IsDisposed);
			about.PerformClick();
			Assert.Single(OpenForms(), open => open.Text == "About Xilinx Platform Cable USB emulator");
		}

		[Fact]
		public void Exit_ClosesTheDevicesAndTheForm()
		{
			Start();
			Item("openToolStripMenuItem").PerformClick();
			Item("exitToolStripMenuItem").PerformClick();
			Assert.True(form.IsDisposed);
			// The disposed form's fields still hold the cable list, so a separate handle can check
			// that Exit leaves the cable as Close does.
			Assert.Equal(0, CableRequest(0x03, 0, true));
		}
	}
}
