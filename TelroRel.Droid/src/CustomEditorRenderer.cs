/*
 * Draws ExtendedEditorControl as an Android multi-line editor at least five lines tall, with an
 * optional rounded black border and a colored hint. OnElementChanged saves the native background
 * once and applies the first settings. OnElementPropertyChanged then switches between the border
 * and that saved background whenever HasRoundedCorner changes.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics.Drawables;
using TelroRel.Droid;

[assembly: ExportRenderer(typeof(ExtendedEditorControl), typeof(CustomEditorRenderer))]
namespace TelroRel.Droid
{
    public class CustomEditorRenderer : EditorRenderer
    {
        /// <summary>
        /// Holds the native background from before any border replaced it. It is put back when
        /// HasRoundedCorner turns false.
        /// </summary>
        Drawable originalBackground;
        bool initial = true;
        public CustomEditorRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // The background is captured only once, so a later call after ApplyBorder never
                // stores the border as the original.
                if (initial)
                {
                    originalBackground = Control.Background;
                    initial = false;
                }
                Control.SetMinLines(5);
            }

            if (e.NewElement != null)
            {
                ExtendedEditorControl view = (ExtendedEditorControl)this.Element;

                if (view.HasRoundedCorner)
                {
                    ApplyBorder();
                }

                // A null or empty placeholder leaves the native hint and its color as they were.
                if (!string.IsNullOrEmpty(view.Placeholder))
                {
                    Control.Hint = view.Placeholder;
                    Control.SetHintTextColor(view.PlaceholderColor.ToAndroid());
                }

            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            var view = (ExtendedEditorControl)this.Element;

            if (ExtendedEditorControl.HasRoundedCornerProperty.PropertyName == e.PropertyName)
            {
                if (view.HasRoundedCorner)
                {
                    ApplyBorder();
                }
                else
                {
                    Control.Background = originalBackground;
                }
            }
        }

        private void ApplyBorder()
        {
            var shape = new GradientDrawable();
            // Radius 10 and stroke width 2 are pixel values, so the border looks thinner on denser
            // screens.
            shape.SetCornerRadius(10);
            shape.SetStroke(2, Color.Black.ToAndroid());

            Control.Background = shape;
        
        }
    }
}
