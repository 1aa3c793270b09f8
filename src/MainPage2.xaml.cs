/*
 * Shows an empty page and immediately asks the platform camera provider for a picture, reporting
 * the image bytes through MyEvent on success or raising MyEvent2 if anything throws. Handlers
 * attached after construction only see the result if the capture has not already completed.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SelroRo
{
    public class MainPage2 : ContentPage
    {

        public delegate void MyDel(byte[] bytes);
        public event MyDel MyEvent;

        public delegate void MyDel2();
        public event MyDel2 MyEvent2;


        public MainPage2()
        {
            Content = new StackLayout { };
            foto();
        }

        async void foto()
        {
            try
            {
                var r = await DependencyService.Get<SelroRo.Common.ICameraProvider>().TakePictureAsync("");
                MyEvent?.Invoke(r.bytes);
            }
            catch
            {
                MyEvent2?.Invoke();
            }
        }

    }
}
