/*
 * Code-behind for a page whose content comes entirely from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draratec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChampionshipPage : ContentPage
    {
        public ChampionshipPage()
        {
            InitializeComponent();
        }
    }
}
