// Part of the phone stand-in: the renderers. It shows the current page as text when the app is
// idle, numbers what takes input, reads the person's commands and plays the web view's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Controls;
using Xamarin.Forms.Internals;

namespace Phone
{
    public static class Screen
    {
        class Browser
        {
            public WebViewSource Loaded;
            public string Url, Text = "";
        }

        static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        static readonly Dictionary<WebView, Browser> browsers = new Dictionary<WebView, Browser>();
        static readonly HashSet<QrScannerView> scanned = new HashSet<QrScannerView>();
        static List<View> inputs = new List<View>();
        static Page shown;

        /// <summary>
        /// Shows the page and reads commands until quit or the end of input.
        /// </summary>
        public static void Run()
        {
            shown = null;
            while (true)
            {
                MainLoop.Current.RunUntilIdle();
                Page page = Current();
                if (page != shown)
                {
                    shown?.SendDisappearing();
                    shown = page;
                    page.IsPlatformEnabled = true;
                    page.SendAppearing();
                    continue;
                }
                if (Prepare(page))
                    continue;
                inputs = new List<View>();
                Console.WriteLine();
                Console.WriteLine("=== " + page.Title + " ===");
                // Only a ContentPage's content is listed; any other page kind, such as a
                // TabbedPage that a platform would render with its tabs, shows just its title.
                Show(page is ContentPage content ? content.Content : null);
                Console.Write("> ");
                string line = Console.In.ReadLine()?.Trim();
                if (Console.IsInputRedirected)
                    Console.WriteLine(line);
                if (line == null || line == "quit")
                    return;
                MainLoop.Current.Post(_ => Command(line), null);
            }
        }

        static Page Current()
        {
            var modals = Application.Current.MainPage.Navigation.ModalStack;
            Page page = modals.Count > 0 ? modals.Last() : Application.Current.MainPage;
            while (true)
            {
                if (page is MasterDetailPage master)
                    page = master.IsPresented ? master.Master : master.Detail;
                else if (page is NavigationPage navigation)
                    page = navigation.CurrentPage;
                else
                    return page;
            }
        }

        static IEnumerable<View> Children(View view)
        {
            if (view is ContentView content)
                return new[] { content.Content };
            if (view is ScrollView scroll)
                return new[] { scroll.Content };
            if (view is Grid grid)
                return grid.Children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn);
            if (view is Layout<View> layout)
                return layout.Children;
            return new View[0];
        }

        static IEnumerable<View> Views(View view)
        {
            if (view == null || !view.IsVisible)
                return new View[0];
            return new[] { view }.Concat(Children(view).SelectMany(Views));
        }

