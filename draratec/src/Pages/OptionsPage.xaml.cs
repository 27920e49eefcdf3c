/*
 * Shows the player's stored preferences (name, handedness, haptic feedback and an over-13 flag)
 * and lets the player edit them. The constructor copies each value from Settings into a switch and
 * a text label. Each toggle handler writes the new value back to Settings and updates its label.
 * While the page is visible, a background view drifts from side to side. The shared
 * isBackgroundAnimated flag lets OnDisappearing stop that loop and OnAppearing restart it.
 */
using Microsoft.AppCenter.Analytics;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionsPage : ContentPage
    {
        public OptionsPage()
        {
            InitializeComponent();

            nameValueLabel.Text = Settings.PlayerName;

            // The switch means right-handed when on, so it holds the inverse of IsLefthander;
            // handSwitch_Toggled inverts it again when storing.
            handSwitch.IsToggled = !Settings.IsLefthander;
            if (Settings.IsLefthander)
            {
                handValueLabel.Text = "Left";
            }
            else
            {
                handValueLabel.Text = "Right";
            }

            hapticSwitch.IsToggled = Settings.Vibrate;
            if (Settings.Vibrate)
            {
                haptickValueLabel.Text = "On";
            }
            else
            {
                haptickValueLabel.Text = "Off";
            }

            // IsOver13 is stored as a string, and only exactly "yes" counts as on, so any other
            // value shows as No.
            over13Switch.IsToggled = Settings.IsOver13 == "yes";
            if (Settings.IsOver13 == "yes")
            {
                over13ValueLabel.Text = "Yes";
            }
            else
            {
                over13ValueLabel.Text = "No";
            }

            background.TranslationX = background.X - 100;
            // Starting the drift here sets isBackgroundAnimated, so the first OnAppearing does not
            // start a second loop.
            AnimateBackground();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The drift stops while the page is hidden, so it starts again when the page shows.
            if (!isBackgroundAnimated)
            {
                AnimateBackground();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            isBackgroundAnimated = false;
            background.CancelAnimations();
        }

        private void AnimateBackground()
        {
            isBackgroundAnimated = true;
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Scales the background to 2.1 at once (duration 0) each time a loop starts,
                // before the first sideways leg.
                await background.ScaleTo(2.1, 0);
                // Loops while the page shows; each leg takes 10 seconds, so a full sweep right and
                // left is 20 seconds. Hiding the page cancels the leg under way and starts no other.
                while (isBackgroundAnimated)
                {
                    await background.TranslateTo(200, 0, 10000);
                    if (isBackgroundAnimated)
                    {
                        await background.TranslateTo(-200, 0, 10000);
                    }
                }
            });
        }

        void handSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.IsLefthander = !e.Value;
            if (e.Value)
            {
                handValueLabel.Text = "Right";
            }
            else
            {
                handValueLabel.Text = "Left";
            }
        }

        void hapticSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.Vibrate = e.Value;
            if (e.Value)
            {
                haptickValueLabel.Text = "On";
            }
            else
            {
                haptickValueLabel.Text = "Off";
            }
        }

        protected override bool OnBackButtonPressed()
        {
            BackButton_ClickedAsync(this, null);
            // Returning true consumes the hardware back press, so the default single-page pop does
            // not run; the handler pops the whole stack to the root instead.
            return true;
        }

        private async void BackButton_ClickedAsync(object sender, EventArgs e)
        {
            // Passing false pops without the transition animation.
            await this.Navigation.PopToRootAsync(false);
        }

        void over13Switch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.IsOver13 = e.Value ? "yes" : "no";
            if (e.Value)
            {
                over13ValueLabel.Text = "Yes";
            }
            else
            {
                over13ValueLabel.Text = "No";
            }
        }

        async void EditNameButton_ClickedAsync(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Prefills the current name, limits input to 30 characters, and returns null when
                // Cancel is chosen, which leaves the name unchanged.
                string result = await this.DisplayPromptAsync("Your name", "", "OK", "Cancel", null, 30, Keyboard.Plain, Settings.PlayerName);
                if (result != null)
                {
                    if (result.Trim() == "")
                    {
                        // A blank or whitespace-only entry reopens the prompt by calling this
                        // handler again.
                        EditNameButton_ClickedAsync(this, null);
                    }
                    else
                    {
                        // Stores the entry as typed, untrimmed.
                        Settings.PlayerName = result;
                        nameValueLabel.Text = Settings.PlayerName;
                    }
                }
            });
        }

        /// <summary>
        /// Set by AnimateBackground and cleared by OnDisappearing. The loop checks it between legs,
        /// so it ends once the cancelled leg returns.
        /// </summary>
        bool isBackgroundAnimated;
    }
}
