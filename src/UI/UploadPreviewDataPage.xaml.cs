using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telterex.ModBuddy.SteamWorkshop.UI
{
	/// <summary>
	/// Interaction logic for UploadPreviewDataPage.xaml
	/// </summary>
	public partial class UploadPreviewDataPage : Page
	{
		ModInfo _ModInfo;
		public UploadPreviewDataPage(ModInfo modInfo)
		{
			_ModInfo = modInfo;
			this.InitializeComponent();
			
			// Display unique mod ID
			labelModId.Content = modInfo.ID;

			labelModTitle.Content = modInfo.Title;
			textBoxModDescription.Text = modInfo.Description;
			
			var values = from e in Enum.GetNames(typeof(Tags)) orderby e select e;
			foreach (string tag in values)
			{
				var checkbox = new CheckBox();
				checkbox.Content = tag;
				checkbox.Foreground = new SolidColorBrush(Colors.White);

				if (modInfo.Tags.Contains(tag))
				{
					checkbox.IsChecked = true;
				}

				// Both events share one handler so that unticking also rebuilds the tag list. They
				// are attached after IsChecked is set, so the initial ticks don't fire it: Tags
				// and textBlockTags stay as given until a box changes, and then any tag that isn't a
				// Tags name is dropped.
				checkbox.Checked += checkbox_Checked;
				checkbox.Unchecked += checkbox_Checked;

				wrapPanelTags.Children.Add(checkbox);
			}

			// Setting SelectedIndex raises comboBoxVisibility_SelectionChanged, which writes the same
			// visibility back. Any other value leaves nothing selected and Visibility unchanged.
			switch (modInfo.Visibility)
			{
				case Valve.RemoteStoragePublishedFileVisibility.Public:
					comboBoxVisibility.SelectedIndex = 0;
					break;

				case Valve.RemoteStoragePublishedFileVisibility.FriendsOnly:
					comboBoxVisibility.SelectedIndex = 1;
					break;

				case Valve.RemoteStoragePublishedFileVisibility.Private:
					comboBoxVisibility.SelectedIndex = 2;
					break;
			}
		}

		void buttonBack_Click(object sender, RoutedEventArgs e)
		{
			NavigationService.GoBack();
		}

		void buttonNext_Click(object sender, RoutedEventArgs e)
		{
			// The description is copied back only here, so edits are lost on Back.
			_ModInfo.Description = textBoxModDescription.Text;
			var uploadFinalStatusPage = new UploadFinalStatusPage(_ModInfo);
			NavigationService.Navigate(uploadFinalStatusPage);
		}

		void buttonChangeImage_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Filter = "Jpeg Images (.jpg)|*.jpg";

			if (dlg.ShowDialog() == true)
			{
				_ModInfo.PreviewImageUrl = dlg.FileName;

				var image = new System.Windows.Media.Imaging.BitmapImage();
				image.BeginInit();
				image.UriSource = new Uri(dlg.FileName, UriKind.Absolute);
				// OnLoad reads the whole image at EndInit, so the file isn't held open afterwards.
				image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				image.EndInit();

				imagePreview.Source = image;
			}
		}

		void checkbox_Checked(object sender, RoutedEventArgs e)
		{
			RefreshTags();
		}

		void RefreshTags()
		{
			var tags = new List<string>();
			foreach (object child in wrapPanelTags.Children)
			{
				var checkBox = child as CheckBox;
				if (checkBox != null)
				{
					if (checkBox.IsChecked == true)
					{
						tags.Add(checkBox.Content.ToString());
					}
				}
			}

			tags.Sort();

			_ModInfo.Tags = tags.ToArray();

			textBlockTags.Text = "Tags: " + string.Join(", ", tags.ToArray());
		}

		void comboBoxVisibility_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			switch (comboBoxVisibility.SelectedIndex)
			{
				case 0:
					_ModInfo.Visibility = Valve.RemoteStoragePublishedFileVisibility.Public;
					break;

				case 1:
					_ModInfo.Visibility = Valve.RemoteStoragePublishedFileVisibility.FriendsOnly;
					break;

				case 2:
					_ModInfo.Visibility = Valve.RemoteStoragePublishedFileVisibility.Private;
					break;
			}
		}
	}
}
