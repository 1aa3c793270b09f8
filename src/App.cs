using Xamarin.Forms;

namespace SelroRo
{
    /// <summary>
    /// The class the platform starts; on resume it tells an open Webbrowser through "OnResumeD".
    /// </summary>
    public class App : Application
    {
        public App()
        {
            MainPage = new MainPageCs();
        }

        protected override void OnResume()
        {
            MessagingCenter.Send(this, "OnResumeD", "");
        }
    }
}
