/*
 * Uploads a mod file, and optionally a preview image, to Steam remote storage and publishes them
 * as a Workshop item, then deletes the uploaded copies. The constructor starts a BackgroundWorker;
 * its DoWork reports each step as a string through ReportProgress, and those strings are appended
 * to listBoxLog. When the work finishes, the Finish button is enabled and a one-second timer
 * counts down from 30 before navigating back. Page_Loaded removes two journal entries, so going
 * back skips the pages that led here.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.IO;
using Valve;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
	/// <summary>
	/// Interaction logic for UploadFinalStatusPage.xaml
	/// </summary>
    public partial class UploadFinalStatusPage : Page
    {
        /// <summary>
        /// Supplies the source paths, title, description, visibility and tags, and is read on the
        /// worker thread.
        /// </summary>
        ModInfo _ModInfo;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so its handler can update buttonFinish
        /// directly. It is started only after the work completes.
        /// </summary>
        DispatcherTimer GoBackTimer = new DispatcherTimer();
        /// <summary>
        /// Holds the seconds left before the automatic return. Starting at 30, the first tick shows
        /// "Finish (29)" and the thirtieth tick reaches 0 and navigates back.
        /// </summary>
        int FinishCountdown = 30;

        /// <summary>
        /// Initializes a new instance of the UploadFinalStatusPage class.
        /// </summary>
        public UploadFinalStatusPage (ModInfo modInfo)
        {
            // Must be set before RunWorkerAsync, because DoWork reads it.
            _ModInfo = modInfo;
            InitializeComponent();
            GoBackTimer.Tick += new EventHandler(GoBackTimer_Tick);
            GoBackTimer.Interval = new TimeSpan (0, 0, 1);
            BackgroundWorker worker = new BackgroundWorker();
            // Without this, every ReportProgress call in DoWork would throw
            // InvalidOperationException.
            worker.WorkerReportsProgress = true;

            worker.DoWork += new DoWorkEventHandler (bw_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler (bw_RunWorkerCompleted);
            worker.ProgressChanged += new ProgressChangedEventHandler (bw_ProgressChanged);
            
            // Work begins as soon as the page is constructed. Events are raised on the calling UI
            // thread's context.
            worker.RunWorkerAsync();
        }

        private void GoBackTimer_Tick(object sender, EventArgs e)
        {
            FinishCountdown--;
            buttonFinish.Content = string.Format("Finish ({0})", FinishCountdown);
            if (FinishCountdown == 0)
            {
                // GoBack runs before Stop, and the countdown can't go below 0 because the timer
                // stops at this same tick.
                this.NavigationService.GoBack();
                GoBackTimer.Stop();
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The percentage is always -1 and is ignored; only the message string is shown.
            listBoxLog.Items.Add(e.UserState as string);
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Since DoWork catches every exception, this runs after both normal and failed
            // attempts, and e.Error is not inspected.
            buttonFinish.IsEnabled = true;
            GoBackTimer.Start();
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            RemoteStorage rs = Steamworks.RemoteStorage;

            // Publish the first file.
            string mainFileName = System.IO.Path.GetFileName(_ModInfo.Url);
            // Stays empty unless a preview is attempted. Cleanup and the catch block test it to
            // decide whether to delete a second file, and PublishWorkshopFile receives it empty
            // when there is no preview.
            string previewImageName = string.Empty;

            try
            {
                // A missing or unreadable file throws here and jumps straight to the catch block.
                byte[] bits = File.ReadAllBytes (_ModInfo.Url);

                worker.ReportProgress(-1, string.Format ("Attempting to upload {0}...", mainFileName));

                // A false result skips publishing but still falls through to cleanup.
                if (rs.FileWrite(mainFileName, bits))
                {
                    worker.ReportProgress(-1, string.Format("Uploading {0}... SUCCESS", mainFileName));

                    // Get info on the data we uploaded
                    int fileSize = rs.GetFileSize(mainFileName);
                    worker.ReportProgress(-1, string.Format ("FileSize - {0}", fileSize));
                    
                    bool filePersisted = rs.FilePersisted(mainFileName);
                    worker.ReportProgress(-1, string.Format ("File Persisted - {0}", filePersisted));

                    long fileTime = rs.GetFileTimestamp(mainFileName);
                    worker.ReportProgress(-1, string.Format ("File Timestamp - {0}", fileTime));

                    // Publish the second file
                    bool previewImageOk = true;
                    if (!string.IsNullOrWhiteSpace (_ModInfo.PreviewImageUrl))
                    {
                        // A random GUID name with a .jpg extension is used regardless of the
                        // source image's format.
                        previewImageName = string.Format ("{0}.jpg", Guid.NewGuid().ToString());

                        byte[] imageBits = File.ReadAllBytes (_ModInfo.PreviewImageUrl);

                        worker.ReportProgress(-1, string.Format ("Attempting to upload image {0}...", previewImageName));
                        if (rs.FileWrite(previewImageName, imageBits))
                        {
                            worker.ReportProgress(-1, string.Format("Uploading {0}... SUCCESS", previewImageName));

                            // Get info on the data we uploaded
                            int imgFileSize = rs.GetFileSize(previewImageName);
                            worker.ReportProgress(-1, string.Format ("FileSize - {0}", imgFileSize));

                            bool imgFilePersisted = rs.FilePersisted(previewImageName);
                            worker.ReportProgress(-1, string.Format ("File Persisted - {0}", imgFilePersisted));

                            long imgFileTime = rs.GetFileTimestamp(previewImageName);
                            worker.ReportProgress(-1, string.Format ("File Timestamp - {0}", imgFileTime));
                        }
                        else
                        {
                            worker.ReportProgress(-1, string.Format("Uploading {0}... FAILED", previewImageName));
                            previewImageOk = false;
                        }

                    }

                    if (previewImageOk)
                    {
                        worker.ReportProgress(-1, "Attempting to publish file...");
                        PublishWorkshopFileResponse response = rs.PublishWorkshopFile(mainFileName, previewImageName, 8930u, _ModInfo.Title, _ModInfo.Description, _ModInfo.Visibility, _ModInfo.Tags, WorkshopFileType.First);

                        // Blocks only the worker thread, polling every millisecond until Steam
                        // answers, so the UI stays responsive.
                        while (!response.HasResponded())
                        {
                            Thread.Sleep(1);
                        }

                        Result queryResult = response.GetResult();
                        // Any result other than OK is logged as a failure along with its name.
                        if(queryResult == Result.OK)
                        {
                            worker.ReportProgress(-1, "Success!");
                            worker.ReportProgress(-1, string.Format ("Published File Id: {0}", response.GetPublishedFileId().ToString()));
                        }
                        else
                        {
                            worker.ReportProgress(-1, "Failed to published :(");
                            worker.ReportProgress(-1, string.Format ("Steam Workshop Result: {0}", queryResult.ToString()));
                        }
                    }
                }
                else
                {
                    worker.ReportProgress(-1, string.Format("Uploading {0}... FAILED", mainFileName));
                }

                // Cleanup
                worker.ReportProgress(-1, "Cleaning up cloud data");
                // Cleanup runs whether publishing succeeded, failed, or was skipped.
                bool cleanupSuccessful = true;

                // The &= operator does not short-circuit, so the preview delete is still attempted
                // after a failed main delete, and any single failure makes the flag false.
                cleanupSuccessful &= rs.FileDelete (mainFileName);
                if(!string.IsNullOrWhiteSpace (previewImageName))
                {
                    cleanupSuccessful &= rs.FileDelete (previewImageName);
                }

                if (cleanupSuccessful)
                {
                    worker.ReportProgress(-1, "Cleanup success!");
                }
                else
                {
                    worker.ReportProgress(-1, "Cleanup failed :(");
                }

            }
            catch (Exception ex)
            {
                worker.ReportProgress(-1, "Failed to published :(");
                worker.ReportProgress(-1, "An exception occurred while attempting to publish.");
                worker.ReportProgress(-1, ex.Message);

                // The exception skipped the cleanup above, so the uploaded files are deleted here.
                rs.FileDelete(mainFileName);
                if(!string.IsNullOrWhiteSpace(previewImageName))
                {
                    rs.FileDelete(previewImageName);
                }
            }
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Called twice to drop the two most recent journal entries, so GoBack from this page
            // returns past them.
            NavigationService.RemoveBackEntry();
            NavigationService.RemoveBackEntry();
        }

        private void buttonFinish_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer first prevents a pending tick from calling GoBack a second time.
            GoBackTimer.Stop();
            NavigationService.GoBack();
        }
    }
}
