// Part of the phone stand-in: what a platform head gives Xamarin.Forms, here for a text screen.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

[assembly: Dependency(typeof(Phone.Platform))]

namespace Phone
{
    public class Platform : IPlatformServices, ISystemResourcesProvider
    {
        /// <summary>android, ios or uwp, from the phone's argument.</summary>
        public static string Os = "android";

        public string RuntimePlatform => Os == "ios" ? Device.iOS : Os == "uwp" ? Device.UWP : Device.Android;

        public bool IsInvokeRequired => Thread.CurrentThread != MainLoop.Current.Thread;

        public void BeginInvokeOnMainThread(Action action) => MainLoop.Current.Post(_ => action(), null);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Task.Delay(interval).ContinueWith(_ => BeginInvokeOnMainThread(() =>
            {
                if (callback())
                    StartTimer(interval, callback);
            }));
        }

        public void OpenUriAction(Uri uri) => Console.WriteLine("Extern geöffnet: " + uri);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Every named font size is 14 here, where a platform gives each NamedSize its own size;
        /// every view also measures 100 by 20, whatever its content.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Xamarin.Forms animations need a ticker, and creating one throws here.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();

        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void QuitApplication() { }
    }
}
