// Stand-in for Android libraries (AndroidX.Core, Firebase, Google Maps, Plugin.CurrentActivity, ZXing.Net.Mobile's and Xamarin.Essentials' Android parts): only what the app's Android head calls.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using StandIn;

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public class Builder
        {
            readonly Notification n = new Notification();
            public Builder(Context context, string channelId) => n.ChannelId = channelId;
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Builder SetDefaults(int defaults) { n.Defaults = defaults; return this; }
            /// <summary>
            /// Returns the same Notification on every call, so setter calls after Build change
            /// notifications already built; AndroidX builds a new one per call.
            /// </summary>
            public Notification Build() => n;
        }
    }

    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => AndroidDevice.RequestPermissions(activity, permissions, requestCode);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => context.PackageManager.CheckPermission(permission, context.PackageName);
    }

    public class FileProvider
    {
        /// <summary>A content URI for a file below a root of res/xml/file_paths.xml (external-path "external", files-path "files").</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // The two roots are fixed here instead of read from the provider's meta-data, and
            // failures throw System.ArgumentException, where AndroidX throws
            // Java.Lang.IllegalArgumentException.
            if (authority != AndroidDevice.ProviderAuthority)
                throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var path = file.AbsolutePath;
            foreach (var (name, root) in new[] { ("external", AndroidDevice.SdCard), ("files", AndroidDevice.FilesDir) })
                if (path.StartsWith(root + "/"))
                    return Android.Net.Uri.Parse("content://" + authority + "/" + name + path.Substring(root.Length));
            throw new ArgumentException("Failed to find configured root that contains " + path);
        }
    }
}

namespace Firebase
{
    public class FirebaseApp
    {
        static FirebaseApp app;
        public static FirebaseApp InitializeApp(Context context) => app ??= new FirebaseApp();
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessagingService
    {
        public virtual void OnNewToken(string token) { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    public class RemoteMessage
    {
        readonly Notification notification;
        public RemoteMessage(IDictionary<string, string> data, Notification notification = null) { Data = data; this.notification = notification; }
        public IDictionary<string, string> Data { get; }
        public Notification GetNotification() => notification;

        public class Notification
        {
            public Notification(string title, string body) { Title = title; Body = body; }
            public string Title { get; }
            public string Body { get; }
        }
    }
}

namespace Android.Gms.Maps
{
    using Android.Gms.Maps.Model;

    public class GoogleMap
    {
        public interface IInfoWindowAdapter
        {
            Android.Views.View GetInfoContents(Marker marker);
            Android.Views.View GetInfoWindow(Marker marker);
        }

        public IInfoWindowAdapter InfoWindowAdapter { get; private set; }
        public List<Marker> Markers { get; } = new List<Marker>();
        public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) => InfoWindowAdapter = adapter;
        public Marker AddMarker(MarkerOptions options) { var m = new Marker(options); Markers.Add(m); return m; }
        public void Clear() => Markers.Clear();
    }
}

namespace Android.Gms.Maps.Model
{
    public struct LatLng
    {
        public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class BitmapDescriptor { internal int ResourceId; }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromResource(int resourceId) => new BitmapDescriptor { ResourceId = resourceId };
    }

    public class MarkerOptions
    {
        public LatLng Position { get; private set; }
        public string Title { get; private set; }
        public string Snippet { get; private set; }
        public BitmapDescriptor Icon { get; private set; }
        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
    }

    public class Marker
    {
        internal Marker(MarkerOptions o) { Position = o.Position; Title = o.Title; Snippet = o.Snippet; IconResource = o.Icon == null ? null : AndroidDevice.ResourceName(o.Icon.ResourceId); }
        public LatLng Position { get; }
        public string Title { get; }
        public string Snippet { get; }
        /// <summary>Resource name of the marker's icon (e.g. "pinred"), null for the default marker.</summary>
        public string IconResource { get; }
        public object Tag { get; set; }
    }
}

namespace Plugin.CurrentActivity
{
    public class CurrentActivityImplementation
    {
        public Activity Activity { get; private set; }
        public Context AppContext => Application.Context;
        public void Init(Activity activity, Bundle bundle) => Activity = activity;
    }

    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform { public static void Init() { } }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Both bodies are empty: unlike Xamarin.Essentials, Init does not start tracking the
        /// activity, and permission results do not complete pending permission requests.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) { }
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }
}
