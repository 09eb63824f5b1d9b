/*
 * Lets the user pick a .civ5mod package, checks it on a BackgroundWorker and, when every check
 * passes, builds the ModInfo that the Next button hands to UploadPreviewDataPage. Each edit of the
 * path text starts a new worker and records it in latestWorker, and the progress and completion
 * handlers ignore any worker but that one. The worker reports each check as a named category,
 * first at 0 and then at 100 when it passes, and the progress handler turns each new category into
 * a label and progress bar row. The package is extracted to a temporary folder so its single
 * .modinfo XML can be read and its properties checked before the folder is deleted.
 */
using Microsoft.VisualStudio.Shell;
using SevenZip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
	/// <summary>
	/// Interaction logic for UploadSelectModPage.xaml
	/// </summary>
	public partial class UploadSelectModPage : Page
	{
		/// <summary>
		/// Outcome of the latest finished run; Loaded copies it back onto Next, so Next keeps its
		/// state when the page is shown again after Back.
		/// </summary>
		private bool isValidMod = false;
		/// <summary>
		/// Loaded fires each time this page is shown, including after returning from the preview
		/// page, so this flag limits the back-stack removal to the first showing.
		/// </summary>
		private bool removedLicenceEntry = false;
		private ModInfo _ModInfo;
		/// <summary>
		/// Only this worker's events may change the page; earlier runs keep going but are ignored.
		/// </summary>
		private BackgroundWorker latestWorker;

		/// <summary>
		/// Category name to its bar. For example, the first report for "Check Extension" adds a
		/// row, and later reports for that name only move the same bar.
		/// </summary>
		private Dictionary<string, ProgressBar> ProgressControls = new Dictionary<string, ProgressBar>();

		public UploadSelectModPage()
		{
			this.InitializeComponent();

			this.Loaded += UploadSelectModPage_Loaded;
		}

		private void UploadSelectModPage_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			if(!removedLicenceEntry)
			{
				// Remove the licence page from the back stack
				this.NavigationService.RemoveBackEntry();
				removedLicenceEntry = true;
			}

			this.buttonNext.IsEnabled = isValidMod;
		}

		private void buttonBack_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.NavigationService.GoBack();
		}

		private void buttonNext_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			UploadPreviewDataPage pg = new UploadPreviewDataPage(_ModInfo);
			this.NavigationService.Navigate(pg);
		}

		private void buttonOpenFile_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();

			dialog.CheckFileExists = true;
			dialog.CheckPathExists = true;
			dialog.Multiselect = false;
			dialog.Filter = "Mod Packages (*.civ5mod)|*.civ5mod";

			if(dialog.ShowDialog() == true)
			{
				this.textBoxFilePath.Text = dialog.FileName;
			}
		}

		private void textBoxFilePath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// TextChanged fires on every keystroke, so typing a path starts one run per character,
			// and only the last run counts.
			BackgroundWorker bw = new BackgroundWorker();
			this.latestWorker = bw;

			// Hook up the overridden events
			bw.DoWork += new DoWorkEventHandler(bw_DoWork);
			bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

			this.ProgressControls.Clear();
			this.gridValidation.Children.Clear();

			// Browse stays off until the latest run completes and re-enables it.
			this.buttonOpenFile.IsEnabled = false;
			// Next waits for this run, so the previous path's ModInfo is not sent on.
			this.buttonNext.IsEnabled = false;
			bw.WorkerReportsProgress = true;
			bw.RunWorkerAsync(this.textBoxFilePath.Text);
			e.Handled = true;
		}

		private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Reports of an earlier run, for a path no longer entered, are dropped.
			if(sender != this.latestWorker)
			{
				return;
			}

			string category = e.UserState as string;

			ProgressBar pb;
			// A category seen for the first time gets a new auto-height row, with its name in
			// column 0 and a bar in column 1.
			if(!this.ProgressControls.TryGetValue(category, out pb))
			{
				RowDefinition rowDef = new RowDefinition();
				rowDef.Height = GridLength.Auto;
				this.gridValidation.RowDefinitions.Add(rowDef);
				int rowIndex = this.gridValidation.RowDefinitions.Count - 1;

				Label label = new Label();
				label.Content = category;
				label.HorizontalAlignment = HorizontalAlignment.Right;
				label.Foreground = new SolidColorBrush(Colors.LightGray);
				this.gridValidation.Children.Add(label);
				Grid.SetRow(label, rowIndex);
				Grid.SetColumn(label, 0);

				pb = new ProgressBar();
				pb.VerticalAlignment = VerticalAlignment.Center;
				pb.Height = 20;
				this.gridValidation.Children.Add(pb);
				Grid.SetRow(pb, rowIndex);
				Grid.SetColumn(pb, 1);

				this.ProgressControls[category] = pb;
			}

			pb.Value = e.ProgressPercentage;
		}

		private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Only the latest run, for the path now entered, decides Next.
			if(sender != this.latestWorker)
			{
				return;
			}

			// Error is checked first because reading Result on a run that threw raises an
			// exception. An unreadable archive or an invalid modinfo ends up here.
			if(e.Error != null)
			{
				// Validation failed with an error, do not allow moving forward
				this.isValidMod = false;
				this.buttonNext.IsEnabled = false;
				this._ModInfo = null;
				this.buttonOpenFile.IsEnabled = true;
				return;
			}

			// If the mod validation was successful, allow us to move forward
			this.isValidMod = (e.Result != null);
			this.buttonNext.IsEnabled = this.isValidMod;
			this._ModInfo = e.Result as ModInfo;

			this.buttonOpenFile.IsEnabled = true;
		}

		private void bw_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker bw = sender as BackgroundWorker;
			string modPath = e.Argument as string;

			// A failing check returns with its bar still at 0, which shows the user which check
			// stopped the run.
			bw.ReportProgress(0, "Check Extension");

			// The comparison ignores case, so "b.CIV5MOD" passes while "b.zip" stops here.
			if(!Path.GetExtension(modPath).Equals(".Civ5Mod", StringComparison.InvariantCultureIgnoreCase))
			{
				// leave result null
				return;
			}

			// Done!
			bw.ReportProgress(100, "Check Extension");
			bw.ReportProgress(0, "File Exists");

			if(!File.Exists(modPath))
			{
				// leave result null
				return;
			}

			// Done!
			bw.ReportProgress(100, "File Exists");
			bw.ReportProgress(0, "Contains Single ModInfo");

			// Contains a modinfo somewhere
			var extractor = new SevenZipExtractor(modPath);
			int modInfoCount = extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".modinfo", StringComparison.InvariantCultureIgnoreCase));

			// Exactly one is required: none or two (e.g. "a.modinfo" and "b.modinfo") both reject
			// the package.
			if(modInfoCount != 1)
			{
				// leave result null
				return;
			}

			// Done!
			bw.ReportProgress(100, "Contains Single ModInfo");

			// Cannot be other mods
			bw.ReportProgress(0, "Does not contain embedded mods");

			int modPackageCount = extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".Civ5Mod", StringComparison.InvariantCultureIgnoreCase));
			if(modPackageCount > 0)
			{
				// leave result null
				return;
			}

			// Done!
			bw.ReportProgress(100, "Does not contain embedded mods");

			// Cannot be other archives, they merely add bulk here
			bw.ReportProgress(0, "Does not contain embedded archives");

			int archiveCount = 0;
			// Any name ending in .zip, .rar or .7z counts, so a single "extra.7z" anywhere in the
			// package rejects it.
			archiveCount += extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".zip", StringComparison.InvariantCultureIgnoreCase));
			archiveCount += extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".rar", StringComparison.InvariantCultureIgnoreCase));
			archiveCount += extractor.ArchiveFileNames.Count(f => Path.GetExtension(f).Equals(".7z", StringComparison.InvariantCultureIgnoreCase));

			if(archiveCount > 0)
			{
				// leave result null
				return;
			}

			// Done!
			bw.ReportProgress(100, "Does not contain embedded archives");

			// Create a temp folder for processing the mod contents
			string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(tempFolder);

			extractor.Extracting += (object o, ProgressEventArgs args) =>
			{
				// The library's own percentage drives the "Extract Contents" bar while files are
				// written.
				bw.ReportProgress(args.PercentDone, "Extract Contents");
			};

			// Extract all of the mod's contents to the temp folder
			extractor.ExtractArchive(tempFolder);

			// Done!
			bw.ReportProgress(100, "Extract Contents");

			ModInfo resultModInfo;
			try
			{
				// Any exception thrown here still reaches RunWorkerCompleted as Error once the
				// finally block has run.
				resultModInfo = this.ValidateExtractedContents(bw, extractor, tempFolder, modPath);
			}
			finally
			{
				// Cleanup the temp folder, also when the validation throws
				Directory.Delete(tempFolder, true);
			}

			// Done!
			e.Result = resultModInfo;
		}

		private ModInfo ValidateExtractedContents(BackgroundWorker bw, SevenZipExtractor extractor, string tempFolder, string modPath)
		{
			// Cannot fail, because DoWork already required exactly one .modinfo entry; its archive
			// path is relative, so it is joined to the extraction folder.
			string modInfoPath = extractor.ArchiveFileNames.First(f => Path.GetExtension(f).Equals(".modinfo", StringComparison.InvariantCultureIgnoreCase));
			string modInfoFilePath = Path.Combine(tempFolder, modInfoPath);

			ModInfo modInfo = new ModInfo();
			// Defaults for fields the modinfo does not supply; Url and FileSize describe the
			// package file itself, not the extracted contents.
			modInfo.Visibility = Valve.RemoteStoragePublishedFileVisibility.Public;
			modInfo.Tags = new string[] { "Other" };
			modInfo.Url = modPath;
			FileInfo fileInfo = new FileInfo(modPath);
			modInfo.FileSize = (int)fileInfo.Length;

			bw.ReportProgress(0, "Process ModInfo");

			// Load the XML data
			XmlReaderSettings settings = new XmlReaderSettings();
			// A DOCTYPE is skipped rather than processed, and with no resolver no external
			// resource is fetched while reading.
			settings.DtdProcessing = DtdProcessing.Ignore;
			settings.XmlResolver = null;
			XPathDocument doc;
			using(XmlReader reader = XmlReader.Create(modInfoFilePath, settings))
			{
				doc = new XPathDocument(reader);
			}
			XPathNavigator nav = doc.CreateNavigator();
			nav.MoveToRoot();
			nav.MoveToFirstChild();

			modInfo.ID = nav.GetAttribute("id", string.Empty);
			// GetAttribute returns an empty string when the attribute is missing, so a modinfo
			// with no version makes int.Parse throw and the run end with an error.
			modInfo.Version = int.Parse(nav.GetAttribute("version", string.Empty));

			// FirstOrDefault gives null when the element is absent, so a missing Name leaves Title
			// null without rejecting the mod.
			modInfo.Title = nav.Select("/Mod/Properties/Name").InnerXml().FirstOrDefault();
			modInfo.Description = nav.Select("/Mod/Properties/Description").InnerXml().FirstOrDefault();
			modInfo.Authors = nav.Select("/Mod/Properties/Authors").InnerXml().FirstOrDefault();

			bw.ReportProgress(100, "Process ModInfo");
			bw.ReportProgress(0, "Check properties");

			string showInBrowserVal = nav.Select("/Mod/Properties/ShowInBrowser").InnerXml().FirstOrDefault();

			// Don't allow mods that do not show in browser, these are reserved by Telterex
			if(!string.IsNullOrWhiteSpace(showInBrowserVal) && showInBrowserVal != "1")
			{
				return null;
			}

			// "TelterexScenario" deems mods "Featured" which cannot be published by other people, these are reserved by Telterex
			string telterexScenarioVal = nav.Select("/Mod/Properties/TelterexScenario").InnerXml().FirstOrDefault();

			// Here the rule is reversed: missing, blank or "0" passes, and any other value such as
			// "1" rejects the mod.
			if(!string.IsNullOrWhiteSpace(telterexScenarioVal) && telterexScenarioVal != "0")
			{
				return null;
			}

			bw.ReportProgress(100, "Check properties");
			bw.ReportProgress(0, "Verify Contents");

			bw.ReportProgress(100, "Verify Contents");

			// Verify online resource data
			if(!this.ValidateOnlineData(bw, modInfo))
			{
				return null;
			}

			// if we got here, its OK!
			return modInfo;
		}

		private bool ValidateOnlineData(BackgroundWorker bw, ModInfo modInfo)
		{
			return true;
		}
	}
}

