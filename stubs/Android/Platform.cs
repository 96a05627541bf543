// Stand-in for Android (the Xamarin.Forms Android platform at work): platform services on the looper, and after each batch what the renderers would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace StandIn;

class PlatformServices : IPlatformServices
{
    static readonly HttpClient http = new HttpClient();
    public bool IsInvokeRequired => Thread.CurrentThread != Looper.Thread;
    /// <summary>
    /// Always Light here, unlike Android, where it follows the system's dark theme setting.
    /// </summary>
    public OSAppTheme RequestedTheme => OSAppTheme.Light;
    public string RuntimePlatform => Device.Android;
    public void BeginInvokeOnMainThread(Action action) => Looper.Post(action);
    public Ticker CreateTicker() => new LooperTicker();
    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    public string GetHash(string input) => GetMD5Hash(input);
    public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Body => 16, NamedSize.Header => 96,
        NamedSize.Title => 24, NamedSize.Subtitle => 16, NamedSize.Caption => 12, _ => 14
    };
    public Color GetNamedColor(string name) => Color.Default;
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);
    public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStore();

    /// <summary>Opens the browser (an activity started from the application context).</summary>
    public void OpenUriAction(Uri uri)
    {
        var intent = new Intent(Intent.ActionView);
        intent.SetData(Android.Net.Uri.Parse(uri.ToString()));
        intent.AddFlags(ActivityFlags.NewTask);
        Android.App.Application.Context.StartActivity(intent);
    }

    public void StartTimer(TimeSpan interval, Func<bool> callback) => Looper.PostDelayed(() => { if (callback()) StartTimer(interval, callback); }, interval);
    public void QuitApplication() => AndroidDevice.Finish();
    /// <summary>
    /// A fixed 100 by 40 for every view and constraint, unlike Android, which measures the native
    /// view.
    /// </summary>
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
}

/// <summary>The app's isolated storage (UriImageSource's cache) in the device's DIR/cache.</summary>
class IsolatedStore : IIsolatedStorageFile
{
    static string P(string path) => Path.Combine(AndroidDevice.DataDir, "cache", path);
    public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(P(path)));
    public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(P(path)));
    public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(P(path)));
    public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(P(path))));
    public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
    public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(P(path), mode, access, share));
}

class LooperTicker : Ticker
{
    int run;
    protected override void EnableTimer() => Tick(++run);
    protected override void DisableTimer() => run++;
    /// <summary>
    /// Ticks every 16 ms on the looper, unlike Android, which ticks with the display's animation
    /// frames.
    /// </summary>
    void Tick(int r) => Looper.PostDelayed(() => { if (r == run) { SendSignals(); Tick(r); } }, TimeSpan.FromMilliseconds(16));
}

class PhoneInfo : DeviceInfo
{
    /// <summary>
    /// Always portrait with one fixed screen size, unlike Android, which reports the device's real
    /// screen and rotation.
    /// </summary>
    public PhoneInfo() => CurrentOrientation = DeviceOrientation.Portrait;
    public override Size PixelScreenSize => new Size(1080, 1920);
    public override Size ScaledScreenSize => new Size(411, 731);
    public override double ScalingFactor => 2.625;
}

class SystemResources : ISystemResourcesProvider
{
    public IResourceDictionary GetSystemResources() => new ResourceDictionary();
}

interface IRenderer { void SetElement(VisualElement element); }

/// <summary>What Android's renderers do for the shown pages: platform enabled, appearing, dialogs, custom renderers.</summary>
public static class Platform
{
    static Context context;
    static Page leaf;
    static readonly Dictionary<Type, Type> handlers = new Dictionary<Type, Type>();
    static readonly ConditionalWeakTable<Element, object> renderers = new ConditionalWeakTable<Element, object>();
    static readonly ConditionalWeakTable<object, View> cards = new ConditionalWeakTable<object, View>();

    public static Application App { get; private set; }
    /// <summary>Open dialogs (AlertArguments or ActionSheetArguments), the last one on top.</summary>
    public static List<object> Dialogs { get; } = new List<object>();

