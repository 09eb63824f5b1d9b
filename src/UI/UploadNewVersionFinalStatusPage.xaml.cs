/*
 * Uploads a new version of an existing Steam Workshop item and shows a running log of each step.
 * The constructor starts a BackgroundWorker. Its DoWork writes the mod package and an optional
 * preview image to Steam remote storage, queues metadata, file and preview updates for the
 * published item, commits them, and then deletes the uploaded cloud files. Each step is logged as
 * a string sent through ReportProgress, and bw_ProgressChanged appends it to the list box on the
 * UI thread. When the worker finishes, Finish is enabled and a one-second timer counts down from
 * 30 before navigating back, unless Finish is clicked first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Shapes;
using Valve;
using System.ComponentModel;
using System.Threading;
using System.IO;
using Path = System.IO.Path;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    /// <summary>
    /// Interaction logic for UploadNewVersionFinalStatusPage.xaml
    /// </summary>
    public partial class UploadNewVersionFinalStatusPage : Page
    {
        /// <summary>
        /// Id of the already published Workshop item whose update request is created and committed.
        /// </summary>
        private ulong _PublishedFileId;
        /// <summary>
        /// Supplies the package path, the optional preview image path, and the title, description,
        /// tags and visibility written to the item.
        /// </summary>
        private ModInfo _ModInfo;
        private string _ChangeDescription = string.Empty;
        /// <summary>
        /// When true, the local preview image file is deleted after the run, whether the run
        /// succeeded, failed or threw.
        /// </summary>
        private bool _DeletePreviewImage;

        private DispatcherTimer GoBackTimer = new DispatcherTimer();
        /// <summary>
        /// Seconds left before the page navigates back on its own; it is decremented once per timer
        /// tick.
        /// </summary>
        private int FinishCountdown = 30;

        public UploadNewVersionFinalStatusPage(ulong publishedFileId, ModInfo modInfo, string changeDescription, bool deletePreviewImage)
        {
            _PublishedFileId = publishedFileId;
            _ModInfo = modInfo;
            _ChangeDescription = changeDescription;
            _DeletePreviewImage = deletePreviewImage;
            // Runs before the worker starts because the progress and completion handlers use
            // listBoxLog and buttonFinish.
            this.InitializeComponent();

            this.GoBackTimer.Tick += new EventHandler(GoBackTimer_Tick);
            this.GoBackTimer.Interval = new TimeSpan(0, 0, 1);

            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            // DoWork runs on a pool thread. ProgressChanged and RunWorkerCompleted are raised back
            // on the UI thread because the worker is started from it, so those handlers can touch
            // controls directly.
            bw.RunWorkerAsync();
        }

        void GoBackTimer_Tick(object sender, EventArgs e)
        {
            this.FinishCountdown--;
            this.buttonFinish.Content = string.Format("Finish ({0})", FinishCountdown);
            // Example: the countdown starts at 30. The first tick, one second after completion,
            // shows "Finish (29)", and the thirtieth tick reaches 0, stops the timer and goes
            // back.
            if (this.FinishCountdown == 0)
            {
                this.GoBackTimer.Stop();
                NavigationService.GoBack();
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Only the message is used; every report passes -1 as the percentage, which is ignored
            // here.
            this.listBoxLog.Items.Add(e.UserState as string);
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This runs however the upload ended, so the user can always leave once the worker is
            // done.
            this.buttonFinish.IsEnabled = true;
            this.GoBackTimer.Start();
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            RemoteStorage remote = Steamworks.RemoteStorage;
            // Only the bare file name is used as the cloud file name, so a package at some
            // folder\MyMod.civ5mod is written to remote storage as MyMod.civ5mod.
            string fileToUpload = Path.GetFileName(_ModInfo.Url);
            // Stays empty unless a preview image is uploaded in this run. The preview update and
            // both cleanup paths test it to decide whether there is a cloud image to handle.
            string imageToUpload = string.Empty;
            try
            {
                byte[] data = File.ReadAllBytes(_ModInfo.Url);
                bw.ReportProgress(-1, string.Format("Attempting to upload {0}...", fileToUpload));
                if (remote.FileWrite(fileToUpload, data))
                {
                    bw.ReportProgress(-1, string.Format("Uploading {0}... SUCCESS", fileToUpload));

                    // Size, persisted flag and timestamp are only read back and logged; nothing
                    // below depends on them.
                    var fileSize = remote.GetFileSize(fileToUpload);
                    bw.ReportProgress(-1, string.Format("FileSize - {0}", fileSize));

                    var isPersisted = remote.FilePersisted(fileToUpload);
                    bw.ReportProgress(-1, string.Format("File Persisted - {0}", isPersisted));

                    var fileTimestamp = remote.GetFileTimestamp(fileToUpload);
                    bw.ReportProgress(-1, string.Format("File Timestamp - {0}", fileTimestamp));

                    // only upload the card image if we were able to upload the mod
                    bool allStepsSucceeded = true;
                    if (!string.IsNullOrWhiteSpace(_ModInfo.PreviewImageUrl))
                    {
                        // A fresh GUID gives each run its own cloud name for the image. The ".jpg"
                        // suffix is used whatever the source file's extension is.
                        imageToUpload = string.Format("{0}.jpg", Guid.NewGuid().ToString());
                        byte[] imageData = File.ReadAllBytes(_ModInfo.PreviewImageUrl);
                        bw.ReportProgress(-1, string.Format("Attempting to upload image {0}...", imageToUpload));
                        if (remote.FileWrite(imageToUpload, imageData))
                        {
                            bw.ReportProgress(-1, string.Format("Uploading {0}... SUCCESS", imageToUpload));

                            var imageSize = remote.GetFileSize(imageToUpload);
                            bw.ReportProgress(-1, string.Format("FileSize - {0}", imageSize));

                            var isImagePersisted = remote.FilePersisted(imageToUpload);
                            bw.ReportProgress(-1, string.Format("File Persisted - {0}", isImagePersisted));

                            var imageTimestamp = remote.GetFileTimestamp(imageToUpload);
                            bw.ReportProgress(-1, string.Format("File Timestamp - {0}", imageTimestamp));
                        }
                        else
                        {
                            bw.ReportProgress(-1, string.Format("Uploading {0}... FAILED", imageToUpload));
                            allStepsSucceeded = false;
                        }
                    }

                    // This flag tracks whether every step so far succeeded. It stays true when no
                    // image was given. Each update below is guarded by it, so the first failure
                    // skips the remaining updates and the commit.
                    if (allStepsSucceeded)
                    {
                        // Now actually set it to online
                        bw.ReportProgress(-1, "Attempting to publish file...");
                        // The title, description, tags, visibility, change note, file and preview
                        // calls below are queued on this handle and take effect only when
                        // CommitPublishedFileUpdate is called.
                        var publishedFileUpdateHandle = remote.CreatePublishedFileUpdateRequest(_PublishedFileId);
                        if (allStepsSucceeded && remote.UpdatePublishedFileTitle(publishedFileUpdateHandle, _ModInfo.Title) == false)
                        {
                            bw.ReportProgress(-1, "Failed to update Published File Title");
                            allStepsSucceeded = false;
                        }
                        if (allStepsSucceeded && remote.UpdatePublishedFileDescription(publishedFileUpdateHandle, _ModInfo.Description) == false)
                        {
                            bw.ReportProgress(-1, "Failed to update Published File Description");
                            allStepsSucceeded = false;
                        }
                        if (allStepsSucceeded && remote.UpdatePublishedFileTags(publishedFileUpdateHandle, _ModInfo.Tags) == false)
                        {
                            bw.ReportProgress(-1, "Failed to update Published File Tags");
                            allStepsSucceeded = false;
                        }
                        if (allStepsSucceeded && remote.UpdatePublishedFileVisibility(publishedFileUpdateHandle, _ModInfo.Visibility) == false)
                        {
                            bw.ReportProgress(-1, "Failed to update Published File Visibility");
                            allStepsSucceeded = false;
                        }
                        if (allStepsSucceeded && remote.UpdatePublishedFileSetChangeDescription(publishedFileUpdateHandle, this._ChangeDescription) == false)
                        {
                            bw.ReportProgress(-1, "Failed to update Published File Change Description");
                            allStepsSucceeded = false;
                        }
                        if (allStepsSucceeded && remote.UpdatePublishedFileFile(publishedFileUpdateHandle, fileToUpload) == false)
                        {
                            bw.ReportProgress(-1, "Failed to update Published File");
                            allStepsSucceeded = false;
                        }

                        // The preview is only set when an image was written to the cloud in this
                        // run; otherwise the item's preview is left out of the update.
                        if (!string.IsNullOrWhiteSpace(imageToUpload))
                        {
                            if (allStepsSucceeded && remote.UpdatePublishedFilePreviewFile(publishedFileUpdateHandle, imageToUpload) == false)
                            {
                                bw.ReportProgress(-1, "Failed to update Published File Preview Image");
                                allStepsSucceeded = false;
                            }
                        }

                        if (allStepsSucceeded)
                        {
                            var commitResponse = remote.CommitPublishedFileUpdate(publishedFileUpdateHandle);
                            // This runs on the worker thread, so the UI keeps responding while it
                            // polls. The wait ends only once the call has responded.
                            while (!commitResponse.HasResponded())
                            {
                                Thread.Sleep(1);
                            }

                            // Any result other than OK is logged by name so the user can see why
                            // the commit was refused.
                            var result = commitResponse.GetResult();
                            if (result == Result.OK)
                            {
                                bw.ReportProgress(-1, "Success!");
                                bw.ReportProgress(-1, string.Format("Published File Id: {0}", commitResponse.GetPublishedFileId().ToString()));
                            }
                            else
                            {
                                bw.ReportProgress(-1, "Failed to publish :(");
                                bw.ReportProgress(-1, string.Format("Steam Workshop Result: {0}", result.ToString()));
                            }
                        }
                    }
                }
                else
                {
                    bw.ReportProgress(-1, string.Format("Uploading {0}... FAILED", fileToUpload));
                }

                // Clean up the cloud
                bw.ReportProgress(-1, "Cleaning up cloud data");
                // Cleanup runs after success, after a failed step and after a failed package write
                // alike. The &= makes the summary false if any single delete reports false.
                bool cleanupSuccessful = true;
                cleanupSuccessful &= remote.FileDelete(fileToUpload);

                if (!string.IsNullOrWhiteSpace(imageToUpload))
                {
                    cleanupSuccessful &= remote.FileDelete(imageToUpload);
                }

                // Remove the local copy if requested
                if (this._DeletePreviewImage && !string.IsNullOrWhiteSpace(this._ModInfo.PreviewImageUrl))
                {
                    // Deletes the user's local preview file itself, not the cloud copy, and only
                    // when the caller asked for it.
                    File.Delete(this._ModInfo.PreviewImageUrl);
                }

                // Let the user know how the cleanup fared:
                if (cleanupSuccessful)
                {
                    bw.ReportProgress(-1, "Cleanup success!");
                }
                else
                {
                    bw.ReportProgress(-1, "Cleanup failed :(");
                }
            }
            catch (Exception ex)
            {
                // Reached when any step throws, for example when File.ReadAllBytes cannot read the
                // package or the preview image.
                bw.ReportProgress(-1, "Failed to published :(");
                bw.ReportProgress(-1, "An exception occurred while attempting to publish.");
                bw.ReportProgress(-1, ex.Message);

                // The exception skipped the cleanup above, so the uploaded files and the local copy
                // are deleted here.
                remote.FileDelete(fileToUpload);
                if (!string.IsNullOrWhiteSpace(imageToUpload))
                {
                    remote.FileDelete(imageToUpload);
                }

                if (this._DeletePreviewImage && !string.IsNullOrWhiteSpace(this._ModInfo.PreviewImageUrl))
                {
                    File.Delete(this._ModInfo.PreviewImageUrl);
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Each call removes the most recent journal entry, so three calls make the later
            // GoBack skip the three pages before this one.
            this.NavigationService.RemoveBackEntry();
            this.NavigationService.RemoveBackEntry();
            this.NavigationService.RemoveBackEntry();
        }

        private void buttonFinish_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer first keeps a later tick from calling GoBack a second time after
            // this navigation.
            this.GoBackTimer.Stop();
            NavigationService.GoBack();
        }
    }
}
