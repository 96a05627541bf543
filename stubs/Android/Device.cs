// Stand-in for Android (the device itself): main-thread looper, storage folders, manifest, permissions, notification shade, started activities.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Firebase.Messaging;

namespace StandIn;

/// <summary>The main thread: a message queue with delayed messages, and a SynchronizationContext posting to it.</summary>
public static class Looper
{
    static readonly object gate = new object();
    static readonly List<(long due, long n, Action action)> messages = new List<(long, long, Action)>();
    static long count;
    static bool quit;

    public static Thread Thread { get; private set; }
    /// <summary>Runs after each batch of messages (the platform syncs here).</summary>
    public static event Action BeforeIdle;
    /// <summary>Runs when no message is due after a batch (the device shows its screen here).</summary>
    public static event Action Idle;
    /// <summary>An exception a message threw (on Android the app would crash).</summary>
    public static Action<Exception> Crash = e => Console.Error.WriteLine(e);

    public static void Post(Action action) => PostDelayed(action, TimeSpan.Zero);

    public static void PostDelayed(Action action, TimeSpan delay)
    {
        lock (gate)
        {
            messages.Add((Environment.TickCount64 + (long)delay.TotalMilliseconds, count++, action));
            Monitor.Pulse(gate);
        }
    }

    public static void Quit() { lock (gate) { quit = true; Monitor.Pulse(gate); } }

    public static void Loop()
    {
        Thread = Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(new MainContext());
        for (bool ran = false; ;)
        {
            Action next = null;
            lock (gate)
            {
                if (quit) return;
                var first = messages.Count == 0 ? (long.MaxValue, 0, null) : messages.MinBy(m => (m.due, m.n));
                long wait = first.due - Environment.TickCount64;
                if (wait <= 0) { messages.Remove(first); next = first.action; }
                else if (!ran) { Monitor.Wait(gate, first.action == null ? Timeout.Infinite : (int)wait); continue; }
            }
            if (ran = next != null) { Run(next); continue; }
            Run(() => BeforeIdle?.Invoke());
            if (!Due()) Run(() => Idle?.Invoke());
        }
    }

    static bool Due() { lock (gate) return messages.Any(m => m.due <= Environment.TickCount64); }

    static void Run(Action action)
    {
        try { action(); }
        catch (Exception e) { Crash(e); }
    }

    class MainContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Looper.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Looper.Thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Looper.Post(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }
        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>The phone: its folders, the installed app's manifest, granted permissions, notifications and started activities.</summary>
public static class AndroidDevice
{
    const string AndroidNs = "{http://schemas.android.com/apk/res/android}";
    public static string DataDir, FilesDir, SdCard;
    public static bool SdCardMounted = true, AllowPermissions = true;
    public static string Package, VersionName, ProviderAuthority;
    public static int VersionCode;
    public static readonly HashSet<string> Declared = new HashSet<string>(), Granted = new HashSet<string>();
    public static readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();
    public static readonly Dictionary<int, Notification> Notifications = new Dictionary<int, Notification>();
    public static readonly List<Intent> Started = new List<Intent>();
    /// <summary>Shows a line on the device's screen as it happens (notification, started activity...).</summary>
    public static Action<string> Show = Console.WriteLine;
    public static Activity Activity { get; private set; }
    /// <summary>The device's position (--position), null when it knows none.</summary>
    public static (double, double)? Position;
    /// <summary>The device's file picker: returns the chosen file's path, or null when cancelled.</summary>
    public static Func<Task<string>> Pick;

    /// <summary>Gives the app its folders (HOME = DIR/files, external storage DIR/sdcard) and reads the manifest; first thing at start.</summary>
    public static void Setup(string dataDir, bool sdCardMounted, bool allowPermissions)
    {
        DataDir = Path.GetFullPath(dataDir);
        FilesDir = Path.Combine(DataDir, "files");
        SdCard = Path.Combine(DataDir, "sdcard");
        SdCardMounted = sdCardMounted;
        AllowPermissions = allowPermissions;
        Directory.CreateDirectory(FilesDir);
        Directory.CreateDirectory(Path.Combine(SdCard, "Download"));
        Environment.SetEnvironmentVariable("HOME", FilesDir);
        // .NET answers SpecialFolder.Personal from XDG_DOCUMENTS_DIR (else HOME/Documents): both point at the app's files folder.
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", FilesDir);
        var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;
        Package = (string)manifest.Attribute("package");
        VersionName = (string)manifest.Attribute(AndroidNs + "versionName");
        VersionCode = (int)manifest.Attribute(AndroidNs + "versionCode");
        foreach (var p in manifest.Elements("uses-permission")) Declared.Add((string)p.Attribute(AndroidNs + "name"));
        ProviderAuthority = manifest.Descendants("provider").Select(p => (string)p.Attribute(AndroidNs + "authorities")).FirstOrDefault();
        if (File.Exists(GrantsFile)) Granted.UnionWith(File.ReadAllLines(GrantsFile));
    }

