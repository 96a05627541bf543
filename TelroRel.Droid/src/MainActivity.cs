/*
 * Starts the Android app. It sets the Forms tab and toolbar layouts and records itself as the
 * shared activity instance. It may ask for storage and settings permissions, then initializes
 * Essentials, ZXing, Forms and the current-activity plugin. Finally it loads the Forms App and
 * initializes Firebase. Permission answers from Android are forwarded to the ZXing and Essentials
 * handlers, so their own pending requests can complete.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Firebase;
using Plugin.Badge;
using Plugin.CurrentActivity;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZXing.Net.Mobile.Forms.Android;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using System.Threading.Tasks;

namespace TelroRel.Droid
{
    /// <summary>
    /// Orientation and screen-size changes are declared as handled, so rotating the device does not
    /// recreate the activity or rerun OnCreate.
    /// </summary>
    [Activity(Label = "TelroRel", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, Exported = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Set in OnCreate. TelroRel uses it to dial, exit and open files, so those calls need the
        /// activity to have been created.
        /// </summary>
        internal static MainActivity Instance { get; private set; }

        public static readonly int PickImageId = 1000;
        public TaskCompletionSource<FileSelection> PickImageTaskCompletionSource { set; get; }

        protected override void OnCreate(Bundle bundle)
        {
            // These are assigned before base.OnCreate and LoadApplication, so the Forms activity
            // uses these layouts for its tabs and toolbar.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);
            // Instance is set right after base.OnCreate, so TelroRel calls made while the app
            // loads find the activity.
            Instance = this;
            // The runtime permission request is skipped when Config.Url contains that host name.
            if (!Config.Url.Contains("partner-portal.example"))
            {
                CheckAppPermissions();
            }
            Xamarin.Essentials.Platform.Init(this, bundle);

            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            global::Xamarin.Forms.Forms.Init(this, bundle);
            try
            {
                TintedImageRenderer.Init();
                CrossCurrentActivity.Current.Init(this, bundle);

                // Forms.Init above has to run before any Forms object such as App is created.
                // App.app keeps the instance in a static field.
                App.app = new App();
                LoadApplication(App.app);
                // Firebase errors are caught here, so a failed setup is only logged and the loaded
                // app keeps running.
                try
                {
                    FirebaseApp app = FirebaseApp.InitializeApp(this);
                    // Logs N when InitializeApp returned null and NN otherwise.
                    Log.Debug("FIREBASE", "app OK " + (app == null ? "N" : "NN"));
                }
                catch (Exception ex1)
                {
                    Log.Debug("FIREBASE", "ERROR: " + ex1.Message);
                }
            }
            catch (Exception ex)
            {
                // Failures while initializing renderers or loading the app are also only logged
                // under the FIREBASE tag, not rethrown.
                Log.Debug("FIREBASE", "ERROR: " + ex.Message);
            }
        }

        private void CheckAppPermissions()
        {
            // Runtime permissions exist from API 23 on; earlier versions grant them at install.
            // The missing ones are asked in one request, as a second request while one is open is
            // cancelled.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                var missing = new System.Collections.Generic.List<string>();
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
                {
                    missing.Add(Android.Manifest.Permission.WriteExternalStorage);
                }
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted)
                {
                    missing.Add(Android.Manifest.Permission.ReadExternalStorage);
                }
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteSettings) != Permission.Granted)
                {
                    missing.Add(Android.Manifest.Permission.WriteSettings);

                }
                // Request code 0 is used. With nothing missing, no dialog is shown.
                if (missing.Count > 0)
                    ActivityCompat.RequestPermissions(this, missing.ToArray(), 0);

            }
            else
            {
                return;
            }

        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            //OnRequestPermissionsResult is used with ZXing.Net.Mobile scanner
            ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Every handler receives each result. Essentials completes its own permission requests
            // from this call, and base keeps the default activity handling.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

    }
}
