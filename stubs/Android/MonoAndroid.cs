// Stand-in for Android (Mono.Android): the framework types the app's Android head calls, doing the small real thing on the device stand-in (StandIn.AndroidDevice).
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
    }

    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        internal void Create(Bundle bundle) => OnCreate(bundle);
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public void FinishAffinity() => AndroidDevice.Finish();
        public override void StartActivity(Intent intent) => AndroidDevice.StartActivity(intent, true);
    }

    public class Application : Context
    {
        /// <summary>The application context: starting an activity from it needs ActivityFlags.NewTask.</summary>
        public static Context Context { get; } = new Application();
    }

    public enum NotificationImportance { Default = 3 }

    [Flags] public enum PendingIntentFlags { UpdateCurrent = 0x8000000 }

    public class NotificationChannel
    {
        /// <summary>
        /// Name and importance are dropped and only the id is kept, where Android stores both on
        /// the channel.
        /// </summary>
        public NotificationChannel(string id, Java.Lang.String name, NotificationImportance importance) => Id = id;
        public string Id { get; }
        public string Description { get; set; }
    }

    public class Notification
    {
        public string ChannelId, Title, Text;
        public int SmallIcon, Defaults;
        public bool AutoCancel;
        public PendingIntent ContentIntent;
    }

    public class NotificationManager
    {
        internal static readonly NotificationManager Instance = new NotificationManager();
        public void CreateNotificationChannel(NotificationChannel channel) => AndroidDevice.Channels[channel.Id] = channel;
        public void Notify(int id, Notification notification) => AndroidDevice.Notify(id, notification);
    }

    public sealed class PendingIntent
    {
        PendingIntent(Intent intent) => Intent = intent;
        public Intent Intent { get; }
        /// <summary>
        /// Request code and flags are ignored, so every call gives a new PendingIntent; on Android,
        /// UpdateCurrent makes a matching existing PendingIntent take the new intent's extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
    }
}

namespace Android.Content
{
    public abstract class Context
    {
        public const string NotificationService = "notification";
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName => AndroidDevice.Package;
        public Resources Resources { get; } = new Resources();
        /// <summary>
        /// Gives null for every service but notification, unlike Android, which also returns the
        /// other system services.
        /// </summary>
        public object GetSystemService(string name) => name == NotificationService ? NotificationManager.Instance : null;
        /// <summary>The app's folder on external storage; null while the storage is not mounted.</summary>
        public Java.IO.File GetExternalFilesDir(string type) =>
            AndroidDevice.SdCardMounted ? new Java.IO.File(System.IO.Path.Combine(AndroidDevice.SdCard, "Android/data", PackageName, "files", type ?? "")) : null;
        public virtual void StartActivity(Intent intent) => AndroidDevice.StartActivity(intent, false);
    }

    [Flags] public enum ActivityFlags { GrantReadUriPermission = 1, NewDocument = 0x80000, NewTask = 0x10000000 }

    public class Intent
    {
        public const string ActionDial = "android.intent.action.DIAL", ActionView = "android.intent.action.VIEW";
        public Intent(string action) => Action = action;
        public Intent(Context context, System.Type type) => Component = type;
        public string Action { get; }
        public System.Type Component { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Dictionary<string, string> Extras { get; } = new Dictionary<string, string>();
        public void SetData(Android.Net.Uri data) => Data = data;
        public void SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; }
        public void SetFlags(ActivityFlags flags) => Flags = flags;
        public void AddFlags(ActivityFlags flags) => Flags |= flags;
        public void PutExtra(string name, string value) => Extras[name] = value;
    }

    public class ActivityNotFoundException : Exception { public ActivityNotFoundException(string message) : base(message) { } }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public class PackageInfo
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class ResolveInfo { }

    public class PackageManager
    {
        public class NameNotFoundException : Exception { public NameNotFoundException(string name) : base(name) { } }

        public IList<ResolveInfo> QueryIntentActivities(Intent intent, int flags) =>
            AndroidDevice.Handles(intent) ? new List<ResolveInfo> { new ResolveInfo() } : new List<ResolveInfo>();
        /// <summary>
        /// Always empty, whatever the intent; Android lists the matching installed services.
        /// </summary>
        public IList<ResolveInfo> QueryIntentServices(Intent intent, int flags) => new List<ResolveInfo>();
        public Permission CheckPermission(string permission, string packageName) =>
            packageName == AndroidDevice.Package && AndroidDevice.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        public PackageInfo GetPackageInfo(string packageName, int flags) => packageName == AndroidDevice.Package
            ? new PackageInfo { VersionName = AndroidDevice.VersionName, VersionCode = AndroidDevice.VersionCode }
            : throw new NameNotFoundException(packageName);
    }
}

