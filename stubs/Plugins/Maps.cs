// Stand-in for the Xamarin.Forms.Maps package: map view, pins, positions and regions.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        /// <summary>
        /// Keeps both values as given, whereas Xamarin.Forms.Maps clamps latitude to ±90 and
        /// longitude to ±180.
        /// </summary>
        public Position(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        private Distance(double meters) => Meters = meters;
        public double Meters { get; }
        public double Kilometers => Meters / 1000;
        public static Distance FromKilometers(double km) => new Distance(km * 1000);
    }

    public class MapSpan
    {
        public MapSpan(Position center, Distance radius) { Center = center; Radius = radius; }
        public Position Center { get; }
        public Distance Radius { get; }
        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public class Map : View
    {
        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public MapSpan VisibleRegion { get; private set; }
        /// <summary>
        /// Sets VisibleRegion at once; in Xamarin.Forms.Maps it follows the platform map's actual
        /// move.
        /// </summary>
        public void MoveToRegion(MapSpan region) { VisibleRegion = region; OnPropertyChanged(nameof(VisibleRegion)); }
    }

    public class PinClickedEventArgs : EventArgs { }

    public class Pin
    {
        public Position Position { get; set; }
        public string Label { get; set; }
        public string Address { get; set; }
        public event EventHandler<PinClickedEventArgs> InfoWindowClicked;

        /// <summary>Raises InfoWindowClicked (a tap on the marker's info window); true when handled.</summary>
        public bool SendInfoWindowClick()
        {
            InfoWindowClicked?.Invoke(this, new PinClickedEventArgs());
            return InfoWindowClicked != null;
        }
    }
}
