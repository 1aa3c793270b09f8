// The phone stand-in: it does what a platform head and its renderers do on a phone, on a text
// console. `dotnet run --project stubs/Phone [-- android|ios|uwp [major version]]`.
using System;
using SelroRo;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Start(args);
            try
            {
                var app = new App();
                Application.Current = app;
                app.SendStart();
                Screen.Run();
            }
            catch (Exception e)
            {
                Console.WriteLine("App abgestürzt: " + e);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Sets the platform from the arguments (default android 13); the calling thread becomes the UI thread.
        /// </summary>
        public static void Start(params string[] args)
        {
            Platform.Os = args.Length > 0 ? args[0].ToLowerInvariant() : "android";
            Xamarin.Essentials.DeviceInfo.Version = new Version(args.Length > 1 ? int.Parse(args[1]) : 13, 0);
            Device.PlatformServices = new Platform();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(typeof(Screen), Page.AlertSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Screen), Page.AlertSignalName, (page, alert) => Screen.Alert(alert));
            MainLoop.Current.Attach();
        }
    }
}
