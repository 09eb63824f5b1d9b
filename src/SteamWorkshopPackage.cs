namespace Telterex.ModBuddy.SteamWorkshop
{
    using System;
    using System.ComponentModel.Design;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// The class that Visual Studio loads. It registers the Steam Workshop tool window and the
    /// Tools menu command that shows it.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(SteamWorkshopToolWindow))]
    [Guid(GuidList.guidSteamWorkshopPkgString)]
    public sealed class SteamWorkshopPackage : Package
    {
        protected override void Initialize()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            base.Initialize();

            // The menu service is there only when the package is sited in Visual Studio.
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mcs != null)
            {
                CommandID toolWindowCommandID = new CommandID(GuidList.guidSteamWorkshopCmdSet, (int)PkgCmdIDList.cmdidPublishToSteamWorkshop);
                mcs.AddCommand(new MenuCommand(ShowToolWindow, toolWindowCommandID));
            }
        }

        /// <summary>
        /// The window is single-instance, so id 0 finds it when it exists and creates it
        /// otherwise.
        /// </summary>
        private void ShowToolWindow(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ToolWindowPane window = this.FindToolWindow(typeof(SteamWorkshopToolWindow), 0, true);
            if (window == null || window.Frame == null)
            {
                throw new NotSupportedException("Cannot create the Steam Workshop tool window.");
            }

            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }
    }
}