namespace Android.Content.Res
{
    [Flags] public enum UiMode { TypeNormal = 1, NightNo = 0x10, NightYes = 0x20, NightMask = 0x30 }
    public class Configuration { public UiMode UiMode { get; set; } = UiMode.TypeNormal | UiMode.NightNo; }
    public class Resources { public Configuration Configuration { get; } = new Configuration(); }
}

namespace Android.OS
{
    public class Bundle { }
    public enum BuildVersionCodes { Froyo = 8, M = 23, N = 24, O = 26, Q = 29 }
    /// <summary>
    /// Fixed at Q (29) on any device, whereas Android reports the device's actual API level.
    /// </summary>
    public static class Build { public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.Q; } }

    public static class Environment
    {
        public static string DirectoryDownloads => "Download";
        public static string ExternalStorageState => AndroidDevice.SdCardMounted ? "mounted" : "unmounted";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(AndroidDevice.SdCard);
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string text) => this.text = text;
        /// <summary>
        /// Keeps the text as it is, without parsing it into scheme, path and other parts as Android
        /// does.
        /// </summary>
        public static Uri Parse(string text) => new Uri(text);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public override string ToString() => text;
    }
}

namespace Android.Telephony
{
    public enum PhoneType { None, Gsm }
    public class TelephonyManager
    {
        public static TelephonyManager FromContext(Context context) => new TelephonyManager();
        /// <summary>
        /// Always Gsm, unlike Android, which reports the device's radio type, including None on
        /// devices without telephony.
        /// </summary>
        public PhoneType PhoneType => PhoneType.Gsm;
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Writes to standard error and returns 0, while Android writes to logcat and returns the
        /// number of bytes written.
        /// </summary>
        public static int Debug(string tag, string message) { Console.Error.WriteLine("D/" + tag + ": " + message); return 0; }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string WriteSettings = "android.permission.WRITE_SETTINGS";
        }
    }
}

namespace Java.Lang
{
    public sealed class String
    {
        readonly string text;
        public String(string text) => this.text = text;
        public override string ToString() => text;
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => Path = path;
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        /// <summary>
        /// Checks only that the path exists and changes no permission, where Java sets the read
        /// permission and returns false when that fails.
        /// </summary>
        public bool SetReadable(bool readable) => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int r, g, b, a;
        public Color(int r, int g, int b, int a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => a == 255 ? $"#{r:X2}{g:X2}{b:X2}" : $"#{a:X2}{r:X2}{g:X2}{b:X2}";
    }

    public class Bitmap { }
    /// <summary>
    /// Any non-empty data gives a bitmap and offset is unused; Android decodes the bytes and
    /// returns null when they are not an image.
    /// </summary>
    public static class BitmapFactory { public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => length > 0 ? new Bitmap() : null; }

    public class ColorFilter { }
    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }
        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
    }
    public static class PorterDuff { public enum Mode { SrcIn = 5 } }

    public class Typeface { public static Typeface Default { get; } = new Typeface(); }
    public enum TypefaceStyle { Normal, Bold }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }
    public class GradientDrawable : Drawable
    {
        public float CornerRadius { get; private set; }
        public int StrokeWidth { get; private set; }
        public Color StrokeColor { get; private set; }
        public void SetCornerRadius(float radius) => CornerRadius = radius;
        public void SetStroke(int width, Color color) { StrokeWidth = width; StrokeColor = color; }
    }
}

namespace Android.Views
{
    public class View
    {
        public View(Context context) => Context = context;
        public Context Context { get; }
        public Drawable Background { get; set; }
    }
}

namespace Android.Widget
{
    public enum Orientation { Horizontal, Vertical }

    public class LinearLayout : Android.Views.View
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }
        public List<Android.Views.View> Children { get; } = new List<Android.Views.View>();
        public void AddView(Android.Views.View child) => Children.Add(child);
    }

    public class TextView : Android.Views.View
    {
        public enum BufferType { Normal }
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
        public TypefaceStyle TypefaceStyle { get; private set; }
        public void SetText(string text, BufferType type) => Text = text;
        public void SetTypeface(Typeface typeface, TypefaceStyle style) => TypefaceStyle = style;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public int MinLines { get; private set; } = 1;
        public string Hint { get; set; }
        public Color HintTextColor { get; private set; }
        public void SetMinLines(int lines) => MinLines = lines;
        public void SetHintTextColor(Color color) => HintTextColor = color;
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context) { }
        public ColorFilter ColorFilter { get; private set; }
        public void SetColorFilter(ColorFilter filter) => ColorFilter = filter;
        public void ClearColorFilter() => ColorFilter = null;
    }
}
