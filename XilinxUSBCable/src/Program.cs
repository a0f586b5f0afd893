using System;
using System.Windows.Forms;
using Utils.Exclusion;

namespace XilinxUSBCable
{
    /// <summary>
    /// Represents a data associated with a menu item in hierarchy "context menu - submenu"
    /// </summary>
    class MenuItemData
    {
        private int index;
        private string text;
        private object parent;

        /// <summary>
        /// Read-only after construction; the three values never change.
        /// </summary>
        public int Index { get { return index; } }
        public string Text { get { return text; } }
        public object Parent { get { return parent; } }

        /// <summary>
        /// Creates a new intance of MenuItemData class instance
        /// </summary>
        /// <param name="index">Index of instance</param>
        /// <param name="text">Text shown in context menu</param>
        /// <param name="parent">Parent object</param>
        public MenuItemData(int index, string text, object parent)
        {
            this.index = index;
            this.text = text;
            this.parent = parent;
        }
    }

    /// <summary>
    /// The application entry controller
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Every startup failure, including a second running copy, ends in the catch below as a
            // message box rather than an unhandled exception.
            try
            {
                // Fixed identifier shared by all copies; changing it lets a new build run
                // alongside an older one.
                Guid instanceID = new Guid("{E9065229-5FA0-46d0-8313-4E1D12730CF0}");
                // AllGlobalNames is passed so the check covers more than the current session's
                // names.
                bool isAnotherInstance = Exclusion.IsInstancePresent(instanceID, ExclusionKind.AllGlobalNames);
                if (isAnotherInstance)
                {
                    throw new Exception("Another application instance is already running.");
                }

                // Visual styles and text rendering must be set before the first window is created,
                // so these calls precede Application.Run.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Xilinx Platform Cable USB emulator", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
