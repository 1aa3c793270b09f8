using System.Windows.Input;

namespace Xamarin.Forms.Controls
{
    /// <summary>
    /// The camera view of ScanN; the platform's renderer scans while IsScanning and executes
    /// Result with the scanned text.
    /// </summary>
    public class QrScannerView : View
    {
        public static readonly BindableProperty ResultProperty = BindableProperty.Create(nameof(Result), typeof(ICommand), typeof(QrScannerView));

        public static readonly BindableProperty IsScanningProperty = BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(QrScannerView), false);

        public ICommand Result
        {
            get { return (ICommand)GetValue(ResultProperty); }
            set { SetValue(ResultProperty, value); }
        }

        public bool IsScanning
        {
            get { return (bool)GetValue(IsScanningProperty); }
            set { SetValue(IsScanningProperty, value); }
        }
    }
}
