/*
 * Checks the rules behind the jobs: the failure texts of Starten, the addresses Conn.getUrl
 * builds, server search, the licence range, the refusal count of rights, repeated photos,
 * cancelling, resuming, failed uploads, the MD5 helper and the settings file. Most tests run the
 * phone process as JobTests do. The resume and upload tests instead start the app inside the test
 * process with StartApp, then push pages and feed Screen.Run new input by hand. Static state such
 * as granted rights and Konf values is therefore shared with the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Phone;
using Xamarin.Forms;
using Xunit;

namespace SelroRo.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on, grouped by page.
    /// </summary>
    public class RuleTests : AppTest
    {
        /// <summary>
        /// Each row breaks one step of Starten: no server and no licence, no password, a closed
        /// port, no server with a licence whose relays all fail, and a wrong password; the
        /// refused-connection row also shows the system's message.
        /// </summary>
        [Theory]
        [InlineData("", "", "max", "passwort", 0, "Server-Einstellungen fehlen!\n")]
        [InlineData("127.0.0.1", "31223", "max", "", 0, "Zugangsdaten wurden nicht eingegeben!\n")]
        [InlineData("127.0.0.1", "31299", "max", "passwort", 0, "Server-Verbindung konnte nicht aufgebaut werden!\nConnection refused (127.0.0.1:31299)\n")]
        [InlineData("", "", "max", "passwort", 12345, "Server-Verbindung konnte nicht aufgebaut werden!\n[1]")]
        [InlineData("127.0.0.1", "31223", "max", "falsch", 0, "Es wurden fehlerhafte Zugangsdaten eingegeben!\n")]
        public void StartenNamesEachFailureAndEnablesTheButtonsAgain(string url, string port, string user, string password, int liznr, string text)
        {
            Store(url, port, user, password, liznr);
            // "1" presses Starten right away, so only the stored settings decide the outcome.
            string page = LastPage(RunPhone("android", "1"));
            Assert.Contains("Anwendung starten:\n" + text, page);
            // The button must be shown as enabled again after every failure.
            Assert.Contains("[1] <Starten>\n", page);
        }

        [Theory]
        [InlineData("192.168.0.5", "8080", 0, "http://192.168.0.5:8080")]
        [InlineData("https://firma.example", "8443", 0, "https://firma.example:8443")]
        [InlineData("", "", 1, "https://app2345.relayhost.example:8081")]
        [InlineData("", "", 2, "https://www.relayhost.example/app2345")]
        [InlineData("", "", 3, "https://www.relayhost.example/relay/app2345")]
        [InlineData("", "", 4, "https://www.webhost.example/app2345")]
        public void GetUrlBuildsEachRoute(string url, string port, int route, string expected)
        {
            // getUrl reads only the static Konf values, so they are set directly without saving.
            Konf.URL = url;
            Konf.Port = port;
            Konf.Liznr = 12345;
            Assert.Equal(expected, Conn.getUrl(route));
        }

        [Fact]
        public void ServerSearchSkipsBadLicencesAndLinesAndKeepsAnEnteredAddress()
        {
            // A stored address is present before the search, so the search must keep it until a
            // server is chosen.
            Store("10.0.0.1", "8080", "", "");
            // Screens 3 and 4 follow the first search and the choice "5 Lager"; screen 8 follows
            // the search after "1 abc".
            var screens = Screens(RunPhone("android", "3", "1 23456", "2", "5 Lager", "1 9999", "2", "1 abc", "2"));
            Assert.Contains("[3] Server IP (z.B. 192.168.0.1): 10.0.0.1\n[4] Port: 8080\n[5] Gefundene Server: (keine Auswahl)\n    - Lager 127.0.0.1 31223\n[6]", screens[3]);
            Assert.Contains("[3] Server IP (z.B. 192.168.0.1): 127.0.0.1\n[4] Port: 31223\n", screens[4]);
            Assert.Contains("Meldung Meldung: Es wurde keine Lizenznummer eingegeben.", screens[8]);
            // No save command is given, yet the file holds 23456, and neither 9999 nor abc
            // replaced it.
            Konf.holKonfig().Wait();
            Assert.Equal(23456, Konf.Liznr);
        }

        [Fact]
        public void UserPageKeepsOnlyLicencesStrictlyInsideItsRange()
        {
            // Each round enters a licence, saves with "5" and goes back with "6"; screens 4, 8 and
            // 12 are the start pages after the rounds with 10000, 99999 and 10001, so both bounds
            // themselves are rejected.
            var screens = Screens(RunPhone("android", "4", "1 10000", "5", "6", "4", "1 99999", "5", "6", "4", "1 10001", "5", "6"));
            Assert.DoesNotContain("Liznr", screens[4]);
            Assert.DoesNotContain("Liznr", screens[8]);
            Assert.Contains("Liznr 10001\n", screens[12]);
        }

        [Fact]
        public void SecondRefusalOnAndroidSendsTheUserToTheSystemSettings()
        {
            // Each "2" opens the rights and four "n" refuse them; Permissions.RequestAsync stops
            // asking once a right has two refusals.
            var screens = Screens(RunPhone("android 13", "2", "n", "n", "n", "n", "2", "n", "n", "n", "n", "2"));
            Assert.Contains("[2] <Berechtigungen> (Farbe orange)\n", screens[1]);
            Assert.DoesNotContain("Systemeinstellungen", screens[2]);
            // After the second round every right has two refusals, so the third "2" asks nothing
            // and only points to the system settings.
            Assert.Contains("Meldung Berechtigungen: Einige Rechte wurden abgelehnt, diese müssen nun in den Systemeinstellungen gesetzt werden\n", screens[3]);
            Assert.DoesNotContain("erteilen?", screens[3]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void YesToAnotherPhotoTakesASecondOneOnTheOpenPageOnly(bool reopened)
        {
            Store("127.0.0.1", "31223", "12345_anna", reopened ? "geheim" : "");
            // With the password stored, "back" and "1" start the app without LogIn; otherwise
            // LogIn grants the rights first.
            var start = reopened ? new[] { "back", "1", "link http://camera/", "j" } : LogIn.Append("link http://camera/");
            // The first "j" asks for another photo and the second path answers it; "n" ends the
            // series, so the file prompt and the question each appear twice.
            string output = RunPhone("android", start.Concat(new[] { Photo, "j", Photo, "n" }).ToArray());
            Assert.Equal(2, Regex.Matches(output, @"Kamera: Bilddatei").Count);
            Assert.Equal(2, Regex.Matches(output, @"JS: sendCameraDatei\(").Count);
            Assert.Equal(2, Regex.Matches(output, @"Kamera: Ein weiteres Bild erfassen\? \(j/n\)").Count);
        }

        [Fact]
        public void CancelledPhotoOrScanSendsNothing()
        {
            Store("127.0.0.1", "31223", "12345_anna", "");
            // Empty answers cancel: CapturePhotoAsync returns null for an empty path, and an empty
            // answer to the scanner prompt must send nothing either.
            string output = RunPhone("ios", LogIn.Concat(new[] { "link http://camerae/", "", "link http://barcode/", "", "1" }).ToArray());
            Assert.DoesNotContain("sendCameraDatei", output);
            Assert.DoesNotContain("sendBarcode", output);
            Assert.StartsWith("=== Anwendung ===", LastPage(output));
        }

        [Fact]
        public void ResumeReloadsAfterTenIdleMinutesAndClosesWhenTheServerIsGone()
        {
            Store("127.0.0.1", "31223", "max", "passwort");
            // StartApp runs until its empty input ends; with server and password stored, the app
            // has opened exactly one Webbrowser by then.
            var (app, output) = StartApp();
            var navigation = app.MainPage.Navigation;
            var first = (Webbrowser)navigation.ModalStack.Single();
            // Setting the last connection eleven minutes back passes the ten-minute limit;
            // Konf.Port is changed in memory only, while the settings file still names 31223.
            first.lConn = DateTime.Now.AddMinutes(-11);
            Konf.Port = "31299";
            navigation.PushModalAsync(new Webbrowser());
            Console.SetIn(new StringReader("resume\n"));
            Screen.Run();
            // After "resume" the pushed page has been closed, and the first one remains alone.
            Assert.Same(first, navigation.ModalStack.Single());
            // The reload still goes to port 31223 and carries the login address as ReturnUrl.
            Assert.Contains("Lädt http://127.0.0.1:31223/Account/GetLogin?Username=max&Password=E25758FB5E22E04FB95A715800C16E9B&ReturnUrl=%2FAccount%2FGetLogin%3FUsername%3Dmax%26Password%3D", output.ToString());
        }

        [Fact]
        public void FailedUploadIsReported()
        {
            Store("127.0.0.1", "31299", "max", "passwort");
            // The camera right is granted in this process first, since StartApp shares the static
            // Permissions state and the input below holds only the link and the path.
            Console.SetIn(new StringReader("j\n"));
            Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>().Wait();
            var (app, output) = StartApp();
            app.MainPage.Navigation.PushModalAsync(new Webbrowser());
            Console.SetIn(new StringReader("link http://camerae/\n" + Photo + "\n"));
            Screen.Run();
            // The upload to the closed port fails and must be reported as a message.
            Assert.Contains("Meldung Meldung: Das Bild konnte nicht übertragen werden!\n", output.ToString());
        }

        [Theory]
        [InlineData("", "D41D8CD98F00B204E9800998ECF8427E")]
        [InlineData("abc", "900150983CD24FB0D6963F7D28E17F72")]
        [InlineData("Geh€im", "D147F7A44FD8340287266A8FF1FEBFE6")]
        [InlineData("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "AED563ECAFB4BCC5654C597A421547B2")]
        public void Md5GivesTheKnownDigests(string text, string digest)
        {
            // The rows cover an empty text, a non-ASCII character and a text of 100 characters,
            // longer than one 64-byte MD5 block; digests are 32 uppercase hex digits.
            Assert.Equal(digest, md5.ComputeMD5(text));
        }

        [Fact]
        public void SettingsFileRoundTripHidesThePassword()
        {
            Store("https://firma.example", "8443", "12345_anna", "Geh€im", 12345);
            // lScreen is changed after Store and saved again, so a non-zero value makes the round
            // trip.
            Konf.lScreen = 1;
            Konf.saveKonfig().Wait();
            // The file under the data folder must not hold the password text itself.
            Assert.DoesNotContain("Geh€im", File.ReadAllText(Path.Combine(Folder, "data", "SelroRo", "SFK", "server.sfi")));
            // Clearing the statics ensures every value compared below comes from the file.
            Konf.URL = Konf.Port = Konf.UserName = Konf.Password = null;
            Konf.Liznr = Konf.lScreen = 0;
            Konf.holKonfig().Wait();
            Assert.Equal(("https://firma.example", "8443", "12345_anna", "Geh€im", 12345, 1), (Konf.URL, Konf.Port, Konf.UserName, Konf.Password, Konf.Liznr, Konf.lScreen));
        }
    }
}
