namespace Telterex.ModBuddy.SteamWorkshop
{
    using System.Windows.Controls;
    using Telterex.ModBuddy.SteamWorkshop.UI;

    /// <summary>
    /// Interaction logic for SteamWorkshopMainControl.xaml
    /// </summary>
    public partial class SteamWorkshopMainControl : UserControl
    {
        /// <summary>
        /// The frame opens on the list of published mods; the pages move on from there through
        /// its NavigationService, and have Back buttons of their own.
        /// </summary>
        public SteamWorkshopMainControl()
        {
            this.InitializeComponent();
            this.frameMain.Navigate(new ModsBrowser());
        }
    }
}
