/*
 * Picks a cell template for each chat row from ChatItem.Typ. All five templates go through
 * Vorlage, which wraps the view in a ViewCell and adds a tap that runs the one shared command with
 * the row's id. An empty or unknown Typ, a null item or an item that is not a ChatItem all fall to
 * the date template. Bubble backgrounds bind to the item's Color, while text colours come from
 * AppColors when the cell is built.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>Chat rows by Typ: "" date, "l"/"r" bubble, "i" picture, "b" button; a tap runs command(id).</summary>
    public class ChatTemplateSelector : DataTemplateSelector
    {
        readonly DataTemplate datum, links, rechts, bild, knopf;

        public ChatTemplateSelector(ICommand command)
        {
            datum = Vorlage(command, () =>
            {
                var label = new Label { FontSize = 12, HorizontalOptions = LayoutOptions.Center, TextColor = AppColors.Text, Margin = new Thickness(0, 5) };
                label.SetBinding(Label.FormattedTextProperty, "Text");
                return label;
            });
            links = Vorlage(command, () => Blase(false));
            rechts = Vorlage(command, () => Blase(true));
            bild = Vorlage(command, () =>
            {
                // The item's own Image (its tap opens the full picture) is the content.
                var view = new ContentView { Padding = new Thickness(40, 3, 5, 3) };
                view.SetBinding(ContentView.ContentProperty, "Image");
                return view;
            });
            // The button runs the item's own Command; Vorlage adds the shared tap to the button as
            // well.
            knopf = Vorlage(command, () =>
            {
                var button = new Button { HorizontalOptions = LayoutOptions.Center };
                button.SetBinding(Button.TextProperty, "ButtonText");
                button.SetBinding(Button.CommandProperty, "Command");
                return button;
            });
        }

        /// <summary>
        /// true aligns the bubble to the end and leaves a 40 margin on the left; false aligns it to
        /// the start with 40 on the right. Either way, the opposite side stays free.
        /// </summary>
        static View Blase(bool rechts)
        {
            var label = new Label { TextColor = AppColors.ChatText };
            label.SetBinding(Label.FormattedTextProperty, "Text");
            var frame = new Frame { Content = label, Padding = 8, CornerRadius = 10, HasShadow = false };
            frame.HorizontalOptions = rechts ? LayoutOptions.End : LayoutOptions.Start;
            frame.Margin = rechts ? new Thickness(40, 3, 5, 3) : new Thickness(5, 3, 40, 3);
            frame.SetBinding(VisualElement.BackgroundColorProperty, "Color");
            return frame;
        }

        /// <summary>
        /// erzeugen is called inside the template factory, so every cell gets new views rather than
        /// sharing one.
        /// </summary>
        static DataTemplate Vorlage(ICommand command, Func<View> erzeugen)
        {
            return new DataTemplate(() =>
            {
                var view = erzeugen();
                var tap = new TapGestureRecognizer { Command = command };
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
                view.GestureRecognizers.Add(tap);
                return new ViewCell { View = view };
            });
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // A non-ChatItem gives null through the as-cast; that null, an empty Typ and any other
            // value all return the date template.
            switch ((item as ChatItem)?.Typ)
            {
                case "l": return links;
                case "r": return rechts;
                case "i": return bild;
                case "b": return knopf;
                default: return datum;
            }
        }
    }
}
