// Stand-in for the Plugin.Media package: photos come from the device's camera (MediaImplementation.Camera).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public class MediaImplementation
    {
        /// <summary>The device's camera: returns a picture stream, or null when cancelled.</summary>
        public static Func<Task<Stream>> Camera { get; set; }

        public Task<bool> Initialize() => Task.FromResult(true);
        public bool IsCameraAvailable => Camera != null;
        public bool IsTakePhotoSupported => Camera != null;

        /// <summary>
        /// The options are ignored here; Plugin.Media uses them to name, size and store the photo.
        /// </summary>
        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (Camera == null) return null;
            var s = await Camera();
            return s == null ? null : new MediaFile(s);
        }
    }

    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }
}

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions { }

    public class MediaFile : IDisposable
    {
        private readonly Stream stream;
        public MediaFile(Stream stream) => this.stream = stream;
        public Stream GetStream() => stream;
        public void Dispose() => stream.Dispose();
    }
}
