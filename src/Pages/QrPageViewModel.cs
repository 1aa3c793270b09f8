/*
 * Wraps the scan result in a command that first sets IsScanning to false and then passes the page
 * and text to page.result, if it is set.
 */
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace SelroRo.Pages
{
    /// <summary>
    /// Binds ScanN's scanner: a scanned text stops scanning and is handed to the page's result.
    /// </summary>
    public class QrPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts true, so scanning is on as soon as the view model exists.
        /// </summary>
        bool isScanning = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public QrPageViewModel(ScanN page)
        {
            ResultCommand = new Command<string>(text =>
            {
                IsScanning = false;
                page.result?.Invoke(page, text);
            });
        }

        public ICommand ResultCommand { get; }

        public bool IsScanning
        {
            get { return isScanning; }
            set
            {
                isScanning = value;
                // Raised on every set, even when the value does not change.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsScanning)));
            }
        }
    }
}
