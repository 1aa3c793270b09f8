/*
 * Xamarin.Forms page whose cancel button reports through the public result handler; the view model
 * receives the page itself.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelroRo.Pages { 
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ScanN : ContentPage
{
	public EventHandler<string> result;
	public ScanN ()
	{
		InitializeComponent ();
		BindingContext = new QrPageViewModel (this);
		BTAbbruch.Clicked +=BTAbbruch_Clicked;
	}
	

   void BTAbbruch_Clicked(object sender,EventArgs e){
		// Cancelling passes a null string and does nothing when no handler is attached.
		result?.Invoke(sender,null);
	}
}
}
