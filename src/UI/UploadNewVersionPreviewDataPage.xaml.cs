/*
 * Shows the details of an already published workshop item so the user can edit them before
 * uploading a new version. The constructor starts a background task that polls Steamworks for the
 * item's details. It then marshals to the UI thread to build tag checkboxes and select the
 * visibility, and starts a nested task that downloads the current preview image into a temp file.
 * Edits to the description, tags, image and visibility are written into the shared _ModInfo, which
 * is passed on to the next page. The fields wentBack and newImagePath let a late download discard
 * its result, and Back and Next decide who deletes the temp file.
 */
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
using System.Windows.Navigation;
using System.Windows.Threading;
using Valve;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    /// <summary>
    /// Interaction logic for UploadNewVersionPreviewDataPage.xaml
    /// </summary>
    public partial class UploadNewVersionPreviewDataPage : Page
    {
        /// <summary>
        /// Path of the temp file holding the downloaded preview. It stays empty until the download
        /// callback accepts the file on the UI thread.
        /// </summary>
        string TempPreviewImagePath = String.Empty;
        /// <summary>
        /// Set only when the user picks an image. Once it is non-empty, a download that finishes
        /// later is thrown away.
        /// </summary>
        string newImagePath = String.Empty;
        /// <summary>
        /// Set by Back and read by the download callback. Both run on the UI thread, so the check
        /// and the deletion cannot interleave.
        /// </summary>
        bool wentBack = false;

        readonly UInt64 _PublishedFileId;

        readonly ModInfo _ModInfo;
        public UploadNewVersionPreviewDataPage( UInt64 publishedFileId, ModInfo modInfo )
        {
            _PublishedFileId = publishedFileId;
            _ModInfo = modInfo;

            InitializeComponent( );

            labelModId.Content = modInfo.ID;
            labelModTitle.Content = modInfo.Title;
            textBoxModDescription.Text = modInfo.Description;
        	
            // Stays visible until the details callback at the end of the constructor hides it and
            // enables buttonNext.
            LoadingAdorner.IsAdornerVisible = true;

            Task.Factory.StartNew(
                () =>
                    {
                        var response = Valve.Steamworks.RemoteStorage.GetPublishedFileDetails( publishedFileId );
                        // Busy-waits in 10 ms steps on the background thread, so the UI thread
                        // keeps running while Steam answers.
                        while ( !response.HasResponded( ) )
                        {
                            System.Threading.Thread.Sleep( 10 );
                        }


                        UInt64 imageHandle = response.GetPreviewImageFileHandle( );

                        // A handle of 0 means the item has no preview image, so no download is
                        // started and the image adorner is never shown.
                        if ( imageHandle > 0 )
                        {
                            // Page controls may only be touched on the UI thread, so every UI
                            // change from this task goes through the Dispatcher.
                            this.Dispatcher.BeginInvoke( DispatcherPriority.Background, new SendOrPostCallback( e => 
                                {
                                    ImageLoadingAdorner.IsAdornerVisible = true;
                                } ), null );

                            // The download runs in its own task so that the tags and visibility
                            // callback below is queued without waiting for the image.
                            Task.Factory.StartNew(
                                () =>
                                {
                                    var downloadResult = Valve.Steamworks.RemoteStorage.UGCDownload( imageHandle );
                                    while( !downloadResult.HasResponded() )
                                    {
                                        System.Threading.Thread.Sleep( 10 );
                                    }

                                    var result = downloadResult.GetResult();
                                    // The result is only printed; whether a file is written
                                    // depends solely on the reported size.
                                    Console.WriteLine( result.ToString() );

                                    int bytesCount =  downloadResult.GetSizeInBytes();

                                    // A size of 0 writes no file and just hides the image adorner.
                                    if ( bytesCount > 0 )
                                    {
                                        byte[] arrData;
                                        Valve.Steamworks.RemoteStorage.UGCRead( imageHandle, out arrData, bytesCount );

                                        // GetTempFileName creates an empty file with a unique
                                        // name, and WriteAllBytes then overwrites it with the
                                        // image bytes.
                                        string tempName = Path.GetTempFileName();
                                        File.WriteAllBytes( tempName , arrData );

                                        this.Dispatcher.BeginInvoke( DispatcherPriority.Background,
                                            new SendOrPostCallback( e =>
                                            {
                                                // Back has abandoned the upload, or the user has
                                                // picked an image, so the late preview is not shown.
                                                if ( wentBack || !String.IsNullOrEmpty( newImagePath ) )
                                                {
                                                    // No field refers to this file yet, so it must be
                                                    // deleted here or it would be left behind.
                                                    File.Delete( tempName );
                                                    ImageLoadingAdorner.IsAdornerVisible = false;
                                                    return;
                                                }

                                                TempPreviewImagePath = tempName;
                                                // Pointing PreviewImageUrl at the temp path lets
                                                // buttonNext_Click tell whether the downloaded image
                                                // is still the chosen preview.
                                                _ModInfo.PreviewImageUrl = tempName;

                                                var previewImage = new BitmapImage();
                                                previewImage.BeginInit( );
                                                previewImage.UriSource = new Uri( tempName, UriKind.Absolute );
                                                // OnLoad reads the whole file during EndInit and
                                                // releases it, so the temp file can be deleted while
                                                // the image is still shown.
                                                previewImage.CacheOption = BitmapCacheOption.OnLoad;
                                                previewImage.EndInit( );
                                                imagePreview.Source = previewImage;

                                                ImageLoadingAdorner.IsAdornerVisible = false;
                                            }), null );
                                    }
                                    else
                                    {
                                        this.Dispatcher.BeginInvoke( DispatcherPriority.Background, new SendOrPostCallback( e => 
                                            {
                                                ImageLoadingAdorner.IsAdornerVisible = false;
                                            } ), null );
                                    }

                                } );
                        }

                        // Runs whether or not a preview image exists, and is queued before the
                        // download's own callbacks.
                        this.Dispatcher.BeginInvoke( DispatcherPriority.Background,
                            new SendOrPostCallback( e =>
                            {
                                // Matching is exact, so a tag string of "Maps,Units" checks "Maps"
                                // and "Units", but a tag string of "Maps, Units" would only match
                                // "Maps" because the second entry keeps its leading space.
                                var tags = response.GetTags().Split( ',' );

                                // Builds one checkbox per Tags enum name in alphabetical order.
                                // Downloaded tags that are not enum names get no box and are
                                // dropped.
                                foreach ( string name in Enum.GetNames( typeof( Tags ) ).OrderBy( by => by ))
                                {
                                    var checkBox = new CheckBox();
                                    checkBox.Content = name;
                                    checkBox.Foreground = new SolidColorBrush( Colors.White );
                                    if ( tags.Contains( name ) )
                                        checkBox.IsChecked = true;

                                    // Both events call the same handler, so checking or unchecking
                                    // any box rebuilds the whole tag list.
                                    checkBox.Checked += checkbox_Checked;
                                    checkBox.Unchecked += checkbox_Checked;

                                    wrapPanelTags.Children.Add( checkBox );
                                }

                                // Called once after the boxes are built, so _ModInfo.Tags holds
                                // the downloaded tags even if the user never toggles a box.
                                RefreshTags();

                                // Setting SelectedIndex raises comboBoxVisibility_SelectionChanged, which
                                // stores the visibility in _ModInfo; any other value leaves the
                                // combo unselected and _ModInfo.Visibility untouched.
                                switch ( response.GetVisibility() )
                                {
                                    case RemoteStoragePublishedFileVisibility.Public:
                                        comboBoxVisibility.SelectedIndex = 0;
                                        break;
                                    case RemoteStoragePublishedFileVisibility.FriendsOnly:
                                        comboBoxVisibility.SelectedIndex = 1;
                                        break;
                                    case RemoteStoragePublishedFileVisibility.Private:
                                        comboBoxVisibility.SelectedIndex = 2;
                                        break;
                                }

                                LoadingAdorner.IsAdornerVisible = false;
                                buttonNext.IsEnabled = true;
                            } ), null );
                    } );
        }

        private void buttonBack_Click( object sender, RoutedEventArgs e )
        {
            wentBack = true;
            // Only a downloaded temp file is deleted. An image the user picked belongs to the user
            // and is left alone.
            if ( !String.IsNullOrWhiteSpace( TempPreviewImagePath ) )
            {
                File.Delete( TempPreviewImagePath );
            }

            this.NavigationService.GoBack();
        }

        private void buttonNext_Click( object sender, RoutedEventArgs e )
        {
            _ModInfo.Description = textBoxModDescription.Text;

            // Tells the next page whether it now owns the temp file and must delete it.
            bool deleteTempFile = false;
            if ( !String.IsNullOrWhiteSpace( TempPreviewImagePath ) )
            {
                // If the preview is still the downloaded file, it is kept for the upload.
                // Otherwise the user picked another image, so the temp file can go now.
                if( _ModInfo.PreviewImageUrl == TempPreviewImagePath )
                {
                    deleteTempFile = true;
                }
                else
                {
                    File.Delete( TempPreviewImagePath );
                }
                
            }

            var nextPage = new UploadNewVersionChangeDetails(_PublishedFileId, _ModInfo, deleteTempFile );
            this.NavigationService.Navigate( nextPage );
        }

        private void buttonChangeImage_Click( object sender, RoutedEventArgs e )
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension
            dialog.Filter = "Jpeg Images (.jpg)|*.jpg";

            // Display OpenFileDialog by calling ShowDialog method 
            var result = dialog.ShowDialog();

            // Use the selected file as preview image and display it
            if ( result.HasValue && result.Value )
            {
                // Replacing PreviewImageUrl also makes Next treat any downloaded temp file as
                // unused.
                _ModInfo.PreviewImageUrl = dialog.FileName;
                newImagePath = dialog.FileName;
                var previewImage = new BitmapImage();
                previewImage.BeginInit();
                previewImage.UriSource = new Uri( dialog.FileName, UriKind.Absolute );
                previewImage.CacheOption = BitmapCacheOption.OnLoad;
                previewImage.EndInit();
                imagePreview.Source = previewImage;
            }
        }

        /// <summary>
        /// Wired to both Checked and Unchecked.
        /// </summary>
        private void checkbox_Checked(object sender, RoutedEventArgs e)
        {
            RefreshTags();
        }

        /// <summary>
        /// Rebuilds the tag list from the current checkbox states rather than tracking single
        /// changes. For example, with "Units" and "Maps" checked it stores ["Maps", "Units"] and
        /// shows "Tags: Maps, Units".
        /// </summary>
        private void RefreshTags()
        {
            var tags = new List<string>();
            foreach ( object child in wrapPanelTags.Children )
            {
                CheckBox checkBox = child as CheckBox;
                // IsChecked is a nullable bool, so the comparison with true also skips an
                // indeterminate box.
                if ( checkBox != null && checkBox.IsChecked == true )
                {
                    tags.Add( checkBox.Content.ToString() );
                }
            }

            tags.Sort();
            _ModInfo.Tags = tags.ToArray();

            textBlockTags.Text = "Tags: " + String.Join( ", ", tags.ToArray() );

        }

        private void comboBoxVisibility_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            // The indices match the order used in the constructor's switch. Any other index, such
            // as -1 when nothing is selected, leaves _ModInfo.Visibility as it was.
            switch ( comboBoxVisibility.SelectedIndex )
            {
                case 0:
                    _ModInfo.Visibility = RemoteStoragePublishedFileVisibility.Public;
                    break;
                case 1:
                    _ModInfo.Visibility = RemoteStoragePublishedFileVisibility.FriendsOnly;
                    break;
                case 2:
                    _ModInfo.Visibility = RemoteStoragePublishedFileVisibility.Private;
                    break;
            }

        }
    }
}
