/*
 * Home screen that endlessly slides an enlarged background image left and right, clears the stored
 * room id whenever the page appears, and can ask for an app rating once the tutorial is done. The
 * constructor starts the animation, OnAppearing runs each time the page shows, and the three
 * button handlers push other pages without transition animation.
 */
using System;

using Xamarin.Forms;
using Plugin.XamarinAppRating;
using Xamarin.Forms.Xaml;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {
        public HomePage()
        {
            InitializeComponent();

            Device.BeginInvokeOnMainThread(() =>
            {
                background.TranslationX = background.X - 100;
            });

            AnimateBackground();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Cleared on every appearance, so returning here drops any room kept from earlier.
            Settings.RoomId = String.Empty;

            if (Settings.TutorialCompleted)
            {
                // Prompts on the first start and every third start, e.g. starts 1, 3, 6, 9; starts
                // 2, 4 and 5 are skipped.
                if (Settings.AppStarts % 3 == 0 || Settings.AppStarts == 1)
                {
                    if (!Settings.RateShown && CrossAppRating.IsSupported)
                    {
                       _ = Device.InvokeOnMainThreadAsync(async () =>
                           {
                                bool answer = await DisplayAlert("Rate game", "Do you like this game? Please rate it.", "Yes", "No");

                                if (answer)
                                {
                                    // Set only on "Yes", so answering "No" lets the prompt return
                                    // on a later qualifying start.
                                    Settings.RateShown = true;

                                    await CrossAppRating.Current.PerformInAppRateAsync();
                                }
                           });
                    }
                }
            }
        }

        private void AnimateBackground()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // A duration of 0 applies the 2.1 scale immediately, before sliding begins.
                await background.ScaleTo(2.1, 0);

                // Never exits; each cycle takes 20 seconds, 10 per leg between x 200 and -200.
                while (true)
                {
                    await background.TranslateTo(200, 0, 10000);
                    await background.TranslateTo(-200, 0, 10000);
                }
            });
        }

        private void Play_Clicked(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new ConnectionPage(""), false);
        }

        private void Options_Clicked(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new OptionsPage(), false);
        }

        private void About_Clicked(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new AboutPage(), false);
        }
    }
}
