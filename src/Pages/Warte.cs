/*
 * Shows a page with a single label saying that data is being sent.
 */
using Xamarin.Forms;

namespace SelroRo.Pages
{
    public class Warte : ContentPage
    {
        public Warte()
        {
            this.Content = new StackLayout
            {
                Children = { new Label { Text = "Daten werden gesendet!" } }
            };

        }
    }
}
