/*
 * Page telling the user their version, Constants.VERSION, is outdated; its button opens a store
 * page chosen by Device.RuntimePlatform, and back presses are swallowed.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatePage : ContentPage
    {
        public UpdatePage()
        {
            InitializeComponent();

            updateLabel.Text = "This version " + Constants.VERSION + " is outdated. Please update Ping Pong 5D to latest version.";
        }

        async void Button_Clicked(object sender, EventArgs e)
        {
            // Fallback for any platform other than Android or iOS, since the branches below
            // compare exact platform names.
            string link = "https://game.example";
            if (Device.RuntimePlatform == "Android")
            {
                link = "https://play.google.com/store/apps/details?id=YOUR_ANDROID_PACKAGE_ID";
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                link = "https://apps.apple.com/us/app/idYOUR_APP_STORE_ID";
            }

            await Launcher.OpenAsync(link);
        }

        /// <summary>
        /// Returning true marks the hardware back press as handled, so the user cannot leave this
        /// page that way.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
