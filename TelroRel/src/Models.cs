/*
 * Data classes for the layout, pages, controls and rows. The row templates bind to their
 * lower-case property names by string ("caption", "icon", "id", "badge", "selectedcolor"), so
 * renaming a property silently breaks those bindings. MenuItem and ListItem derive from Bindable,
 * but only selectedcolor, and ListItem's icon, raise change notices. Changing any other property
 * after a row is shown is not reflected in it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// The layout sent by the "menu" webservice: menu entries, colours, config values and pages.
    /// </summary>
    public class Layout
    {
        public List<MenuItem> menu { get; set; }
        public List<KeyValItem> colors { get; set; }
        public List<KeyValItem> config { get; set; }
        public List<PageItem> pages { get; set; }

        /// <summary>
        /// Gives null when config is null or the key is absent; with duplicate keys the first one
        /// wins.
        /// </summary>
        public string GetConfig(string key)
        {
            return config?.Find(k => k.key == key)?.val;
        }
    }

    public class KeyValItem
    {
        public string key { get; set; }
        public string val { get; set; }
    }

    public class PageItem
    {
        public string name { get; set; }
        public string type { get; set; }
        public string caption { get; set; }
        public string webservice { get; set; }
        public string icon { get; set; }
        public List<ControlItem> controls { get; set; }
        public List<ControlItem> menu { get; set; }
        public List<ControlItem> context { get; set; }
    }

    public class ControlItem
    {
        public string type { get; set; }
        public string name { get; set; }
        public string caption { get; set; }
        public string value { get; set; }
        public string action { get; set; }
        public string webservice { get; set; }
        public string confirm { get; set; }
        public string status { get; set; }
        public string color { get; set; }
    }

    /// <summary>
    /// Base for rows whose bound values change after they are shown.
    /// </summary>
    public class Bindable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged even when the value is unchanged. The name defaults to the
        /// calling property, so a call from the selectedcolor setter reports "selectedcolor", which
        /// the menu row template binds.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class MenuItem : Bindable
    {
        Color _selectedcolor;
        public string caption { get; set; }
        public string action { get; set; }
        public string icon { get; set; }
        public string sichtbar { get; set; }
        public string badge { get; set; }
        public Color selectedcolor { get => _selectedcolor; set => Set(ref _selectedcolor, value); }
    }

    public class ListItem : Bindable
    {
        string _icon;
        Color _selectedcolor;
        public string id { get; set; }
        public string caption { get; set; }
        public string details { get; set; }
        public string html { get; set; }
        public string link { get; set; }
        public string status { get; set; }
        public string action { get; set; }
        public string dial { get; set; }
        public string color { get; set; }
        /// <summary>
        /// icon notifies, so a row already shown picks up a picture set later.
        /// </summary>
        public string icon { get => _icon; set => Set(ref _icon, value); }
        public string badge { get; set; }
        public string modules { get; set; }
        public string extra1 { get; set; }
        public string extra2 { get; set; }
        public string extra3 { get; set; }
        public string extra4 { get; set; }
        public string extra5 { get; set; }
        public List<ControlItem> controls { get; set; }
        public string swipecaption1 { get; set; }
        public string swipecaption2 { get; set; }
        public string swipecaption3 { get; set; }
        public string swipecolor1 { get; set; }
        public string swipecolor2 { get; set; }
        public string swipecolor3 { get; set; }
        public string swipecommand1 { get; set; }
        public string swipecommand2 { get; set; }
        public string swipecommand3 { get; set; }
        public bool swipevisible1 { get; set; }
        public bool swipevisible2 { get; set; }
        public bool swipevisible3 { get; set; }

        // Display values set by LayoutPage and bound by the row templates.
        public Color captioncolor { get; set; }
        public Color detailscolor { get; set; }
        public Color backgroundcolor { get; set; }
        public Color selectedcolor { get => _selectedcolor; set => Set(ref _selectedcolor, value); }
        public Color tintcolor { get; set; }
        public Color swipecolor1c { get; set; }
        public Color swipecolor2c { get; set; }
        public Color swipecolor3c { get; set; }

        // Pickers show their items through ToString.
        public override string ToString()
        {
            return caption;
        }
    }

    /// <summary>
    /// A row of the chat: Typ "" date, "l" left bubble, "r" right bubble, "i" picture, "b" button.
    /// </summary>
    public class ChatItem
    {
        /// <summary>
        /// ChatItem raises no change notices, so cells show the values present when they are built.
        /// </summary>
        public string id { get; set; }
        public string Typ { get; set; }
        public FormattedString Text { get; set; }
        public string Vor { get; set; }
        public ListItem Item { get; set; }
        public Color Color { get; set; }
        /// <summary>
        /// A view rather than an image source: the picture template puts this Image itself into the
        /// cell as its content.
        /// </summary>
        public Image Image { get; set; }
        public Uri FullUrl { get; set; }
        public string ButtonText { get; set; }
        public ICommand Command { get; set; }
    }

    public class StringSection
    {
        public string Text { get; set; }
        public string Link { get; set; }

        /// <summary>
        /// Without a link argument, Link stays null.
        /// </summary>
        public StringSection(string text, string link = null)
        {
            Text = text;
            Link = link;
        }
    }

    public class FileSelection
    {
        public string filename;
        public Stream stream;
    }
}
