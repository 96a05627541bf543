// Stand-in for Android (the phone): starts the app's launcher activity on the main-thread looper, shows the screen as text and takes the user's commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Firebase.Messaging;
using Plugin.Badge;
using Plugin.Media;
using StandIn;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;
using ZXing.Net.Mobile.Forms;

static class Program
{
    record Item(string Text, Element Element, Action Tap, bool Dialog);

    const string Help = @"Befehle:
  tap <n|Text>          Element n antippen (oder das erste, dessen Zeile Text enthält)
  type <n|Name> <Text>  in Feld n (oder das erste mit Name) eingeben; Auswahl: Eintrag, Datum: TT.MM.JJJJ
  enter <n|Name>        Eingabetaste im Eingabefeld
  menu                  Menü öffnen
  back                  zurück (schließt auch Dialog oder Menü)
  token <t>             neuer Push-Token
  push <json>           Push-Nachricht, z.B. {""title"":""Hallo"",""body"":""Text"",""badge"":""3""}
  scan <Text>           die Kamera liest einen Code
  camera <Datei>        die Kamera nimmt dieses Bild auf (ohne Datei: abbrechen)
  pick <Datei>          diese Datei in der offenen Auswahl wählen (ohne Datei: abbrechen)
  quit                  beenden";

    static List<Item> items = new List<Item>(), shown = new List<Item>();
    static StringBuilder sb;
    static string last;
    static int badge;
    static TaskCompletionSource<Stream> camera;
    static TaskCompletionSource<string> pick;

