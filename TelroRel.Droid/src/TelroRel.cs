/*
 * Provides the Android side of ITelroRel. It covers dialing, closing the app, posting
 * notifications, reading the saved push token, picking a download folder, opening a file in
 * another app, checking storage permission, and reading the app version and night mode. Dial,
 * Exit, OpenFile and HasPermissionFilesystem go through MainActivity.Instance, so they need the
 * activity to exist first. The other methods do not use it.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Telephony;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Firebase.Messaging;
using Java.IO;
using Plugin.CurrentActivity;
using TelroRel.Droid;
using System.IO;
using System.Linq;
using System.Net;
using TelroRel;

[assembly: Xamarin.Forms.Dependency(typeof(TelroRel.Droid.TelroRel))]
namespace TelroRel.Droid
{
    /// <summary>
    /// Android implementation of ITelroRel, registered with the Forms DependencyService.
    /// </summary>
    public class TelroRel : ITelroRel
    {
        public TelroRel()
        {
        }


        public void Dial(string number)
        {
            // ActionDial opens the dialer with the number filled in; the user still has to place
            // the call.
            var intent = new Intent(Intent.ActionDial);
            intent.SetData(Android.Net.Uri.Parse("tel:" + number));
            // When nothing can handle the intent, the method returns without starting anything and
            // reports no error.
            if (IsIntentAvailable(MainActivity.Instance, intent))
            {
                MainActivity.Instance.StartActivity(intent);
            }
        }

        public void Exit()
        {
            MainActivity.Instance.FinishAffinity();
        }

        /// <summary>
        /// Returns true when any service or activity resolves the intent. Otherwise it falls back
        /// to the phone type, so a device with telephony returns true even when no app matched.
        /// </summary>
        static bool IsIntentAvailable(Context context, Intent intent)
        {
            var packageManager = context.PackageManager;

            var list = packageManager.QueryIntentServices(intent, 0)
                .Union(packageManager.QueryIntentActivities(intent, 0));
            if (list.Any())
            {
                return true;
            }

            var manager = TelephonyManager.FromContext(context);
            return manager.PhoneType != PhoneType.None;
        }

        public void Alert(string titel, string text)
        {
            int notificationId = 0;
            int requestCode = 0;

            NotificationManager notificationManager = (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
            // Notification channels exist from API 26 on. Creating the "default" channel again
            // with the same id does not add a second one, and the builder below posts to that id.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                Java.Lang.String name = new Java.Lang.String("Default");
                NotificationChannel notificationChannel = new NotificationChannel(
                    "default",
                    name,
                    NotificationImportance.Default)
                { Description = "The default channel for notifications." };
                notificationManager.CreateNotificationChannel(notificationChannel);
            }

            // Tapping the notification starts MainActivity with the title and text in the "title"
            // and "message" extras.
            Intent intent = new Intent(Application.Context, typeof(MainActivity));
            intent.PutExtra("title", titel);
            intent.PutExtra("message", text);
            // requestCode is 0 on every call, and UpdateCurrent makes that shared PendingIntent
            // carry the newest extras.
            PendingIntent pendingIntent = PendingIntent.GetActivity(Application.Context, requestCode++, intent, PendingIntentFlags.UpdateCurrent);
            var notification = new AndroidX.Core.App.NotificationCompat.Builder(Application.Context, "default")
                .SetContentIntent(pendingIntent)
                .SetContentTitle(titel)
                .SetContentText(text)
                .SetAutoCancel(false)
                .SetSmallIcon(Resource.Drawable.splash)
                .SetDefaults(7)
                .Build();

            // notificationId is 0 on every call, so each alert replaces the one posted before
            // instead of adding another.
            notificationManager.Notify(notificationId++, notification);
        }

        public string InitToken()
        {
            return Common.Read("pushtoken.txt");
        }

        /// <summary>
        /// Returns a folder named verz under Downloads, chosen by nr. With 0 it tries public
        /// external storage, then the app's external files folder, then Common.ConfigPath. With 1
        /// it uses only public storage and returns "-" when that is not mounted. With 2 it uses
        /// only the app's external files folder. Any value above 2 goes straight to
        /// Common.ConfigPath, which is also the fallback when an earlier step throws. Example: nr 2
        /// gives GetExternalFilesDir(null) + "/" + DirectoryDownloads + "/" + verz.
        /// </summary>
        [Obsolete]
        public string GetDownloadPath(string verz, int nr = 0)
        {
            string path;
            try
            {
                if (Android.OS.Environment.ExternalStorageState == "mounted" && nr <= 1)
                {
                    path = Android.OS.Environment.ExternalStorageDirectory.Path;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    path = path + "/" + Android.OS.Environment.DirectoryDownloads;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    path = path + "/" + verz;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    if (Directory.Exists(path) || nr == 1)
                    {
                        return path;
                    }
                } else
                {
                    // When storage is not mounted, nr 1 stops here with "-" and other values go
                    // on.
                    if (nr == 1)
                    {
                        return "-";
                    }
                }
            }
            catch (System.Exception)
            {
            }
            try
            {
                if (nr == 0 || nr == 2)
                {
                    path = Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    path = path + "/" + Android.OS.Environment.DirectoryDownloads;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    path = path + "/" + verz;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    if (Directory.Exists(path) || nr == 2)
                    {
                        return path;
                    }
                }
            }
            catch (System.Exception)
            {
            }

            path = Common.ConfigPath + "/" + verz;
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// Returns "" when the viewer was started. Any other value is a message or the exception
        /// text.
        /// </summary>
        public string OpenFile(string filename, string mimetype, string tmpfile)
        {
            if (!System.IO.File.Exists(tmpfile))
            {
                return "Datei existiert nicht!";
            }

            Java.IO.File f = new Java.IO.File(tmpfile);
            f.SetReadable(true);

            string package_name = MainActivity.Instance.PackageName;
            try
            {
                if (string.IsNullOrEmpty(package_name) || package_name == null || f == null)
                {
                    return "keine Daten";
                }

                Android.Net.Uri uri;
                if (Build.VERSION.SdkInt < BuildVersionCodes.N)
                {
                    uri = Android.Net.Uri.FromFile(f);
                }
                else
                {
                    uri = FileProvider.GetUriForFile(MainActivity.Instance, package_name + ".fileprovider", f);
                }
                Intent intent = new Intent(Intent.ActionView);
                intent.SetDataAndType(uri, mimetype);
                intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.NewDocument);
                // GrantReadUriPermission lets the viewing app read the content URI. NewTask is
                // needed because the start goes through the application context.
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                intent.AddFlags(ActivityFlags.NewTask);

                Android.App.Application.Context.StartActivity(intent);
                return "";
            }
            catch (System.Exception e)
            {
                // Any failure, including no app for the MIME type, comes back as exception text
                // instead of being thrown.
                return e.ToString();
            }
        }

        /// <summary>
        /// Downloads the whole image synchronously. It returns null for an empty download or bytes
        /// that cannot be decoded.
        /// </summary>
        private Bitmap GetImageBitmapFromUrl(string url)
        {
            Bitmap imageBitmap = null;

            using (var webClient = new WebClient())
            {
                var imageBytes = webClient.DownloadData(url);
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    imageBitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                }
            }

            return imageBitmap;
        }

        public bool HasPermissionFilesystem()
        {
            // Before API 23 permissions are granted at install, so this returns true there. From
            // API 23 on, both read and write storage must be granted.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M) return true;
            PackageManager pm = MainActivity.Instance.PackageManager;

            if (pm.CheckPermission(Android.Manifest.Permission.ReadExternalStorage, MainActivity.Instance.PackageName) == Android.Content.PM.Permission.Granted
                && pm.CheckPermission(Android.Manifest.Permission.WriteExternalStorage, MainActivity.Instance.PackageName) == Android.Content.PM.Permission.Granted)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        [Obsolete]
        public string GetAppVersion()
        {
            string version = "";
            try
            {
                Context context = Android.App.Application.Context;
                Android.Content.PM.PackageInfo info = context.PackageManager.GetPackageInfo(context.PackageName, 0);
                version = info.VersionName;
                // The result is VersionName/VersionCode; for example, "1.4" and 12 give "1.4/12".
                // On failure the exception message is appended after a slash.
                version = version + "/" + info.VersionCode.ToString();
            }
            catch (System.Exception e)
            {
                version = version + "/" + e.Message;
            }
            return version;
        }

        public bool IsDarkMode()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.Froyo) return false;
            // Only the night bits of UiMode are compared, so the other mode flags do not affect
            // the result.
            UiMode currentNightMode = CrossCurrentActivity.Current.AppContext.Resources.Configuration.UiMode & UiMode.NightMask;
            return currentNightMode == UiMode.NightYes;
        }

    }
}
