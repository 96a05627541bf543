/*
 * One card template is built in the constructor and returned for every item, so all cards look
 * alike. Text and frame colours are read from AppColors when each card is created, so a later
 * colour change reaches only cards created after it.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>Carousel card: icon, caption and details of a ListItem; a tap runs command(id).</summary>
    public class CarouselTemplateSelector : DataTemplateSelector
    {
        readonly DataTemplate karte;

        public CarouselTemplateSelector(ICommand command, int height)
        {
            // The factory runs once for each card created, so every card gets its own views and
            // its own tap recognizer that shares the one command.
            karte = new DataTemplate(() =>
            {
                var icon = new Image { Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.FillAndExpand };
                icon.SetBinding(Image.SourceProperty, "icon");
                var caption = new Label { FontAttributes = FontAttributes.Bold, TextColor = AppColors.Text };
                caption.SetBinding(Label.TextProperty, "caption");
                var details = new Label { FontSize = 12, TextColor = AppColors.Text };
                details.SetBinding(Label.TextProperty, "details");
                // height sets every card's height. The margin of 5 lies outside that height,
                // around the card.
                var frame = new Frame { HeightRequest = height, Padding = 8, Margin = 5, BackgroundColor = AppColors.Back };
                frame.Content = new StackLayout { Children = { icon, caption, details } };
                var tap = new TapGestureRecognizer { Command = command };
                // The command receives the item's id string, not the item itself.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
                frame.GestureRecognizers.Add(tap);
                return frame;
            });
        }

        /// <summary>
        /// The item and container are ignored; every item gets the same card.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return karte;
        }
    }
}
