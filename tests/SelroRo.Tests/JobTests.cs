/*
 * Runs the app's jobs end to end. Most tests write settings through Store, then feed RunPhone one
 * line per command or per answer to a phone prompt. They check the printed text, split by Screens
 * or cut by LastPage, or the settings file reloaded with Konf.holKonfig. Commands and prompt
 * answers share one input stream, so each "j", "n" or file path must sit exactly where the phone
 * asks for it. Each RunPhone is a new process, so rights granted there do not carry into the next
 * run. The last few tests call the app's classes inside the test process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Phone;
using Xunit;

namespace SelroRo.Tests
{
    /// <summary>
    /// One test a job, run as a person runs it on the phone.
    /// </summary>
    public class JobTests : AppTest
    {
        [Fact]
        public void StartShowsTheStoredSettingsAndStartsSilently()
        {
            // The settings are on disk before the phone starts, so it loads the web page at start
            // without any command; "back" then leaves it for the start page.
            Store("127.0.0.1", "31223", "12345_anna", "geheim", 12345);
            string output = RunPhone("android", "back");
            // Index 0 is what was shown before the first command, and the address carries a
            // 32-digit hex value in place of the plain password.
            Assert.Contains("Webseite http://127.0.0.1:31223/Account/GetLogin?Username=12345_anna&Password=E84E66F926B0E0442B517BAF8458AEAB\n", Screens(output)[0]);
            // The user line shows only the part after the licence prefix and its underscore.
            Assert.Contains("Liznr 12345\nServer:\nBenutzer:\n127.0.0.1\nanna\n", LastPage(output));
        }

        [Fact]
        public void MenuItemOpensItsPage()
        {
            // Screens(output)[1] is the text after the first command, so the menu must list its
            // entry before "menu 1" opens it.
            string output = RunPhone("android", "menu", "menu 1");
            Assert.EndsWith("=== Menü ===\nmenu 1: Einstellungen", Screens(output)[1]);
            Assert.StartsWith("=== Einstellungen ===", LastPage(output));
        }

        [Fact]
        public void UserPageStoresTheLoginAndShowsItAgain()
        {
            // The page 4 fields are set one by one, "4" turns the keep-open switch on, "5" saves,
            // "6" leaves, and the final "4" reopens the page; Screens[6] is the text after "5".
            string output = RunPhone("android", "4", "1 12345", "2 12345_anna", "3 geheim", "4", "5", "6", "4");
            Assert.Contains("Gespeichert!", Screens(output)[6]);
            Assert.Contains("[1] Lizenz.Nr: 12345\n[2] Benutzer: 12345_anna\n[3] Passwort: ******\nApp offenhalten\n[4] Schalter: an\n", LastPage(output));
            // Reloading from the file proves the values were written, with the switch stored as
            // lScreen 1.
            Konf.holKonfig().Wait();
            Assert.Equal(("12345_anna", "geheim", 12345, 1), (Konf.UserName, Konf.Password, Konf.Liznr, Konf.lScreen));
        }

        [Fact]
        public void ServerSearchListsTheReachableServerAndStoresIt()
        {
            // On page 3, "2" searches with the entered licence and fills IP and port from the
            // server found; "6" saves here, unlike "5" on the user page.
            string output = RunPhone("android", "3", "1 12345", "2", "6");
            Assert.Contains("[3] Server IP (z.B. 192.168.0.1): 127.0.0.1\n[4] Port: 31223\n[5] Gefundene Server: Zentrale 127.0.0.1 31223\n    - Zentrale 127.0.0.1 31223\n[6]", Screens(output)[3]);
            Assert.Contains("Gespeichert!", Screens(output)[4]);
            Konf.holKonfig().Wait();
            Assert.Equal(("127.0.0.1", "31223", 12345), (Konf.URL, Konf.Port, Konf.Liznr));
        }

        [Fact]
        public void StartenOpensTheWebApplicationOverTheFirstRelayThatAnswers()
        {
            // Without a server address or port, the phone can only reach the web application
            // through the licence-based routes of Conn.getUrl; the password is entered through
            // LogIn.
            Store("", "", "12345_anna", "", 12345);
            string output = RunPhone("android", LogIn);
            Assert.Contains("Bildschirm schaltet sich normal ab\n", output);
            // The loaded address is the one getUrl builds for route 2 in RuleTests.
            Assert.Contains("Webseite https://www.relayhost.example/app2345/Account/GetLogin?Username=12345_anna&Password=E84E66F926B0E0442B517BAF8458AEAB\nTitel: SELSALIO Web-Anwendung", LastPage(output));
        }

        [Theory]
        [InlineData("android 12", "j", false)]
        [InlineData("android 12", "n", true)]
        [InlineData("android 13", "n", false)]
        public void PermissionsButtonStaysOrangeUntilTheCheckedRightsAreGranted(string platform, string storage, bool orange)
        {
            // The first two answers grant the first two rights, and the others go to the storage
            // rights; on android 13, refusing storage still hides the button, so there those
            // rights are not among the checked ones.
            string page = LastPage(RunPhone(platform, "2", "j", "j", storage, storage));
            if (orange)
                Assert.Contains("[2] <Berechtigungen> (Farbe orange)\n", page);
            else
                Assert.DoesNotContain("Berechtigungen", page);
        }

        [Fact]
        public void WebPageOpensForeignLinksOutsideAndClosesOnLogoutLoginAndCancel()
        {
            Store("127.0.0.1", "31223", "max", "passwort");
            // Screens 1, 2, 4 and 6 follow the four links, and 3 and 5 follow "1" (Starten), which
            // must bring the application page back each time.
            var screens = Screens(RunPhone("android", "link https://www.example.org/", "link Logout", "1", "link Login", "1", "link http://cancel/"));
            Assert.Contains("Extern geöffnet: https://www.example.org/\n\n=== Anwendung ===", screens[1]);
            Assert.Contains("Lädt http://127.0.0.1:31223/Account/Logout\n\n=== Einstellungen ===", screens[2]);
            Assert.Contains("\n=== Einstellungen ===", screens[4]);
            Assert.Contains("\n=== Einstellungen ===", screens[6]);
            Assert.All(new[] { screens[3], screens[5] }, s => Assert.Contains("=== Anwendung ===", s));
        }

        [Fact]
        public void PhotoIsUploadedHandedToThePageAndDeleted()
        {
            Store("127.0.0.1", "31223", "12345_anna", "");
            // The photo path answers the camera's file prompt; the capture copies it into the
            // phone's temporary folder, which must be empty again after the upload.
            string output = RunPhone("android", LogIn.Concat(new[] { "link http://camerae/", Photo }).ToArray());
            // The page gets a new 36-character GUID name with the .jpg extension, and the folder
            // named by UPLOADS must hold the same bytes under that name.
            string name = Regex.Match(output, @"JS: sendCameraDatei\('([0-9a-f-]{36}\.jpg)'\)").Groups[1].Value;
            Assert.Equal(File.ReadAllBytes(Photo), File.ReadAllBytes(Path.Combine(Environment.GetEnvironmentVariable("UPLOADS"), name)));
            Assert.Empty(TempFiles());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GalleryImagesAreUploadedOnAndroidAndTheCopiesCleared(bool reopened)
        {
            Store("127.0.0.1", "31223", "12345_anna", reopened ? "geheim" : "");
            // One gallery answer names two files separated by ";"; with the password stored,
            // "back" and "1" start the app directly, skipping LogIn and its grants.
            string output = RunPhone("android", (reopened ? new[] { "back", "1" } : LogIn).Append("link http://galerie/").Append(Photo + ";" + Photo).ToArray());
            Assert.Equal(2, Regex.Matches(output, @"JS: sendCameraDatei\('[0-9a-f-]{36}\.jpg'\)").Count);
            Assert.Empty(TempFiles());
        }

        [Theory]
        [InlineData("android")]
        [InlineData("ios")]
        public void ScannedCodeGoesToThePage(string platform)
        {
            Store("127.0.0.1", "31223", "12345_anna", "");
            // The scanner's prompt is answered with the code, which reaches the page unchanged on
            // both platforms.
            string output = RunPhone(platform, LogIn.Concat(new[] { "link http://barcode/", "ABC-123" }).ToArray());
            Assert.Contains("JS: sendBarcode('ABC-123')\n\n=== Anwendung ===", output);
        }

        [Fact]
        public void CameraAndScannerAskForTheRightsTheyLack()
        {
            Store("127.0.0.1", "31223", "max", "passwort");
            // No right is granted in these runs, so each job first asks for two rights; the two
            // "j" answers come before the code or the file path.
            Assert.Contains("JS: sendBarcode('ABC-123')", RunPhone("android 12", "link http://barcode/", "j", "j", "ABC-123"));
            Assert.Contains("JS: sendCameraDatei(", RunPhone("android 12", "link http://camerae/", "j", "j", Photo));
        }

        [Fact]
        public void MainPage2HandsThePhotosBytesToMyEvent()
        {
            // Runs in the test process: the page reads the photo path from the console once
            // RunUntilIdle works off its queued steps.
            Program.Start("android");
            Console.SetIn(new StringReader(Photo + "\n"));
            byte[] bytes = null;
            var page = new MainPage2();
            page.MyEvent += b => bytes = b;
            MainLoop.Current.RunUntilIdle();
            Assert.Equal(File.ReadAllBytes(Photo), bytes);
            // An empty answer cancels the choice, which must not overwrite bytes with null.
            Console.SetIn(new StringReader("\n"));
            new MainPage2().MyEvent += b => bytes = b;
            MainLoop.Current.RunUntilIdle();
            Assert.NotNull(bytes);
        }

        [Fact]
        public void PermAsksForAndChecksCameraAndGalleryRights()
        {
            Program.Start("android", "13");
            // Only two answers are given; any further prompt reads the end of input as an empty
            // answer and counts it as a refusal.
            Console.SetIn(new StringReader("j\nj\n"));
            var rights = new perm();
            Assert.False(rights.hasPermissions().Result);
            rights.askPermissions().Wait();
            Assert.True(rights.hasCamPermissions().Result && rights.hasGalPermissions().Result);
        }

        [Fact]
        public void FailureLogGivesBackWhatWasWritten()
        {
            // The entry comes back prefixed with two digits, a colon, two digits and ": ", and
            // ends with a newline.
            Konf.setFailure("Verbindung weg");
            Assert.Matches(@"^\d\d:\d\d: Verbindung weg\n$", Konf.GetFailure("").Result);
        }
    }
}
