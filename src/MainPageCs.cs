/*
 * Builds the app shell: a menu page beside a detail area that starts on Start inside a
 * NavigationPage and is replaced whenever a menu entry is chosen.
 */
using System;

using Xamarin.Forms;

namespace SelroRo
{
    public class MainPageCs : MasterDetailPage
    {
        MasterPageCs masterPage;

        public MainPageCs()
        {
            masterPage = new MasterPageCs();
            Master = masterPage;
            Detail = new NavigationPage(new SelroRo.Start());

            // The IconImageSource line below is applied only when the runtime platform is UWP.
            masterPage.listView.ItemSelected += OnItemSelected;
            if (Device.RuntimePlatform == "UWP")
            {
                Master.IconImageSource = "swap.png";
            }
        }

        /// <summary>
        /// Each selection creates a fresh page through Activator, so TargetType needs a public
        /// parameterless constructor. Clearing SelectedItem fires this handler again with null,
        /// which the null check ignores; clearing it also lets the same entry be chosen again.
        /// </summary>
        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as MasterPageItem;
            if (item != null)
            {
                Detail = new NavigationPage((Page)Activator.CreateInstance(item.TargetType));
                masterPage.listView.SelectedItem = null;
                IsPresented = false;
            }
        }
    }
}