    public static void Load(Application application, Context activity)
    {
        App = application;
        context = activity;
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            foreach (var d in a.GetCustomAttributesData().Where(d => d.AttributeType == typeof(ExportRendererAttribute)))
                handlers[(Type)d.ConstructorArguments[0].Value] = (Type)d.ConstructorArguments[1].Value;
        // Alerts and action sheets are only queued in Dialogs, not shown as Android dialogs. They
        // stay open until something removes and answers them.
        MessagingCenter.Subscribe<Page, AlertArguments>(application, Page.AlertSignalName, (p, a) => Dialogs.Add(a));
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(application, Page.ActionSheetSignalName, (p, a) => Dialogs.Add(a));
        Looper.BeforeIdle += Sync;
        Looper.Post(application.SendStart);
    }

    /// <summary>The shown pages from MainPage down to the visible leaf (Flyout Detail, NavigationPage, tabs, carousel).</summary>
    public static IEnumerable<Page> Chain()
    {
        for (var p = App?.MainPage; p != null; p = p is FlyoutPage f ? f.Detail : p is NavigationPage n ? n.CurrentPage
            : p is TabbedPage t ? t.CurrentPage : (p as CarouselPage)?.CurrentPage)
            yield return p;
    }

    static void Sync()
    {
        if (App?.MainPage == null) return;
        if (App.MainPage.Width <= 0) App.MainPage.Layout(new Rectangle(0, 0, 411, 731));
        for (int i = 0; i < 10; i++)
        {
            foreach (var p in Chain().ToList())
            {
                IEnumerable<Page> related = p is FlyoutPage f ? new[] { f.Flyout } : p is NavigationPage n ? n.Navigation.NavigationStack
                    : p is TabbedPage t ? t.Children : p is CarouselPage c ? c.Children : Enumerable.Empty<Page>();
                foreach (var q in related.Append(p).Where(q => q != null && !q.IsPlatformEnabled)) q.IsPlatformEnabled = true;
            }
            var now = Chain().Last();
            if (now == leaf) break;
            var old = leaf;
            leaf = now;
            old?.SendDisappearing();
            now.SendAppearing();
        }
        foreach (var e in Walk(leaf).Concat(Walk((App.MainPage as FlyoutPage)?.Flyout)).ToList()) Render(e);
    }

    /// <summary>The element and everything below it (list rows, table cells, carousel cards, swipe items), hidden ones too.</summary>
    public static IEnumerable<Element> Walk(Element e)
    {
        if (e == null) yield break;
        yield return e;
        foreach (var c in Children(e))
            foreach (var x in Walk(c)) yield return x;
    }

    public static IEnumerable<Element> Children(Element e)
    {
        switch (e)
        {
            case ListView lv: return lv.TemplatedItems;
            case TableView tv: return tv.Root.SelectMany(s => s);
            case ViewCell vc: return new[] { vc.View };
            case CarouselView cv: return Cards(cv);
            case SwipeView sv: return new Element[] { sv.Content }.Concat(sv.LeftItems.Concat(sv.RightItems).Concat(sv.TopItems).Concat(sv.BottomItems).OfType<Element>());
            default: return ((IElementController)e).LogicalChildren;
        }
    }

    /// <summary>A CarouselView's cards from its ItemTemplate (or selector), one per item, kept so bound changes show.</summary>
    public static IEnumerable<View> Cards(CarouselView cv)
    {
        if (cv.ItemsSource == null || cv.ItemTemplate == null)
            return cv.EmptyView is View empty ? new[] { empty } : Enumerable.Empty<View>();
        return cv.ItemsSource.Cast<object>().Select(item => cards.GetValue(item, i =>
        {
            var template = cv.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(i, cv) : cv.ItemTemplate;
            var view = (View)template.CreateContent();
            view.BindingContext = i;
            return view;
        })).ToList();
    }

    public static object RendererOf(Element e) => renderers.TryGetValue(e, out var r) ? r : null;

    public static GoogleMap GoogleMapOf(Xamarin.Forms.Maps.Map map) => (RendererOf(map) as Xamarin.Forms.Maps.Android.MapRenderer)?.Map;

    static void Render(Element e)
    {
        Type handler = null;
        for (var t = e.GetType(); t != null && handler == null; t = t.BaseType) handlers.TryGetValue(t, out handler);
        // Only types with an ExportRenderer get a renderer, and only once per element. Android
        // gives every element a default renderer when none is exported.
        if (handler == null || !(e is VisualElement ve) || renderers.TryGetValue(e, out _)) return;
        var renderer = (IRenderer)Activator.CreateInstance(handler, context);
        renderers.Add(e, renderer);
        renderer.SetElement(ve);
    }
}
