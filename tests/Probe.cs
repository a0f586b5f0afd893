using System;
using Utils.Exclusion;
using XilinxUSBCable;

namespace Tests
{
	/// <summary>
	/// The second process that the tests start: "claim {id}" exits with 1 when another process
	/// holds the id; "menu [options]" prints which option items MainForm leaves available.
	/// </summary>
	static class Probe
	{
		static int Main(string[] args)
		{
			if(args[0] == "claim")
			{
				return Exclusion.IsInstancePresent(new Guid(args[1]), ExclusionKind.AllGlobalNames) ? 1 : 0;
			}
			MainForm form = new MainForm();
			foreach(string name in new string[] { "logUsbTransfersMenuItem", "usbportToolStripMenuItem", "powerToolStripMenuItem" })
			{
				Console.Write(MainFormTests.Item(form, name).Available ? "shown " : "hidden ");
			}
			form.Show();
			form.Close();
			return 0;
		}
	}
}
