/*
 * Lets the user type a name and add a new profile to the driver. Empty names and names already in
 * the profile collection are rejected with a popup message. On success it asks the driver to add
 * the profile, raises RefreshProfileList so the owner can rebuild its list, and then asks the main
 * window to refresh its profile button. The error text is stored in a field before the popup
 * opens, because the popup's Opened handler copies it into the popup's content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Helpers;

namespace ElmeZa.UI.UserControls.GlobalProfile
{
    /// <summary>
    /// ProfileAddControl.xaml 的互動邏輯
    /// </summary>
    public partial class ProfileAddControl : UserControl
    {
        public event EventHandler RefreshProfileList;
        /// <summary>
        /// Carries the latest message from ShowErrorText to Popup_AddError_Opened, which runs once
        /// the popup opens; it starts empty.
        /// </summary>
        private string errorMsg = string.Empty;
        public ProfileAddControl()
        {
            InitializeComponent();
        }

        private void ProfileAddControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Button_AddProfile_Click(object sender, RoutedEventArgs e)
        {
            string profileName = TextBox_ProfileName.Text;
            if (!string.IsNullOrEmpty(profileName))
            {
                // The match is exact and case-sensitive, so "Work" is accepted while "work"
                // exists.
                if (DriverInstance.getInstance().ProfileCollection.Find(x => x.profileName == profileName) == null)
                {
                    LogHelper.Info("Save Profile: " + profileName);


                    DriverInstance.getInstance().AddNewProfile(profileName);
                    RefreshProfileList?.Invoke(this, EventArgs.Empty);

                    RefreshProfileButton();
                }
                else
                {
                    LogHelper.Warning("Profile already exist: " + profileName);

                    object ErrorObj = TryFindResource("Label_AddError_SameName");
                    // Falls back to built-in English text when the resource is missing or is not a
                    // string.
                    string ErrorMsg = ErrorObj as string ?? "already exist !";
                    ShowErrorText(profileName + " " + ErrorMsg);
                }
            }
            else
            {
                LogHelper.Warning("Profile name is empty");

                object ErrorObj = TryFindResource("Label_AddError_Empty");
                string ErrorMsg = ErrorObj as string ?? "Name can NOT empty !";
                ShowErrorText(ErrorMsg);
            }
        }
        private void ShowErrorText(string errorMsg)
        {
            this.errorMsg = errorMsg;
            Popup_AddError.IsOpen = true;
        }
        private void RefreshProfileButton()
        {
            ((MainWindow)Application.Current.MainWindow).RefreshProfileButton();
        }
        private void Popup_AddError_Opened(object sender, EventArgs e)
        {
            if (Popup_AddError.Child as ErrorPopupControl != null)
            {
                ErrorPopupControl popupControl = Popup_AddError.Child as ErrorPopupControl;
                popupControl.ErrorMsg = errorMsg;
                popupControl.RefreshMsg();
            }
        }
    }
}
