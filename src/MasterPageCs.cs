/*
 * Builds a menu page whose one entry, bound into an ImageCell by Title and IconSource, names Start
 * as its TargetType. The class reacts to no selection; listView is public, and whatever code holds
 * it must act on the chosen entry.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace SelroRo
{
    public class MasterPageCs : ContentPage
    {
        public ListView listView;

        public MasterPageCs()
        {
            var masterPageItems = new List<MasterPageItem>();
            masterPageItems.Add(new MasterPageItem
            {
                Title = "Einstellungen",
                IconSource = "todo.png",
                TargetType = typeof(Start)
            });

            listView = new ListView
            {
                ItemsSource = masterPageItems,
                ItemTemplate = new DataTemplate(() =>
                {
                    var imageCell = new ImageCell();
                    // TextCell.TextProperty applies here because ImageCell derives from TextCell.
                    imageCell.SetBinding(TextCell.TextProperty, "Title");
                    imageCell.SetBinding(ImageCell.ImageSourceProperty, "IconSource");
                    return imageCell;
                }),
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            Title = "Menü";
            Content = new StackLayout
            {
                Children = { listView }
            };
        }
    }
}
