namespace XilinxUSBCable
{
	partial class MainForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.swusbToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.devcableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.powerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.iseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.usbportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.attachToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.logUsbTransfersMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.startupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "Xilinx Platform Cable USB emulator";
			this.notifyIcon1.Visible = true;
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.swusbToolStripMenuItem,
				this.devcableToolStripMenuItem,
				this.openToolStripMenuItem,
				this.closeToolStripMenuItem,
				this.powerToolStripMenuItem,
				this.toolStripSeparator3,
				this.iseToolStripMenuItem,
				this.toolStripSeparator4,
				this.usbportToolStripMenuItem,
				this.attachToolStripMenuItem,
				this.removeToolStripMenuItem,
				this.logUsbTransfersMenuItem,
				this.toolStripSeparator2,
				this.startupToolStripMenuItem,
				this.toolStripSeparator1,
				this.helpToolStripMenuItem,
				this.aboutToolStripMenuItem,
				this.toolStripSeparator5,
				this.exitToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.ShowCheckMargin = true;
			this.contextMenuStrip1.ShowImageMargin = false;
			this.contextMenuStrip1.Size = new System.Drawing.Size(226, 364);
			this.contextMenuStrip1.Closing += new System.Windows.Forms.ToolStripDropDownClosingEventHandler(this.ContextMenuStripClosingEventHandler);
			// 
			// swusbToolStripMenuItem
			// 
			this.swusbToolStripMenuItem.Name = "swusbToolStripMenuItem";
			this.swusbToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.swusbToolStripMenuItem.Text = "LOGSYS SwUSB bus devices";
			this.swusbToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.DropDownItemClickedEventHandler);
			// 
			// devcableToolStripMenuItem
			// 
			this.devcableToolStripMenuItem.Name = "devcableToolStripMenuItem";
			this.devcableToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.devcableToolStripMenuItem.Text = "LOGSYS development cables";
			this.devcableToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.DropDownItemClickedEventHandler);
			// 
			// openToolStripMenuItem
			// 
			this.openToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.openToolStripMenuItem.Name = "openToolStripMenuItem";
			this.openToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.openToolStripMenuItem.Text = "Open selected devices";
			this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
			// 
			// closeToolStripMenuItem
			// 
			this.closeToolStripMenuItem.Enabled = false;
			this.closeToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
			this.closeToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.closeToolStripMenuItem.Text = "Close selected devices";
			this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
			// 
			// powerToolStripMenuItem
			// 
			this.powerToolStripMenuItem.Enabled = false;
			this.powerToolStripMenuItem.Name = "powerToolStripMenuItem";
			this.powerToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.powerToolStripMenuItem.Text = "Enable 5V power";
			this.powerToolStripMenuItem.Click += new System.EventHandler(this.powerToolStripMenuItem_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(222, 6);
			// 
			// iseToolStripMenuItem
			// 
			this.iseToolStripMenuItem.Name = "iseToolStripMenuItem";
			this.iseToolStripMenuItem.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.iseToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.iseToolStripMenuItem.Text = "Select a Xilinx ISE version";
			this.iseToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.DropDownItemClickedEventHandler);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(222, 6);
			// 
			// usbportToolStripMenuItem
			// 
			this.usbportToolStripMenuItem.Enabled = false;
			this.usbportToolStripMenuItem.Name = "usbportToolStripMenuItem";
			this.usbportToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.usbportToolStripMenuItem.Text = "Select a LOGSYS SwUSB port";
			this.usbportToolStripMenuItem.Visible = false;
			this.usbportToolStripMenuItem.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.DropDownItemClickedEventHandler);
			// 
			// attachToolStripMenuItem
			// 
			this.attachToolStripMenuItem.Enabled = false;
			this.attachToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.attachToolStripMenuItem.Name = "attachToolStripMenuItem";
			this.attachToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.attachToolStripMenuItem.Text = "Attach Xilinx USB cable";
			this.attachToolStripMenuItem.Click += new System.EventHandler(this.attachToolStripMenuItem_Click);
			// 
			// removeToolStripMenuItem
			// 
			this.removeToolStripMenuItem.Enabled = false;
			this.removeToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
			this.removeToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.removeToolStripMenuItem.Text = "Remove Xilinx USB cable";
			this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
			// 
			// logUsbTransfersMenuItem
			// 
			this.logUsbTransfersMenuItem.Name = "logUsbTransfersMenuItem";
			this.logUsbTransfersMenuItem.Size = new System.Drawing.Size(225, 22);
			this.logUsbTransfersMenuItem.Text = "Log USB transfers";
			this.logUsbTransfersMenuItem.Visible = false;
			this.logUsbTransfersMenuItem.Click += new System.EventHandler(this.logUsbTransfersMenuItem_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(222, 6);
			// 
			// startupToolStripMenuItem
			// 
			this.startupToolStripMenuItem.Name = "startupToolStripMenuItem";
			this.startupToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.startupToolStripMenuItem.Text = "Load at Windows startup";
			this.startupToolStripMenuItem.Click += new System.EventHandler(this.startupToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(222, 6);
			// 
			// helpToolStripMenuItem
			// 
			this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			this.helpToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.helpToolStripMenuItem.Text = "Help...";
			// 
			// aboutToolStripMenuItem
			// 
			this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			this.aboutToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.aboutToolStripMenuItem.Text = "About...";
			this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(222, 6);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(225, 22);
			this.exitToolStripMenuItem.Text = "Exit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(339, 85);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.ShowInTaskbar = false;
			this.Text = "Xilinx Platform Cable USB emulator";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.Shown += new System.EventHandler(this.MainForm_Shown);
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem devcableToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem swusbToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripMenuItem startupToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem usbportToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem attachToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iseToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripMenuItem logUsbTransfersMenuItem;
		private System.Windows.Forms.ToolStripMenuItem powerToolStripMenuItem;
	}
}
