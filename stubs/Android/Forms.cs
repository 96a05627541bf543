// Stand-in for Android (Xamarin.Forms.Platform.Android and Xamarin.Forms.Maps.Android): Forms.Init, the activity, the renderers the app derives from.
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Widget;
using StandIn;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>Makes Xamarin.Forms run on the device: main-thread looper, Android as platform, phone idiom, system resources.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }
        protected void LoadApplication(Application application) => StandIn.Platform.Load(application, this);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class ViewRenderer<TView, TNativeView> : IRenderer where TView : View where TNativeView : global::Android.Views.View
    {
        public ViewRenderer(Context context) => Context = context;
        protected Context Context { get; }
        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }
        protected virtual TNativeView CreateNativeControl() => null;

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            if (Control == null && e.NewElement != null)
                Control = CreateNativeControl();
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        void IRenderer.SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TView)element;
            element.PropertyChanged += (s, e) => OnElementPropertyChanged(s, e);
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
            Ready();
        }

        internal virtual void Ready() { }
    }

    public class ImageRenderer : ViewRenderer<Image, ImageView>
    {
        public ImageRenderer(Context context) : base(context) { }
        protected override ImageView CreateNativeControl() => new ImageView(Context);
    }

    public class EditorRenderer : ViewRenderer<Editor, EditText>
    {
        public EditorRenderer(Context context) : base(context) { }
        protected override EditText CreateNativeControl() => new EditText(Context) { Background = new global::Android.Graphics.Drawables.Drawable() };

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                Control.Text = e.NewElement.Text;
                Control.Hint = e.NewElement.Placeholder;
            }
        }

        /// <summary>
        /// Only Text changes reach the native control, so a Placeholder change after the first bind
        /// is not copied; the Xamarin.Forms renderer updates the hint too.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Editor.TextProperty.PropertyName)
                Control.Text = Element.Text;
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color) =>
            color.IsDefault ? new global::Android.Graphics.Color(0, 0, 0, 255)
            : new global::Android.Graphics.Color((int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255), (int)(color.A * 255));
    }
}

namespace Xamarin.Forms.Maps.Android
{
    public class MapRenderer : ViewRenderer<Map, global::Android.Views.View>
    {
        public MapRenderer(Context context) : base(context) { }
        protected GoogleMap NativeMap { get; private set; }
        internal GoogleMap Map => NativeMap;

        /// <summary>The Google map is ready: its markers are made from the map's pins, also from pins added later.</summary>
        protected virtual void OnMapReady(GoogleMap map)
        {
            NativeMap = map;
            ((INotifyCollectionChanged)Element.Pins).CollectionChanged += (s, e) => AddPins();
            AddPins();
        }

        void AddPins()
        {
            NativeMap.Clear();
            // Every change to the pin collection clears and rebuilds all markers, where the
            // Xamarin.Forms.Maps renderer adds or removes only the changed pins.
            foreach (var pin in Element.Pins.Where(p => p != null))
                NativeMap.AddMarker(CreateMarker(pin)).Tag = pin;
        }

        protected virtual MarkerOptions CreateMarker(Pin pin) => new MarkerOptions()
            .SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude)).SetTitle(pin.Label).SetSnippet(pin.Address);

        /// <summary>
        /// OnMapReady runs at once, synchronously while the element is set, with a fresh GoogleMap;
        /// in Xamarin.Forms.Maps the map arrives later through the Google Maps ready callback.
        /// </summary>
        internal override void Ready() => OnMapReady(new GoogleMap());
    }
}