    static void Main(string[] args)
    {
        string data = "phone-data";
        bool mounted = true, allow = true;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--data") data = args[i + 1];
            if (args[i] == "--sdcard") mounted = args[i + 1] != "unmounted";
            if (args[i] == "--permissions") allow = args[i + 1] != "nein";
            if (args[i] == "--position")
            {
                var latlon = args[i + 1].Split(',');
                if (latlon.Length == 2 && double.TryParse(latlon[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                    && double.TryParse(latlon[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                    AndroidDevice.Position = (lat, lon);
                else Out("? Position als <Breite>,<Länge>, z.B. 51.34,12.37: " + args[i + 1]);
            }
        }
        AndroidDevice.Setup(data, mounted, allow);
        try { CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE"); } catch (CultureNotFoundException) { }
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            try { Assembly.Load(AssemblyName.GetAssemblyName(f)); } catch (Exception) { }
        AndroidDevice.Show = Out;
        Looper.Crash = e => { Out("!!! Absturz: " + e.GetType().Name + ": " + e.Message); Console.Error.WriteLine(e); };
        MediaImplementation.Camera = () =>
        {
            camera = new TaskCompletionSource<Stream>();
            Out("*** Kamera offen (camera <Datei>)");
            return camera.Task;
        };
        AndroidDevice.Pick = () =>
        {
            pick = new TaskCompletionSource<string>();
            Out("*** Auswahl offen (pick <Datei>)");
            return pick.Task;
        };
        Looper.Idle += Screen;
        Looper.Post(AndroidDevice.Launch);
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()?.Trim()) != null;)
            {
                var command = line;
                Looper.Post(() => { last = null; Command(command); });
            }
            Looper.Post(AndroidDevice.Finish);
        }) { IsBackground = true }.Start();
        Looper.Loop();
    }

    static void Out(string s) => Console.Out.WriteLine(s);

    static void Num(string text, Element element, Action tap, bool dialog = false)
    {
        items.Add(new Item(text, element, tap, dialog));
        sb.AppendLine("[" + items.Count + "] " + text);
    }

    static void Screen()
    {
        if (CrossBadge.Current.Count != badge)
            Out("*** App-Symbol: Zähler " + (badge = CrossBadge.Current.Count));
        var chain = Platform.Chain().ToList();
        if (chain.Count == 0) return;
        sb = new StringBuilder();
        items = new List<Item>();
        var leaf = chain.Last();
        var flyout = chain[0] as FlyoutPage;
        var nav = chain.OfType<NavigationPage>().FirstOrDefault();
        var top = nav?.CurrentPage ?? leaf;
        sb.AppendLine("=== " + top.Title + " ===");
        sb.AppendLine("Menü: " + (flyout == null ? "keins" : flyout.IsPresented ? "offen" : "zu") + (nav?.Navigation.NavigationStack.Count > 1 ? ", zurück möglich" : ""));
        foreach (var p in chain.SkipWhile(p => p != top))
        {
            foreach (var ti in p.ToolbarItems)
                Num("Symbolleiste: " + ti.Text + (ti.Order == ToolbarItemOrder.Secondary ? " (im Überlaufmenü)" : ""), ti, ((IMenuItemController)ti).Activate);
            var tabs = p is TabbedPage t ? t.Children.ToList() : p is CarouselPage c ? c.Children.Cast<Page>().ToList() : null;
            for (int i = 0; tabs != null && i < tabs.Count; i++)
            {
                var tab = tabs[i];
                var text = TabBadge.GetBadgeText(tab);
                Num("Reiter: " + (string.IsNullOrEmpty(tab.Title) ? "Seite " + (i + 1) : tab.Title) + (string.IsNullOrEmpty(text) ? "" : " (" + text + ")")
                    + (chain.Contains(tab) ? " [gewählt]" : ""), tab, () => { if (p is TabbedPage tp) tp.CurrentPage = tab; else ((CarouselPage)p).CurrentPage = (ContentPage)tab; });
            }
        }
        if (leaf is ZXingScannerPage scanner) Num("Scanner" + (scanner.IsScanning ? " (scannt)" : ""), scanner, null);
        Show((leaf as ContentPage)?.Content);
        if (flyout?.IsPresented == true)
        {
            sb.AppendLine("--- Menü ---");
            Show((flyout.Flyout as ContentPage)?.Content);
        }
        if (Platform.Dialogs.LastOrDefault() is AlertArguments a)
        {
            sb.AppendLine("--- Dialog: " + a.Title + " ---").AppendLine(a.Message);
            if (a.Accept != null) Num("Knopf: " + a.Accept, null, () => Answer(a, () => a.SetResult(true)), true);
            if (a.Cancel != null) Num("Knopf: " + a.Cancel, null, () => Answer(a, () => a.SetResult(false)), true);
        }
        else if (Platform.Dialogs.LastOrDefault() is ActionSheetArguments s)
        {
            sb.AppendLine("--- Auswahl: " + s.Title + " ---");
            foreach (var b in new[] { s.Destruction }.Concat(s.Buttons ?? new string[0]).Append(s.Cancel).Where(b => b != null))
                Num("Knopf: " + b, null, () => Answer(s, () => s.SetResult(b)), true);
        }
        sb.AppendLine("=== Ende ===");
        shown = items;
        if (sb.ToString() != last) Console.Out.Write(last = sb.ToString());
    }

    static void Answer(object dialog, Action result)
    {
        Platform.Dialogs.Remove(dialog);
        result();
    }

    static Action TapOf(IList<IGestureRecognizer> gestures, View sender)
    {
        var tap = gestures.OfType<TapGestureRecognizer>().FirstOrDefault();
        return tap == null ? null : () => tap.SendTapped(sender);
    }

    static string Src(ImageSource s) => s is FileImageSource f ? f.File : s is UriImageSource u ? u.Uri?.ToString() : s is StreamImageSource ? "(Datenstrom)" : "-";

    static string LabelText(Label l) => (l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text ?? "").Replace("\r", "").Replace("\n", " / ");

    static string Tint(Image i) => Platform.RendererOf(i) is ImageRenderer r && r.Control?.ColorFilter is PorterDuffColorFilter f ? " (getönt " + f.Color + ")" : "";

    /// <summary>The field's name (its accessibility help text) and its placeholder while empty.</summary>
    static string Name(InputView v, string placeholder) => (AutomationProperties.GetHelpText(v) is string h && h != "" ? " (" + h + ")" : "") + ": "
        + (string.IsNullOrEmpty(v.Text) && !string.IsNullOrEmpty(placeholder) ? "[" + placeholder + "] " : "");

    /// <summary>One line per shown element; containers show their children.</summary>
    static void Show(Element e)
    {
        if (e == null || e is VisualElement v && !v.IsVisible) return;
        switch (e)
        {
            case Label l:
                Num("Text: " + LabelText(l), l, TapOf(l.GestureRecognizers, l));
                Links(l);
                return;
            case Button b: Num("Knopf: " + b.Text + (b.IsEnabled ? "" : " (gesperrt)"), b, () => { if (b.IsEnabled) b.SendClicked(); }); return;
            case ImageButton ib: Num("Bildknopf: " + Src(ib.Source), ib, ib.SendClicked); return;
            case Entry en:
                Num("Eingabe" + Name(en, en.Placeholder) + (en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text) + (en.IsEnabled ? "" : " (gesperrt)"), en, null);
                return;
            case Editor ed:
                var er = Platform.RendererOf(ed) as EditorRenderer;
                Num("Textfeld" + Name(ed, ed.Placeholder) + ed.Text + (er?.Control == null ? "" : " (" + er.Control.MinLines + " Zeilen"
                    + (er.Control.Background is GradientDrawable ? ", runder Rahmen" : "") + ")"), ed, null);
                return;
            case SearchBar sb: Num("Suche" + Name(sb, sb.Placeholder) + sb.Text, sb, null); return;
            case Picker p: Num("Auswahl" + (AutomationProperties.GetHelpText(p) is string h && h != "" ? " (" + h + ")" : "") + ": " + (p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : "-") + " [" + string.Join(" | ", p.Items) + "]", p, null); return;
            case DatePicker d: Num("Datum: " + d.Date.ToString(d.Format), d, null); return;
            case SwitchCell sc: Num("Schalter: " + sc.Text + " [" + (sc.On ? "an" : "aus") + "]", sc, () => sc.On = !sc.On); return;
            case RadioButton r: Num("Option: (" + (r.IsChecked ? "x" : " ") + ") " + r.Content, r, () => r.IsChecked = true); return;
            case ZXingBarcodeImageView q: Num("QR-Code: " + q.BarcodeValue + " (" + q.Matrix?.Width + "x" + q.Matrix?.Height + ")", q, null); return;
            case ZXingScannerView z: Num("Scanner" + (z.IsScanning ? " (scannt)" : ""), z, null); return;
            case Image i: Num("Bild: " + Src(i.Source) + Tint(i), i, TapOf(i.GestureRecognizers, i)); return;
            case ActivityIndicator a: if (a.IsRunning) Num("Lädt ...", a, null); return;
            case WebView w: Web(w); return;
            case Map m: MapLines(m); return;
            case ListView lv: Rows(lv); return;
            case CarouselView cv:
                foreach (var card in Platform.Cards(cv))
                    if (card == cv.EmptyView) Show(card);
                    else Num("Karussell: " + Summary(card), card, TapOf(card.GestureRecognizers, card));
                return;
            case View view when TapOf(view.GestureRecognizers, view) is Action tap: Num("Feld: " + Summary(view), view, tap); return;
        }
        foreach (var c in Platform.Children(e)) Show(c);
    }

    static void Links(Label l)
    {
        foreach (var span in l.FormattedText?.Spans ?? Enumerable.Empty<Span>())
            if (TapOf(span.GestureRecognizers, l) is Action tap) Num("Link: " + span.Text, l, tap);
    }

    static void Rows(ListView lv)
    {
        var cells = lv.TemplatedItems;
        for (int i = 0; i < cells.Count; i++)
        {
            int n = i;
            var cell = cells[i];
            var view = (cell as ViewCell)?.View;
            if (view?.IsVisible == false) continue;
            Num("Zeile: " + (cell is TextCell tc ? tc.Text + " · " + tc.Detail : Summary(view)), cell, () =>
            {
                ((IListViewController)lv).NotifyRowTapped(n, cell);
                if (view != null) TapOf(view.GestureRecognizers, view)?.Invoke();
            });
            RowItems(view, true);
        }
    }

    /// <summary>What can be tapped inside a row besides the row: buttons, visible swipe items, links, tappable pictures.</summary>
    static void RowItems(Element e, bool root)
    {
        if (e == null || e is VisualElement v && !v.IsVisible) return;
        switch (e)
        {
            case SwipeItemView s: Num("Wischen: " + Summary(s), s, ((ISwipeItem)s).OnInvoked); return;
            case Button b: Show(b); return;
            case Label l: Links(l); return;
            case Image i when !root && i.GestureRecognizers.Count > 0: Num("Bild: " + Src(i.Source) + " (antippbar)", i, TapOf(i.GestureRecognizers, i)); return;
        }
        foreach (var c in Platform.Children(e)) RowItems(c, false);
    }

    /// <summary>A row's or card's texts, pictures and badges, and its background colour.</summary>
    static string Summary(Element root)
    {
        var parts = new List<string>();
        string back = null;
        void Go(Element e, bool top)
        {
            if (e == null || e is VisualElement v && !v.IsVisible || e is SwipeItemView && !top || e is Button) return;
            if (!(e is Label || e is InputView) && e.GetType().GetProperty("Text", typeof(string))?.GetValue(e) is string badgeText)
            {
                parts.Add("[" + badgeText + "]");
                return;
            }
            if (back == null && e is VisualElement ve && !ve.BackgroundColor.IsDefault && ve.BackgroundColor.A > 0)
                back = ve.BackgroundColor.ToHex();
            if (e is Label l) parts.Add(LabelText(l));
            else if (e is Image i) parts.Add("(Bild " + Src(i.Source) + Tint(i) + ")");
            else if (e is BoxView) parts.Add("――――");
            else foreach (var c in Platform.Children(e)) Go(c, false);
        }
        Go(root, true);
        return string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p))) + (back == null ? "" : " {" + back + "}");
    }

    static void Web(WebView w)
    {
        var html = (w.Source as HtmlWebViewSource)?.Html;
        if (html == null)
        {
            Num("Web: " + (w.Source as UrlWebViewSource)?.Url, w, null);
            return;
        }
        var text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ")).Trim();
        Num("Web: " + (text.Length > 200 ? text.Substring(0, 200) + "…" : text), w, null);
        foreach (Match m in Regex.Matches(html, "<a[^>]*href=[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var url = m.Groups[1].Value;
            Num("Link: " + Regex.Replace(m.Groups[2].Value, "<[^>]*>", "") + " -> " + url, w, () =>
            {
                var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, w.Source, url);
                w.SendNavigating(args);
                if (!args.Cancel) w.Source = url;
            });
        }
    }

    static void MapLines(Map m)
    {
        var r = m.VisibleRegion;
        Num("Karte" + (r == null ? "" : FormattableString.Invariant($": Mitte {r.Center.Latitude},{r.Center.Longitude}, {r.Radius.Kilometers} km")), m, null);
        var map = Platform.GoogleMapOf(m);
        foreach (var marker in map?.Markers ?? new List<Android.Gms.Maps.Model.Marker>())
        {
            var info = map.InfoWindowAdapter?.GetInfoContents(marker);
            Num("Pin [" + marker.IconResource + "] " + marker.Title + " - " + marker.Snippet + (info == null ? "" : " | Info: " + ViewText(info)), m, () => (marker.Tag as Pin)?.SendInfoWindowClick());
        }
    }

    static string ViewText(Android.Views.View v) => v is LinearLayout ll ? string.Join(" / ", ll.Children.Select(ViewText))
        : v is TextView t ? (t.TypefaceStyle == TypefaceStyle.Bold ? "*" + t.Text + "*" : t.Text) : "";

    static bool Input(Item i) => i.Element is InputView || i.Element is Picker || i.Element is DatePicker;

    /// <summary>Item n, or the first that fits and whose line contains the text; while a dialog is open only its buttons.</summary>
    static Item Find(string arg, Func<Item, bool> fits)
    {
        var list = Platform.Dialogs.Count > 0 ? shown.Where(i => i.Dialog).ToList() : shown;
        if (int.TryParse(arg.Trim('[', ']', '.'), out var n))
            return n >= 1 && n <= shown.Count && list.Contains(shown[n - 1]) ? shown[n - 1] : null;
        return arg == "" ? null : list.FirstOrDefault(i => fits(i) && i.Text.Contains(arg, StringComparison.OrdinalIgnoreCase));
    }

    static void Command(string line)
    {
        int sp = line.IndexOf(' ');
        string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        var flyout = Platform.App?.MainPage as FlyoutPage;
        cmd = cmd.ToLowerInvariant();
        if (Platform.Dialogs.Count > 0 && (cmd == "type" || cmd == "enter" || cmd == "menu" || cmd == "tap" && Find(arg, i => i.Tap != null) == null))
        {
            Out("? erst den Dialog beantworten (tap <Knopf> oder back)");
            return;
        }
        switch (cmd)
        {
            case "": return;
            case "hilfe": Out(Help); return;
            case "tap":
                var item = Find(arg, i => i.Tap != null);
                if (item?.Tap == null) Out("? nichts zum Antippen: " + arg);
                else item.Tap();
                return;
            case "type": Type(arg); return;
            case "enter":
                // Only an Entry gets Completed here, and a SearchBar gets nothing. On Android, the
                // keyboard's action key on a SearchBar raises SearchButtonPressed.
                if (Find(arg, Input)?.Element is Entry entry) entry.SendCompleted();
                else Out("? kein Eingabefeld: " + arg);
                return;
            case "menu": if (flyout != null) flyout.IsPresented = true; return;
            case "back": Back(flyout); return;
            case "token": AndroidDevice.MessagingService().OnNewToken(arg); return;
            case "push": Push(arg); return;
            case "scan": Scan(arg); return;
            case "camera": Hand(ref camera, arg, "die Kamera", () => new MemoryStream(File.ReadAllBytes(arg))); return;
            case "pick": Hand(ref pick, arg, "die Auswahl", () => arg); return;
            case "quit": AndroidDevice.Finish(); return;
            default: Out("? unbekannter Befehl (hilfe zeigt die Befehle)"); return;
        }
    }

    static void Type(string arg)
    {
        int sp = arg.IndexOf(' ');
        var item = Find(sp < 0 ? arg : arg.Substring(0, sp), Input);
        var text = sp < 0 ? "" : arg.Substring(sp + 1);
        // The whole text is set in one step, so the field sees a single change. An Android
        // keyboard changes the text once per typed key.
        if (item?.Element is VisualElement ve && !ve.IsEnabled) Out("? gesperrt");
        else if (item?.Element is InputView input) input.Text = text;
        else if (item?.Element is Picker p)
        {
            if (p.Items.IndexOf(text) is int i && i >= 0) p.SelectedIndex = i;
            else Out("? keine solche Auswahl: " + text);
        }
        else if (item?.Element is DatePicker d)
        {
            if (DateTime.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) d.Date = date;
            else Out("? Datum als TT.MM.JJJJ");
        }
        else Out("? kein Eingabefeld: " + arg);
    }

    static void Back(FlyoutPage flyout)
    {
        var dialog = Platform.Dialogs.LastOrDefault();
        if (dialog is AlertArguments a) Answer(a, () => a.SetResult(false));
        else if (dialog is ActionSheetArguments s) Answer(s, () => s.SetResult(s.Cancel));
        else if (flyout?.IsPresented == true) flyout.IsPresented = false;
        else if (Platform.App?.MainPage?.SendBackButtonPressed() != true) Out("(zurück: nichts mehr zurück)");
    }

    static void Push(string json)
    {
        var data = new Dictionary<string, string>();
        RemoteMessage.Notification notification = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Name == "notification" && p.Value.ValueKind == JsonValueKind.Object)
                    notification = new RemoteMessage.Notification(
                        p.Value.TryGetProperty("title", out var t) ? t.GetString() : null, p.Value.TryGetProperty("body", out var b) ? b.GetString() : null);
                else
                    data[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
            }
        }
        catch (Exception e) when (e is JsonException || e is InvalidOperationException)
        {
            Out("? kein JSON-Objekt: " + e.Message);
            return;
        }
        // Every message goes straight to OnMessageReceived, even one with a notification part.
        // This is unlike Firebase on Android, which puts notification messages in the system tray
        // and does not call OnMessageReceived while the app is in the background.
        AndroidDevice.MessagingService().OnMessageReceived(new RemoteMessage(data, notification));
    }

    static void Scan(string text)
    {
        var leaf = Platform.Chain().LastOrDefault();
        // Every scan is reported as a QR code with no raw bytes or result points, whatever the
        // text. A real ZXing scan reports the format and data it actually read.
        var result = new ZXing.Result(text, null, null, ZXing.BarcodeFormat.QR_CODE);
        if (leaf is ZXingScannerPage page && page.IsScanning) page.RaiseScanResult(result);
        else if (Platform.Walk(leaf).OfType<ZXingScannerView>().FirstOrDefault(v => v.IsScanning && v.IsVisible) is ZXingScannerView view) view.RaiseScanResult(result);
        else Out("? kein Scanner offen");
    }

    /// <summary>Answers the open camera or picker with the file (its result), or cancels it without a file.</summary>
    static void Hand<T>(ref TaskCompletionSource<T> open, string file, string what, Func<T> result) where T : class
    {
        var c = open;
        if (c == null) Out("? " + what + " ist nicht offen");
        else if (file != "" && !File.Exists(file)) Out("? Datei fehlt: " + file);
        else
        {
            open = null;
            c.SetResult(file == "" ? null : result());
        }
    }
}
