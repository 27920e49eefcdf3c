/*
 * Records whether the user is over 13 as the string "yes" or "no" in Settings.IsOver13, then opens
 * PlayersPage without animation. Leaving, by hardware back or back button, sends a Leave status
 * for the current room and returns to the root page.
 */
using draratec.Models;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AgePage : ContentPage
    {
        public AgePage()
        {
            InitializeComponent();
        }

        void Under13_Clicked(System.Object sender, System.EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Stored as a string, not a bool.
                Settings.IsOver13 = "no";
                await Navigation.PushAsync(new PlayersPage(), false);
            });
        }

        void Over13_Clicked(System.Object sender, System.EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                Settings.IsOver13 = "yes";
                await Navigation.PushAsync(new PlayersPage(), false);
            });
        }
        protected override bool OnBackButtonPressed()
        {
            BackButton_ClickedAsync(this, null);
            // Returning true cancels the default back navigation, so only the handler's
            // pop-to-root runs.
            return true;
        }
        
        async void BackButton_ClickedAsync(object sender, System.EventArgs e)
        {
            // Sends the Leave status before popping, while Settings.RoomId still holds the current
            // room.
            App.Socket.EmitMessage(new ChatStatus() { RoomId = Settings.RoomId, Status = Status.Leave });
            await Navigation.PopToRootAsync(false);
        }
    }
}
