namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;

    /// <summary>
    /// Interaction logic for UploadNewVersionChangeDetails.xaml
    /// </summary>
    public partial class UploadNewVersionChangeDetails : Page
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UploadNewVersionChangeDetails" /> class.
        /// </summary>
        /// <param name="publishedFileId">The published file identifier.</param>
        /// <param name="modInfo">The mod information.</param>
        /// <param name="deletePreviewImage">Whether the preview image is to be deleted.</param>
        public UploadNewVersionChangeDetails(ulong publishedFileId, ModInfo modInfo, bool deletePreviewImage)
        {
            _PublishedFileId = publishedFileId;
            _ModInfo = modInfo;
            _DeletePreviewImage = deletePreviewImage;
            this.InitializeComponent();
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            // The notes are passed as typed, untrimmed, along with the values this page received
            // unchanged.
            UploadNewVersionFinalStatusPage nextPage = new UploadNewVersionFinalStatusPage(_PublishedFileId, _ModInfo, this.textBoxModChanges.Text, _DeletePreviewImage);

            this.NavigationService.Navigate(nextPage);
        }

        private void textBoxModChanges_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Next starts disabled in the XAML and only this check enables it, so whitespace-only
            // notes can never be sent on; clearing the box disables it again.
            this.buttonNext.IsEnabled = !string.IsNullOrWhiteSpace(this.textBoxModChanges.Text);
        }

        #region Data
        private bool _DeletePreviewImage;
        private ulong _PublishedFileId;
        private ModInfo _ModInfo;
        #endregion
    }
}
