/*
 * Builds the popup's profile list: one ProfileItemControl for each profile in the driver's
 * collection, followed by a ProfileAddControl. It also lets the user import a profile from a JSON
 * file. Each child's RefreshProfileList is wired back to Refresh, so an add, delete or rename in
 * any row clears and rebuilds the whole list from the driver.
 */
using Microsoft.Win32;
using System;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Helpers;
using ElmeZa.UI.UserControls.EndpointControl;

namespace ElmeZa.UI.UserControls.GlobalProfile
{
    /// <summary>
    /// ProfilePopupControl.xaml 的互動邏輯
    /// </summary>
    public partial class ProfilePopupControl : UserControl
    {
        public ProfilePopupControl()
        {
            InitializeComponent();
        }
        private void ProfilePopupControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        public void Refresh()
        {
            LogHelper.Trace("", "Refresh", "D:\\Git_ZalreRel\\ElmeZa\\ElmeZa.UI\\UserControls\\GlobalProfile\\ProfilePopupControl.xaml.cs");
            // Old rows are dropped; new rows read current driver state in their constructors,
            // which is why a full rebuild keeps the list in step.
            Panel_Profiles.Children.Clear();

            foreach (Driver.Profiles.ProfileConfig profile in DriverInstance.getInstance().ProfileCollection)
            {
                ProfileItemControl control = new ProfileItemControl(profile.profileName);
                control.RefreshProfileList += RefreshProfileList;
                Panel_Profiles.Children.Add(control);
            }

            ProfileAddControl addControl = new ProfileAddControl();
            addControl.RefreshProfileList += RefreshProfileList;
            Panel_Profiles.Children.Add(addControl);
        }

        private void RefreshProfileList(object sender, EventArgs e)
        {
            Refresh();
        }

        private void Button_Import_Click(object sender, RoutedEventArgs e)
        {
            string loadPath = string.Empty;
            var openFileDialog = new OpenFileDialog
            {
                InitialDirectory = Environment.CurrentDirectory,
                Filter = "json files |*.json"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                loadPath = openFileDialog.FileName;
            }
            else
            {
                return;
            }
            if (!string.IsNullOrEmpty(loadPath))
            {
                DriverInstance.getInstance().ImportProfile(loadPath);
            }
            // Rebuilds after import so the new profile shows; cancelling the dialog returns before
            // this point.
            Refresh();
        }
    }
}
