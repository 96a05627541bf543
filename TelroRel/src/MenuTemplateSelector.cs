/*
 * Chooses a row template from MenuItem.action: "-" gives a thin line, "#" a bold caption with no
 * icon, and anything else an icon row. A null action and an item that is not a MenuItem also get
 * the icon row. Heading and entry rows both come from Zeile, with a badge bound to "badge" and a
 * background bound to "selectedcolor". Because MenuItem notifies on selectedcolor, the highlight
 * of a row already shown follows changes to it.
 */
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>Flyout menu rows: "-" separator line, "#" heading, else icon, caption and badge.</summary>
    public class MenuTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template is built once per selector. The line colour is read from AppColors when
        /// each cell is created, not when the selector is.
        /// </summary>
        readonly DataTemplate trenner = new DataTemplate(() => new ViewCell
        {
            View = new BoxView { HeightRequest = 1, Margin = new Thickness(10, 5), BackgroundColor = AppColors.MenuText }
        });
        readonly DataTemplate ueberschrift = new DataTemplate(() => Zeile(true));
        readonly DataTemplate eintrag = new DataTemplate(() => Zeile(false));

        static ViewCell Zeile(bool fett)
        {
            var caption = new Label { TextColor = AppColors.MenuText, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand };
            if (fett)
                caption.FontAttributes = FontAttributes.Bold;
            caption.SetBinding(Label.TextProperty, "caption");
            var row = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(10, 8) };
            row.SetBinding(VisualElement.BackgroundColorProperty, "selectedcolor");
            if (!fett)
            {
                var icon = new Image { WidthRequest = 24, HeightRequest = 24, VerticalOptions = LayoutOptions.Center };
                icon.SetBinding(Image.SourceProperty, "icon");
                row.Children.Add(icon);
            }
            row.Children.Add(caption);
            // Size 20, font size 10; the badge stays hidden while the item's badge is null or
            // empty.
            var badge = new Badge(20, 10, AppColors.BadgeColor);
            badge.SetBinding(Badge.TextProperty, "badge");
            row.Children.Add(badge);
            return new ViewCell { View = row };
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var action = (item as MenuItem)?.action;
            return action == "-" ? trenner : action == "#" ? ueberschrift : eintrag;
        }
    }
}
