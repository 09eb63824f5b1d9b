namespace Telterex.ModBuddy.SteamWorkshop
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Shell;

    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("CF01AE7F-E518-422C-8DBE-F2C5FE9A9740")]
    public class SteamWorkshopToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Passes null so no service provider is given to the pane when it is built.
        /// </summary>
        public SteamWorkshopToolWindow() : base(null)
        {
            this.Caption = Resources.ToolWindowTitle;
            // Chooses the bitmap resource that holds the window's icon strip. BitmapIndex picks
            // the image within it, counting from zero.
            this.BitmapResourceID = 301;
            this.BitmapIndex = 1;
            
            // The WPF control is what the pane shows.
            this.Content = new SteamWorkshopMainControl();
        }
    }
}
