using System.Windows;
using System.Windows.Controls;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
	/// <summary>
	/// Interaction logic for UploadLegalAgreementPage.xaml
	/// </summary>
	public partial class UploadLegalAgreementPage : Page
	{
		public UploadLegalAgreementPage()
		{
			this.InitializeComponent();
		}

		private void buttonBack_Click(object sender, RoutedEventArgs e)
		{
			this.NavigationService.GoBack();
		}

		private void buttonAccept_Click(object sender, RoutedEventArgs e)
		{
			// UploadSelectModPage removes this page from the back stack once it is loaded.
			UploadSelectModPage pg = new UploadSelectModPage();
			this.NavigationService.Navigate(pg);
		}
	}
}
