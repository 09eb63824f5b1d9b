namespace Telterex.ModBuddy.SteamWorkshop.Example
{
    using System;
    using System.Windows;

    /// <summary>
    /// Does Visual Studio's part for the tool window and no more: creates it and shows its
    /// caption and content in a window. Steam and 7-Zip are the stand-ins of stubs/.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            SteamWorkshopToolWindow toolWindow = new SteamWorkshopToolWindow();
            Window window = new Window();
            window.Title = toolWindow.Caption;
            window.Content = toolWindow.Content;
            window.Width = 900;
            window.Height = 600;
            new Application().Run(window);
        }
    }
}
