/*
 * Frame with a label inside, shown in a fixed circle. Text set directly or through a binding runs
 * the change callback. That callback copies the text into the label and switches visibility, so
 * the label and IsVisible always follow Text together.
 */
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>Round coloured count; hidden while its text is null or "".</summary>
    public class Badge : Frame
    {
        /// <summary>
        /// The callback runs only when the new value differs from the old one. Setting null again
        /// leaves the badge as it is.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(Badge), null,
            propertyChanged: (bindable, alt, neu) => ((Badge)bindable).Anzeigen());

        readonly Label label;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Badge(double size, double fontSize, Color color)
        {
            Content = label = new Label { FontSize = fontSize, TextColor = Color.White, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            Padding = new Thickness(0);
            HasShadow = false;
            // A corner radius of half the side turns the square frame into a circle; for example,
            // size 20 gives radius 10.
            CornerRadius = (float)(size / 2);
            BackgroundColor = color;
            HeightRequest = WidthRequest = size;
            HorizontalOptions = VerticalOptions = LayoutOptions.Center;
            // Starts hidden because the default Text is null and no callback has run yet.
            IsVisible = false;
        }

        void Anzeigen()
        {
            label.Text = Text;
            IsVisible = !string.IsNullOrEmpty(Text);
        }
    }
}
