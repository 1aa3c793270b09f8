using Xamarin.Forms;

namespace SelroRo.Pages
{
    /// <summary>
    /// Asks the phone's scanner once it appears; ScanResultEvent gets the text, null when cancelled.
    /// </summary>
    public class Scan : ContentPage
    {
        public delegate void ScanResult(string text);
        public event ScanResult ScanResultEvent;

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            string text = await DependencyService.Get<Common.IScan>().ScanCode();
            ScanResultEvent?.Invoke(text);
        }
    }
}
