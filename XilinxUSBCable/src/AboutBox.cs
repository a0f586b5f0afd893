using System;
using System.Reflection;
using System.Windows.Forms;

namespace XilinxUSBCable
{
	partial class AboutBox : Form
	{
		public AboutBox()
		{
			InitializeComponent();

			// The texts come from the assembly's attributes.
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The assembly must carry AssemblyTitle and AssemblyCopyright attributes. A missing
			// one gives null here, and the constructor throws.
			string title = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute))).Title;
			this.Text = "About " + title;
			this.labelProductName.Text = title;
			this.labelVersion.Text = "Version " + assembly.GetName().Version.ToString();
			this.labelCopyright.Text = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))).Copyright;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	}
}
