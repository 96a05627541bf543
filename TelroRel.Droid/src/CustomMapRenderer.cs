/*
 * Renders CustomMap with Google Maps, choosing each marker's icon from its pin's farbe value and
 * showing a title-over-snippet info window. OnElementChanged keeps the map's CustomPins list.
 * CreateMarker turns each Forms pin into MarkerOptions. Once the native map is ready, the renderer
 * registers itself as the info-window adapter, so GetInfoWindow and GetInfoContents are called for
 * a marker's info window.
 */
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Widget;
using System.Collections.Generic;
using TelroRel.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(CustomMap), typeof(CustomMapRenderer))]

namespace TelroRel.Droid
{
    public class CustomMapRenderer : MapRenderer, GoogleMap.IInfoWindowAdapter
    {
        List<CustomPin> customPins;

        public CustomMapRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                var formsMap = (CustomMap)e.NewElement;
                customPins = formsMap.CustomPins;
            }
        }

        protected override void OnMapReady(GoogleMap map)
        {
            base.OnMapReady(map);

            // This runs after base.OnMapReady, which supplies the NativeMap that the adapter is
            // set on.
            NativeMap.SetInfoWindowAdapter(this);
        }

        protected override MarkerOptions CreateMarker(Xamarin.Forms.Maps.Pin pin)
        {
            var customPin = pin as CustomPin;
            var marker = new MarkerOptions();
            marker.SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude));
            // Title and snippet carry the pin's label and address, and GetInfoContents reads them
            // back from the Marker.
            marker.SetTitle(pin.Label);
            marker.SetSnippet(pin.Address);
            // The match is exact and case-sensitive: "rot" gives pinred, "pink" gives pinwine, and
            // any other value, null included, gives pingreen.
            if (customPin.farbe == "rot")
            {
                marker.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pinred));
            }
            else if (customPin.farbe == "pink")
            {
                marker.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pinwine));
            }
            else
            {
                marker.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pingreen));
            }
            return marker;
        }

        public View GetInfoContents(Marker marker)
        {
            // A new view is built on every call with the application context, showing the bold
            // title above the snippet in a vertical stack.
            var infoLayout = new LinearLayout(global::Android.App.Application.Context)
            {
                Orientation = Orientation.Vertical
            };

            var title = new TextView(global::Android.App.Application.Context);
            title.SetText(marker.Title, TextView.BufferType.Normal);
            title.SetTypeface(Typeface.Default, TypefaceStyle.Bold);
            infoLayout.AddView(title);

            var snippet = new TextView(global::Android.App.Application.Context);
            snippet.SetText(marker.Snippet, TextView.BufferType.Normal);
            infoLayout.AddView(snippet);

            return infoLayout;
        }

        public View GetInfoWindow(Marker marker)
        {
            return null;   // Hinweis: Null liefert das Standard-Info-Window
        }

    }
}
