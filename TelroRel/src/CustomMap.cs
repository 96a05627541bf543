using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms.Maps;

namespace TelroRel
{
    /// <summary>Map whose pins carry a colour (CustomPin) for the platform renderer.</summary>
    public class CustomMap : Map
    {
        public List<CustomPin> CustomPins = new List<CustomPin>();

        public CustomMap()
        {
            HeightRequest = 300;
        }

        /// <summary>Centres the map on position; zoom is the radius shown in km.</summary>
        public void Init(Position position, int zoom)
        {
            MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromKilometers(zoom)));
        }

        public void AddPin(CustomPin pin)
        {
            if (pin == null)
                return;
            CustomPins.Add(pin);
            Pins.Add(pin);
        }

        /// <summary>Parses "lat,lon", e.g. "51.5,11.25".</summary>
        public static Position GetLocation(string latlon)
        {
            var t = latlon.Split(',');
            return new Position(double.Parse(t[0], CultureInfo.InvariantCulture), double.Parse(t[1], CultureInfo.InvariantCulture));
        }
    }
}
