/*
 * Shows a terms screen that the back button can't close; agreeing logs an analytics event, saves
 * the agreement and closes the modal.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using draratec.Services;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TermsAndConditionsPage : ContentPage
    {
        public TermsAndConditionsPage()
		{
            InitializeComponent();
        }

        private void agree_Clicked(object sender, EventArgs e)
        {
            // The null-conditional call skips logging when no analytics service is registered.
            DependencyService.Get<IFirebaseAnalyticsService>()?.LogEvent("draratec_tac_agreed");
            Settings.TermsAndConditionsAgree = true;
            Navigation.PopModalAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press.
            return true;
        }
    }
}
