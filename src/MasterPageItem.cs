/*
 * One menu entry; MainPageCs instantiates TargetType when it is selected.
 */
using System;
using Xamarin.Forms;

namespace SelroRo
{
    public class MasterPageItem
    {
        public string Title { get; set; }

        public ImageSource IconSource { get; set; }

        public Type TargetType { get; set; }
    }
}
