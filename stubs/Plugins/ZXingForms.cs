// Stand-in for the ZXing.Net.Mobile package: scanner view/page fed by the device, barcode image encoded with ZXing.Net.
using System.IO;
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool UseFrontCameraIfAvailable { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerView : View
    {
        private bool scanning;
        public bool IsScanning { get => scanning; set { scanning = value; OnPropertyChanged(); } }
        public MobileBarcodeScanningOptions Options { get; set; }
        public event ScanResultDelegate OnScanResult;
        public void RaiseScanResult(Result result) { if (IsScanning) OnScanResult?.Invoke(result); }
    }

    public class ZXingScannerPage : ContentPage
    {
        private bool scanning;
        public bool IsScanning { get => scanning; set { scanning = value; OnPropertyChanged(); } }
        public string DefaultOverlayTopText { get; set; }
        public string DefaultOverlayBottomText { get; set; }
        public event ScanResultDelegate OnScanResult;
        public void RaiseScanResult(Result result) { if (IsScanning) OnScanResult?.Invoke(result); }
    }

    public class ZXingBarcodeImageView : Image
    {
        private BarcodeFormat format;
        private EncodingOptions options;
        private string value;
        public BarcodeFormat BarcodeFormat { get => format; set { format = value; Encode(); } }
        public EncodingOptions BarcodeOptions { get => options; set { options = value; Encode(); } }
        public string BarcodeValue { get => value; set { this.value = value; Encode(); } }
        /// <summary>
        /// Matrix is not part of ZXing.Net.Mobile's view; here it holds the last encoded matrix, or
        /// null when the value is empty.
        /// </summary>
        public BitMatrix Matrix { get; private set; }

        /// <summary>
        /// Builds the image itself, as a BMP from ZXing.Net's matrix; in ZXing.Net.Mobile a
        /// platform renderer draws the barcode and the view's Source is not set.
        /// </summary>
        private void Encode()
        {
            Matrix = null;
            Source = null;
            if (string.IsNullOrEmpty(value)) return;
            var o = options ?? new EncodingOptions { Width = 300, Height = 300 };
            var m = Matrix = new MultiFormatWriter().encode(value, format, o.Width, o.Height, o.Hints);
            var bmp = ToBmp(m);
            Source = ImageSource.FromStream(() => new MemoryStream(bmp));
        }

        // 24-bit BMP, rows bottom-up, each padded to 4 bytes.
        private static byte[] ToBmp(BitMatrix m)
        {
            int w = m.Width, h = m.Height, row = (w * 3 + 3) & ~3, size = 54 + row * h;
            var ms = new MemoryStream(size);
            var bw = new BinaryWriter(ms);
            bw.Write((byte)'B'); bw.Write((byte)'M'); bw.Write(size); bw.Write(0); bw.Write(54);
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24);
            bw.Write(0); bw.Write(row * h); bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
            for (int y = h - 1; y >= 0; y--)
            {
                for (int x = 0; x < w; x++) { byte c = m[x, y] ? (byte)0 : (byte)255; bw.Write(c); bw.Write(c); bw.Write(c); }
                for (int p = w * 3; p < row; p++) bw.Write((byte)0);
            }
            bw.Flush();
            return ms.ToArray();
        }
    }
}
