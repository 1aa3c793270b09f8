/*
 * Lets the user view and edit the license number, user name, password and keep-open flag held in
 * the static Konf settings. The constructor builds the controls, wires both buttons, lays them out
 * and then fills the fields from Konf. Saving copies the fields back into Konf and then calls
 * Konf.saveKonfig, reporting the result in a status label. The back button pops this page off the
 * navigation stack.
 */
using System;
using Xamarin.Forms;

namespace SelroRo.Pages
{
    public class User : ContentPage
    {
        Entry TBLiznr;
        Entry TBBenut;
        Entry TBPassw;
        Button BTSpeichern, BTZurueck;
        Label LBGesp;
        Label LBScreen;
        Switch CBScreen;
        Grid SLGrid;

        public User()
        {
            TBLiznr = new Entry { Placeholder = "Lizenz.Nr", Text = "" };
            TBBenut = new Entry { Placeholder = "Benutzer", Text = "" };
            TBPassw = new Entry { Placeholder = "Passwort", Text = "", IsPassword = true };
            BTSpeichern = new Button { Text = "Speichern", BorderWidth = 2, BorderColor = Color.Silver };
            BTZurueck = new Button { Text = "Zurück", BorderWidth = 2, BorderColor = Color.Silver };
            LBGesp = new Label { Text = "" };
            LBScreen = new Label { Text = "App offenhalten" };
            CBScreen = new Switch { IsToggled = false };
            SLGrid = new Grid();

            // The status label stays hidden until speichern shows a save result.
            LBGesp.IsVisible = false;

            BTSpeichern.Clicked += BTSpeichern_Clicked;
            BTZurueck.Clicked += BTZurueck_Clicked;

            // Two auto columns fit the label and the switch, and the star column takes the
            // remaining width, so both stay at the left.
            SLGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            SLGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            SLGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
            SLGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            SLGrid.Children.Add(LBScreen, 0, 0);
            SLGrid.Children.Add(CBScreen, 1, 0);

            Title = "Benutzer / Login";
            Content = new StackLayout
            {
                Padding = 20,
                Spacing = 20,
                VerticalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label { Text = "Zugangsdaten:" },
                    LBGesp,
                    TBLiznr,
                    TBBenut,
                    TBPassw,
                    SLGrid,
                    BTSpeichern,
                    BTZurueck
                }
            };
            // A license number of zero or less leaves the field empty, so the placeholder shows
            // instead of "0".
            if (Konf.Liznr > 0)
            {
                TBLiznr.Text = Konf.Liznr.ToString();
            }
            TBPassw.Text = Konf.Password;
            TBBenut.Text = Konf.UserName;

            // lScreen is stored as an int, and any positive value turns the switch on.
            CBScreen.IsToggled = false;
            if (Konf.lScreen > 0)
            {
                CBScreen.IsToggled = true;
            }
        }

        async void BTZurueck_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        void BTSpeichern_Clicked(object sender, EventArgs e)
        {
            // Liznr is reset first, so an unparseable or out-of-range entry is saved as 0; for
            // example, "12345" saves 12345, while "123", "99999" or "abc" save 0.
            Konf.Liznr = 0;
            int liznr = 0;
            if (int.TryParse(TBLiznr.Text.Trim(), out liznr))
            {
                // Both bounds are exclusive, so only 10001 to 99998 are accepted.
                if (liznr > 10000 && liznr < 99999)
                {
                    Konf.Liznr = liznr;
                }
            }
            Konf.Password = TBPassw.Text;
            Konf.UserName = TBBenut.Text;

            // The switch is stored as 1 when on and 0 when off.
            Konf.lScreen = 0;
            if (CBScreen.IsToggled) { Konf.lScreen = 1; }

            // speichern is not awaited, so the handler returns at once and the label changes only
            // when saveKonfig finishes.
            speichern();
        }

        /// <summary>
        /// Awaits Konf.saveKonfig and makes the status label visible with either a success text or
        /// an error text.
        /// </summary>
        async void speichern()
        {
            if (await Konf.saveKonfig())
            {
                LBGesp.IsVisible = true;
                LBGesp.Text = "Gespeichert!";
            }
            else
            {
                LBGesp.IsVisible = true;
                LBGesp.Text = "Fehler beim Speichern!";
            }
        }
    }
}
