/*
 * Collects the player's name, prefilled from saved settings, and moves to the age page when a
 * non-blank name is saved. Going back sends a leave status for the current room over the app
 * socket and returns to the root page.
 */
using draratec.Models;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NamePage : ContentPage
    {
        public NamePage()
        {
            InitializeComponent();
            nameEntry.Text = Settings.PlayerName;
        }

        void Save_Clicked(object sender, EventArgs e)
        {
            // Blank or whitespace-only input saves nothing, and the page stays.
            if (!string.IsNullOrWhiteSpace(nameEntry.Text))
            {
                Settings.PlayerName = nameEntry.Text;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PushAsync(new AgePage(), false);
                });
            }
        }

        protected override bool OnBackButtonPressed()
        {
            BackButton_ClickedAsync(this, null);
            // Returning true cancels the default back navigation, so the handler's
            // leave-and-pop-to-root path is used instead.
            return true;
        }

        private async void BackButton_ClickedAsync(object sender, EventArgs e)
        {
            App.Socket.EmitMessage(new ChatStatus()
            {
                RoomId = Settings.RoomId,
                Status = Status.Leave
            });
            await Navigation.PopToRootAsync(false);
        }
    }
}
