/*
 * Lists the current user's published Workshop items, along with their storage quota, in a data
 * grid. The constructor and the Refresh button both show the loading adorner and start a
 * BackgroundWorker. bw_DoWork reads the quota, pages through the user's published file ids, then
 * fetches the details of each id one at a time. It pushes label updates to the UI through the
 * Dispatcher and returns the rows as e.Result. bw_RunWorkerCompleted shows either the rows or the
 * error message, hides the adorner and enables Refresh. The link handlers open per-item pages for
 * the selected row.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Navigation;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    public partial class ModsBrowser : Page
    {
        private string GetHumanReadableSize(int bytes)
        {
            string[] suff = { " B", " KB", " MB", " GB", " TB", " PB" };
            // Zero and negative sizes return "0 B" here, because the logarithm below is undefined
            // for them.
            if (bytes <= 0)
            {
                return "0" + suff[0];
            }
            // The order is the power of 1024 below the value. For example, 1536 bytes gives
            // log1024 ≈ 1.06, so the order is 1, the number is 1.5 and the result is "1.5 KB". An
            // int is at most about 2 GB, so the order never goes past GB.
            int order = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, order), 1);
            return num.ToString() + suff[order];
        }

        public ModsBrowser()
        {
            this.InitializeComponent();
            this.LoadingAdorner.IsAdornerVisible = true;

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += bw_DoWork;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
            bw.RunWorkerAsync();
        }

        private List<UInt64> GetUserPublishedFiles()
        {
            List<UInt64> fileIds = new List<UInt64>();

            // The argument is the start index. The call returns a response object that is
            // busy-polled every 1 ms until it has responded, which blocks the calling worker
            // thread.
            Valve.EnumerateUserPublishedFilesResponse result = Valve.Steamworks.RemoteStorage.EnumerateUserPublishedFiles(0);
            while (!result.HasResponded())
            {
                System.Threading.Thread.Sleep(1);
            }

            if (result.GetResult() == Valve.Result.OK)
            {
                int total = result.GetTotalResultsCount();

                fileIds.AddRange(result.GetPublisherFileIds());

                // More results to get
                while (fileIds.Count < total)
                {
                    Valve.EnumerateUserPublishedFilesResponse newResult = Valve.Steamworks.RemoteStorage.EnumerateUserPublishedFiles((uint)fileIds.Count);
                    while (!newResult.HasResponded())
                    {
                        System.Threading.Thread.Sleep(1);
                    }

                    if (newResult.GetResult() != Valve.Result.OK)
                    {
                        // Exceptions thrown here propagate out of bw_DoWork and arrive in
                        // bw_RunWorkerCompleted as e.Error.
                        throw new Exception(String.Format("Valve Error: {0}", newResult.GetResult().ToString()));
                    }

                    total = newResult.GetTotalResultsCount();
                    fileIds.AddRange(newResult.GetPublisherFileIds());
                }
            }
            else
            {
                throw new Exception(String.Format("Valve Error: {0}", result.GetResult().ToString()));
            }
            return fileIds;
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this.LabelErrorMessage.Content = e.Error.Message;
            }

            // e.Error is checked first because reading e.Result on a failed worker throws.
            var rows = e.Error == null ? e.Result as List<ModInfoRow> : null;
            if (rows != null)
            {
                this.dataGridMods.ItemsSource = rows;
            }

            // This runs whether the worker succeeded or failed, so the adorner is always cleared
            // and Refresh becomes usable again.
            this.LoadingAdorner.IsAdornerVisible = false;
            this.buttonRefresh.IsEnabled = true;
        }

        /// <summary>
        /// Runs on a worker thread, so every control update is posted through
        /// Dispatcher.BeginInvoke instead of being set directly.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Threading.SendOrPostCallback(cl =>
                {
                    this.LabelErrorMessage.Content = string.Empty;
                }),
                null);

            int maxBytes;
            int availBytes;
            Valve.Steamworks.RemoteStorage.GetQuota(out maxBytes, out availBytes);
            string strAvailableStorage = this.GetHumanReadableSize(availBytes);
            string strTotalStorage = this.GetHumanReadableSize(maxBytes);
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Threading.SendOrPostCallback(cl =>
                {
                    this.labelAvailableStorage.Content = strAvailableStorage;
                    this.labelTotalStorage.Content = strTotalStorage;
                }),
                    null);

            // Any failure while listing ids stops the whole load, and no rows are returned.
            List<UInt64> publishedFileIds = this.GetUserPublishedFiles();
            List<ModInfoRow> rows = new List<ModInfoRow>(publishedFileIds.Count);

            // Request Details    
            foreach (ulong modId in publishedFileIds)
            {
                // Get Details
                Valve.GetPublishedFileDetailsResponse result = Valve.Steamworks.RemoteStorage.GetPublishedFileDetails(modId);
                // Each item's details are awaited before the next request, so loading time grows
                // with the number of items.
                WaitForResponse(result);

                rows.Add(new ModInfoRow()
                {
                    PublishedFileId = result.GetPublishedFileId(),
                    Title = result.GetTitle(),
                    FileName = result.GetFilename(),
                    FileSize = result.GetFileSize(),
                    TimeUpdated = result.GetTimeUpdated(),
                    TimeCreated = result.GetTimeCreated(),
                    Visibility = result.GetVisibility(),
                });
            }

            e.Result = rows;
        }

        private void WaitForResponse(Valve.GetPublishedFileDetailsResponse result)
        {
            while (!result.HasResponded())
            {
                System.Threading.Thread.Sleep(1);
            }
        }

        private void Details_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Assume a row is selected
            ModInfoRow selectedRow = this.dataGridMods.SelectedItem as ModInfoRow;

            // Navigate to the details page
            var page = new ViewModDetails(selectedRow.PublishedFileId);
            // The selected row's PublishedFileId is passed to the details page.
            NavigationService.Navigate(page);

            // Marks the event as handled so the hyperlink's own navigation request goes no
            // further.
            e.Handled = true;
        }

        private void UploadNewVersion_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Assume a row is selected
            ModInfoRow selectedRow = this.dataGridMods.SelectedItem as ModInfoRow;

            // Navigate to the new version page
            var page = new UploadNewVersionSelectModPage(selectedRow.PublishedFileId);
            NavigationService.Navigate(page);

            e.Handled = true;
        }

        private void buttonUploadMod_Click(object sender, RoutedEventArgs e)
        {
            var page = new UploadLegalAgreementPage();
            NavigationService.Navigate(page);
        }

        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            this.LoadingAdorner.IsAdornerVisible = true;
            // Refresh stays disabled until bw_RunWorkerCompleted re-enables it, so only one
            // refresh worker runs at a time.
            this.buttonRefresh.IsEnabled = false;
            
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += bw_DoWork;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
            bw.RunWorkerAsync();
        }
    }
}
