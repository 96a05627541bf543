// Stand-in for the Plugin.Badge package: app icon count and tab badge attached properties.
using Xamarin.Forms;

namespace Plugin.Badge
{
    public class BadgeImplementation
    {
        public int Count { get; private set; }
        /// <summary>
        /// Only stores the number in Count to be read back; the real plugin shows it as a badge on
        /// the app icon.
        /// </summary>
        public void SetBadge(int count) => Count = count;
        public void ClearBadge() => Count = 0;
    }

    public static class CrossBadge
    {
        public static BadgeImplementation Current { get; } = new BadgeImplementation();
    }

    public static class TabBadge
    {
        public static readonly BindableProperty BadgeTextProperty = BindableProperty.CreateAttached("BadgeText", typeof(string), typeof(TabBadge), "");
        public static readonly BindableProperty BadgeColorProperty = BindableProperty.CreateAttached("BadgeColor", typeof(Color), typeof(TabBadge), Color.Default);
        public static readonly BindableProperty BadgeTextColorProperty = BindableProperty.CreateAttached("BadgeTextColor", typeof(Color), typeof(TabBadge), Color.Default);

        public static string GetBadgeText(BindableObject o) => (string)o.GetValue(BadgeTextProperty);
        public static void SetBadgeText(BindableObject o, string v) => o.SetValue(BadgeTextProperty, v);
        public static Color GetBadgeColor(BindableObject o) => (Color)o.GetValue(BadgeColorProperty);
        public static void SetBadgeColor(BindableObject o, Color v) => o.SetValue(BadgeColorProperty, v);
        public static Color GetBadgeTextColor(BindableObject o) => (Color)o.GetValue(BadgeTextColorProperty);
        public static void SetBadgeTextColor(BindableObject o, Color v) => o.SetValue(BadgeTextColorProperty, v);
    }
}
