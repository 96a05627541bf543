// Stand-in for Xamarin.Essentials' Android side: pickers, e-mail composer, dialer and file viewer are the device's (AndroidDevice), the position is its --position.
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using StandIn;

namespace Xamarin.Essentials
{
    public static class Email
    {
        /// <summary>
        /// Only shows the recipients on the device and returns; subject and body are ignored,
        /// whereas Xamarin.Essentials opens the device's e-mail composer with them.
        /// </summary>
        public static Task ComposeAsync(string subject, string body, params string[] to)
        {
            AndroidDevice.Show("*** E-Mail: an " + string.Join(", ", to));
            return Task.CompletedTask;
        }
    }

    public static class PhoneDialer
    {
        public static void Open(string number)
        {
            var intent = new Intent(Intent.ActionDial);
            intent.SetData(Android.Net.Uri.Parse("tel:" + number));
            intent.SetFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
        }
    }

    public class FileBase
    {
        internal readonly string FullPath;
        internal FileBase(string fullPath) => FullPath = Path.GetFullPath(fullPath);
        public string FileName => Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath) { }
    }

    public class FileResult : FileBase
    {
        internal FileResult(string fullPath) : base(fullPath) { }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    public static class Launcher
    {
        /// <summary>Starts the viewer on the file (a view intent with the type from the extension).</summary>
        public static Task OpenAsync(OpenFileRequest request)
        {
            var intent = new Intent(Intent.ActionView);
            var extension = Path.GetExtension(request.File.FullPath).ToLowerInvariant();
            intent.SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(request.File.FullPath)), extension switch
            {
                ".pdf" => "application/pdf",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".txt" => "text/plain",
                _ => "*/*"
            });
            intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
            return Task.CompletedTask;
        }
    }

    public class MediaPickerOptions { }

    public class PickOptions
    {
        public string PickerTitle { get; set; }
    }

    public static class MediaPicker
    {
        /// <summary>
        /// Both pickers return any file from the device's picker and ignore their options, where
        /// Xamarin.Essentials limits the choice to photos or videos.
        /// </summary>
        public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => FilePicker.PickAsync();
        public static Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => FilePicker.PickAsync();
    }

    public static class FilePicker
    {
        /// <summary>The device's picker: the chosen file, or null when cancelled.</summary>
        public static async Task<FileResult> PickAsync(PickOptions options = null)
        {
            var file = AndroidDevice.Pick == null ? null : await AndroidDevice.Pick();
            return file == null ? null : new FileResult(file);
        }
    }

    public class Location
    {
        internal Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => GetLocationAsync();
        /// <summary>
        /// Does no permission check; Xamarin.Essentials requests location permission and throws
        /// PermissionException when it is refused, while here only a missing position gives null.
        /// </summary>
        public static Task<Location> GetLocationAsync() =>
            Task.FromResult(AndroidDevice.Position is (double latitude, double longitude) ? new Location(latitude, longitude) : null);
    }
}