        /// <summary>
        /// Loads a web view's new source and lets a scanning QrScannerView scan; true when it did.
        /// </summary>
        static bool Prepare(Page page)
        {
            foreach (View view in Views((page as ContentPage)?.Content))
            {
                if (view is WebView web)
                {
                    if (!browsers.TryGetValue(web, out var browser))
                    {
                        browsers[web] = browser = new Browser();
                        // Scripts passed to Eval are only printed; a Xamarin.Forms WebView runs
                        // them in the loaded page, so no function of the page ever runs here.
                        web.EvalRequested += (s, e) => Console.WriteLine("JS: " + e.Script);
                    }
                    // A page reloads only when Source becomes another object; changing Url on the
                    // same UrlWebViewSource, which makes a Xamarin.Forms WebView load again, goes
                    // unnoticed.
                    if (web.Source == browser.Loaded)
                        continue;
                    browser.Loaded = web.Source;
                    if (web.Source is HtmlWebViewSource html)
                    {
                        browser.Url = null;
                        // Nothing is rendered: HTML sources keep their tag-stripped text, and
                        // fetched pages keep their raw markup, from which ShowWeb picks the title
                        // and links by regular expressions.
                        browser.Text = Regex.Replace(html.Html, "<[^>]*>", " ").Trim();
                    }
                    else if (web.Source is UrlWebViewSource url)
                        Navigate(web, browser, url.Url);
                    return true;
                }
                if (view is QrScannerView scanner && scanner.IsScanning && scanned.Add(scanner))
                {
                    string code = Person.Ask("Scanner: Code (leer = kein Code)");
                    if (code != "")
                        scanner.Result?.Execute(code);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Raises Navigating, fetches the page unless cancelled (a redirect is a new navigation)
        /// and raises Navigated.
        /// </summary>
        static async void Navigate(WebView web, Browser browser, string url)
        {
            while (true)
            {
                var source = new UrlWebViewSource { Url = url };
                var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
                web.SendNavigating(navigating);
                if (navigating.Cancel)
                    return;
                Console.WriteLine("Lädt " + url);
                HttpResponseMessage response;
                try
                {
                    response = await http.GetAsync(url);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Webseite nicht erreichbar: " + e.Message);
                    web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Failure));
                    return;
                }
                if ((int)response.StatusCode / 100 == 3 && response.Headers.Location != null)
                {
                    url = new Uri(new Uri(url), response.Headers.Location).ToString();
                    continue;
                }
                browser.Url = url;
                browser.Text = await response.Content.ReadAsStringAsync();
                web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Success));
                return;
            }
        }

        static void Show(View root)
        {
            foreach (View view in Views(root))
            {
                if (view is Label label && !string.IsNullOrEmpty(label.Text))
                    Console.WriteLine(label.Text);
                else if (view is Entry entry)
                    Console.WriteLine(Number(entry) + entry.Placeholder + ": " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text));
                else if (view is Button button)
                    Console.WriteLine(Number(button) + "<" + button.Text + ">" + (button.IsEnabled ? "" : " (gesperrt)") + (button.BackgroundColor == Color.Default ? "" : " (Farbe " + ColorName(button.BackgroundColor) + ")"));
                else if (view is Switch toggle)
                    Console.WriteLine(Number(toggle) + "Schalter: " + (toggle.IsToggled ? "an" : "aus"));
                else if (view is Picker picker)
                {
                    Console.WriteLine(Number(picker) + picker.Title + ": " + (picker.SelectedIndex < 0 ? "(keine Auswahl)" : picker.Items[picker.SelectedIndex].Replace('\t', ' ')));
                    foreach (string item in picker.Items)
                        Console.WriteLine("    - " + item.Replace('\t', ' '));
                }
                else if (view is ActivityIndicator indicator && indicator.IsRunning)
                    Console.WriteLine("(bitte warten ...)");
                else if (view is QrScannerView scanner && scanner.IsScanning)
                    Console.WriteLine("(Kamera scannt)");
                else if (view is ListView list)
                {
                    int k = 0;
                    foreach (object item in list.ItemsSource)
                    {
                        // Only templates whose cells are TextCell, ImageCell among them, can be
                        // shown; a ViewCell template, which Xamarin.Forms renders, fails this
                        // cast.
                        var cell = (TextCell)list.ItemTemplate.CreateContent();
                        cell.BindingContext = item;
                        Console.WriteLine("menu " + ++k + ": " + cell.Text);
                    }
                }
                else if (view is WebView web && browsers.TryGetValue(web, out var browser))
                    ShowWeb(browser);
            }
        }

        static void ShowWeb(Browser browser)
        {
            if (browser.Url == null)
            {
                Console.WriteLine("Webseite: " + browser.Text);
                return;
            }
            Console.WriteLine("Webseite " + browser.Url);
            Console.WriteLine("Titel: " + Regex.Match(browser.Text, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value);
            foreach (Match link in Regex.Matches(browser.Text, "<a [^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline))
                Console.WriteLine("  Link: " + WebUtility.HtmlDecode(link.Groups[2].Value) + " -> " + WebUtility.HtmlDecode(link.Groups[1].Value));
        }

        static string Number(View view)
        {
            inputs.Add(view);
            return "[" + inputs.Count + "] ";
        }

        static string ColorName(Color color)
        {
            var known = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.FieldType == typeof(Color) && (Color)f.GetValue(null) == color);
            return known?.Name.ToLowerInvariant() ?? color.ToHex();
        }

        static async void Command(string line)
        {
            string[] parts = line.Split(' ', 2);
            var app = Application.Current;
            var master = app.MainPage as MasterDetailPage;
            if (int.TryParse(parts[0], out int n) && n >= 1 && n <= inputs.Count)
            {
                View view = inputs[n - 1];
                if (!view.IsEnabled)
                    Console.WriteLine("Gesperrt.");
                else if (view is Button button)
                    ((IButtonController)button).SendClicked();
                else if (view is Switch toggle)
                    toggle.IsToggled = !toggle.IsToggled;
                else if (view is Entry entry)
                    entry.Text = parts.Length > 1 ? parts[1] : "";
                else if (view is Picker picker && parts.Length > 1)
                    picker.SelectedIndex = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => i == parts[1] || i.StartsWith(parts[1])));
            }
            else if (parts[0] == "menu" && master != null)
            {
                if (parts.Length == 1)
                    master.IsPresented = true;
                else
                {
                    var list = Views(((ContentPage)master.Master).Content).OfType<ListView>().First();
                    list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(int.Parse(parts[1]) - 1);
                }
            }
            else if (parts[0] == "link" && parts.Length > 1 && shown is ContentPage page && page.Content is WebView web)
            {
                var browser = browsers[web];
                Navigate(web, browser, browser.Url == null ? parts[1] : new Uri(new Uri(browser.Url), parts[1]).ToString());
            }
            else if (parts[0] == "back")
            {
                var modals = app.MainPage.Navigation.ModalStack;
                if (modals.Count > 0)
                {
                    if (!modals.Last().SendBackButtonPressed())
                        await app.MainPage.Navigation.PopModalAsync();
                }
                else if (master != null && master.IsPresented)
                    master.IsPresented = false;
                else
                    app.MainPage.SendBackButtonPressed();
            }
            else if (parts[0] == "resume")
            {
                app.SendSleep();
                app.SendResume();
            }
            else
                Console.WriteLine("Befehle: <n> | <n> <text> | menu [k] | link <url> | back | resume | quit");
        }

        public static void Alert(AlertArguments alert)
        {
            Console.WriteLine("Meldung " + alert.Title + ": " + alert.Message);
            // Without an Accept button nothing is asked and the result is false at once, where a
            // platform shows the alert and waits for it to be dismissed.
            alert.SetResult(alert.Accept != null && Person.Ask(alert.Accept + "/" + alert.Cancel + " (j/n)") == "j");
        }
    }
}
