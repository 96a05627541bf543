/*
 * Tints TintedImage on Android by putting a SrcIn color filter on the native ImageView, and
 * removes the filter when TintColor is Transparent. The tint is applied when the element is
 * attached and again whenever TintColor or Source changes.
 */
using System;
using System.ComponentModel;
using Plugin.CurrentActivity;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using TelroRel.Droid;
using Android.Content.Res;
using Android.Content;
using Android.Widget;
using View = Android.Views.View;
using Android.Graphics;
using Java.IO;
using Android.Net;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Maps;

[assembly: ExportRenderer(typeof(TintedImage), typeof(TintedImageRenderer))]
namespace TelroRel.Droid
{
    public class TintedImageRenderer : ImageRenderer
    {
        public static void Init()
        {
        }

        public TintedImageRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            SetTint();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == TintedImage.TintColorProperty.PropertyName ||
                e.PropertyName == Image.SourceProperty.PropertyName)
                SetTint();
        }

        private void SetTint()
        {
            // There is nothing to tint until both the native view and the element exist.
            if (Control == null || Element == null)
                return;

            // Transparent means no tint: any existing filter is cleared and the image shows its
            // own colors.
            if (((TintedImage)Element).TintColor.Equals(Xamarin.Forms.Color.Transparent))
            {
                if (Control.ColorFilter != null)
                    Control.ClearColorFilter();
                return;
            }

            // sets image tint 
            var porterDuffColorFilter =
            new Android.Graphics.PorterDuffColorFilter(((TintedImage)Element).TintColor.ToAndroid(), Android.Graphics.PorterDuff.Mode.SrcIn);
            // SrcIn keeps the image's alpha and replaces its color, so opaque pixels take
            // TintColor and transparent ones stay clear.
            Control.SetColorFilter(porterDuffColorFilter);
        }
    }
}
