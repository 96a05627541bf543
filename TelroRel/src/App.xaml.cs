/*
 * Holds app-wide state in static fields and, on iOS, records the system light or dark theme at
 * start, then on resume reapplies the standard colors and refreshes the main page's layout only
 * when that theme has changed.
 */
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroRel
{
    public partial class App : Application
    {
        public static string token = "";
        public static string status = "";
        public static string version = "31";

        public static LayoutPage layoutPage = null;
        public static Layout layout;
        public static MainPage masterMainPage;
        public static bool isDark = false;
        public static CancellationTokenSource cts = new CancellationTokenSource();

        public static App app;

        public App()
        {
            InitializeComponent();

            MainPage = new MainPage ();
        }

        protected override void OnStart()
        {
            if (Common.iOS)
            {
                // On other platforms isDark keeps its initial false.
                isDark = Application.Current.RequestedTheme == OSAppTheme.Dark ;
            }
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
            if (Common.iOS)
            {
                bool dark = Application.Current.RequestedTheme == OSAppTheme.Dark;
               
                // Nothing is redrawn when the theme matches the one recorded at start or at the
                // last resume.
                if (isDark == dark ) return;
                isDark = dark;
                
                Common.SetStdColors();
                // masterMainPage must already be assigned when a theme change is seen here, or
                // this call fails.
                masterMainPage.RefreshLayout();
            }

        }
    }
}
