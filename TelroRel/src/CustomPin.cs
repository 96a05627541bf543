using System;
using Xamarin.Forms.Maps;

namespace TelroRel
{
    /// <summary>Map pin with a marker colour name (farbe).</summary>
    public class CustomPin : Pin
    {
        public string farbe;

#pragma warning disable 67 // Android raises InfoWindowClicked instead
        public event Action<object> CustomInfoWindowClicked;
#pragma warning restore 67
    }
}
