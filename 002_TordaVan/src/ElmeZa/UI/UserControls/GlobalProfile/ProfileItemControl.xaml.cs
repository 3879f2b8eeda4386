/*
 * One row in the profile list: a radio button that switches the driver to this profile, plus
 * export, delete and inline rename. The constructor decides once whether the profile is built in
 * and whether it is the current one. A built-in profile is named "Default" or appears in the
 * driver's LoadDefaultProfile list, and its export and delete buttons are hidden. Delete and
 * rename report success through RefreshProfileList, which the owning popup uses to rebuild every
 * row. Selecting, deleting and renaming also ask the main window to refresh its profile button.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Helpers;
using ElmeZa.UI.UserControls.EndpointControl;

namespace ElmeZa.UI.UserControls.GlobalProfile
{
    /// <summary>
    /// ProfileItemControl.xaml 的互動邏輯
    /// </summary>
    public partial class ProfileItemControl : UserControl
    {
        public event EventHandler RefreshProfileList;
        public string profileName { get; set; }
        public bool isDefaultProfile { get; set; }
        public bool isCurrentProfile { get; set; }
        public ProfileItemControl(string _profileName)
        {
            InitializeComponent();
            // Binding to itself lets the XAML read profileName and the flags.
            this.DataContext = this;
            profileName = _profileName;
            List <string> profileNames = DriverInstance.getInstance().LoadDefaultProfile();
            if (profileName.Equals("Default") || profileNames.Any(x => x == profileName))
            {
                isDefaultProfile = true;
                Button_Export.Visibility = Visibility.Collapsed;
                Button_Delete.Visibility = Visibility.Collapsed;
            }
            if (profileName.Equals(DriverInstance.getInstance().CurrentProfileName))
            {
                isCurrentProfile = true;
            }
        }
        private void ProfileItemControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The check is queued instead of set at once, so it is applied after the current
            // Loaded handling finishes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (isCurrentProfile)
                {
                    RadioButton_Profile.IsChecked = true;
                }
            }));
        }

        private void RadioButton_Profile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The preview event fires before the radio button changes state; clicking the profile
            // that is already current does nothing.
            if (!profileName.Equals(DriverInstance.getInstance().CurrentProfileName))
            {
                DriverInstance.getInstance().ProfileChanged(profileName);
                RefreshProfileButton();
            }
        }

        private void Button_Export_Click(object sender, RoutedEventArgs e)
        {
            string savePath = string.Empty;
            var saveFileDialog = new SaveFileDialog
            {
                InitialDirectory = Environment.CurrentDirectory,
                FileName = profileName,
                Filter = "json files |*.json"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                savePath = saveFileDialog.FileName;
            }
            else
            {
                return;
            }
            if (!string.IsNullOrEmpty(savePath))
            {
                DriverInstance.getInstance().ExportProfile(profileName, savePath);
            }
        }

        private void Button_Delete_Click(object sender, RoutedEventArgs e)
        {
            DeletePopup.IsOpen = true;
        }

        private void DeletePopup_Opened(object sender, EventArgs e)
        {
            LogHelper.Trace("", "DeletePopup_Opened", "D:\\Git_ZalreRel\\ElmeZa\\ElmeZa.UI\\UserControls\\GlobalProfile\\ProfileItemControl.xaml.cs");
            if (DeletePopup.Child as DeletePopupControl != null)
            {
                DeletePopupControl deletePopupControl = DeletePopup.Child as DeletePopupControl;
                // Opened fires on every opening, so removing before adding keeps a single
                // subscription and one confirmation triggers one delete.
                deletePopupControl.Confirmed -= DeletePopupControl_Confirmed;
                deletePopupControl.Confirmed += DeletePopupControl_Confirmed;
            }
        }

        private void DeletePopup_Closed(object sender, EventArgs e)
        {
            LogHelper.Trace("", "DeletePopup_Closed", "D:\\Git_ZalreRel\\ElmeZa\\ElmeZa.UI\\UserControls\\GlobalProfile\\ProfileItemControl.xaml.cs");
        }
        private void DeletePopupControl_Confirmed(object sender, bool isOk)
        {
            if (isOk)
            {
                // If the driver refuses the delete, this returns early: the popup stays open and
                // the profile button is not refreshed.
                if (!DriverInstance.getInstance().DeleteProfile(profileName))
                    return;
                // Called only after a successful delete, with the name that was just removed.
                DriverInstance.getInstance().BindProfileToDefault(profileName);
                RefreshProfileList?.Invoke(this, EventArgs.Empty);
            }
            // Reached on cancel and on a successful delete; both refresh the button and close the
            // popup.
            RefreshProfileButton();
            DeletePopup.IsOpen = false;
        }

        private void RefreshProfileButton()
        {
            ((MainWindow)Application.Current.MainWindow).RefreshProfileButton();
        }

        private void RadioButton_Profile_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking opens the rename box only on the row that is checked.
            if (((RadioButton)sender).IsChecked == true)
            {
                TextBox_ProfileName.Text = profileName;
                TextBox_ProfileName.Visibility = Visibility.Visible;
            }
        }

        private void TextBox_ProfileName_LostFocus(object sender, RoutedEventArgs e)
        {
            // The && short-circuits, so an unchanged name never reaches RenameProfile. After an
            // accepted rename, for example "Game" to "Game2", the row keeps "Game2" and the driver
            // is switched to "Game2" as the current profile.
            if (!profileName.Equals(TextBox_ProfileName.Text) && DriverInstance.getInstance().RenameProfile(profileName, TextBox_ProfileName.Text))
            {
                profileName = TextBox_ProfileName.Text;
                DriverInstance.getInstance().ProfileChanged(profileName);
                TextBox_ProfileName.Visibility = Visibility.Collapsed;
                RefreshProfileList?.Invoke(this, EventArgs.Empty);
                RefreshProfileButton();
            }
            // The editor closes on any loss of focus, including a refused rename, which leaves the
            // old name in place.
            TextBox_ProfileName.Visibility = Visibility.Collapsed;
        }
    }
}
