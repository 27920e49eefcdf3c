/*
 * Shows the app's version and gives the user ways out of this page: back navigation to the root
 * page, a feedback email draft, and links to the terms and privacy pages in the system browser.
 * The version text and the email subject are built from the same Constants.VERSION string.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draratec.Pages
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
            versionLabel.Text = "Ping Pong 5D ver. " + Constants.VERSION;
        }
        /// <summary>
        /// Returning true stops the default single-page pop, so the hardware back button instead
        /// goes to the root page, as the back button does.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButton_ClickedAsync(this, null);
            return true;
        }

        /// <summary>
        /// Pops the whole stack without animation.
        /// </summary>
        private async void BackButton_ClickedAsync(object sender, EventArgs e) { await Navigation.PopToRootAsync(false); }

        // user contact button handler

        async void Contact_Clicked(object sender, System.EventArgs e)
        {
            List<string> recipients = new List<string>();
            // The recipient depends on the runtime platform; on any other platform the list stays
            // empty and the draft opens with no recipient.
            if (Device.RuntimePlatform == "iOS")
            {
                recipients.Add("ios.feedback@support.example");
            }
            else if (Device.RuntimePlatform == "Android")
            {
                recipients.Add("android.feedback@support.example");
            }

            try
            {
                var message = new EmailMessage
                {
                    To = recipients,
                    Subject = "Ping Pong 5D ver. " + Constants.VERSION,
                };
                // A device without email support raises FeatureNotSupportedException and gets its
                // own alert; any other failure gets a generic error alert.
                await Email.ComposeAsync(message);
            }
            catch (FeatureNotSupportedException)
            {
                // Email is not supported on this device
                await DisplayAlert("Not supported", "Email is not supported on this device", "OK");
            }
            catch (Exception)
            {
                // Some other exception occurred
                await DisplayAlert("Error", "An error occured", "OK");
            }
        }

        async void termsAndConditions_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Any failure to open the browser is swallowed, so the user gets no message.
                await Browser.OpenAsync("https://www.site.example/terms-and-conditions", BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception) { }
        }
        async void privacyPolicy_Tapped(object sender, EventArgs e)
        {
            try
            {
                await Browser.OpenAsync("https://www.site.example/app-privacy-policy", BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception) { }
        }
    }
}
