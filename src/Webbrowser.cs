/*
 * Hosts a server web application in a WebView and acts as the native bridge for it. The page is
 * loaded through a GetLogin URL built from the configured credentials. Special pseudo-URLs that
 * the page navigates to are intercepted to run the camera, gallery or barcode scanner, or to close
 * the page. Captured images are POSTed to the server's /Common/Foto endpoint, and results go back
 * to the page through JavaScript functions called with Eval. The base URL, the last allowed URL
 * with its timestamp, and cached permission flags are shared between navigation, resume handling
 * and the capture methods. Platform services and event handlers are wired in the constructor and
 * detached in OnDisappearing once the page has left the modal stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using Xamarin.Forms;
using Xamarin.Essentials;
using SelroRo.Services;
using SelroRo.Common;
using SelroRo.Pages;
using System.Threading.Tasks;
using System.IO;

namespace SelroRo
{
    /// <summary>
    /// Several paths close this page with Navigation.PopModalAsync (logout, login redirect, cancel
    /// URL, failed resume check), so it has to be shown with PushModalAsync.
    /// </summary>
    public class Webbrowser : ContentPage
    {
        private WebView webView;
        /// <summary>
        /// Last http(s) URL the web view was allowed to load; OnResumeApp turns it back into a
        /// ReturnUrl relative to bUrl.
        /// </summary>
        private string lastUrl;
        public bool timerOn;
        public DateTime lSend;
        /// <summary>
        /// Time of the last allowed navigation. It starts at DateTime.MinValue, so a resume before
        /// any recorded navigation always exceeds the 10-minute limit and reloads.
        /// </summary>
        public DateTime lConn;
        /// <summary>
        /// These services are resolved per platform in the constructor: cusDialog only on Android
        /// and multiMediaPickerService only on iOS, so on other platforms they stay null.
        /// </summary>
        IMediaService service;
        IFileSystem fileSystem;
        IMultiMediaPickerService multiMediaPickerService;
        ICUSDialog cusDialog;
        IDeviceOS deviceOS;
        bool isAndroid;
        bool isUWP;
        /// <summary>
        /// Cached results shared by Foto and barcode. Once availability or permissions have passed,
        /// later calls skip those checks for the lifetime of this page.
        /// </summary>
        bool permCheckedCam, permCheckedCamAvail, permCheckedStor, permCheckedPickAvail;
        /// <summary>
        /// Server base URL from Conn.getUrl. It is set only when the configuration check in the
        /// constructor passes; otherwise it stays null.
        /// </summary>
        string bUrl;
        /// <summary>
        /// True while a resume-triggered reload runs. The web view is disabled until
        /// WebView_Navigated clears it.
        /// </summary>
        bool isRunning;
        /// <summary>
        /// Major OS version on Android, used to skip the storage-write request above version 12;
        /// elsewhere it keeps the value 1.
        /// </summary>
        int AndroidVersion = 1;

        public Webbrowser()
        {
            webView = new WebView();

            timerOn = true;
            lSend = DateTime.MinValue;
            lConn = DateTime.MinValue;

            // Any exception from setting the icon is swallowed so it cannot abort page
            // construction.
            try
            {
                this.Icon = new FileImageSource
                {
                    File = "logosfk.png"
                };
            }
            catch (Exception ex) { }

            // Exactly one platform branch runs. A failure here, including a null deviceOS, is
            // swallowed and leaves isAndroid and isUWP false and the services possibly null.
            try
            {
                deviceOS = Xamarin.Forms.DependencyService.Get<IDeviceOS>();

                service = Xamarin.Forms.DependencyService.Get<IMediaService>();
                fileSystem = Xamarin.Forms.DependencyService.Get<IFileSystem>();
                if (deviceOS.isAndroid)
                {
                    isAndroid = true;
                    AndroidVersion = Xamarin.Essentials.DeviceInfo.Version.Major;
                        cusDialog = DependencyService.Get<ICUSDialog>();
                    // Receives the answer to the "another picture?" dialog that Foto opens on
                    // Android with id 1.
                    cusDialog.answer += cusDialog_answer;
                }
                else if (deviceOS.isiOS)
                {
                    multiMediaPickerService = Xamarin.Forms.DependencyService.Get<IMultiMediaPickerService>();
                    // On iOS the picked files arrive through this event rather than as the return
                    // value of PickPhotoAsync or PickPhotosAsync.
                    multiMediaPickerService.OnMediaPickedCompleted += MultiMediaPickerService_OnMediaPickedCompleted;

                }
                else if (deviceOS.isUWP)
                {
                    isUWP = true;
                }
            }
            catch (Exception e)
            {
            }

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
    
            // AddImages receives a list of file paths published by App under "ImagesSelected", and
            // OnResumeApp runs on "OnResumeD". Both are removed again in OnDisappearing.
            MessagingCenter.Subscribe<App, List<string>>(this, "ImagesSelected", AddImages);
            MessagingCenter.Subscribe<App, string>(this, "OnResumeD", OnResumeApp);

            // Device.OnPlatform takes the iOS value first, so the top padding becomes 20 on iOS
            // and keeps its current value elsewhere.
            Padding = new Thickness(Padding.Left, Device.OnPlatform(20, Padding.Top, Padding.Top), Padding.Right, Padding.Bottom);

            Title = "Anwendung";
            Content = webView;

            webView.Navigating += WebView_Navigating;
            webView.Navigated += WebView_Navigated;

            webView.VerticalOptions = LayoutOptions.FillAndExpand;
            bool weiter = false;
            // The page loads only if URL, UserName and Password are all configured, or else if
            // Liznr and Conn.Rel are both positive.
            if (!string.IsNullOrEmpty(Konf.URL) && !string.IsNullOrEmpty(Konf.UserName) && !string.IsNullOrEmpty(Konf.Password))
            {
                weiter = true;
            }
            if (!weiter)
            {
                if (Konf.Liznr > 0 && Conn.Rel > 0)
                {
                    weiter = true;
                }
            }
            if (weiter)
            {
                // Even in the credentials case, the base URL comes from Conn.getUrl with Conn.Rel,
                // not directly from Konf.URL.
                bUrl = Conn.getUrl(SelroRo.Conn.Rel);

                webView.Source = new UrlWebViewSource
                {
                    Url = holUrl()
                };
            }
            else
            {
                // Without configuration a static notice is shown instead, and bUrl remains null.
                string html = "<html><head></head><body><h1>Der Webserver muss in den Einstellungen erst eingerichtet werden!</body></html>";

                webView.Source = new HtmlWebViewSource
                {
                    Html = html
                };
            }
        }

        
        /// <summary>
        /// Runs when App publishes "OnResumeD". If the server check fails, the page is closed. If
        /// more than 10 minutes have passed since the last navigation, the page is reloaded through
        /// the login URL with the previous path as ReturnUrl. Example: with bUrl "B", a lastUrl of
        /// "B/Orders/5" gives "/Orders/5"; "B/" gives "/" and then ""; a URL outside B gives "".
        /// </summary>
        async void OnResumeApp(App arg1, string arg2)
        {
            try
            {
                if (!await Conn.testConn(bUrl))
                {
                    // PopModalAsync is marshalled to the UI thread because this handler is async
                    // and may continue off it.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopModalAsync();
                    });
                    return;
                }
                if ((DateTime.Now - lConn).TotalMinutes > 10)
                {
                    string retPath = lastUrl ?? "";
                    if (retPath.StartsWith(bUrl))
                    {
                        retPath = retPath.Substring(bUrl.Length);
                        if (retPath == "/")
                        {
                            retPath = "";
                        }
                    }
                    else
                    {
                        retPath = "";
                    }
                    // Input is blocked until WebView_Navigated sees the reload finish and
                    // re-enables the view.
                    isRunning = true;
                    webView.IsEnabled = false;
                    webView.Source = new UrlWebViewSource
                    {
                        Url = holUrl(retPath)
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds bUrl + "/Account/GetLogin". Username and the md5.ComputeMD5 value of the password
        /// are added only when both are configured. ReturnUrl is added only in that case and only
        /// if retPath is not blank. Example: UserName "a b" with retPath "/x" gives
        /// "?Username=a+b&amp;Password=&lt;hash&gt;&amp;ReturnUrl=%2Fx". With the Liznr
        /// configuration and no credentials, the bare GetLogin URL is returned.
        /// </summary>
        private string holUrl(string retPath="")
        {

            string useUrl = string.Concat(bUrl, "/Account/GetLogin");
            if (!string.IsNullOrEmpty(SelroRo.Konf.UserName) && !string.IsNullOrEmpty(SelroRo.Konf.Password))
            {
                useUrl += "?Username=" + WebUtility.UrlEncode(SelroRo.Konf.UserName) + "&Password=" + md5.ComputeMD5(SelroRo.Konf.Password);
                if (!string.IsNullOrWhiteSpace(retPath))
                {
                    useUrl += "&ReturnUrl=" + WebUtility.UrlEncode(retPath);
                }

            }
            return useUrl;
        }

        /// <summary>
        /// iOS path for galerie. Each picked file that exists is read, deleted and uploaded in turn
        /// by SendImage. The overlay that galerie turned on is hidden once the loop has finished.
        /// </summary>
        async void MultiMediaPickerService_OnMediaPickedCompleted(object sender, IList<MediaFile> e)
        {
            try
            {
                foreach (var med in e)
                {
                    var path = med.Path;
                    if (fileSystem.FileExits(path))
                    {
                        await SendImage(path);
                    }
                }
                setOverlay(false);


            }
            catch (Exception es)
            {
                if (isAndroid)
                {
                    cusDialog?.showMessage(es.Message, "Meldung");
                }
                else
                {
                    await this.DisplayAlert("Meldung", es.Message, "OK");
                }
            }
        }

        /// <summary>
        /// Android answer to the dialog shown by Foto. Only a positive answer to dialog id 1 starts
        /// another capture, and Foto then asks again, which forms a loop until the user declines. A
        /// non-DialogArgs argument throws in the cast and is swallowed.
        /// </summary>
        async void cusDialog_answer(object sender, EventArgs e)
        {
            try
            {
                DialogArgs ea = (DialogArgs)e;

                if (ea.ret && ea.id == 1)
                {
                    //Weiteres Bild 
                    Foto();
                }
            }
            catch { }

        }

        /// <summary>
        /// While this page is still on the modal stack, for example when barcode has pushed a scan
        /// page above it, subscriptions are kept so results can still arrive. Only after it has
        /// been removed are all handlers detached.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (Navigation.ModalStack.Contains(this))
            {
                return;
            }
            if (multiMediaPickerService != null)
            {
                multiMediaPickerService.OnMediaPickedCompleted -= MultiMediaPickerService_OnMediaPickedCompleted;
            }
            if (cusDialog != null)
            {
                cusDialog.answer -= cusDialog_answer;
            }
            MessagingCenter.Unsubscribe<App, string>(this, "OnResumeD");
            MessagingCenter.Unsubscribe<App, List<string>>(this, "ImagesSelected");
        }

        /// <summary>
        /// Repeats the detaching done in OnDisappearing. On Android cusDialog is dereferenced
        /// without a null check, and the try block absorbs any exception from that.
        /// </summary>
        ~Webbrowser()
        {
            try
            {
                if (multiMediaPickerService != null)
                {
                    multiMediaPickerService.OnMediaPickedCompleted -= MultiMediaPickerService_OnMediaPickedCompleted;
                }
                if (isAndroid)
                {
                    cusDialog.answer -= cusDialog_answer;
                }
            }
            catch { }

            MessagingCenter.Unsubscribe<App, string>(this, "OnResumeD");
            MessagingCenter.Unsubscribe<App, List<string>>(this, "ImagesSelected");

        }

        /// <summary>
        /// Ends a resume reload started by OnResumeApp. A loaded URL containing /account/logout,
        /// checked case-insensitively, closes the page.
        /// </summary>
        void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            if (isRunning)
            {
                isRunning = false;
                webView.IsEnabled = true;
            }
            if (e.Url.ToLower().Contains("/account/logout"))
            {

                try
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopModalAsync();
                    });
                }
                catch { }
                return;

            }
        }

        /// <summary>
        /// Order matters here: javascript: URLs and non-http schemes pass through untouched and are
        /// not recorded. Next, login redirects close the page. Then exact pseudo-URLs are
        /// intercepted. Finally, foreign URLs are sent to the system browser. Only navigations that
        /// are not cancelled update lastUrl and lConn.
        /// </summary>
        async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            if (e.Url.StartsWith("javascript"))
            {
                return;
            }
            if (!e.Url.ToLower().StartsWith("http"))
            {
                return;
            }
            // Lowercase matching: holUrl's "/Account/GetLogin" becomes "/account/getlogin", which
            // does not contain "/account/login", so the app's own login URL is not caught here.
            if (e.Url.ToLower().Contains("/account/login"))
            {
                e.Cancel = true;
                await Navigation.PopModalAsync();
                return;
            }

            // Exact, case-sensitive matches including the trailing slash. The variants ending in
            // "e" pass einzel = true: Foto then skips the "another picture?" prompt, and galerie
            // picks a single photo on iOS.
            switch (e.Url)
            {
                case "http://camerae/":
                    e.Cancel = true;
                    Foto(true);
                    return;
                case "http://camera/":
                    e.Cancel = true;
                    Foto();
                    return;
                case "http://galeriee/":
                    e.Cancel = true;
                    galerie(true);
                    return;
                case "http://galerie/":
                    e.Cancel = true;
                    galerie();
                    return;
                case "http://cancel/":
                    e.Cancel = true;
                    await Navigation.PopModalAsync();
                    return;
                case "http://barcode/":
                    e.Cancel = true;
                    barcode();
                    return;
                default:
                    // Any http(s) URL that does not start with bUrl is cancelled and opened with
                    // Device.OpenUri. URLs under bUrl stay in the web view.
                    if (!e.Cancel)
                    {
                        if (!e.Url.StartsWith(bUrl))
                        {
                            e.Cancel = true;
                            try
                            {
                                Device.OpenUri(new Uri(e.Url));
                            }
                            catch (Exception es)
                            {
                                if (isAndroid)
                                {
                                    cusDialog?.showMessage(es.Message, "Meldung");
                                }
                                else
                                {
                                    await this.DisplayAlert("Meldung", es.Message, "OK");
                                }

                            }

                        }

                    }

                    break;


            }

            if (!e.Cancel)
            {
                try
                {
                    lastUrl = e.Url;
                    lConn = DateTime.Now;
                }
                catch { }
            }

        }

        /// <summary>
        /// Calls the page's own setOverlay function with 1 or 0. Exceptions from Eval are ignored,
        /// so the native side keeps running if the call fails.
        /// </summary>
        private void setOverlay(bool fl)
        {
            if (fl)
            {
                try
                {
                    webView.Eval("setOverlay(1);");
                } catch { }
                
            }
            else
            {
                try
                {
                    webView.Eval("setOverlay(0);");
                } catch { }

            }
        }

        /// <summary>
        /// Prepares a value for a single-quoted JavaScript string literal. Backslashes are doubled
        /// first so the escapes added afterwards are not doubled again. Example: a'b becomes a\'b,
        /// and a line break becomes \n. Null becomes "".
        /// </summary>
        private static string jsEscape(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// POSTs the raw image bytes to bUrl + "/Common/Foto". Success requires an OK status and a
        /// reply whose text before the last dot parses as a Guid, for example "&lt;guid&gt;.jpg".
        /// Only then is sendCameraDatei called with the full reply, and true is returned. A reply
        /// without a dot makes Substring throw, which is caught. Every failure shows the same
        /// message and returns false.
        /// </summary>
        private async Task<bool> sendHttp(ByteArrayContent content)
        {

            bool ret = false;
            try
            {
                string useUrl = string.Concat(bUrl, "/Common/Foto");

                var httpClient = new HttpClient();

                var response = await httpClient.PostAsync(useUrl, content);
                if (response.IsSuccessStatusCode)
                {
                    var s = await response.Content.ReadAsStringAsync();

                    // LastIndexOf removes only the final extension, so a name containing several
                    // dots keeps everything before the last one.
                    var dateiname = s.Substring(0, s.LastIndexOf("."));

                    Guid g;
                    if (System.Guid.TryParse(dateiname, out g))
                    {
                        webView.Eval("sendCameraDatei('" + jsEscape(s) + "')");
                        ret = true;
                    }

                }
            }
            catch (Exception e) { }
            if (!ret)
            {
                if (isAndroid)
                {
                    cusDialog?.showMessage("Das Bild konnte nicht übertragen werden!", "Meldung");
                }
                else
                {
                    await this.DisplayAlert("Meldung", "Das Bild konnte nicht übertragen werden!", "OK");
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the same availability and permission checks and cached flags as Foto; any exception
        /// during the checks just returns. iOS uses ScanN, whose result goes to Page_Ready. Other
        /// platforms use Scan, whose handler closes the scanner and passes the text to the page's
        /// sendBarcode.
        /// </summary>
        async void barcode()
        {
            try
            {
                if (!permCheckedCamAvail)
                {
                    if (!MediaPicker.IsCaptureSupported)
                    {
                        if (isAndroid)
                        {
                            cusDialog?.showMessage("Keine Kamera vorhanden", "Keine Kamera");
                        }
                        else
                        {
                            await this.DisplayAlert("Keine Kamera", "Keine Kamera vorhanden!", "OK");
                        }

                        return;
                    }
                    permCheckedCamAvail = true;
                }
                if (!permCheckedCam || !permCheckedStor)
                {
                    var camstatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                    var storestatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();


                    if (camstatus != PermissionStatus.Granted)
                    {
                        camstatus = await Permissions.RequestAsync<Permissions.Camera>();
                    }


                    // From Android version 13 on, storage-write is treated as granted and not
                    // requested, so only the camera permission decides.
                    if (isAndroid && AndroidVersion > 12)
                    {
                        storestatus = PermissionStatus.Granted;
                    }

                    if (storestatus != PermissionStatus.Granted)
                    {
                        storestatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    }



                    if (camstatus != PermissionStatus.Granted || storestatus != PermissionStatus.Granted)
                    {
                        if (isAndroid)
                        {
                            cusDialog?.showMessage("Die Kamera-Berechtigung fehlt!", "Meldung");
                        }
                        else
                        {
                            await this.DisplayAlert("Meldung", "Die Kamera-Berechtigung fehlt!", "OK");
                        }

                        return;

                    }
                    // Both flags are set together, so after one full success neither permission is
                    // checked again.
                    permCheckedCam = true;
                    permCheckedStor = true;
                }
            }
            catch
            {
                return;
            }

            if (this.deviceOS.isiOS)
            {
                var scanpage = new ScanN();
                scanpage.result += Page_Ready;
                await Navigation.PushModalAsync(scanpage);
            }
            else
            {
                var scanpage = new Scan();
                scanpage.ScanResultEvent += (string s) =>
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {

                        // The scan page is popped before Eval so the result is delivered to the
                        // web view once it is back in front.
                        await Navigation.PopModalAsync();
                        webView.Eval("sendBarcode('" + jsEscape(s) + "')");
                    });


                };
                await Navigation.PushModalAsync(scanpage);
            }

        }

        /// <summary>
        /// Result handler for ScanN. The scanner is always closed, but a blank result is not
        /// forwarded to the page.
        /// </summary>
        void Page_Ready(object sender, string e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {


                await Navigation.PopModalAsync();
                if (!string.IsNullOrWhiteSpace(e))
                {
                    webView.Eval("sendBarcode('" + jsEscape(e) + "')");
                }

            });


        }

        

        /// <summary>
        /// Three platform paths. UWP picks one photo directly and uploads it. iOS opens the
        /// multi-media picker, and the upload happens later in
        /// MultiMediaPickerService_OnMediaPickedCompleted. Other platforms call service.OpenGallery
        /// and turn on no overlay here.
        /// </summary>
        async void galerie(bool einzel = false)
        {
            if (this.deviceOS.isUWP)
            {
                setOverlay(true);

                var status = await Permissions.CheckStatusAsync<Permissions.Photos>();

                var storestatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();


                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.Photos>();
                }

                if (storestatus != PermissionStatus.Granted)
                {
                    storestatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                }

                // If storage-write is not granted, storage-read is requested as a fallback. The
                // result overwrites storestatus.
                if (storestatus != PermissionStatus.Granted)
                {
                    storestatus = await Permissions.RequestAsync<Permissions.StorageRead>();
                }

                // Aborts only when both Photos and storage are denied. Example: Photos denied but
                // storage-read granted still continues to the picker.
                if (status != PermissionStatus.Granted && storestatus != PermissionStatus.Granted)
                {
                    setOverlay(false);
                    return;
                }
                // Picks a single photo whatever einzel says.
                var file = await MediaPicker.PickPhotoAsync();

                if (file == null)
                {
                    setOverlay(false);
                    return;
                }
                try
                {
                    var stream = await file.OpenReadAsync();
                    var imageAsBytes = new BinaryReader(stream).ReadBytes((int)stream.Length);
                    stream.Dispose();
                    var content = new ByteArrayContent(imageAsBytes);
                    await sendHttp(content);

                }
                catch (Exception e)
                {
                    if (isAndroid)
                    {
                        cusDialog?.showMessage(e.Message, "Meldung");
                    }
                    else
                    {
                        await this.DisplayAlert("Meldung", e.Message, "OK");
                    }

                }

                setOverlay(false);

            }
            else if (this.deviceOS.isiOS)
            {
                setOverlay(true);
                // Checks IsCaptureSupported, meaning camera capture, before picking from the
                // gallery. Without it the method returns silently.
                if (!MediaPicker.IsCaptureSupported)
                {
                    setOverlay(false);
                    return;
                }


                var status = await Permissions.CheckStatusAsync<Permissions.Photos>();


                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.Photos>();
                }


                if (status != PermissionStatus.Granted)
                {
                    setOverlay(false);
                    if (isAndroid)
                    {
                        cusDialog?.showMessage("Die Fotogalerie-Berechtigung fehlt!", "Meldung");
                    }
                    else
                    {
                        await this.DisplayAlert("Meldung", "Die Fotogalerie-Berechtigung fehlt!", "OK");
                    }

                    return;

                }
                if (einzel)
                {
                    await multiMediaPickerService.PickPhotoAsync();

                }
                else
                {
                    await multiMediaPickerService.PickPhotosAsync();

                }


            }
            else
            {
                await service.OpenGallery(einzel);
            }

        }

        /// <summary>
        /// The overlay is shown for the whole capture. The sequence is: camera availability,
        /// permissions, capture, upload of the file bytes, deletion of the temporary file, and
        /// then, unless einzel, the "another picture?" question. On Android the answer arrives
        /// later in cusDialog_answer, so weiteres stays false there. Elsewhere DisplayAlert returns
        /// the answer directly, and a "Ja" starts Foto again.
        /// </summary>
        async void Foto(bool einzel=false)
        {
            setOverlay(true);
            bool weiteres = false;
            try
            {
                if (!permCheckedCamAvail)
                {
                    if (!MediaPicker.IsCaptureSupported)
                    {
                        setOverlay(false);
                        if(isAndroid)
                        {
                            cusDialog?.showMessage("Keine Kamera vorhanden", "Keine Kamera");
                        } else
                        {
                            await this.DisplayAlert("Keine Kamera", "Keine Kamera vorhanden!", "OK");
                        }

                        return;
                    }
                    permCheckedCamAvail = true;
                }
                if (!permCheckedCam || !permCheckedStor)
                {
                    var camstatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                    var storestatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();


                    if (camstatus != PermissionStatus.Granted)
                    {
                        camstatus = await Permissions.RequestAsync<Permissions.Camera>();
                    }


                    if (isAndroid && AndroidVersion > 12)
                    {
                        storestatus = PermissionStatus.Granted;
                    }

                    if (storestatus != PermissionStatus.Granted)
                    {
                        storestatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                    }



                    if (camstatus != PermissionStatus.Granted || storestatus != PermissionStatus.Granted)
                    {
                        setOverlay(false);
                        if (isAndroid)
                        {
                            cusDialog?.showMessage("Die Kamera-Berechtigung fehlt!", "Meldung");
                        }
                        else
                        {
                            await this.DisplayAlert("Meldung", "Die Kamera-Berechtigung fehlt!", "OK");
                        }

                        return;

                    }
                    permCheckedCam = true;
                    permCheckedStor = true;
                }

                if (this.isAndroid)
                {
                    await Task.Delay(500);
                }

                var file = await MediaPicker.CapturePhotoAsync();

                // A null result from CapturePhotoAsync ends the capture with the overlay hidden
                // and nothing uploaded.
                if (file == null)
                {
                    setOverlay(false);
                    return;
                }
                // The file is uploaded whether or not sendHttp succeeds, and the temporary file is
                // deleted afterwards in either case. Deletion errors are ignored.
                var content = new ByteArrayContent(fileSystem.ReadAllByteS(file.FullPath));
                await sendHttp(content);

                try
                {
                    fileSystem.DeleteFile(file.FullPath);
                } catch { }
                if (!einzel)
                {
                    if (isAndroid)
                    {
                        setOverlay(false);
                        // The overlay is hidden and a short pause taken before the dialog opens.
                        // Id 1 is the id that cusDialog_answer checks for.
                        await Task.Delay(500);
                        this.cusDialog.showDialog("Ein weiteres Bild erfassen?", "Kamera", 1);

                    }
                    else
                    {
                        weiteres = await this.DisplayAlert("Kamera", "Ein weiteres Bild erfassen?", "Ja", "Nein");

                    }
                }

            }
            catch (Exception e)
            {
                setOverlay(false);
                if (isAndroid)
                {
                    // On Android a blank exception message produces no dialog.
                    if (!string.IsNullOrWhiteSpace(e.Message))
                    {
                        cusDialog?.showMessage(e.Message, "Meldung");
                    }
                } else
                {
                    await this.DisplayAlert("Meldung", e.Message, "OK");
                }


            }
            // A new capture (which shows the overlay again) or the final hiding of the overlay
            // happens here, after the catch block, so it also runs after a handled error.
            if (weiteres)
            {
                Foto();
            } else
            {
                setOverlay(false);
            }

            return;
        }

        /// <summary>
        /// Handles paths published under "ImagesSelected". Duplicates are removed while keeping
        /// first-seen order, for example ["a","b","a"] becomes ["a","b"]. On Android each file is
        /// read and uploaded directly, and afterwards service.ClearFiles receives the original,
        /// undeduplicated list. Elsewhere only existing files are sent, through SendImage. An
        /// exception stops the remaining files, but the overlay is still hidden.
        /// </summary>
        async void AddImages(App s, List<string> images)
        {
          
            setOverlay(true);

            List<string> pfade = new List<string>();
            foreach (string fpath in images)
            {
                if (!pfade.Contains(fpath))
                {
                    pfade.Add(fpath);
                }
            }

            lSend = DateTime.Now;

            try
            {
                foreach (string pfad in pfade)
                {
                    if (isAndroid)
                    {
                        var imageAsBytes = fileSystem.ReadAllByteS(pfad);

                        var content = new ByteArrayContent(imageAsBytes);

                        if (await sendHttp(content))
                        {
                            continue;
                        }
                    }
                    else if (fileSystem.FileExits(pfad))
                    {
                        await SendImage(pfad);
                    }


                }
            }
            catch (Exception e) {
                if (isAndroid)
                {
                    cusDialog?.showMessage(e.Message, "Meldung");
                }
                else
                {
                    await this.DisplayAlert("Meldung", e.Message, "OK");
                }
            }
            if (isAndroid)
            {
                try { 
                service?.ClearFiles(images);
                } catch { }
            }

            setOverlay(false);
        }

        /// <summary>
        /// Reads the whole file, then deletes it before uploading, so the local file is gone even
        /// if sendHttp then fails. Deletion errors are ignored, while read errors propagate to the
        /// caller.
        /// </summary>
        async Task<bool> SendImage(string pfad)
        {
            
            var imageAsBytes = fileSystem.ReadAllByteS(pfad);

            try
            {
                fileSystem.DeleteFile(pfad);
            }
            catch (Exception e) { }
            var content = new ByteArrayContent(imageAsBytes);

            return await sendHttp(content);
        }

    }
}
