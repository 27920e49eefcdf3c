/*
 * Modal consent page that preloads an age checkbox from stored settings; accepting logs analytics
 * events, saves the age answer and privacy agreement, then closes the page.
 */
using draratec.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicyPage : ContentPage
    {
        public PrivacyPolicyPage()
        {
            InitializeComponent();
            // The age answer is stored as the string "yes" or "no", so any other stored value
            // leaves the box unchecked.
            iAm13.IsChecked = Settings.IsOver13 == "yes";
        }

        void accept_Clicked(object sender, EventArgs e)
        {
            // If no analytics service is registered this is null, and the null-conditional calls
            // skip logging.
            var analytics = DependencyService.Get<IFirebaseAnalyticsService>();

            if (iAm13.IsChecked)
            {
                analytics?.LogEvent("draratec_13_agreed");
            }
            else
            {
                analytics?.LogEvent("draratec_13_disagreed");
            }

            analytics?.LogEvent("draratec_privacy_agreed");

            Settings.IsOver13 = iAm13.IsChecked ? "yes" : "no";
            Settings.PrivacyPolicyAgree = true;
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Returning true swallows the hardware back press, so accepting is the only way this page
        /// closes.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
