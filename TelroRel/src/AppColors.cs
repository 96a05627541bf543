using System.Linq;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// The app's colours: built-in values, light or dark, until the layout's "colors" set them.
    /// </summary>
    public static class AppColors
    {
        public static Color Back, Text, LabelText, TitleBack, TitleText, BarBack, BarText;
        public static Color MenuBack, MenuText, MenuTextSelected, ButtonBack, ButtonText;
        public static Color EntryBack, EntryText, PlaceholdersText, Waiting;
        public static Color ListViewSelected, ListViewSeparatorColor, BadgeColor, BadgeTabColor, BadgeTextColor;
        public static Color ChatDate, ChatNewMark, ChatOther, ChatMe, ChatText, ChatLink;

        static AppColors()
        {
            Reset();
        }

        /// <summary>
        /// Sets every colour to its built-in value for the current theme (App.isDark).
        /// </summary>
        public static void Reset()
        {
            bool dark = App.isDark;
            Back = EntryBack = dark ? Color.Black : Color.White;
            Text = LabelText = EntryText = ChatText = dark ? Color.White : Color.Black;
            TitleBack = BarBack = ButtonBack = Color.FromHex("#1565C0");
            TitleText = BarText = ButtonText = BadgeTextColor = Color.White;
            MenuBack = dark ? Color.FromHex("#202020") : Color.FromHex("#F0F0F0");
            MenuText = Text;
            MenuTextSelected = ListViewSelected = dark ? Color.FromHex("#404040") : Color.FromHex("#C8DCF0");
            PlaceholdersText = ChatDate = Color.Gray;
            Waiting = ChatLink = dark ? Color.FromHex("#90CAF9") : Color.FromHex("#1565C0");
            ListViewSeparatorColor = Color.LightGray;
            BadgeColor = BadgeTabColor = ChatNewMark = Color.Red;
            ChatOther = dark ? Color.FromHex("#303030") : Color.FromHex("#E8E8E8");
            ChatMe = dark ? Color.FromHex("#1B5E20") : Color.FromHex("#DCF8C6");
        }

        /// <summary>
        /// Sets the colour whose name, in lower case, is the key; an unknown key changes nothing.
        /// </summary>
        public static void Add(string key, Color color)
        {
            typeof(AppColors).GetFields().FirstOrDefault(f => f.Name.ToLower() == key)?.SetValue(null, color);
        }
    }
}
