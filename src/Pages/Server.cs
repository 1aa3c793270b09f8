/*
 * Provides a settings page where the user enters a licence number, asks a remote service for the
 * servers registered to it, and stores the chosen server address and port in Konf. Pressing Suchen
 * runs pingen. It validates the number, saves it, posts it with a time-dependent MD5 digest, and
 * parses tab-separated server lines from the reply. The picker is then filled with the servers for
 * which Conn.testConn succeeds. Picking an entry copies its address and port into the text fields,
 * and Speichern writes those fields back to Konf and reports the result. setRunn disables the
 * buttons and back navigation while a search runs.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Net.Http;
using System.Text;

namespace SelroRo.Pages
{
    public class Server : ContentPage
    {
        /// <summary>
        /// LBGesp starts hidden and is shown only after a save attempt, carrying its outcome.
        /// </summary>
        private ActivityIndicator activityIndicator;
        private Label LBGesp, LBSvr;
        private Entry TBLiznr, TBServer, TBServerPort;
        private Picker PKServer;
        private Button BTSpeichern, BTPing, BTZurueck;
        private Object syncLock;

        public Server()
        {
            activityIndicator = new ActivityIndicator {Color = Color.Silver, IsRunning = false };
            LBGesp = new Label { Text = "" };
            LBSvr = new Label { Text = "Server-Einstellungen" };
            TBLiznr = new Entry
            {
                Placeholder = "Lizenznummer",
                Keyboard = Keyboard.Numeric,
                Text = ""
            };
            TBServer = new Entry
            {
                Placeholder = "Server IP (z.B. 192.168.0.1)",
                Keyboard = Keyboard.Url,
                Text = ""
            };
            TBServerPort = new Entry
            {
                Placeholder = "Port",
                Keyboard = Keyboard.Numeric,
                Text = "31223"
            };          
            PKServer = new Picker
            {
                Title = "Gefundene Server",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Silver
            };
            BTSpeichern = new Button { Text = "Speichern", BorderWidth = 2, BorderColor = Color.Silver };
            BTPing = new Button { Text = "Suchen", BorderWidth = 2, BorderColor = Color.Silver };
            BTZurueck = new Button { Text = "Zurück", BorderWidth = 2, BorderColor = Color.Silver };
            syncLock = new Object();

            // Only a positive stored licence number is shown; otherwise the field stays empty and
            // its placeholder appears.
            if (Konf.Liznr > 0)
            {
                TBLiznr.Text = Konf.Liznr.ToString();
            }            

            BTPing.Clicked += BTPing_Clicked;
            BTZurueck.Clicked += BTZurueck_Clicked;
            BTSpeichern.Clicked += BTSpeichern_Clicked;
            PKServer.SelectedIndexChanged += PKServer_SelectedIndexChanged;
            LBGesp.IsVisible = false;

            Title = "Server";
            StackLayout stackLayout = new StackLayout
            {
                Padding = new Thickness(20, 20),
                Spacing = 20,
                VerticalOptions = new LayoutOptions(LayoutAlignment.Start, false),
                Children = 
                {
                    new Label { Text = "SELSALIO-Server suchen:"},
                    TBLiznr,
                    BTPing,
                    activityIndicator,
                    LBGesp, LBSvr,
                    TBServer, TBServerPort, PKServer,
                    BTSpeichern,
                    BTZurueck
                }
            };
            Content = stackLayout;
            // These run after the layout is built and replace the initial "31223" port text and
            // the empty server text with the values held in Konf.
            TBServer.Text = Konf.URL;
            TBServerPort.Text = Konf.Port;
        }

        /// <summary>
        /// While run is true, the spinner turns and the three buttons and the navigation back
        /// button are disabled, so a second search or a save cannot start mid-search. Any exception
        /// raised while toggling is swallowed.
        /// </summary>
        private void setRunn(bool run)
        {
            try
            {
                if (run)
                {
                    activityIndicator.IsRunning = true;                    
                    BTPing.IsEnabled = false;
                    BTZurueck.IsEnabled = false;
                    BTSpeichern.IsEnabled = false;
                    NavigationPage.SetHasBackButton(this, false);
                }
                else
                {
                    activityIndicator.IsRunning = false;
                    BTPing.IsEnabled = true;
                    BTZurueck.IsEnabled = true;
                    BTSpeichern.IsEnabled = true;
                    NavigationPage.SetHasBackButton(this, true);
                }
            }
            catch { }
        }

        private async void BTPing_Clicked(object sender, EventArgs e)
        {
            try
            {
                pingen();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Meldung", ex.Message, "OK");
            }
        }

        private async void pingen()
        {
            setRunn(true);
            // Old results are cleared on the main thread before the new search begins filling the
            // list.
            Device.BeginInvokeOnMainThread(() => {
                PKServer.Items.Clear();
            });
            int liznr = 0;
            string son = TBLiznr.Text;
            try
            {
                // int.Parse throws on empty or non-numeric text; the catch shows a message and
                // leaves liznr at 0, which then fails the range check below.
                liznr = int.Parse(son);
            }
            catch
            {
                await DisplayAlert("Meldung", "Es wurde keine Lizenznummer eingegeben.", "OK");
                liznr = 0;
            }
            // Accepted numbers lie in 10000..90000 inclusive. Anything else, including the 0 from
            // a failed parse, only re-enables the page and shows no message of its own.
            if (liznr < 10000 || liznr > 90000)
            {
                setRunn(false);
                return;
            }
            // The number is stored and persisted before the request, so it is kept even if the
            // lookup fails; save errors are ignored.
            Konf.Liznr = liznr;
            try
            {
                await Konf.saveKonfig();
            }
            catch { }
            string lut = "https://lizenzdienst.example/asv.php";
            string antwort = "";
            try
            {
                string sin = "eingabe=" + liznr.ToString() + "HI";
                // The multiplier depends on the current UTC hour and day. For example, at 13:xx
                // UTC on day 5 it is 145 + 14 * 5 = 215, and for licence 12345 the product is
                // 2654175, whose decimal text is hashed and lower-cased.
                Int64 iIn = 145 + (DateTime.UtcNow.Hour + 1) * DateTime.UtcNow.Day;
                iIn = liznr * iIn;
                string erg = md5.ComputeMD5(iIn.ToString()).ToLower();
                using (var httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) })
                {
                    var content = new StringContent(sin + "_" + erg, Encoding.UTF8, "application/x-www-form-urlencoded");
                    HttpResponseMessage response = await httpClient.PostAsync(lut, content);
                    antwort = await response.Content.ReadAsStringAsync();
                    // A reply of zero or one character is treated as no servers, and the picker
                    // stays empty.
                    if (antwort.Length > 1)
                    {
                        var list = new List<String>();
                        char NL = '\n', TAB = '\t';
                        // Each reply line must hold exactly three tab-separated fields: name,
                        // address and port. Trim strips surrounding spaces and a trailing carriage
                        // return from the port. Lines without a tab or with another field count
                        // are skipped.
                        string[] lines = antwort.Split(NL);
                        foreach (string zeile in lines)
                        {
                            if (zeile.IndexOf(TAB) > -1)
                            {
                                string[] felder = zeile.Split(TAB);
                                if (felder.Length == 3)
                                {
                                    string pSvr = felder[0].Trim(), pIP = felder[1].Trim(), pPort = felder[2].Trim();
                                    // Only servers for which the awaited Conn.testConn returns
                                    // true are listed. The checks run one after another, and the
                                    // 5-second timeout set here covers only the lookup request.
                                    if (await Conn.testConn(pIP, pPort))
                                    {
                                        string eintrag = pSvr + TAB + pIP + TAB + pPort;
                                        // Duplicates are detected on the rebuilt, trimmed entry,
                                        // so lines differing only in surrounding whitespace
                                        // collapse into one.
                                        if (!list.Contains(eintrag)) {
                                            list.Add(eintrag);
                                        }
                                    }
                                }
                            }
                        }
                        if (list.Count > 0)
                        {
                            Device.BeginInvokeOnMainThread(() => {
                                foreach (string z in list)
                                {
                                    PKServer.Items.Add(z);
                                }
                                // A single result is selected automatically only when no server
                                // address has been entered yet. Setting SelectedIndex raises
                                // PKServer_SelectedIndexChanged, which fills the address and port
                                // fields.
                                if (PKServer.Items.Count == 1 && String.IsNullOrWhiteSpace(TBServer.Text))
                                {
                                    PKServer.SelectedIndex = 0;
                                }
                            });
                        }
                    }
                }
                setRunn(false); 
            }
            catch (Exception ex)
            {
                setRunn(false);
                await DisplayAlert("Fehler", ex.Message, "OK");                
            }
        }

        private async void BTZurueck_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Copies the second and third tab fields of the chosen entry into the address and port
        /// fields. If SelectedIndex is -1, the indexing throws and the empty catch swallows it.
        /// </summary>
        private void PKServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                string[] felder = PKServer.Items[PKServer.SelectedIndex].Split('\t');
                if (felder.Length == 3)
                {
                    TBServer.Text = felder[1];
                    TBServerPort.Text = felder[2];
                }
            }
            catch { }
        }

        /// <summary>
        /// The entered text is stored without validation, and altCam is reset to "0" on every save
        /// before the configuration is written.
        /// </summary>
        private void BTSpeichern_Clicked(object sender, EventArgs e)
        {
            Konf.URL = TBServer.Text;
            Konf.Port = TBServerPort.Text;
            Konf.altCam = "0";
            speichern();
        }

        /// <summary>
        /// Shows the save result in LBGesp, which stays visible from then on.
        /// </summary>
        private async void speichern()
        {
            bool gespeichert = await Konf.saveKonfig();
            LBGesp.IsVisible = true;
            if (gespeichert)
                LBGesp.Text = "Gespeichert!";
            else
                LBGesp.Text = "Fehler beim Speichern!";
        }

        private void nl()
        {
            PKServer.Items.Clear();
        }
    }

    
}
