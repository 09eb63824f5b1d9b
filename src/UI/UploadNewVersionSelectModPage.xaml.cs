using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Xml.XPath;
using Microsoft.Win32;
using SevenZip;
using Valve;
using System.ComponentModel;
using System.IO;
using Path = System.IO.Path;
using System.Diagnostics.CodeAnalysis;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
    /// <summary>
    /// Interaction logic for UploadNewVersionSelectModPage.xaml
    /// </summary>
    public partial class UploadNewVersionSelectModPage : Page
    {
        private bool isValidMod = false;
        private ulong _PublishedFileId;
        private ModInfo _ModInfo;
        private BackgroundWorker latestWorker;
        private Dictionary<string, ProgressBar> ProgressControls = new Dictionary<string,ProgressBar>();

        public UploadNewVersionSelectModPage(ulong publishedFileId)
        {
            _PublishedFileId = publishedFileId;
            this.InitializeComponent();

            this.Loaded += new RoutedEventHandler(UploadNewVersionSelectModPage_Loaded);
        }

        /// <summary>
        /// Next stays disabled until a validation run completes with a ModInfo; isValidMod is only
        /// read here.
        /// </summary>
        void UploadNewVersionSelectModPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Can we next yet
            this.buttonNext.IsEnabled = isValidMod;
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        /// <summary>
        /// Passes the ModInfo from the validation run of the path now entered, which
        /// bw_RunWorkerCompleted also uses to decide whether Next is enabled.
        /// </summary>
        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            UploadNewVersionPreviewDataPage previewPage = new UploadNewVersionPreviewDataPage(_PublishedFileId, _ModInfo);
            this.NavigationService.Navigate(previewPage);
        }

        private void buttonOpenFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.Multiselect = false;
            dlg.Filter = "Mod Packages (*.civ5mod)|*.civ5mod";

            if (dlg.ShowDialog() ?? false)
            {
                textBoxFilePath.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Every change to the path text starts a fresh validation run. The rows from the previous
        /// run are cleared first so the grid only shows this run's checks. Browse and Next stay
        /// disabled until the run completes.
        /// </summary>
        private void textBoxFilePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            BackgroundWorker bw = new BackgroundWorker();
            this.latestWorker = bw;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);

            this.ProgressControls.Clear();
            this.gridValidation.Children.Clear();
            this.buttonOpenFile.IsEnabled = false;
            this.buttonNext.IsEnabled = false;

            bw.WorkerReportsProgress = true;
            bw.RunWorkerAsync(this.textBoxFilePath.Text);
            e.Handled = true;
        }

        /// <summary>
        /// UserState is the check's name. The first report for a name adds a label and bar row;
        /// later reports with that name move the same bar. Each check reports 0 when it starts and
        /// 100 when it passes, so a failed check stays at 0.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reports of an earlier run, for a path no longer entered, are dropped.
            if (sender != this.latestWorker)
            {
                return;
            }

            string key = e.UserState as string;
            ProgressBar progressControl;
            if (!this.ProgressControls.TryGetValue(key, out progressControl))
            {
                RowDefinition newRow = new RowDefinition();
                newRow.Height = GridLength.Auto;
                this.gridValidation.RowDefinitions.Add(newRow);

                // The row just added is the last one, e.g. the third distinct check lands in row
                // 2.
                int newRowIndex = gridValidation.RowDefinitions.Count - 1;

                var label = new Label()
                {
                    Content = key,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Foreground = new SolidColorBrush(Colors.LightGray)
                };

                this.gridValidation.Children.Add(label);
                Grid.SetRow(label, newRowIndex);
                Grid.SetColumn(label, 0);

                progressControl = new ProgressBar()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Height = 20
                };
                this.gridValidation.Children.Add(progressControl);
                Grid.SetRow(progressControl, newRowIndex);
                Grid.SetColumn(progressControl, 1);

                this.ProgressControls[key] = progressControl;
            }

            progressControl.Value = e.ProgressPercentage;
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only the latest run, for the path now entered, decides Next.
            if (sender != this.latestWorker)
            {
                return;
            }

            // e.Error is tested first because reading e.Result after DoWork threw raises an
            // exception. Both a thrown check and an early return (null Result) leave Next
            // disabled.
            ModInfo result = e.Error == null ? e.Result as ModInfo : null;
            this.buttonNext.IsEnabled = result != null;
            this._ModInfo = result;
            this.buttonOpenFile.IsEnabled = true;
        }

        /// <summary>
        /// Runs on a worker thread. Each check returns early on failure without setting e.Result.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Make sure this is a civ5mod
            BackgroundWorker bw = sender as BackgroundWorker;
            string modPath = e.Argument as string;

            bw.ReportProgress(0, "Check Extension");
            // Case-insensitive, so "MyMod.CIV5MOD" passes.
            if (!Path.GetExtension(modPath).Equals(".civ5mod", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            bw.ReportProgress(100, "Check Extension");

            // Make sure this file exists
            bw.ReportProgress(0, "File Exists");
            if (!File.Exists(modPath))
            {
                return;
            }
            bw.ReportProgress(100, "File Exists");

            // Make sure this is an archive with a mod inside it
            bw.ReportProgress(0, "Contains Single ModInfo");
            var extractor = new SevenZipExtractor(modPath);

            // Exactly one .modinfo is required; zero or two both fail. ValidateExtractedContents
            // relies on this.
            var totalModInfos = extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".modinfo", StringComparison.InvariantCultureIgnoreCase));
            if (totalModInfos != 1)
            {
                return;
            }
            bw.ReportProgress(100, "Contains Single ModInfo");

            // make sure this doesnt contain any embedded archives or civ5mod files
            bw.ReportProgress(0, "Does not contain embedded mods");
            // Nested mods and archives are detected only by file extension inside this archive.
            int numEmbeddedMods = extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".civ5mod", StringComparison.InvariantCultureIgnoreCase));
            if (numEmbeddedMods > 0)
            {
                return;
            }
            bw.ReportProgress(100, "Does not contain embedded mods");

            bw.ReportProgress(0, "Does not contain embedded archives");
            int numEmbeddedArchives = 0;
            numEmbeddedArchives += extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".zip", StringComparison.InvariantCultureIgnoreCase));
            numEmbeddedArchives += extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".rar", StringComparison.InvariantCultureIgnoreCase));
            numEmbeddedArchives += extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".7z", StringComparison.InvariantCultureIgnoreCase));

            if (numEmbeddedArchives > 0)
            {
                return;
            }
            bw.ReportProgress(100, "Does not contain embedded archives");

            // Extract the archive into the temp folder
            string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempFolder);
            // The extractor's percentages drive the "Extract Contents" row.
            extractor.Extracting += (o, args) => bw.ReportProgress(args.PercentDone, "Extract Contents");
            extractor.ExtractArchive(tempFolder);
            bw.ReportProgress(100, "Extract Contents");

            ModInfo validatedInfo;
            try
            {
                validatedInfo = ValidateExtractedContents(bw, extractor, tempFolder, modPath);
            }
            finally
            {
                // The temp folder is only needed while the .modinfo is read, so it goes even when
                // the validation throws; the result keeps the original package path.
                Directory.Delete(tempFolder, true);
            }
            e.Result = validatedInfo;
        }

        private ModInfo ValidateExtractedContents(BackgroundWorker bw, SevenZipExtractor extractor, string tempFolder, string modPath)
        {
            // First cannot fail here because DoWork already counted exactly one .modinfo.
            string modInfoFilename = extractor.ArchiveFileNames.First(f => Path.GetExtension(f).Equals(".modinfo", StringComparison.InvariantCultureIgnoreCase));
            string modInfoFilepath = Path.Combine(tempFolder, modInfoFilename);

            // Get mod info
            ModInfo modInfo = new ModInfo();

            // Set some defaults
            modInfo.Visibility = RemoteStoragePublishedFileVisibility.Public;
            modInfo.Tags = new string[] { "Other" };
            // Url is the original package path; the final page reads the bytes to upload from it.
            modInfo.Url = modPath;
            FileInfo fileInfo = new FileInfo(modPath);
            // The cast is unchecked, so a package of 2 GiB or more wraps to a negative size.
            modInfo.FileSize = (int)fileInfo.Length;

            bw.ReportProgress(0, "Process ModInfo");

            XPathDocument document = new XPathDocument(modInfoFilepath);
            XPathNavigator modinfoRoot = document.CreateNavigator();
            modinfoRoot.MoveToRoot();                           // This should put us at the "root" node, which is actually invisible and has no name, but has one child which is "Mod"
            modinfoRoot.MoveToFirstChild();                     // This should put us at the "Mod" node

            // Get all the info from the document
            modInfo.ID = modinfoRoot.GetAttribute("id", string.Empty);
            // A missing or non-numeric version attribute makes int.Parse throw, which reaches
            // bw_RunWorkerCompleted as e.Error.
            modInfo.Version = int.Parse(modinfoRoot.GetAttribute("version", string.Empty));
            modInfo.Title = modinfoRoot.Select("/Mod/Properties/Name").InnerXml().FirstOrDefault();
            modInfo.Description = modinfoRoot.Select("/Mod/Properties/Description").InnerXml().FirstOrDefault();
            modInfo.Authors = modinfoRoot.Select("/Mod/Properties/Authors").InnerXml().FirstOrDefault();
            bw.ReportProgress(100, "Process ModInfo");

            bw.ReportProgress(0, "Check properties");
            // Read ShowInBrowser
            string showInBrowser = modinfoRoot.Select("/Mod/Properties/ShowInBrowser").InnerXml().FirstOrDefault();
            // A blank or missing ShowInBrowser is accepted; any value other than "1", e.g. "0",
            // rejects the mod.
            if (!string.IsNullOrWhiteSpace(showInBrowser) && showInBrowser != "1")
            {
                return null;
            }

            // Read TelterexScenario
            string telterexScenario = modinfoRoot.Select("/Mod/Properties/TelterexScenario").InnerXml().FirstOrDefault();
            // A blank or missing TelterexScenario is accepted; any value other than "0" rejects
            // the mod.
            if (!string.IsNullOrWhiteSpace(telterexScenario) && telterexScenario != "0")
            {
                return null;
            }
            bw.ReportProgress(100, "Check properties");

            bw.ReportProgress(0, "Verify Contents");
            bw.ReportProgress(100, "Verify Contents");

            if (!ValidateOnlineData(bw, modInfo))
            {
                return null;
            }
            return modInfo;
        }

        private bool ValidateOnlineData(BackgroundWorker bw, ModInfo modInfo)
        {
            return true;
        }
    }
}