namespace Telterex.ModBuddy.SteamWorkshop
{
	/// <summary>
	/// Carries what this page reads from the package to the preview page; PreviewImageUrl is not
	/// set here.
	/// </summary>
	public class ModInfo
	{
		public string Url { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string[] Tags { get; set; }
		public Valve.RemoteStoragePublishedFileVisibility Visibility { get; set; }
		public string ID { get; set; }
		public int Version { get; set; }
		public int FileSize { get; set; }
		public string Authors { get; set; }
		public string PreviewImageUrl { get; set; }
	}

	public static class LinqExtensions
	{
		/// <summary>
		/// Walks depth-first, yielding each item before its children: for A with child B, whose
		/// child is C, followed by D, the order is A, B, C, D.
		/// </summary>
		public static IEnumerable<T> Descendants<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> DescendBy)
		{
			foreach (T value in source)
			{
				yield return value;

				foreach (T child in DescendBy(value).Descendants(DescendBy))
				{
					yield return child;
				}
			}
		}

		/// <summary>
		/// Lazily yields the inner XML of each selected node, advancing the iterator passed in, so
		/// an empty selection yields nothing.
		/// </summary>
		public static IEnumerable<string> InnerXml(this XPathNodeIterator source)
		{
			while (source.MoveNext())
			{
				yield return source.Current.InnerXml;
			}
		}
	}
}