    static string GrantsFile => Path.Combine(DataDir, "permissions.txt");

    static IEnumerable<Type> Types() => AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
    {
        try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    });

    /// <summary>Starts the app: creates its launcher activity ([Activity(MainLauncher = true)]) and calls OnCreate.</summary>
    public static void Launch()
    {
        var type = Types().First(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        Activity = (Activity)Activator.CreateInstance(type);
        Activity.Create(null);
    }

    /// <summary>A new instance of the app's service receiving com.google.firebase.MESSAGING_EVENT.</summary>
    public static FirebaseMessagingService MessagingService() => (FirebaseMessagingService)Activator.CreateInstance(Types().First(t =>
        typeof(FirebaseMessagingService).IsAssignableFrom(t) && t.GetCustomAttribute<ServiceAttribute>() != null
        && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT"))));

    /// <summary>Name of a resource id of the app's Resource class (e.g. Resource.Drawable.pinred gives "pinred").</summary>
    public static string ResourceName(int id) => Types().Where(t => t.Name == "Resource" && t.DeclaringType == null)
        .SelectMany(t => t.GetNestedTypes()).SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
        .FirstOrDefault(f => f.IsLiteral && f.GetRawConstantValue() is int v && v == id)?.Name ?? "0x" + id.ToString("x");

    public static void Finish()
    {
        Show("App beendet");
        Looper.Quit();
    }

    static bool asking;

    /// <summary>The user answers the permission dialog: allowed (unless --permissions nein) when the manifest declares it.
    /// As on Android, a request while another is still open is cancelled at once (empty result).</summary>
    public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
    {
        if (asking)
        {
            Show("*** Berechtigung abgebrochen: " + string.Join(", ", permissions));
            Looper.Post(() => activity.OnRequestPermissionsResult(requestCode, new string[0], new Permission[0]));
            return;
        }
        asking = true;
        var results = permissions.Select(p =>
        {
            bool ok = AllowPermissions && Declared.Contains(p);
            Show("*** Berechtigung " + (ok ? "erteilt: " : "verweigert: ") + p);
            if (ok) Granted.Add(p);
            return ok ? Permission.Granted : Permission.Denied;
        }).ToArray();
        File.WriteAllLines(GrantsFile, Granted);
        Looper.Post(() => { asking = false; activity.OnRequestPermissionsResult(requestCode, permissions, results); });
    }

    public static void Notify(int id, Notification n)
    {
        if (!Channels.ContainsKey(n.ChannelId))
        {
            Android.Util.Log.Debug("NotificationService", "No Channel found for " + n.ChannelId);
            return;
        }
        Notifications[id] = n;
        Show("*** Benachrichtigung: " + n.Title + ": " + n.Text);
    }

    public static bool Handles(Intent intent) => intent.Component != null || intent.Action == Intent.ActionDial || intent.Action == Intent.ActionView;

    public static void StartActivity(Intent intent, bool fromActivity)
    {
        if (!fromActivity && !intent.Flags.HasFlag(ActivityFlags.NewTask))
            throw new InvalidOperationException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
        if (!Handles(intent))
            throw new ActivityNotFoundException("No Activity found to handle " + intent.Action);
        Started.Add(intent);
        var data = intent.Data?.ToString() ?? "";
        Show(intent.Action == Intent.ActionDial ? "*** Telefon: wählen " + data.Replace("tel:", "")
            : data.StartsWith("http") ? "*** Browser: " + data
            : intent.Action == Intent.ActionView ? "*** Anzeige: " + data + " (" + intent.Type + ")"
            : "*** Aktivität: " + intent.Component?.Name);
    }
}
