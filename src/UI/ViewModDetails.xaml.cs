/*
 * Shows and edits the Steam Workshop details of one published item. The constructor fetches the
 * details on a background task that polls until Steam responds. It then hands the results to the
 * UI thread through the Dispatcher, which fills the title, description, tag checkboxes and
 * visibility. A nested task downloads the preview image to a temp file and shows it unless the
 * user has already picked a replacement. Update builds one request from the current controls and
 * commits it. Page_Unloaded and the download callback share isUnloaded so the temp file is deleted
 * whichever finishes last.
 */
namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Microsoft.Win32;
    using Valve;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for ViewModDetails.xaml
    /// </summary>
    public partial class ViewModDetails : Page
    {
        #region Private Members
        /// <summary>
        /// Workshop item id given to the constructor; every update request targets it.
        /// </summary>
        private ulong PublishedFileId;
        /// <summary>
        /// Set on the UI thread only once the downloaded preview is shown, so Page_Unloaded sees it
        /// empty if the page leaves first.
        /// </summary>
        private string TempPreviewImagePath = String.Empty;
        /// <summary>
        /// Non-empty once the user picks a JPEG: the file is uploaded on update, and the downloaded
        /// preview must not replace it on screen.
        /// </summary>
        private string newImagePath = String.Empty;
        /// <summary>
        /// Set by Page_Unloaded and read by the download callback, which then deletes a temp file
        /// that arrived after the page left.
        /// </summary>
        private bool isUnloaded = false;
        #endregion

        #region Constructor
        public ViewModDetails(ulong publishedFileId)
        {
            this.InitializeComponent();
            this.PublishedFileId = publishedFileId;

            // Re-enabled only by the details callback, so no update can be committed from
            // still-empty controls.
            buttonUpdate.IsEnabled = false;
            this.LoadingAdorner.IsAdornerVisible = true;

            Task.Factory.StartNew(() =>
            {
                RemoteStorage api = Steamworks.RemoteStorage;
                GetPublishedFileDetailsResponse details = api.GetPublishedFileDetails(publishedFileId);
                // Polls every 10 ms with no timeout, so the task waits as long as Steam takes to
                // answer.
                while (!details.HasResponded())
                {
                    Thread.Sleep(10);
                }

                ulong imageHandle = details.GetPreviewImageFileHandle();
                // A handle of 0 means there is no preview: the image task is skipped and only the
                // text fields are filled.
                if (imageHandle > 0)
                {
                    // Controls may only be touched on the UI thread, so every change from these
                    // tasks is queued through the Dispatcher.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate(object e)
                    {
                        this.ImageLoadingAdorner.IsAdornerVisible = true;
                    }), null);

                    // Runs the download on its own task so the text fields below are filled
                    // without waiting for the image.
                    Task.Factory.StartNew(()=>
                    {
                        DownloadUgcResponse downloadResult = api.UGCDownload(imageHandle);
                        while (!downloadResult.HasResponded())
                        {
                            Thread.Sleep(10);
                        }

                        Result imageResult = downloadResult.GetResult();
                        Console.WriteLine(imageResult.ToString());

                        int imageSize = downloadResult.GetSizeInBytes();
                        // A size of 0 covers a failed download; the result is only logged, and the
                        // callback below just hides the spinner.
                        if (imageSize > 0)
                        {
                            byte[] receivedImage;
                            // Reads exactly the reported number of bytes into a new array.
                            api.UGCRead(imageHandle, out receivedImage, imageSize);

                            // GetTempFileName creates an empty, uniquely named file, which
                            // WriteAllBytes then overwrites.
                            String tempName = Path.GetTempFileName();
                            File.WriteAllBytes(tempName, receivedImage);

                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate(object e)
                            {
                                this.TempPreviewImagePath = tempName;
                                BitmapImage previewImage = new BitmapImage();
                                previewImage.BeginInit();
                                previewImage.UriSource = new Uri(tempName, UriKind.Absolute);
                                // OnLoad reads the whole file into memory during EndInit, so the
                                // temp file is not held open and can be deleted later.
                                previewImage.CacheOption = BitmapCacheOption.OnLoad;
                                previewImage.EndInit();
                                // An image the user picked before the download finished stays
                                // shown.
                                if (String.IsNullOrWhiteSpace(this.newImagePath))
                                {
                                    this.imagePreview.Source = previewImage;
                                }

                                this.ImageLoadingAdorner.IsAdornerVisible = false;

                                // Page_Unloaded has already run if the user left before the
                                // download finished, so the temp file is deleted here instead.
                                if (this.isUnloaded)
                                {
                                    File.Delete(tempName);
                                }
                            }), null);
                            // Returning here keeps the failure-path callback below from running
                            // after a successful download.
                            return;
                        }

                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate(object e)
                        {
                            this.ImageLoadingAdorner.IsAdornerVisible = false;
                        }), null);
                    });
                }

                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate(object e)
                {
                    // The value from GetTimeUpdated is formatted as-is, with no conversion.
                    this.labelLastUpdated.Content = "Last Updated - " + String.Format("{0}", details.GetTimeUpdated());
                    this.labelModTitle.Content = details.GetTitle();
                    this.textBoxModDescription.Text = details.GetDescription();
                    // Tags are compared exactly, so a list like "A, B" yields " B", which matches
                    // no checkbox named B.
                    String[] tags = details.GetTags().Split(new char[] { ',' });

                    // One checkbox per Tags enum name, in alphabetical order. Tags from Steam that
                    // are not enum names get no box and are left out of the next update.
                    foreach (string tag in Enum.GetNames(typeof(Tags)).OrderBy(by=>by))
                    {
                        CheckBox checkbox = new CheckBox();
                        checkbox.Content = tag;
                        checkbox.Foreground = new SolidColorBrush(Colors.White);
                        if(tags.Contains(tag))
                        {
                            checkbox.IsChecked = true;
                        }
                        // Handlers are attached after IsChecked is set, so the initial state fires
                        // no event; RefreshTags then runs once after the loop.
                        checkbox.Checked += new RoutedEventHandler(checkbox_Checked);
                        checkbox.Unchecked += new RoutedEventHandler(checkbox_Checked);
                        this.wrapPanelTags.Children.Add(checkbox);
                    }
                    RefreshTags();

                    // Maps visibility to combo index 0, 1 or 2; any other value leaves the
                    // selection as it was.
                    switch (details.GetVisibility())
                    {
                        case RemoteStoragePublishedFileVisibility.Public:
                            this.comboBoxVisibility.SelectedIndex = 0;
                            break;
                        case RemoteStoragePublishedFileVisibility.FriendsOnly:
                            this.comboBoxVisibility.SelectedIndex = 1;
                            break;
                        case RemoteStoragePublishedFileVisibility.Private:
                            this.comboBoxVisibility.SelectedIndex = 2;
                            break;
                    }

                    this.LoadingAdorner.IsAdornerVisible = false;
                    buttonUpdate.IsEnabled = true;
                }), null);
            });
        }
        #endregion

        #region UI Events
        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.GoBack();
        }

        /// <summary>
        /// Builds a single update request in this order: optional preview, description, tags,
        /// visibility. It then commits and navigates back without checking the commit result.
        /// </summary>
        private void buttonUpdate_Click(object sender, RoutedEventArgs e)
        {
            string imageFileName = string.Empty;

            RemoteStorage api = Steamworks.RemoteStorage;
            ulong updateHandle = api.CreatePublishedFileUpdateRequest(this.PublishedFileId);

            if(!String.IsNullOrWhiteSpace(newImagePath))
            {
                // The picked image is written to remote storage under its bare file name, without
                // its folder.
                imageFileName = Path.GetFileName(newImagePath);
                bool isCopySuccess = false;

                if(api.FileWrite(imageFileName, File.ReadAllBytes(newImagePath)))
                {
                    api.UpdatePublishedFilePreviewFile(updateHandle, imageFileName);
                    isCopySuccess = true;
                }

                // A failed write only shows a message; the rest of the update is still committed
                // with the old preview.
                if (!isCopySuccess)
                {
                    MessageBox.Show("Failed to upload new image.");
                }
            }

            api.UpdatePublishedFileDescription(updateHandle, this.textBoxModDescription.Text);

            List<string> tags = new List<string>();
            foreach (var child in this.wrapPanelTags.Children)
            {
                CheckBox checkbox = child as CheckBox;
                if (checkbox != null && checkbox.IsChecked == true)
                {
                    tags.Add(checkbox.Content.ToString());
                }
            }
            // Sorted the same way as the summary text shown by RefreshTags.
            tags.Sort();
            api.UpdatePublishedFileTags(updateHandle, tags.ToArray());

            // Public is sent when SelectedIndex is -1 or outside 0 to 2.
            RemoteStoragePublishedFileVisibility visibility = RemoteStoragePublishedFileVisibility.Public;
            switch (this.comboBoxVisibility.SelectedIndex)
            {
                case 0:
                    visibility = RemoteStoragePublishedFileVisibility.Public;
                    break;
                case 1:
                    visibility = RemoteStoragePublishedFileVisibility.FriendsOnly;
                    break;
                case 2:
                    visibility = RemoteStoragePublishedFileVisibility.Private;
                    break;
            }
            api.UpdatePublishedFileVisibility(updateHandle, visibility);

            // The commit is not awaited; navigation happens right away.
            api.CommitPublishedFileUpdate(updateHandle);
            this.NavigationService.GoBack();
        }

        /// <summary>
        /// Only shows the picked file and records its path; nothing is uploaded until Update is
        /// clicked.
        /// </summary>
        private void buttonChangeImage_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Jpeg Images (.jpg)|*.jpg";
            if (dlg.ShowDialog() == true)
            {
                // Once this is set, a preview download that finishes later no longer replaces the
                // shown image.
                newImagePath = dlg.FileName;
                BitmapImage previewImage = new BitmapImage();
                previewImage.BeginInit();
                previewImage.UriSource = new Uri(dlg.FileName, UriKind.Absolute);
                previewImage.CacheOption = BitmapCacheOption.OnLoad;
                previewImage.EndInit();
                this.imagePreview.Source = previewImage;
            }
        }

        private void checkbox_Checked(object sender, RoutedEventArgs e)
        {
            RefreshTags();
        }

        /// <summary>
        /// Rebuilds the summary from every checked box on each change; with B and A checked the
        /// text becomes "Tags: A, B".
        /// </summary>
        private void RefreshTags()
        {
            List<string> tags = new List<string>();
            foreach (var child in this.wrapPanelTags.Children)
            {
                CheckBox checkbox = child as CheckBox;
                if (checkbox != null && checkbox.IsChecked == true)
                {
                    tags.Add(checkbox.Content.ToString());
                }
            }
            tags.Sort();
            this.textBlockTags.Text = "Tags: " + String.Join(", ", tags.ToArray());
        }
        #endregion

        #region UI Lifetime Events
        /// <summary>
        /// Deletes the temp preview if it is already shown; otherwise the flag makes the download
        /// callback delete it when it arrives.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            this.isUnloaded = true;
            if (!String.IsNullOrWhiteSpace(this.TempPreviewImagePath))
            {
                File.Delete(this.TempPreviewImagePath);
            }
        }
        #endregion
    }
}
