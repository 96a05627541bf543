using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// Web service calls, local files, pages, colours, fonts and the position.
    /// </summary>
    public static class Common
    {
        public static string Url => Config.Url;

        /// <summary>
        /// The app's private files folder.
        /// </summary>
        public static string ConfigPath => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public static bool iOS => Device.RuntimePlatform == Device.iOS;

        /// <summary>
        /// Last known position as "lat,lon".
        /// </summary>
        public static string geopos;

        public delegate void WebserviceDelegate(string result);

        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The service's URI for a query such as "action=x&amp;id=5"; each value is escaped and the
        /// token is added.
        /// </summary>
        public static Uri GetUri(string query)
        {
            var parts = (query + "&token=" + App.token).Split('&').Select(part =>
            {
                int pos = part.IndexOf('=');
                return pos < 0 ? Uri.EscapeDataString(part) : part.Substring(0, pos + 1) + Uri.EscapeDataString(part.Substring(pos + 1));
            });
            return new Uri(Url + "?" + string.Join("&", parts));
        }

        public static void CallWebservice(string action, WebserviceDelegate ok = null, WebserviceDelegate error = null, bool cancelable = true, bool save = true)
        {
            CallWebservice(action, null, ok, error, cancelable, save);
        }

        /// <summary>
        /// Sends the action (with postJson as a POST) and hands the reply to ok, or a message to error,
        /// on the main thread. cancelable: App.cts drops the reply. save: the reply is stored under the
        /// action's name, where Read finds it.
        /// </summary>
        public static async void CallWebservice(string action, string postJson, WebserviceDelegate ok, WebserviceDelegate error, bool cancelable = true, bool save = true)
        {
            CancellationToken cancel = cancelable ? App.cts.Token : CancellationToken.None;
            string result;
            try
            {
                result = await Request(action, postJson, cancel).ConfigureAwait(false);
                if (save)
                {
                    try
                    {
                        Write(action, result);
                    }
                    catch (Exception)
                    {
                        // An action that is no valid file name is not stored.
                    }
                }
            }
            catch (Exception ex)
            {
                if (!cancel.IsCancellationRequested && error != null)
                    Device.BeginInvokeOnMainThread(() => error(ex.Message));
                return;
            }
            if (!cancel.IsCancellationRequested && ok != null)
                Device.BeginInvokeOnMainThread(() => ok(result));
        }

        public static string CallWebserviceSync(string action)
        {
            return Request(action, null, CancellationToken.None).GetAwaiter().GetResult();
        }

        static async Task<string> Request(string action, string postJson, CancellationToken cancel)
        {
            Uri uri = GetUri("action=" + action);
            HttpResponseMessage response = postJson == null
                ? await client.GetAsync(uri, cancel).ConfigureAwait(false)
                : await client.PostAsync(uri, new StringContent(postJson, Encoding.UTF8, "application/json"), cancel).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// A file in ConfigPath (a full path stays as it is); a missing file gives "".
        /// </summary>
        public static string Read(string name)
        {
            string path = Path.Combine(ConfigPath, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(ConfigPath, name), text);
        }

        public static bool Exists(string path)
        {
            return File.Exists(Path.Combine(ConfigPath, path));
        }

        public static PageItem GetPage(string name)
        {
            return App.layout?.pages?.Find(p => p.name == name);
        }

        /// <summary>
        /// Returns the part before the separator and leaves the rest in text; without the separator
        /// it returns all of text and leaves "".
        /// </summary>
        public static string Parse(ref string text, string separator)
        {
            int pos = text.IndexOf(separator);
            string part = pos < 0 ? text : text.Substring(0, pos);
            text = pos < 0 ? "" : text.Substring(pos + separator.Length);
            return part;
        }

        public static void SetStdColors()
        {
            AppColors.Reset();
        }

        /// <summary>
        /// Config.Font on any element with a FontFamily (Label, Button, Entry, Picker, Span, ...).
        /// </summary>
        public static void SetFont(object element)
        {
            if (Config.Font != "")
                element.GetType().GetProperty("FontFamily")?.SetValue(element, Config.Font);
        }

        public static void Download(string url, string file)
        {
            File.WriteAllBytes(file, client.GetByteArrayAsync(url).GetAwaiter().GetResult());
        }

        public static async void DownloadFile(Uri uri, string file, Action ok, Action error)
        {
            try
            {
                byte[] data = await client.GetByteArrayAsync(uri).ConfigureAwait(false);
                File.WriteAllBytes(file, data);
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(error);
                return;
            }
            Device.BeginInvokeOnMainThread(ok);
        }

        public static void OpenUrl(string url)
        {
            OpenUrl(new Uri(url));
        }

        public static void OpenUrl(Uri uri)
        {
            Device.OpenUri(uri);
        }

        /// <summary>
        /// Calls back with "lat,lon" when the device knows its position; otherwise not at all.
        /// </summary>
        public static async void GetGeoPos(Action<string> callback)
        {
            try
            {
                Location location = await Geolocation.GetLastKnownLocationAsync() ?? await Geolocation.GetLocationAsync();
                if (location != null)
                    callback(location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + location.Longitude.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                // No position (no device, no permission): nothing to send.
            }
        }
    }
}
