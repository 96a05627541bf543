/*
 * Builds a page's content at run time from a PageItem's list of ControlItem descriptions, fills it
 * from webservice replies, and runs actions when the user taps buttons, list rows, toolbar items
 * or chat entries. The constructor sets up the toolbar and waits for Appearing. Init then builds
 * the content directly, or first calls the page's webservice, and hands off to InitBuildControls
 * and BuildControls. BuildControls walks the controls, creates views and registers every input
 * view in postFields. ButtonClick turns postFields into a JSON post via GetPostFields, and
 * ExecuteAction dispatches '#' commands, ':' page swaps, URLs or OpenPage. The chat fields
 * (chatDaten, chatItems, chatPos, chatInsert) are shared by the first chat load, ChatWeitereLaden,
 * RefreshListView and RefreshChat, and Replace expands placeholders in nearly every caption and
 * webservice string before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Plugin.Badge;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Plugin.Calendar.Controls;
using Xamarin.Plugin.Calendar.Models;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace TelroRel
{
/// <summary>
/// Holds one navigation page together with the state its generated controls share: the current
/// stackLayout, the postFields registry and the chat buffers. Each instance is bound to one
/// Xamarin.Forms Page and knows its parent LayoutPage, so child pages can ask it to reload.
/// </summary>
public class LayoutPage
{
    /// <summary>
    /// The page the layout is drawn into; InitBuildControls casts it to CarouselPage for "carousel"
    /// pages and to ContentPage otherwise.
    /// </summary>
    private Page Page;
    private ListView listview;
    /// <summary>
    /// Set by the most recent listview or chat control. RefreshListView and ListViewWebservice take
    /// the webservice from it, so a page with both kinds uses whichever was built last.
    /// </summary>
    private ControlItem listviewControlItem;
    private MainPage MainPage;
    /// <summary>
    /// The page that opened this one. It is reached through #closereload, #closereloadlistview and
    /// #refreshchat after this page is popped.
    /// </summary>
    private LayoutPage ParentPage;
    private PageItem PageItem;
    /// <summary>
    /// The selected ListItem handed in by the parent page. MainPage.Replace substitutes its fields
    /// into strings, and Init may create it or overwrite its fields from the page's webservice
    /// reply.
    /// </summary>
    private ListItem Auswahl;
    /// <summary>
    /// When non-null, ListViewBuildList forces the search to today's date, collects event dates
    /// from each item's extra4 into it, and then sets it back to null, so only the first list build
    /// does this.
    /// </summary>
    private Xamarin.Plugin.Calendar.Controls.Calendar Cal;
    private ScrollView view;
    private long AccountID;
    /// <summary>
    /// DateTime ticks of the last Init; 0 means the content has never been built.
    /// </summary>
    private long lasttick;
    private Image fotoimage;
    private Label lblFile;
    private ActivityIndicator waiting;
    private StackLayout stackLayout;
    private ListView chat;
    private Button chatBtn;
    private List<ListItem> chatDaten;
    private List<ChatItem> chatItems;
    /// <summary>
    /// Index into chatDaten of the oldest row currently shown; ChatWeitereLaden moves it towards 0.
    /// </summary>
    private int chatPos;
    /// <summary>
    /// Rows loaded per "ältere laden" step, taken from the digits after "chat" in the control type;
    /// 0 shows every row and hides the button.
    /// </summary>
    private int chatChunkSize;
    /// <summary>
    /// 0 makes AddToChat append. Any other value is a 1-based insert position that advances after
    /// each insert, so older rows go in at the top in their original order.
    /// </summary>
    private int chatInsert;
    /// <summary>
    /// Read by the per-second timers of "auto" controls. Init clears it so timers from an earlier
    /// build stop at their next tick.
    /// </summary>
    private bool timerStarted;

    /// <summary>
    /// Only stores references and sets up the toolbar; the controls are built later from
    /// Page_Appearing. auswahl and accountid are carried on to every page this one opens.
    /// </summary>
    public LayoutPage(Page page, PageItem item, MainPage mainPage, LayoutPage parentPage, ListItem auswahl = null, long accountid = 0)
    {
        Page = page;
        this.PageItem = item;
        this.Auswahl = auswahl;
        this.MainPage = mainPage;
        this.ParentPage = parentPage;
        this.AccountID = accountid;
        this.lasttick = 0;

        page.BackgroundColor = AppColors.Back;
        Page.ToolbarItems.Clear();
        // menu entries become primary toolbar items and context entries become overflow items,
        // each filtered through IsActionVisible.
        this.AddToolbarItems(item.menu, ToolbarItemOrder.Primary);
        this.AddToolbarItems(item.context, ToolbarItemOrder.Secondary);

        // Building is deferred to Appearing, so a page created and pushed later still builds with
        // current data.
        page.Appearing += Page_Appearing;
    }

    /// <summary>
    /// Marks this instance as the visible layout page. Auto-countdown timers check App.layoutPage
    /// and stop once another page takes over.
    /// </summary>
    private void Page_Appearing(object sender, EventArgs e)
    {
        App.layoutPage = this;

		// Pages whose name starts with "refresh" update the menu badges each time they appear,
		// even when the content is not rebuilt.
		if(this.PageItem.name.StartsWith("refresh"))
		{
			this.MainPage.menuPage.RefreshBadges();
		}
        // Builds on first appearance. A "refresh…" page also rebuilds when more than 20,000,000
        // ticks (2 seconds at 100 ns per tick) have passed since the last Init. Coming back after
        // 1.5 s keeps the old content; coming back after 3 s reloads it. Other pages build only
        // once.
        if (lasttick == 0 || (this.PageItem.name.StartsWith("refresh") && (DateTime.Now.Ticks - lasttick) > 20000000))
        {
            Init();
        }
    }

	/// <summary>
	/// Chooses how the content is produced: webservice "-" builds without a call and drops the
	/// selection, any other webservice is called first, the "config" page is prefilled from the
	/// stored configuration, and everything else is built as it stands.
	/// </summary>
	private void Init()
	{
		// Recorded before building, so the two-second rule in Page_Appearing counts from the start
		// of this build.
		this.lasttick = DateTime.Now.Ticks;
		// Dropped so that ShowWaiting calls made before the new indicator exists do not touch the
		// indicator of the previous build.
		this.waiting = null;
        this.timerStarted = false;

		try
		{
			if (this.PageItem.webservice == "-")
			{
				this.Auswahl = null;
				this.InitBuildControls(this.PageItem);
			}
			else if (!string.IsNullOrEmpty(this.PageItem.webservice))
			{
				// While the reply is pending, the page shows only this stack with a running
				// indicator; InitBuildControls replaces it once the reply arrives.
				this.stackLayout = new StackLayout();
				this.stackLayout.Margin = new Thickness(10);
                this.stackLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                this.waiting = new ActivityIndicator();
				this.ShowWaiting(true);
				this.waiting.Color = AppColors.Waiting;
				this.stackLayout.Children.Add(this.waiting);

				(Page as ContentPage).Content = stackLayout;

				// The success callback gets either an "ERROR:" text or a JSON object of strings.
				// The second callback gets the failure message.
				Common.CallWebservice(Replace(this.PageItem.webservice), result =>
                {
                    // An error reply ("ERROR:msg|ACTION:x") is shown, the "error" page is built
                    // as on a failed call, and the action is run.
                    if (result.StartsWith("ERROR:"))
                    {
                        string action = result.Substring("ERROR:".Length);
                        this.Page.DisplayAlert("Fehler", Common.Parse(ref action, "|ACTION:"), "OK");
                        this.InitBuildControls(Common.GetPage("error"));
                        if (action != "")
                            this.ExecuteAction(new ControlItem { action = action }, null);
                        return;
                    }
                    // An empty reply is treated as an empty object. Otherwise every value must be
                    // a string, because the reply is read as Dictionary<string,string>.
                    Dictionary<string, string> values = result == "" ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                    // The selection is created on demand so the returned keys always have
                    // somewhere to go, even on a page opened without a selection.
                    if (this.Auswahl == null)
                    {
                        this.Auswahl = new ListItem();
                    }

					// Only these known keys are copied onto the selection. Controls built next see
					// them through Replace, and all keys are also handed to InitBuildControls as
					// fields.
					if (values.ContainsKey("extra1")) this.Auswahl.extra1 = values["extra1"];
                    if (values.ContainsKey("extra2")) this.Auswahl.extra2 = values["extra2"];
                    if (values.ContainsKey("extra3")) this.Auswahl.extra3 = values["extra3"];
                    if (values.ContainsKey("extra4")) this.Auswahl.extra4 = values["extra4"];
                    if (values.ContainsKey("extra5")) this.Auswahl.extra5 = values["extra5"];
                    if (values.ContainsKey("caption"))
                    {
                        this.Auswahl.caption = values["caption"];
                        // A returned caption also becomes the page title.
                        this.Page.Title = values["caption"];
                    }
                    if (values.ContainsKey("details")) this.Auswahl.details = values["details"];
                    if (values.ContainsKey("status")) this.Auswahl.status = values["status"];

					// The reply goes in as fields, so a control whose value names one of these
					// keys is prefilled with that key's value instead of its literal value.
					this.InitBuildControls(this.PageItem, values);
				}, result =>
				{
					// On a failed call the alert is shown and the generic "error" page definition
					// is built in place of this one.
					this.Page.DisplayAlert("Fehler", result, "OK");
					var page = Common.GetPage("error");
					this.InitBuildControls(page);
				}, true, false);
            }
			else if (this.PageItem.name == "config")
			{
				// The config page is prefilled from configuration.data, so each field whose value
				// names a configuration key shows the stored setting.
				this.InitBuildControls(this.PageItem, this.MainPage.configuration.data);
			}
			else
			{
				this.InitBuildControls(this.PageItem);
			}
		}
		catch (Exception ex)
		{
			// Any exception during the build is reported to the server as an "exeption:" call with
			// message and stack trace, then shown through the platform service when one is
			// registered.
			Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
			ITelroRel telroRel = DependencyService.Get<ITelroRel>();
			if (telroRel != null)
				telroRel.Alert("Fehler", ex.Message);
		}
	}

    /// <summary>
    /// Creates an empty postFields first, so inputs from an earlier build are never posted again,
    /// and then lays the controls out in one of three ways depending on item.type.
    /// </summary>
    private void InitBuildControls(PageItem item, Dictionary<string, string> fields = null)
    {
		try
		{
			var telroRel = DependencyService.Get<ITelroRel>(); 

			this.postFields = new Dictionary<string, Object>();

			if (item.type == "carousel")
			{
				// A carousel page gets one child page per line of the selection's link text; each
				// line describes one picture.
				var links = this.Auswahl.link.Split('\n');
				var carousel = Page as CarouselPage;
				foreach (var link in links)
				{
					var picpage = new ContentPage();
					carousel.Children.Add(picpage);

					// On iOS each picture page is built the first time it appears. The StackLayout
					// check stops a second build when the user swipes back to it; other platforms
					// build every page at once.
					if (Common.iOS)
						picpage.Appearing += (sender, e) =>
						{
							if (!(picpage.Content is StackLayout))
								this.ShowBildAusBildergalerie(picpage, links, link);
						};
					else
						this.ShowBildAusBildergalerie(picpage, links, link);
				}
			}
			else if (item.type == "scrollview")
			{
				// "scrollview" pages wrap the built stack so tall forms can scroll; any other type
				// sets the stack as the content directly.
				view = new ScrollView()
				{
					Content = this.BuildControls(new StackLayout(), item.controls, fields: fields)
                };
                (Page as ContentPage).Content = view;
			}
			else
			{
				(Page as ContentPage).Content = this.BuildControls(new StackLayout(), item.controls, fields: fields);
			}
		}
		catch (Exception ex)
		{
			Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
			ITelroRel telroRel = DependencyService.Get<ITelroRel>();
			if (telroRel != null)
				telroRel.Alert("Fehler", ex.Message);
		}
	}

	/// <summary>
	/// Builds one picture page: a "Bild n / total" header, the image (or a notice when file access
	/// is denied) and a WebView with the picture's own HTML followed by the selection's HTML.
	/// </summary>
	private void ShowBildAusBildergalerie(ContentPage picpage, string[] links, string link)
	{
		picpage.Padding = new Thickness(10, 10, 10, 0);
		var stackLayout = new StackLayout();
		// 1-based position of this link among all links. For links [a, b, c] and link b the loop
		// stops at pos 2, giving "Bild 2 / 3"; with duplicate lines the first match counts.
		int pos = 0;
		foreach (var slink in links)
		{
			pos++;
			if (slink == link)
				break;
		}

		var fullhtml = link;
		// Parse splits the line at '#': the part before it is the image request and the remainder,
		// left in fullhtml, is the HTML shown below the picture.
		string imgLink = Common.Parse(ref fullhtml, "#");
		stackLayout.Children.Add(GetLabel("Bild " + pos + " / " + links.Length, false, true));

		string url = imgLink;
		string filename = Common.Parse(ref url, "&file=");
		string info = Common.Parse(ref url, "&");

		ITelroRel telroRel = DependencyService.Get<ITelroRel>();
		if (!telroRel.HasPermissionFilesystem())
			stackLayout.Children.Add(GetLabel("Zugriff auf Dateisystem nicht erlaubt"));
		else
			stackLayout.Children.Add(GetImage(Common.GetUri("action=" + imgLink), null, "Bildergalerie", info, 200));

		WebView html = GetWebView();
        // A horizontal rule separates the picture's own HTML from the selection's HTML only when
        // the picture has HTML of its own.
        html.Source = new HtmlWebViewSource { Html = FormatHtml(Replace(fullhtml + (fullhtml == "" ? "" : "<HR>") + this.Auswahl.html)) };
		stackLayout.Children.Add(html);
		picpage.Content = stackLayout;
	}

	/// <summary>
	/// Maps post names to the views whose current values GetPostFields reads when a button posts.
	/// Keys come from control names (with postprefix for nested controls) or from fixed names such
	/// as "foto", "fotoname", "video" and "file". Dictionary.Add throws on a duplicate key, which
	/// ends the build through the catch below.
	/// </summary>
	private Dictionary<string, Object> postFields;
	/// <summary>
	/// Creates one view per visible control and adds it to the given layout. It also makes that
	/// layout the current this.stackLayout, which ShowWaiting and the asynchronous callbacks use. A
	/// non-null postprefix marks a nested build from a "controls" entry: no extra indicator is
	/// added and field names get the prefix.
	/// </summary>
	private StackLayout BuildControls(StackLayout stacklayout, List<ControlItem> controls, Dictionary<string, string> fields = null, string postprefix = null)
	{
		stackLayout = stacklayout;

		try
		{
			this.stackLayout.Margin = new Thickness(10);
			this.stackLayout.VerticalOptions = LayoutOptions.FillAndExpand;
			// Only the top-level build adds its own hidden indicator. Nested builds share the
			// layout and the indicator already in it.
			if (postprefix == null)
			{
				this.waiting = new ActivityIndicator();
				this.ShowWaiting(false);
				this.waiting.Color = AppColors.Waiting;
				this.stackLayout.Children.Add(this.waiting);
			}

			foreach (var ctl in controls)
			{
				// null hides the control. "" shows it unchanged. Any other text (for example the
				// number picked by a DIAL: action) is shown under the button caption on a second
				// line.
				var status = this.IsActionVisible(ctl);
				if (status != null)
				{
					if (ctl.type == "button")
					{
						if (status != "")
							status = "\n" + status;
						Button bt = this.GetButton(Replace(ctl.caption) + status, ctl);
						// postprefix is captured, so a button inside a nested "controls" block
						// posts only the fields of its own block.
						bt.Clicked += (sender, e) => this.ButtonClick(ctl, postprefix);
						this.stackLayout.Children.Add(bt);

						// Photo-taking buttons register a hidden "foto" Entry for the Base64 image
						// and add a preview Image. A "foto" value in fields names an existing
						// thumbnail under Common.Url + "fotosklein/".
						if(ctl.action == "#bildauswahl" || ctl.action == "#camera")
						{
							this.postFields.Add("foto", new Entry());
							var fotoname = fields != null && fields.ContainsKey("foto") ? fields["foto"] : "";
							this.fotoimage = new Image();
							if (!string.IsNullOrEmpty(fotoname))
								this.fotoimage.Source = Common.Url + "fotosklein/" + fotoname;
							this.stackLayout.Children.Add(this.fotoimage);
						}
						// The hidden Entry is filled and made visible by the #scan branch of
						// ExecuteAction once a code has been read.
						if(ctl.action == "#scan")
						{
							Entry scantext = new Entry();
							scantext.IsVisible = false;
							this.stackLayout.Children.Add(scantext);
							this.postFields.Add(ctl.name, scantext);
						}

						// With value "Enter", pressing return in any Entry already in the layout
						// triggers this button. Entries added after the button are not hooked, so
						// the button has to follow its fields.
						if(ctl.value == "Enter")
						{
							foreach(var ele in this.stackLayout.Children)
							{
								if(ele is Entry)
								{
									(ele as Entry).Completed += (sender, e) => this.ButtonClick(ctl, postprefix);
								}
							}
						}
					}
					else if (ctl.type == "buttonimage")
					{
						ImageButton ibt = new ImageButton();
						ibt.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack);
						// For "buttonimage" the caption, after Replace, is the image source rather
						// than text.
						ibt.Source = Replace(ctl.caption);
						ibt.Clicked += (sender, e) => this.ButtonClick(ctl, postprefix);
						this.stackLayout.Children.Add(ibt);
					}
					else if (ctl.type == "buttonbild" || ctl.type == "buttonupload")
					{
						// Gallery and camera buttons sit side by side in a two-column grid. Each
						// click writes its own action into the shared ControlItem before
						// ButtonClick, so ctl.action keeps the last choice.
						Grid grid = new Grid()
						{
							ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Star } }
						};
						Button btdat = this.GetButton("Bild-Auswahl", ctl);
						btdat.Clicked += (sender, e) =>
						{
							ctl.action = "#bildauswahl";
							this.ButtonClick(ctl, postprefix);
						};
						Button btkam = this.GetButton("Kamera", ctl);
						btkam.Clicked += (sender, e) =>
						{
							ctl.action = "#camera";
							this.ButtonClick(ctl, postprefix);
						};
						grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
						this.stackLayout.Children.Add(grid);
						grid.Children.Add(btdat, 0, 0);
						grid.Children.Add(btkam, 1, 0);

						// "buttonupload" adds video and document pickers plus a label that shows
						// the picked file name.
						if (ctl.type == "buttonupload")
						{
							Button btvid = this.GetButton("Video-Auswahl", ctl);
							btvid.Clicked += (sender, e) =>
							{
								ctl.action = "#videoauswahl";
								this.ButtonClick(ctl, postprefix);
							};
							this.stackLayout.Children.Add(btvid);
							Button btfil = this.GetButton("Dokument-Auswahl", ctl);
							btfil.Clicked += (sender, e) =>
							{
								ctl.action = "#fileauswahl";
								this.ButtonClick(ctl, postprefix);
							};
							this.stackLayout.Children.Add(btfil);
							this.lblFile = new Label();
							this.stackLayout.Children.Add(this.lblFile);
						}

						var value = Replace(ctl.value);
						// Without a value the photo fields start empty and the preview shows the
						// "foto" thumbnail from fields, if any.
						if (string.IsNullOrEmpty(value))
						{
							this.postFields.Add("fotoname", new Entry());
							this.postFields.Add("foto", new Entry());
							var fotoname = fields != null && fields.ContainsKey("foto") ? fields["foto"] : "";
							this.fotoimage = new Image();
							if (!string.IsNullOrEmpty(fotoname))
								this.fotoimage.Source = Common.Url + "fotosklein/" + fotoname;
						}
						else
						{
							// With a value, the existing image is downloaded into a temporary
							// file, read into memory and deleted. Its Base64 then prefills "foto",
							// so saving without picking a new picture posts the current one again.
							string url = Common.Url + "?bild=" + value;
							var filename = GetFilename("Chat-Bilder", "download.jpg");
							Common.Download(url, filename);
							MemoryStream ms = new MemoryStream();
							using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
							{
								fs.CopyTo(ms);
							}
							File.Delete(filename);

							this.postFields.Add("fotoname", new Entry() { Text = value });
							this.postFields.Add("foto", new Entry() { Text = Convert.ToBase64String(ms.ToArray()) });

							// The preview uses the cached copy named after the value in
							// "Chat-Bilder", or downloads it, and shows it at natural height (0
							// sets no height).
							this.fotoimage = GetImage(new Uri(url), null, "Chat-Bilder", value, 0);
						}
						this.stackLayout.Children.Add(this.fotoimage);
					}
					else if (ctl.type == "buttonvideo" || ctl.type == "buttonfile")
					{
						// type2 is "video" or "file", so the posted keys are "videoname"/"video"
						// or "filename"/"file", the same names ExecuteAction computes when it
						// stores the picked file.
						var type2 = ctl.type.Substring("button".Length); //video|file
						Button btvid = this.GetButton(ctl.caption, ctl);
						btvid.Clicked += (sender, e) =>
						{
							ctl.action = "#" + type2 + "auswahl";
							this.ButtonClick(ctl, postprefix);
						};
						this.stackLayout.Children.Add(btvid);
						this.lblFile = new Label();
						this.stackLayout.Children.Add(this.lblFile);
						this.postFields.Add(type2 + "name", new Entry());
						this.postFields.Add(type2, new Entry());
					}
					else if (ctl.type == "waiting")
					{
						// A "waiting" control shows a spinner and runs its own click straight
						// away, so the page fires its webservice or action as soon as it is built.
						var indicator = new ActivityIndicator();
						indicator.IsVisible = true;
						indicator.IsRunning = true;
						this.stackLayout.Children.Add(indicator);
						this.ButtonClick(ctl);
					}

					else if (ctl.type == "auto")
					{
						// Counts down from the number in value, one step per second, and then
						// clicks the control. For value 3 the label shows 3, then 2, then 1, and
						// the third tick reaches 0 and calls ButtonClick. A null value converts to
						// 0 and fires on the first tick; non-numeric text throws and ends the
						// build.
						var label = new Label();
						var cap = ctl.caption;
						if (!string.IsNullOrEmpty(cap))
						{
							this.stackLayout.Children.Add(label);
						}
						int seconds = Convert.ToInt32(ctl.value);
						this.timerStarted = true;
						if (!string.IsNullOrEmpty(cap))
						{
							label.Text = cap.Replace("#SEKUNDEN#", seconds.ToString());
						}
						Device.StartTimer(TimeSpan.FromSeconds(1), () =>
						{
							// The timer stops without clicking when Init has run again or when
							// another LayoutPage has become visible.
							if (!this.timerStarted)
								return false;
							if (App.layoutPage != this)
								return false;

							if (--seconds <= 0)
							{
								this.ButtonClick(ctl);
								return false;
							}

							if (!string.IsNullOrEmpty(cap))
							{
								label.Text = cap.Replace("#SEKUNDEN#", seconds.ToString());
							}
							return true;
						});
					}

					else if (ctl.type == "image")
					{
						var image = new Image();
						image.Source = Replace(ctl.value);
						this.stackLayout.Children.Add(image);
					}

					else if (ctl.type == "label")
					{
						Label lab = this.GetLabel(Replace(ctl.caption), false,false, ctl);
						this.stackLayout.Children.Add(lab);
					}

					else if (ctl.type == "html")
					{
						WebView web = this.GetWebView();

						// Links clicked inside the HTML are not followed in the view: mail links
						// open the mail composer, phone links the dialer, and http(s) links go to
						// Common.OpenUrl.
						web.Navigating += (sender, e) =>
						{
							if (e.Url.ToLower().Contains("mailto:"))
							{
								string emailAddress = e.Url.Substring("mailto:".Length);
								Email.ComposeAsync("", "", new[] { emailAddress });
								e.Cancel = true;
							}

							else if (e.Url.ToLower().Contains("tel:"))
							{
								PhoneDialer.Open(e.Url);
								e.Cancel = true;
							}

							else if (e.Url.ToLower().StartsWith("http://") || e.Url.ToLower().StartsWith("https://"))
							{
								Common.OpenUrl(e.Url);
								e.Cancel = true;
							}
						};


						string content = Replace(ctl.caption);
                        HtmlWebViewSource htmlSource = new HtmlWebViewSource();

						// Sources in order of precedence: a webservice reply wrapped by
						// FormatHtml, an absolute http(s) caption loaded as a URL, otherwise the
						// caption itself as HTML.
						if (!string.IsNullOrEmpty(ctl.webservice))
						{
							Common.CallWebservice(Replace(ctl.webservice), result =>
                            {
                                htmlSource.Html = this.FormatHtml(result);
                                web.Source = htmlSource;
                            });
						}
						else if (content.StartsWith("https://") || content.StartsWith("http://"))
						{
							web.Source = content;
						}
						else
                        {
                            htmlSource.Html = FormatHtml(content);
                            web.Source = htmlSource;
						}
						this.stackLayout.Children.Add(web);
					}
					else if (ctl.type.StartsWith("map"))
					{
						// The digits after "map" set the zoom value handed to CustomMap.Init:
						// "map" gives 60, "map120" gives 120.
						var zoomin = ctl.type.Length == 3 ? 60 : Convert.ToInt32(ctl.type.Substring(3));
						// A fixed value is one location string, shown as a single pin labelled
						// with the caption.
						if (!string.IsNullOrEmpty(ctl.value))
						{
							var position = CustomMap.GetLocation(Replace(ctl.value));
							var map = new CustomMap();
							map.Init(position, zoomin);
							map.AddPin(new CustomPin { Position = position, Label = Replace(ctl.caption), farbe = "pink" });
							this.stackLayout.Children.Add(map);
						}
						else if (!string.IsNullOrEmpty(ctl.webservice))
						{
							Position position; 
							CustomPin own = null;
							// Common.geopos is used only when it holds a comma-separated pair.
							// Without it the map is centred on (51, 11) with zoom 600 and there is
							// no own-position pin.
							if(Common.geopos != null && Common.geopos.Contains(","))
							{
								position = CustomMap.GetLocation(Common.geopos);
								own = new CustomPin { Position = position, Label = "Mein Standort", farbe = "pink" };
							}
							else
							{
								position = new Position(51, 11);
								zoomin = 600;
							}
							var map = new CustomMap();
							map.Init(position, zoomin);
							map.AddPin(own);

							this.ShowWaiting(true);
							// Pins come from a JSON list of ListItem: extra1 is the location,
							// caption the label, details the address and color the pin colour. The
							// map is added only when the reply arrives, so it lands after any
							// controls added in the meantime.
							Common.CallWebservice(Replace(ctl.webservice), result =>
                            {
                                var list = JsonConvert.DeserializeObject<List<ListItem>>(result);
                                if (list != null)
                                {
                                    foreach (var itm in list)
                                    {
                                        var pin = new CustomPin
                                        {
                                            Position = CustomMap.GetLocation(itm.extra1),
                                            Label = itm.caption,
                                            Address = itm.details,
                                            farbe = itm.color
                                        };
                                        // Both info-window events run ExecuteAction with the pin's
                                        // item, so an action stored on the item overrides the
                                        // control's action.
                                        pin.InfoWindowClicked += (sender, e) => this.ExecuteAction(ctl, itm);
                                        pin.CustomInfoWindowClicked += (sender) => this.ExecuteAction(ctl, itm);
                                        map.AddPin(pin);
                                    }
                                }
                                this.stackLayout.Children.Add(map);
                                this.ShowWaiting(false);
                            }, result =>
							{
								this.Page.DisplayAlert("Fehler", result, "OK");
								this.ShowWaiting(false);
							});
						}

					}

					else if (ctl.type.StartsWith("hidden"))
					{
						// Hidden values are posted but never shown. The text is the fields entry
						// named by value when there is one, otherwise value after Replace.
						Entry hidtext = new Entry();
						hidtext.Text = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
						var fieldname = (postprefix == null ? "" : postprefix) + ctl.name;
						this.postFields.Add(fieldname, hidtext);
					}

					else if (ctl.type.StartsWith("field"))
					{
						var fieldname = (postprefix == null ? "" : postprefix) + ctl.name;
						if (ctl.type.StartsWith("fieldrating"))
						{
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
							}

							// The digits after "fieldrating" set the number of stars, for example
							// "fieldrating5" gives five. The hidden Entry passed to RatingBar is
							// what gets posted, and an empty value starts at 0.
							var rating = Convert.ToInt32(ctl.type.Substring("fieldrating".Length));

							string value;
							if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
								value = fields[ctl.value];
							else
								value = Replace(ctl.value);
							Entry edit = new Entry();
							edit.Text = value;
							this.postFields.Add(fieldname, edit);

							RatingBar rb = new RatingBar(rating, edit, string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value));
							this.stackLayout.Children.Add(rb);

						}

						else if (ctl.type == "fieldcombo")
						{
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(GetLabel(ctl.caption, true));
							}

							Picker picker = new Picker();
							picker.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							picker.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
							Common.SetFont(picker);
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								AutomationProperties.SetIsInAccessibleTree(picker, true);
								AutomationProperties.SetHelpText(picker, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
							}
							Common.CallWebservice(Replace(ctl.webservice), result =>
							{
								// An "INFO:" reply clears the whole current layout and shows only
								// the message, not just this control.
								if (result.StartsWith("INFO:"))
								{
									this.stackLayout.Children.Clear();
									this.stackLayout.Children.Add(this.GetLabel(result.Substring("INFO:".Length)));
									return;
								}

								var values = result == "" ? new List<ListItem>() : JsonConvert.DeserializeObject<List<ListItem>>(result);
								picker.ItemsSource = values;

								string value;
								if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
									value = fields[ctl.value];
								else
									value = Replace(ctl.value);

								// The preselected item is the one whose id equals the field value;
								// with no match nothing is selected.
								picker.SelectedItem = values.Find((k) => k.id == value);
							});
							this.postFields.Add(fieldname, picker);

							this.stackLayout.Children.Add(picker);
						}

						else if (ctl.type == "fielddropdown")
						{
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(GetLabel(ctl.caption, true));
							}
							var picker = new Picker();
							Common.SetFont(picker);
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								AutomationProperties.SetIsInAccessibleTree(picker, true);
								AutomationProperties.SetHelpText(picker, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
							}
							// Options come from confirm as a comma list of "id=caption" or bare
							// entries, where a bare entry serves as both id and caption.
							// "a=Alpha,b" gives (a, Alpha) and (b, b).
							var ctlvalues = new List<ListItem>();
							foreach (var t in ctl.confirm.Split(','))
							{
								if (t.Contains("="))
								{
									ctlvalues.Add(new ListItem { id = t.Substring(0, t.IndexOf("=")), caption = t.Substring(t.IndexOf("=") + 1) });
								}
								else
								{
									ctlvalues.Add(new ListItem { id = t, caption = t });
								}
							}
							picker.ItemsSource = ctlvalues;
							string value;
							if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
								value = fields[ctl.value];
							else
								value = Replace(ctl.value);

							picker.SelectedItem = ctlvalues.Find((k) => k.id == value);
							picker.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							picker.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
							picker.TitleColor = AppColors.Text;
							this.postFields.Add(fieldname, picker);

							this.stackLayout.Children.Add(picker);
						}

						else if (ctl.type == "fieldradio")
						{
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
							}

							// One RadioButton per comma-separated option in confirm, all in a
							// group named ctl.name. Each is registered as fieldname_1, fieldname_2
							// and so on, but GetPostFields posts only the checked one, under
							// ctl.name with its text as the value.
							var ctlvalues = ctl.confirm.Split(',');
							string value;
							if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value))
								value = fields[ctl.value];
							else
								value = Replace(ctl.value);
							int pos = 0;
							foreach (var t in ctlvalues)
							{
								pos++;
								var rad = new RadioButton();
								rad.Content = t;
								rad.GroupName = ctl.name;
								rad.IsChecked = t == value;
								rad.TextColor = GetItemColor(ctl, AppColors.Text, 0);
								rad.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
								rad.BorderColor = GetItemColor(ctl, AppColors.Back, 1);
								rad.BorderWidth = 0;
								if (!Common.iOS) rad.FontSize = 14;
								Common.SetFont(rad);
								this.postFields.Add(fieldname + "_" + pos, rad);

								this.stackLayout.Children.Add(rad);
							}
						}

						else if (ctl.type == "fielddate")
						{
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
							}
							var datepicker = new DatePicker();
							Common.SetFont(datepicker);
							// An empty or missing field value starts the picker at today. Any
							// other value is parsed with the current culture by
							// Convert.ToDateTime.
							var value = fields != null && ctl.value != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : "";
							datepicker.Date = value == "" || ctl.value == null ? DateTime.Now : Convert.ToDateTime(value);
							datepicker.Format = "dd.MM.yyyy";
							datepicker.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							datepicker.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
							if (!string.IsNullOrEmpty(ctl.action))
							{
								// With an action set, picking a date runs that action with the
								// page's selection.
								datepicker.DateSelected += (sender, e) => this.ExecuteAction(ctl, this.Auswahl);
							}
							this.postFields.Add(fieldname, datepicker);

							this.stackLayout.Children.Add(datepicker);
						}

						else if (ctl.type.StartsWith("fieldtext"))
						{
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
							}
							// Multi-line input. On iOS the digits after "fieldtext" set the
							// height, for example "fieldtext120" gives 120; plain "fieldtext"
							// gives 200.
							var edit = new ExtendedEditorControl();
							edit.Keyboard = Keyboard.Plain;
							Common.SetFont(edit);
							edit.IsExpandable = true;
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								AutomationProperties.SetIsInAccessibleTree(edit, true);
								AutomationProperties.SetHelpText(edit, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
							}

							edit.Text = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
							edit.TextColor = AppColors.EntryText;
							edit.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 0);
							edit.PlaceholderColor = GetItemColor(ctl, AppColors.PlaceholdersText, 1);
							if (Common.iOS)
								edit.HeightRequest = ctl.type == "fieldtext" ? 200 : Convert.ToInt32(ctl.type.Substring("fieldtext".Length));
							this.postFields.Add(fieldname, edit);

							this.stackLayout.Children.Add(edit);
						}

						else if (ctl.type == "fieldsearch")
						{
							// Every text change runs ButtonClick. Local list filtering in
							// ButtonClick reads the posted key "suche", so this control's name
							// must be "suche" for the filter to see it.
							var entsuche = new Xamarin.Forms.SearchBar();
							entsuche.Placeholder = "Suchbegriff";
							entsuche.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							entsuche.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
							if (this.Cal != null)
								entsuche.Text = DateTime.Now.ToString("dd.MM.yyyy");
							Common.SetFont(entsuche);
							entsuche.PlaceholderColor = AppColors.PlaceholdersText;
							AutomationProperties.SetIsInAccessibleTree(entsuche, true);
							AutomationProperties.SetHelpText(entsuche, "Suchbegriff");
							this.postFields.Add(fieldname, entsuche);
							entsuche.TextChanged += (sender, e) => this.ButtonClick(ctl);
							this.stackLayout.Children.Add(entsuche);
						}

						else if (ctl.type == "fieldscan" || ctl.type == "fieldscanfront")
						{
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
							}
							// Scans inline with the camera view. The result event leaves the
							// scanner and updates views on the main thread, replaces the scanner
							// with the now visible Entry, and posts straight away when the control
							// has a webservice.
							ZXingScannerView scanview = new ZXingScannerView();
							scanview.IsScanning = true;
							if (ctl.type == "fieldscanfront")
								scanview.Options = new MobileBarcodeScanningOptions { UseFrontCameraIfAvailable = true };
							this.stackLayout.Children.Add(scanview);
							var edit = new Entry();
							edit.IsVisible = false;
							Common.SetFont(edit);
							this.stackLayout.Children.Add(edit);
							this.postFields.Add(ctl.name, edit);
							scanview.OnScanResult += (result) =>
							{
								scanview.IsScanning = false;
                                Device.BeginInvokeOnMainThread(() =>
								{
									scanview.IsVisible = false;
									edit.Text = result.Text;
									edit.IsVisible = true;

									if (!string.IsNullOrEmpty(ctl.webservice))
										this.ButtonClick(ctl);
								});
							};
						}

						else
						{
							// Every other "field…" type is a one-line Entry: "fieldpassword" masks
							// input, "fielddisabled" is read-only, and the listed suffixes pick
							// the on-screen keyboard.
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
							}
							var edit = new Entry();
							edit.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							edit.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
							edit.PlaceholderColor = AppColors.PlaceholdersText;
							Common.SetFont(edit);
							if (!string.IsNullOrEmpty(ctl.caption))
							{
								AutomationProperties.SetIsInAccessibleTree(edit, true);
								AutomationProperties.SetHelpText(edit, ctl.caption.EndsWith(":") ? ctl.caption.Substring(0, ctl.caption.Length - 1) : ctl.caption);
							}

							if (ctl.value != null)
							{
								edit.Text = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
							}

							edit.IsPassword = ctl.type == "fieldpassword";
							edit.IsEnabled = ctl.type != "fielddisabled";

							if (ctl.type == "fieldemail")
							{
								edit.Keyboard = Keyboard.Email;
							}
							if (ctl.type == "fieldzahl")
							{
								edit.Keyboard = Keyboard.Numeric;
							}
							if (ctl.type == "fieldtelefon")
							{
								edit.Keyboard = Keyboard.Telephone;
							}
							if (ctl.type == "fieldurl")
							{
								edit.Keyboard = Keyboard.Url;
							}
							if (ctl.type == "fieldchat")
							{
								edit.Keyboard = Keyboard.Chat;
							}
							if (ctl.type == "fieldplain")
							{
								edit.Keyboard = Keyboard.Plain;
							}
							this.postFields.Add(fieldname, edit);

							this.stackLayout.Children.Add(edit);
						}
					}

					else if (ctl.type.StartsWith("listview"))
					{
						if (!string.IsNullOrEmpty(ctl.caption))
						{
							this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
						}
						// A tap puts back the previous row's background through its bound
						// selectedcolor, highlights the new row and runs the action with
						// confirmation enabled. An action stored on the item overrides the
						// control's action.
						this.listview = new ListView();
						this.listview.HasUnevenRows = true;
						this.listviewControlItem = ctl;
						this.listview.BackgroundColor = AppColors.Back;

						ListItem selected = null;
						this.listview.ItemTapped += (sender, e) =>
						{
							if (selected != null)
                                selected.selectedcolor = selected.backgroundcolor;

							selected = e.Item as ListItem;
							selected.selectedcolor = AppColors.ListViewSelected;

							if (!string.IsNullOrEmpty(ctl.action) || selected != null)
								this.ExecuteAction(ctl, selected, true);
						};
						// The digits after "listview" give the icon column width: "listview" gives
						// 60, "listview80" gives 80.
						var spalte1 = ctl.type.Length == 8 ? 60 : Convert.ToInt32(ctl.type.Substring(8));
						this.listview.ItemTemplate = this.ListViewDataTemplate(spalte1, GetItemColor(ctl, AppColors.BadgeColor, 0));
						this.listview.SeparatorColor = AppColors.ListViewSeparatorColor;
						this.listview.Margin = new Thickness(0, 20, 0, 0);

						this.stackLayout.Children.Add(this.listview);
						// The child count is passed so that an "INFO:" reply replaces exactly the
						// listview slot (index count-1) rather than the whole layout.
						this.ListViewWebservice(this.stackLayout.Children.Count);//pos = anzahl children
					}

					else if (ctl.type.StartsWith("carousel"))
					{
						if (!string.IsNullOrEmpty(ctl.caption))
						{
							this.stackLayout.Children.Add(this.GetLabel(ctl.caption, true));
						}
						// The digits after "carousel" set the height, 250 by default. An "INFO:"
						// reply shrinks it to 40 and shows the message as its empty view.
						var height = ctl.type.Length == 8 ? 250 : Convert.ToInt32(ctl.type.Substring(8));
						var indicator = new Xamarin.Forms.IndicatorView
						{
							IndicatorColor = Color.LightGray,
							SelectedIndicatorColor = Color.DarkGray,
							HorizontalOptions = LayoutOptions.Center
						};
						var carousel = new CarouselView
						{
							Loop = false, PeekAreaInsets = new Thickness(40),
							HeightRequest = height,
                            IndicatorView = indicator
						};

						Common.CallWebservice(Replace(ctl.webservice), result =>
						{
							this.ShowWaiting(false);
							if (result.StartsWith("INFO:"))
							{
								carousel.HeightRequest = 40;
								carousel.EmptyView = this.GetLabel(result.Substring("INFO:".Length));
							}
							else
							{
								carousel.ItemsSource = this.ListViewBuildList(result);
							}
                        }, result =>
						{
							this.ShowWaiting(false);
						});
						// The template's command receives an item id, and every item in the
						// current source with that id runs the control's action.
						carousel.ItemTemplate = new CarouselTemplateSelector(new Command(par =>
						{
							if (par == null || carousel.ItemsSource == null)
							{
								return;
							}

							string id = par.ToString();
							foreach (ListItem itm in carousel.ItemsSource as List<ListItem>)
							{
								if (itm.id == id)
								{
									this.ExecuteAction(ctl, itm);
								}
							}
                        }), height);
						this.stackLayout.Children.Add(carousel);
						this.stackLayout.Children.Add(indicator);
					}

					else if (ctl.type == "controls")
					{
						// Calls the webservice synchronously and builds the controls of each
						// returned item into this same layout. Names get the prefix id + "_", so
						// buttons inside one item post only that item's fields.
						if (!string.IsNullOrEmpty(ctl.webservice))
						{
							var url = Replace(ctl.webservice);
							this.ShowWaiting(true);
							string result = Common.CallWebserviceSync(url);
							this.ShowWaiting(false);
							var values = this.ListViewBuildList(result);
							foreach (var itm in values)
							{
								if (itm.controls != null && itm.controls.Count > 0)
								{
									this.BuildControls(stackLayout, itm.controls, null, itm.id + "_");
								}
							}
						}
					}

                    else if (ctl.type.StartsWith("chat"))
					{
                        // "chat20" loads 20 rows at a time and shows an "ältere laden" button at
                        // the top. Plain "chat" gives 0 and shows everything without the button.
                        this.chatChunkSize = ctl.type.Length>4 ? Convert.ToInt32(ctl.type.Substring(4)) : 0;
                        this.chatInsert = 0;
                        if (this.chatChunkSize > 0)
						{
							this.chatBtn = this.GetButton("ältere laden", ctl);
							this.chatBtn.IsVisible = false;
							this.chatBtn.Clicked += (sender, e) => this.ChatWeitereLaden();
							this.stackLayout.Children.Add(this.chatBtn);
						}

						this.listviewControlItem = ctl;
						this.chat = new ListView();
						this.chat.HasUnevenRows = true;
						this.chat.BackgroundColor = AppColors.Back;

						// The template's command receives a row id, and the first ChatItem with
						// that id opens the action sheet in ChatAction.
						this.chat.ItemTemplate = new ChatTemplateSelector( new Command(par =>
						{
							if (par == null) return;
							string link = par.ToString();
							if (link != "")
							{
							    foreach(ChatItem itm in this.chatItems)
								    if(itm.id == link)
									{
										this.ChatAction(itm);
										return;
									}
							}
						}));

						this.chat.SeparatorVisibility = SeparatorVisibility.None;
						this.chat.ItemTapped += (sender, e) =>
						{
						};
						this.stackLayout.Children.Add(this.chat);

						if (!string.IsNullOrEmpty(ctl.webservice))
						{
							var url = Replace(ctl.webservice);
							this.ShowWaiting(true);
							Common.CallWebservice(url, result =>
							{
								try
								{
                                    this.ShowWaiting(false);
									if (result.StartsWith("ERROR:"))
									{
										// The error text may carry "|ACTION:x" after the message;
										// the message is shown and x then runs as an action.
										string msg = result.Substring("ERROR:".Length);
										string action = "";
										if (msg.Contains("|ACTION:"))
										{
											action = msg.Substring(msg.IndexOf("|ACTION:") + 8);
											msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
										}
										this.Page.DisplayAlert("Fehler", msg, "OK");

										if (action != "")
										{
											ControlItem itm = new ControlItem();
											itm.action = action;
											this.ExecuteAction(itm, null);
										}
										return;
									}

                                    this.chatDaten = this.ListViewBuildList(result);
                                    // Starts with the newest chunk: 50 rows with a chunk size of
                                    // 20 give chatPos 30; with no chunking or fewer rows it is 0.
                                    this.chatPos = this.chatChunkSize > 0 && this.chatDaten.Count > this.chatChunkSize ? this.chatDaten.Count - this.chatChunkSize : 0;

									string vor = "";
									int scrollPos = -1;
									// The first row whose link contains "u" is the first new
									// message; scrollPos -1 means there is none.
									for (int i = 0; i < this.chatDaten.Count; i++)
									{
										if (this.chatDaten[i].link.Contains("u"))
										{
											scrollPos = i;
											break;
										}
									}
                                    this.chatBtn?.IsEnabled = false;

                                    // On iOS the view starts at the first new message and scrolls
                                    // to its top.
                                    if (Common.iOS && scrollPos >= 0)
									{
                                        this.chatPos = scrollPos;
										scrollPos = 0;
									}

									// Elsewhere, a new message older than the loaded chunk becomes
									// the new start. Otherwise its offset within the shown rows is
									// kept: chatPos 30 and a new message at 40 give scrollPos 10.
									if (!Common.iOS && scrollPos >= 0)
									{
										if (scrollPos < this.chatPos)
										{
											this.chatPos = scrollPos;
											scrollPos = 0;
										}
										else
											scrollPos -= this.chatPos;
									}
									this.chatItems = new List<ChatItem>();
									// Rows before chatPos are held back in chatDaten for
									// ChatWeitereLaden.
									for (int i = this.chatPos; i < this.chatDaten.Count; i++)
									{
										this.ChatAddRow(this.chatDaten[i], ref vor);
									}
                                    // The button shows how many older rows are still held back,
                                    // and is hidden when there are none.
                                    this.chatBtn?.IsVisible = this.chatPos > 0;
									this.chatBtn?.Text = "ältere laden (" + this.chatPos + ")";
									this.chat.ItemsSource = this.chatItems;
									this.chatBtn?.IsEnabled = true;

									// Without a new message the view scrolls to the newest row.
									if (scrollPos == -1)
										this.ScrollToListViewEnd();
									else
										this.ScrollToListViewPos(scrollPos);
								}
								catch (Exception ex)
								{
									this.ShowWaiting(false);
									Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
								}
							},
							result =>
							{
								this.ShowWaiting(false);
								Common.CallWebservice("exeption:" + result, null, null, false, false);
							}, true, true);
						}
					}

					else if (ctl.type == "checkboxes")
                    {
                        // One switch per returned item, switched on when the item's details are
                        // non-empty. Each switch is posted under the item id as "1" when on and ""
                        // when off.
                        TableView tab = new TableView { Intent = TableIntent.Form };
                        var tableSectionChk = new TableSection();
                        tab.Root.Add(tableSectionChk);

						Common.CallWebservice(Replace(ctl.webservice), result =>
						{
							var values = result == "" ? new List<ListItem>() : JsonConvert.DeserializeObject<List<ListItem>>(result);
							foreach (var val in values)
							{
                                var swi = new SwitchCell();
                                swi.Text = val.caption;
                                swi.On = val.details != "";
								this.postFields.Add(val.id, swi);
								tableSectionChk.Add(swi);
							}
						}, result =>
						{
							this.Page.DisplayAlert("Fehler", result, "OK");
						},false,false);

						this.stackLayout.Children.Add(tab);
					}

					else if (ctl.type == "qrcode")
					{
						// The QR content is the fields entry named by value, otherwise value after
						// Replace.
						var code = fields != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
						ZXingBarcodeImageView qr = GenerateQR(code);
						this.stackLayout.Children.Add(qr);
					}

					else
					{
						this.stackLayout.Children.Add(this.GetLabel("Unbekannter Typ: " + ctl.type));
					}
				}
			}
			// For one configured server only, a one-shot timer a second later focuses the Entry
			// registered as "gebdat", if the page has one.
			if (Config.Url.Contains("praxis-portal.example"))
			{
				Device.StartTimer(TimeSpan.FromSeconds(1), () => {
					foreach(var itm in this.postFields)
					{
						if(itm.Key == "gebdat")
						{
							(itm.Value as Entry).Focus();
						}
					}
					return false;
				});
			}
		}
		catch (Exception ex)
		{
			Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
			ITelroRel telroRel = DependencyService.Get<ITelroRel>();
			if (telroRel != null)
				telroRel.Alert("Fehler", ex.Message);
		}

        // The layout is returned even after an exception, holding the controls added up to that
        // point.
        return stackLayout;
	}

    /// <summary>
    /// Offers actions for a tapped chat row. Date rows and info rows (Typ ""), button rows and rows
    /// without data are ignored. A message stored as "#BILD:name|text" counts as one with a
    /// picture, and the offered entries depend on that and on a "D" in the row's status.
    /// </summary>
    private async void ChatAction(ChatItem itm)
	{
        if (itm.Typ == "" || itm.Typ == "b" || itm.Item == null)
            return;
        var actions = new List<string>();
		string chatText = itm.Item.details;
		bool hasBild = chatText.StartsWith("#BILD:");
		if (itm.FullUrl != null)
            actions.Add("Bild öffnen");
        if (itm.Item.status.Contains("D"))
			actions.Add(hasBild ? "Nachricht mit Bild löschen" : "Nachricht löschen");
        if (hasBild)
			actions.Add("Nachricht mit Bild weiterleiten");
        if (hasBild)
			actions.Add("Nachricht ohne Bild weiterleiten");
		if (hasBild)
			actions.Add("Bild weiterleiten");
        if (!hasBild)
			actions.Add("Nachricht weiterleiten");
		

		var sel = await this.Page.DisplayActionSheet("Aktion ausführen", "Abbrechen", null, actions.ToArray());
		if (sel == "Abbrechen")
			return;
        if (sel == "Bild öffnen")
        {
            Common.OpenUrl(itm.FullUrl);
		}
        else if (sel.Contains("löschen"))
		{
			// Deletion asks once more, then tells the server without waiting for the result.
			if (!(await this.Page.DisplayAlert("Nachricht löschen", "Wirklich löschen?", "Ja", "Nein")))
				return;

            Common.CallWebservice("deletechatmessage&id=" + itm.Item.id, null, null, false, false);
            // Every ChatItem of the message is removed, since its text row and picture row share
            // the same id through AddToChat. Resetting ItemsSource makes the ListView redraw the
            // changed list.
            for (int i=this.chatItems.Count-1; i>=0; i--)
            {
                if(this.chatItems[i].Item!=null && this.chatItems[i].Item.id == itm.Item.id)
                {
                    this.chatItems.RemoveAt(i);
                }
            }
            this.chat.ItemsSource = null;
            this.chat.ItemsSource = this.chatItems;
		}
		else if (sel.Contains("weiterleiten"))
		{
            var auswahl = new ListItem();
			// Forwarding opens "messagessend" with extra5 as the picture name and extra4 as the
			// text. "#BILD:p.jpg|hi" forwarded with the picture gives extra5 "p.jpg" and extra4
			// "hi"; "Bild weiterleiten" sends only the picture and "ohne Bild" only the text.
			if (hasBild && !sel.Contains("ohne"))
			{
                auswahl.extra5 = chatText.Substring(6, chatText.IndexOf('|') - 6);
			}
			if (hasBild)
			{
				chatText = chatText.Substring(chatText.IndexOf('|') + 1);
			}

			if(sel!="Bild weiterleiten")
				auswahl.extra4 = chatText;
			this.OpenPage("messagessend", auswahl);
        }
	}

    /// <summary>
    /// Inserts the next older chunk at the top. chatPos 30 with chunk 20 gives start 10 and the
    /// next press gives 0; the button disappears once start reaches 0.
    /// </summary>
    private void ChatWeitereLaden()
	{
		int start = this.chatPos - this.chatChunkSize < 0 ? 0 : this.chatPos - this.chatChunkSize;
        // Switches AddToChat to insert mode from index 0, so the older rows keep their order above
        // the existing ones.
        this.chatInsert = 1;
		string vor = "";

		this.chatBtn.IsVisible = start > 0;
        this.chatBtn.IsEnabled = false;

		this.chatBtn.Text = "ältere laden (" + start + ")";
		for (int i = start; i < this.chatPos; i++)
		{
            this.ChatAddRow(this.chatDaten[i], ref vor);
        }
        // After the inserts, index chatInsert-1 holds the old top row, which is a date separator.
        // If it repeats the date of the last inserted row it is removed, so the same date is not
        // shown twice.
        if (this.chatItems[this.chatInsert - 1].Typ == "" && this.chatItems[this.chatInsert - 1].Vor == vor)
        {
            this.chatItems.RemoveAt(this.chatInsert - 1);
        }
        this.chatBtn.IsEnabled = true;
        this.chatInsert = 0;

		this.chatPos = start;

        this.chat.ItemsSource = null;
        this.chat.ItemsSource = this.chatItems;

        this.ScrollToListViewPos(0);
	}

	/// <summary>
	/// Row layout for list controls: icon column of width spalte1, a caption over details in the
	/// middle and a 30-wide badge on the right. Everything is bound to the ListItem properties that
	/// ListViewBuildList fills in.
	/// </summary>
	private DataTemplate ListViewDataTemplate(int spalte1, Color badgecolor)
	{
		return new DataTemplate(() =>
        {
			Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = spalte1 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 30 });
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var caption = new Label();
			// The caption is bold only while no custom font is configured.
			if(Config.Font == "")
				caption.FontAttributes = FontAttributes.Bold;
			caption.VerticalOptions = LayoutOptions.Start;
            caption.Margin = new Thickness(0,6,0,0);
            caption.SetBinding(Label.TextProperty, "caption");
            caption.SetBinding(Label.TextColorProperty, "captioncolor");
			Common.SetFont(caption);
            var details = new Label { FontSize = 12 };
			details.VerticalOptions = LayoutOptions.StartAndExpand;
			details.Margin = new Thickness(0, 0, 0, 6);
			details.SetBinding(Label.TextProperty, "details");
            details.SetBinding(Label.TextColorProperty, "detailscolor");
			Common.SetFont(details);
			Badge badge = new Badge(20, 10, badgecolor);
			badge.SetBinding(Badge.TextProperty, "badge");
            var image = new TintedImage
            {
                Margin = new Thickness(7, 6, 15, 6),
                Aspect = Aspect.AspectFit,
                MinimumWidthRequest = 30,
                WidthRequest = 30,
                MinimumHeightRequest = 40,
                HeightRequest = 50,
                VerticalOptions = LayoutOptions.Start
            };
            image.SetBinding(Image.SourceProperty, "icon");
            image.SetBinding(TintedImage.TintColorProperty, "tintcolor");
            grid.Children.Add(image, 0, 0);
            grid.Children.Add(caption, 1, 0);
			grid.Children.Add(details, 1, 1);
			grid.Children.Add(badge, 2, 0);
			Grid.SetRowSpan(image, 2);
			Grid.SetRowSpan(badge, 2);
			grid.SetBinding(Grid.BackgroundColorProperty, "selectedcolor");

            var swipe = new SwipeView();

            // Three right-side swipe actions, each bound to swipecaptionN, swipecolorNc,
            // swipecommandN and swipevisibleN of the item.
            for (int i = 1; i <= 3; i++)
            {
                var si = new SwipeItemView(); 

                var sl = new Label(); 

                var f = new Frame
                {
                    Content = sl,
                    CornerRadius = 30
                }; 

                f.SetBinding(Frame.BackgroundColorProperty, "swipecolor" + i + "c"); 

                sl.SetBinding(Label.TextProperty, "swipecaption" + i); 

                si.Content = f; 

                // A swipe action calls the bound command text as a webservice after Replace.
                // Whichever fields of the returned ListItem are set are written straight into this
                // row's views, not into the bound ListItem.
                si.Command = new Command( par =>
                {
                    if (par == null) return;
                    var url = Replace(par.ToString());
                    Common.CallWebservice(url, result =>
                    {
						var itm = JsonConvert.DeserializeObject<ListItem>(result);
						if(itm != null && itm.caption != null) caption.Text = itm.caption;
                        if (itm != null && itm.details != null) details.Text = itm.details;
						if (itm != null && itm.color != null) caption.TextColor = GetItemColor(itm.color, AppColors.Text, 0);
						if (itm != null && itm.icon != null) image.Source = itm.icon;
                    }, result =>
                    {
                        this.Page.DisplayAlert("Fehler", result, "OK");
                    }, false, false);
                }); 

                si.SetBinding(SwipeItemView.CommandParameterProperty, "swipecommand" + i); 

                si.SetBinding(VisualElement.IsVisibleProperty, "swipevisible" + i); 

                swipe.RightItems.Add(si); 
            } 

            swipe.RightItems.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close; 

            swipe.Content = grid; 

            return new ViewCell { View = swipe };
		});
	}

	/// <summary>
	/// Returns a 350 by 350 QR code view that encodes the given text and is centred in its parent.
	/// </summary>
	private ZXingBarcodeImageView GenerateQR(string codeValue)
    {
            var qrCode = new ZXingBarcodeImageView
        {
            BarcodeFormat = ZXing.BarcodeFormat.QR_CODE,
            BarcodeOptions = new ZXing.QrCode.QrCodeEncodingOptions
            {
                Height = 350,
                Width = 350
            }
            };

            qrCode.BarcodeValue = codeValue;
        qrCode.VerticalOptions = LayoutOptions.CenterAndExpand;
        qrCode.HorizontalOptions = LayoutOptions.CenterAndExpand;
        qrCode.WidthRequest = 350;
        qrCode.HeightRequest = 350;
     
        return qrCode;
	}

	/// <summary>
	/// Loads the current list control's items. stackPos is the 1-based position of the list in the
	/// layout. With 0 (as from #reloadlistview) or an out-of-range value, an "INFO:" reply replaces
	/// the whole layout; otherwise only that child is replaced.
	/// </summary>
	private void ListViewWebservice(int stackPos = 0)
	{
		if (!string.IsNullOrEmpty(this.listviewControlItem.webservice))
		{
			this.ShowWaiting(true);
			Common.CallWebservice(Replace(this.listviewControlItem.webservice), result =>
            {
                try
                {
                    this.ShowWaiting(false);
                    if (result.StartsWith("INFO:"))
                    {
                        var lbl = this.GetLabel(result.Substring("INFO:".Length));
                        if (stackPos == 0 || stackPos > this.stackLayout.Children.Count)
                        {
                            this.stackLayout.Children.Clear();
                            this.stackLayout.Children.Add(lbl);
                        }
                        else
                        {
                            this.stackLayout.Children[stackPos - 1] = lbl;
                        }
                        return;
                    }

                    // Errors are handled as elsewhere: the message before "|ACTION:" is shown and
                    // the part after it runs as an action.
                    if (result.StartsWith("ERROR:"))
                    {
                        string msg = result.Substring("ERROR:".Length);
                        string action = "";
                        if (msg.Contains("|ACTION:"))
                        {
                            action = msg.Substring(msg.IndexOf("|ACTION:") + 8);
                            msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
                        }
                        this.Page.DisplayAlert("Fehler", msg, "OK");

                        if (action != "")
                        {
                            ControlItem itm = new ControlItem();
                            itm.action = action;
                            this.ExecuteAction(itm, null);
                        }
                        return;
                    }

                    List<ListItem> list = null;
                    try
                    {
                        list = this.ListViewBuildList(result);
                        this.listview.ItemsSource = list;
                    }
                    catch (Exception ex)
                    {
                        this.Page.DisplayAlert("Fehler", ex.Message, "OK");
                    }

                    // Tab, menu and app icon badges are updated from the new list.
                    this.SetBadges(list);

                    this.stackLayout.ForceLayout();
                }
                catch (Exception)
                {
                }
			},
            result =>
			{
				this.ShowWaiting(false);
			});
		}
	}

	/// <summary>
	/// Only pages whose type starts with "badge" set badges. Plain "badge" counts the items; any
	/// longer type sums the numeric badge fields, so badges "2", "" and "3" give 5. A count of 0
	/// clears the tab text and the app icon badge.
	/// </summary>
	private void SetBadges(List<ListItem> list)
	{
		if (this.PageItem.type.StartsWith("badge"))
		{
			int badge = 0;
			if (this.PageItem.type == "badge")
			{
				badge = list.Count;
			}
			else
			{
				foreach (var itm in list)
				{
					if (!string.IsNullOrEmpty(itm.badge))
						badge += Convert.ToInt32(itm.badge);
				}
			}
			TabBadge.SetBadgeText(this.Page, badge > 0 ? badge.ToString() : "");
			TabBadge.SetBadgeColor(this.Page, AppColors.BadgeTabColor);
			TabBadge.SetBadgeTextColor(this.Page, AppColors.BadgeTextColor);
			this.MainPage.menuPage.SetStartBadge(badge);
			if (badge > 0)
			{
				CrossBadge.Current.SetBadge(badge);
			}
			else
			{
				CrossBadge.Current.ClearBadge();
			}
        }
    }

    /// <summary>
    /// Reads every registered input into a name→value dictionary. With a prefix only keys that
    /// start with it are kept, minus the prefix, so "7_menge" with prefix "7_" posts as "menge".
    /// Empty or null values become "".
    /// </summary>
    private Dictionary<string,string> GetPostFields(string postprefix = null)
    {
		var values = new Dictionary<string, string>();
		foreach (var item in this.postFields)
		{
			var name = item.Key;
			if (postprefix != null)
			{
				if (!name.StartsWith(postprefix))
					continue;
				name = name.Substring(postprefix.Length);
			}
			// Radio options post under their group name and only when checked, so each group
			// yields at most one entry.
			if (item.Value is RadioButton)
			{
				RadioButton rad = item.Value as RadioButton;
				if (rad.IsChecked)
					values.Add(rad.GroupName, rad.Content.ToString());
			}
			else
			{
				string value = GetFieldValue(item.Value);
				values.Add(name, string.IsNullOrEmpty(value) ? string.Empty : value);
			}
		}
        return values;
	}

	/// <summary>
	/// Converts a view to its posted text: a Picker gives the id of its selected ListItem, a switch
	/// gives "1" or "", a date gives the current culture's short date, and unknown types give "".
	/// </summary>
	private string GetFieldValue(Object field)
	{
		if (field == null)
			return string.Empty;
		else if (field is ExtendedEditorControl)
			return (field as ExtendedEditorControl).Text;
		else if (field is Editor)
			return (field as Editor).Text;
		else if (field is Entry)
			return (field as Entry).Text;
		else if (field is Picker)
			return (field as Picker).SelectedItem == null ? "" : ((field as Picker).SelectedItem as ListItem).id;
		else if (field is SwitchCell)
			return (field as SwitchCell).On ? "1" : "";
		else if (field is EntryCell)
			return (field as EntryCell).Text;
		else if (field is SearchBar)
			return (field as SearchBar).Text;
		else if (field is DatePicker)
			return (field as DatePicker).Date.ToShortDateString();
		else
            return string.Empty;
	}

	/// <summary>
	/// Called from outside; the work is moved onto the main thread. Refresh pages reload their list
	/// without spinner or error alert. Pages whose name ends with "chat" reload the chat from
	/// chatPos and scroll to the newest row.
	/// </summary>
	public void RefreshListView()
	{
		Device.BeginInvokeOnMainThread(() =>
        {
			try
			{
				this.MainPage.menuPage.RefreshBadges();
				if (this.PageItem.name.StartsWith("refresh"))
				{
					if (this.listviewControlItem == null)
						return;

					if (this.listview == null)
						return;

					// ERROR replies are ignored so a background refresh never interrupts the user.
					Common.CallWebservice(Replace(this.listviewControlItem.webservice), result =>
					{
						if (result.StartsWith("ERROR:"))
						{
							return;
						}

						var list = this.ListViewBuildList(result);
						this.listview.ItemsSource = list;
						this.SetBadges(list);
					}, null, false, false);
				}
				else if (this.PageItem.name.EndsWith("chat"))
				{
					if (this.listviewControlItem == null)
						return;

					Common.CallWebservice(Replace(this.listviewControlItem.webservice), result =>
					{
						if (result.StartsWith("ERROR:"))
						{
							return;
						}

						var liste = this.ListViewBuildList(result);
						this.chatItems = new List<ChatItem>();
						string vor = "";
						for (int i = this.chatPos; i < liste.Count; i++)
						{
							this.ChatAddRow(liste[i], ref vor);
						}
						this.chat.ItemsSource = null;
						this.chat.ItemsSource = this.chatItems;
                        this.ScrollToListViewEnd();
                    }, null, true, true);
				}
			}
			catch (Exception ex)
			{
				Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
			}
		});
	}

	/// <summary>
	/// Runs a control's click: optional confirmation, then either posting the fields to the
	/// control's webservice or handling a local '#' command, and otherwise ExecuteAction with the
	/// page's selection.
	/// </summary>
	private async void ButtonClick(ControlItem ctl, string postprefix = null)
    {
		try
		{
			// A missing action is turned into "" so the StartsWith checks below never see null.
			if (ctl.action == null)
				ctl.action = "";

			if (!string.IsNullOrEmpty(ctl.confirm))
			{
				if (!(await this.Page.DisplayAlert(ctl.caption, ctl.confirm, "Ja", "Nein")))
					return;
			}

			if (!string.IsNullOrEmpty(ctl.webservice))
			{
				// postprefix limits the post to one nested "controls" block. The spinner and the
				// disabled buttons are used only when the action leaves or reloads the page
				// afterwards.
				var values = this.GetPostFields(postprefix);
				var showWaiting = ctl.action == "#close" || ctl.action == "#closereload" || ctl.action == "#refreshchat";
				if (showWaiting)
				{
					this.ShowWaiting(true);
				}

				var res = JsonConvert.SerializeObject(values);
				Common.CallWebservice(Replace(ctl.webservice), res, result =>
                {
                    if (showWaiting)
                    {
                        this.ShowWaiting(false);
                    }
                    Dictionary<string, string> lvalues;
                    if (result.StartsWith("ERROR:"))
                    {
                        string msg = result.Substring("ERROR:".Length);
                        string action = "";
                        if (msg.Contains("|ACTION:"))
                        {
                            action = msg.Substring(msg.IndexOf("|ACTION:") + 8);
                            msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
                        }
                        this.Page.DisplayAlert("Fehler", msg, "OK");

                        if (action != "")
                        {
							ControlItem itm = new ControlItem();
                            itm.action = action;
                            this.ExecuteAction(itm, null);
                        }
                        return;
                    }
                    else if (ctl.action == "#refreshlistview")
                    {
                        var itms = this.ListViewBuildList(result);
                        this.listview.ItemsSource = itms;
                    }
                    else if (ctl.action == "#refreshchat")
                    {
						// For #refreshchat this page is closed and the parent appends the returned
						// messages to its own chat.
						this.Page.Navigation.PopAsync();
						if(this.ParentPage != null)
						{
							this.ParentPage.RefreshChat(result);
						}
                    }
                    else
                    {
						try
						{
							// Other replies are read as a JSON object. Text that does not parse is
							// shown as-is and treated as an empty object.
							lvalues = result == "" ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
						}
						catch (Exception)
						{
							lvalues = new Dictionary<string, string>();
							this.Page.DisplayAlert("?", result, "OK");
						}
						if (lvalues.ContainsKey("ok"))
                            this.Page.DisplayAlert("Hinweis", lvalues["ok"], "OK");
                        // An "auswahl" entry is itself a ListItem JSON. Its own action overrides
                        // the control's action, and nothing else runs afterwards.
                        if (lvalues.ContainsKey("auswahl"))
                        {
                            var sel = JsonConvert.DeserializeObject<ListItem>(lvalues["auswahl"]);
                            this.ExecuteAction(ctl, sel);
                            return;
                        }
                        // A login stores the returned token in token.txt and rebuilds the main
                        // layout, and never runs the control's action. saveprofil does the same
                        // and then continues with the action.
                        if (ctl.webservice == "login")
                        {
                            if (lvalues.ContainsKey("token"))
                            {
                                App.token = lvalues["token"];
                                Common.Write("token.txt", App.token);
                                this.MainPage.RefreshLayout();
                            }
                            return;
                        }
                        if (ctl.webservice == "saveprofil")
                        {
                            if (lvalues.ContainsKey("token"))
                            {
                                App.token = lvalues["token"];
                                Common.Write("token.txt", App.token);
                                this.MainPage.RefreshLayout();
                            }
                        }
                        this.ExecuteAction(ctl, null);
                    }
				}, 
                result =>
				{
					if (showWaiting)
					{
						this.ShowWaiting(false);
					}
					// If a #refreshlistview post fails, the list is rebuilt from the locally
					// stored copy read under the webservice name and filtered by the lowercased
					// "suche" field.
					if (ctl.action == "#refreshlistview")
					{
						var itms = this.ListViewBuildList(Common.Read(ctl.webservice), values.ContainsKey("suche") ? values["suche"].ToLower() : null);
						this.listview.ItemsSource = itms;
					}
					else
						this.Page.DisplayAlert("Fehler", result, "OK");
				},false,false);
            }
			else if (ctl.action.StartsWith("#refreshlistview:"))
			{
				// With no webservice, "#refreshlistview:name" filters locally stored content read
				// under that name; this is how the search field filters as the user types.
				var values = this.GetPostFields();
				var cont = Common.Read(Replace(ctl.action.Substring("#refreshlistview:".Length)));
				var itms = this.ListViewBuildList(cont, values.ContainsKey("suche") ? values["suche"].ToLower() : null);
				this.listview.ItemsSource = itms;
			}
			else if (ctl.action == "#cacheloeschen")
			{
				this.MainPage.CacheLoeschen();
				await this.Page.Navigation.PopToRootAsync();
				this.MainPage.RefreshLayout();
			}
			else if (ctl.action == "#saveconfig")
			{
				// Saves every non-empty field as "key=value" lines in config.txt, replaces the
				// in-memory configuration and closes the page.
				string config = "";
				foreach (var item in this.GetPostFields())
				{
					if (!string.IsNullOrEmpty(item.Value))
					{
						config += item.Key + "=" + item.Value + "\n";
					}
				}
				Common.Write("config.txt", config);
				this.MainPage.configuration = new Ini(config);
				await this.Page.Navigation.PopAsync();
			}

			else if (ctl.action.StartsWith("#badge"))
			{
				// "#badge7" sets the app icon badge to 7 and plain "#badge" clears it; any other
				// suffix must be numeric.
				if (ctl.action != "#badge")
				{
					CrossBadge.Current.SetBadge(Convert.ToInt32(ctl.action.Substring("#badge".Length)));
				}
				else
				{
					CrossBadge.Current.ClearBadge();
				}
				}

			else
			{
				this.ExecuteAction(ctl, this.Auswahl);
			}
		}
		catch (Exception ex)
		{
			Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
			ITelroRel telroRel = DependencyService.Get<ITelroRel>();
			if (telroRel != null)
				telroRel.Alert("Fehler", ex.Message);
		}
    }

    /// <summary>
    /// Appends rows from a JSON list to the existing chat and scrolls to the end. vor starts empty,
    /// so a date separator always comes before the first appended row.
    /// </summary>
    public void RefreshChat(string result)
	{
		var list = JsonConvert.DeserializeObject<List<ListItem>>(result);
		string vor = "";
		foreach (var itm in list)
        {
            this.ChatAddRow(itm, ref vor);
		}
		this.chat.ItemsSource = null;
		this.chat.ItemsSource = this.chatItems;
		this.ScrollToListViewEnd();
	}

	/// <summary>
	/// Dispatches an action string. Fixed '#' commands handle navigation, pickers and the scanner;
	/// ':' swaps this page's definition in place; http(s) opens a WebView page; "pdf:" opens
	/// externally; "DIAL:n" dials; any other text is the name of a page to open. checkconfirm is
	/// set only by list taps, whose confirmation dialog is titled with the item's caption.
	/// </summary>
	private async void ExecuteAction(ControlItem ctl, ListItem auswahl = null, bool checkconfirm = false)
	{
		if (checkconfirm && !string.IsNullOrEmpty(ctl.confirm))
		{
			if (!(await this.Page.DisplayAlert(auswahl.caption, ctl.confirm, "Ja", "Nein")))
				return;
		}

		// An action on the selected item takes precedence over the control's own action; the
		// page's own selection, handed on to the next page, does not.
		var action = Replace(auswahl == null || auswahl == this.Auswahl || string.IsNullOrEmpty(auswahl.action) ? ctl.action : auswahl.action);

		// An empty action or "-" does nothing.
		if (string.IsNullOrEmpty(action) || action == "-")
			return;

		if (action == "#close")
		{
			await this.Page.Navigation.PopAsync();
		}
		else if (action == "#closereload")
		{
			await this.Page.Navigation.PopAsync();
			if (this.ParentPage != null)
			{
				// The parent rebuilds completely, including its own webservice call.
				this.ParentPage.Init();
			}
		}
		else if (action == "#closereloadlistview")
		{
			await this.Page.Navigation.PopAsync();
			if (this.ParentPage != null)
			{
				// Called with stackPos 0, so an "INFO:" reply replaces the parent's whole layout.
				this.ParentPage.ListViewWebservice();
			}
		}
		else if (action == "#refreshstart")
		{
			this.MainPage.RefreshLayout();
		}
		else if (action == "#top")
		{
            await this.Page.Navigation.PopToRootAsync();
			this.MainPage.RefreshLayout();
		}
		else if (action == "#exit")
		{
			this.MainPage.Exit();
		}
		else if (action == "#alert")
		{
			var telroRel = DependencyService.Get<ITelroRel>();
			if (telroRel != null)
				telroRel.Alert(ctl.name, ctl.value);
		}
		else if (action == "#logout")
		{
			this.MainPage.Logout();
		}
		else if (action == "#bildauswahl" || action == "#videoauswahl" || action == "#fileauswahl")
		{
			// The picked file is stored where the page's upload controls registered their entries;
			// a "foto" entry must exist for photo picks, and buttons in the layout are disabled
			// meanwhile.
			this.ShowWaiting(true);

			FileResult result = null;
			if (action == "#bildauswahl")
			{
				result = await MediaPicker.PickPhotoAsync();
			}
			if (action == "#videoauswahl")
			{
				result = await MediaPicker.PickVideoAsync();
			}
			if (action == "#fileauswahl")
			{
				result = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Datei-Auswahl" });
			}
			if (result != null)
			{
				var itm = new FileSelection();
				itm.filename = result.FileName;
				itm.stream = await result.OpenReadAsync();
				// The picked file is copied in 16 KB blocks into memory and posted as Base64 under
				// "video" or "file" for a buttonvideo or buttonfile control, else under "foto".
				var key = ctl.type == "buttonvideo" || ctl.type == "buttonfile" ? ctl.type.Substring("button".Length) : "foto";
				byte[] buffer = new byte[16 * 1024];
				int read;
				MemoryStream ms = new MemoryStream();
				while ((read = itm.stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					ms.Write(buffer, 0, read);
				}
				itm.stream.Dispose();
				(postFields[key] as Entry).Text = Convert.ToBase64String(ms.ToArray());
				if (postFields.ContainsKey(key + "name") && postFields[key + "name"] is Entry)
					(postFields[key + "name"] as Entry).Text = itm.filename;
				// The MemoryStream is rewound and stays referenced by the ImageSource delegate,
				// which reads the preview from the start. Video and file picks clear the preview
				// instead.
				ms.Position = 0;
				if (action == "#bildauswahl")
					this.fotoimage.Source = ImageSource.FromStream(() => ms);
				else if (this.fotoimage != null)
					this.fotoimage.Source = "";
                if (this.lblFile != null)
                    this.lblFile.Text = itm.filename;
			}
			this.ShowWaiting(false);
		}

		else if (action == "#camera")
		{
			// The media plugin is initialized before its capability checks; without a camera the
			// user gets a notice and nothing else runs.
			await CrossMedia.Current.Initialize();

			if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
			{
				await this.Page.DisplayAlert("Info", "keine Kamera verfügbar", "OK");
				return;
			}
			this.ShowWaiting(true);
			var imgpicked = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions { });
			if (imgpicked != null)
			{
				var stream = imgpicked.GetStream();

				if (stream != null)
				{
					byte[] buffer = new byte[16 * 1024];
					int read;
					MemoryStream ms = new MemoryStream();
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						ms.Write(buffer, 0, read);
					}
					stream.Dispose();
					(postFields["foto"] as Entry).Text = Convert.ToBase64String(ms.ToArray());
					ms.Position = 0;
					this.fotoimage.Source = ImageSource.FromStream(() => ms);
				}
				imgpicked.Dispose();
			}
			this.ShowWaiting(false);
		}

		else if (action == "#scan")
		{
            ZXingScannerPage scanPage = new ZXingScannerPage();

			scanPage.DefaultOverlayTopText = "Align the barcode within the frame";
			scanPage.DefaultOverlayBottomText = "xxx";
			scanPage.IsScanning = true;
			scanPage.Title = "Scan QrCode";

			// The scanner page reports from outside the UI thread. The result is written into the
			// hidden Entry registered under ctl.name and the scanner page is closed on the main
			// thread.
			scanPage.OnScanResult += (result) =>
            {
                scanPage.IsScanning = false;

				Device.BeginInvokeOnMainThread(async () =>
				{
					var edit = postFields[ctl.name] as Entry;
					edit.Text = result.Text;
					edit.IsVisible = true;
					await this.Page.Navigation.PopAsync();
				});
			};

			await this.Page.Navigation.PushAsync(scanPage);
		}
        else if (action == "#reloadlistview")
        {
			this.ListViewWebservice();
			}

		else if (action.StartsWith("#openfile:"))
		{
			var telroRel = DependencyService.Get<ITelroRel>();
			if (telroRel.HasPermissionFilesystem())
			{
				// The text after the prefix is parsed on "&file=" and "&type=", and the value of
				// the second Parse call becomes the local file name in the "Dateien" download
				// folder.
				string url = action.Substring("#openfile:".Length);
				string filename = Common.Parse(ref url, "&file=");
				string type = Common.Parse(ref url, "&type=");

				var localPath = telroRel.GetDownloadPath("Dateien", 0);

				string tmpfile = System.IO.Path.Combine(localPath, type);
				// IsInsideFolder refuses any name that resolves outside the download folder, such
				// as one starting with "../".
				if (!IsInsideFolder(localPath, tmpfile))
				{
					await this.Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
					return;
				}

				this.ShowWaiting(true);
				// The whole text after "#openfile:" is requested as an action URI. On success the
				// downloaded file opens in the system's default app.
				Common.DownloadFile(Common.GetUri("action=" + action.Substring("#openfile:".Length)), tmpfile, () =>
                {
					Launcher.OpenAsync(new OpenFileRequest
					{
						File = new ReadOnlyFile(tmpfile)
					});
					this.ShowWaiting(false);
				}, () =>
				{
					this.ShowWaiting(false);
					this.Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
				});

			}
			else
			{
				await this.Page.DisplayAlert("Fehler", "Zugriff auf Dateisystem nicht erlaubt", "OK");
			}
		}

		else if (action.StartsWith(":"))
		{
			// The shared cancellation token is cancelled and replaced before the page definition
			// changes, so work still tied to the old token can be cancelled.
			App.cts.Cancel();
			App.cts = new CancellationTokenSource();

			// Replaces this page's definition in place with the named page: the new selection (if
			// any), title and toolbar, then a full Init. No new page is pushed.
			this.PageItem=Common.GetPage(action.Substring(":".Length));
			if (auswahl != null)
				this.Auswahl = auswahl;
			this.Page.Title = Replace(this.PageItem.caption);
			this.Page.ToolbarItems.Clear();
			this.AddToolbarItems(this.PageItem.menu, ToolbarItemOrder.Primary);
			this.AddToolbarItems(this.PageItem.context, ToolbarItemOrder.Secondary);
			this.Init();
		}

		else if (action.StartsWith("https://") || action.StartsWith("http://"))
		{
			var page = new ContentPage();
			// The title of the new page is the control's caption, otherwise the item's caption.
			page.Title = string.IsNullOrEmpty(ctl.caption) ? (string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption) : ctl.caption;
			var stack = new StackLayout();
			var web = this.GetWebView();
			web.Source = action;
			stack.Children.Add(web);
			page.Content = stack;
			await this.Page.Navigation.PushAsync(page);
		}

		else if (action.StartsWith("pdf:"))
		{
			string url = action.Substring(4);
			Common.OpenUrl(url);
		}

		else if (action.StartsWith("DIAL:"))
		{
			// The selection's dial text holds '~'-separated numbers: "111~222" with "DIAL:1" dials
			// "222". IsActionVisible hides such buttons when the number is missing.
			var numbers = this.Auswahl.dial.Split('~');
			var pos = Convert.ToInt32(action.Substring("DIAL:".Length));
			var telroRel = DependencyService.Get<ITelroRel>();
			if (telroRel != null)
				telroRel.Dial(numbers[pos]);
		}
		else
		{
			this.OpenPage(action, auswahl);
		}
	}

    /// <summary>
    /// Looks up the page definition by name and pushes a new page with this one as parent, passing
    /// the selection and account id on. An unknown name shows an error alert.
    /// </summary>
    private async void OpenPage(string pagename, ListItem auswahl)
	{
		var pageItem = Common.GetPage(pagename);
		if (pageItem != null)
		{
			Page nextPage = MainPage.CreatePage(pageItem, this.MainPage, this, auswahl,null, this.AccountID);
			await this.Page.Navigation.PushAsync(nextPage);
		}
		else
		{
			await this.Page.DisplayAlert("Fehler", "Seite " + pagename + " nicht gefunden", "OK");
		}
	}

	/// <summary>
	/// Scrolls the chat to its last row; an empty chat is left as it is.
	/// </summary>
	private void ScrollToListViewEnd()
    {
        if (this.chatItems.Count > 0)
		{
            this.ScrollToListViewPos(this.chatItems.Count - 1);
        }

	}

	/// <summary>
	/// pos is an index into chatItems, so date rows count as positions.
	/// </summary>
	private void ScrollToListViewPos(int pos)
	{
		if (Common.iOS) //sonst geht ScrollTo erst nach einem neuen eintrag (huepfende Zeilen)
		{
			Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                this.chat.ScrollTo(this.chatItems[pos], ScrollToPosition.MakeVisible, false);
				return false;
			});
		}
		else
			this.chat.ScrollTo(this.chatItems[pos], ScrollToPosition.MakeVisible, false);

	}

	/// <summary>
	/// Turns a JSON list of ListItem into display-ready items. It fills in nulls, applies the
	/// search, and derives colours, tint and cached icon paths. On a parse error it returns the
	/// items kept so far plus one "Fehler" item, and reports the error to the server.
	/// </summary>
	private List<ListItem> ListViewBuildList(string json, string suche = null)
	{
		var eventCollection = this.Cal == null ? null : new EventCollection();
		// With a calendar attached, the list is filtered to entries that mention today's date in
		// dd.MM.yyyy form.
		if (this.Cal != null)
			suche = DateTime.Now.ToString("dd.MM.yyyy");

		var daten = new List<ListItem>();
		try
		{
			if (!string.IsNullOrEmpty(json))
			{
				var liste = JsonConvert.DeserializeObject<List<ListItem>>(json);
				bool getimgs = false;
				var searchwords = string.IsNullOrEmpty(suche) ? null : suche.Split(' ');
				foreach (var itm in liste)
				{
					if (itm.caption == null) itm.caption = "";
					if (itm.details == null) itm.details = "";

					if (this.Cal != null && !string.IsNullOrEmpty(itm.extra4))
					{
						// extra4 holds '|'-separated dates, each added once as a calendar event
						// day.
						foreach (var s in itm.extra4.Split('|'))
						{
							var d = DateTime.Parse(s);
							if (!(eventCollection.ContainsKey(d)))
							{
								eventCollection.Add(d, new List<string>());
							}
						}
					}

					// Every non-empty space-separated word must occur in the lowercased caption or
					// details; callers pass the search already lowercased. Searching "red large"
					// keeps caption "Red box" with details "size large"; "red small" drops it.
					if (!string.IsNullOrEmpty(suche))
					{
						bool ok = true;
						foreach (var word in searchwords)
						{
							if (!string.IsNullOrEmpty(word.Trim())
							 && !itm.caption.ToLower().Contains(word.Trim())
							 && !itm.details.ToLower().Contains(word.Trim()))
							{
								ok = false;
								break;
							}
						}
						if (!ok)
							continue;
					}
					// itm.color is a comma list read by position: 0 for caption, 1 for details, 2
					// for background. Empty or invalid parts fall back to the theme colour.
					itm.captioncolor = GetItemColor(itm.color, AppColors.Text, 0);
					itm.detailscolor = GetItemColor(itm.color, AppColors.Text, 1);
					itm.backgroundcolor = GetItemColor(itm.color, AppColors.Back, 2);
					if (itm.icon != null && itm.icon.Contains("/"))
					{
						itm.tintcolor = Color.Transparent; //Do not tint user profile image
					}
					else
						itm.tintcolor = AppColors.Text;

					// Remote icons use a cached local file when one exists. Otherwise a background
					// task downloads every remote icon of the list and replaces its icon with the
					// local path.
					if (!string.IsNullOrEmpty(itm.icon) && itm.icon.StartsWith("http"))
					{
						string f = GetImageFileName(itm.icon, "Icons");
						if (f != null)
							itm.icon = f;
						else
							getimgs = true;
					}
					// Rows start unhighlighted; the listview tap handler swaps selectedcolor.
					itm.selectedcolor = itm.backgroundcolor;
					if (!string.IsNullOrEmpty(itm.swipecolor1))
					{
						itm.swipecolor1c = GetItemColor(itm.swipecolor1, Color.LightGray);
					}
					if (!string.IsNullOrEmpty(itm.swipecolor2))
					{
						itm.swipecolor2c = GetItemColor(itm.swipecolor2, Color.LightGray);
					}
					if (!string.IsNullOrEmpty(itm.swipecolor3))
					{
						itm.swipecolor3c = GetItemColor(itm.swipecolor3, Color.LightGray);
					}
					daten.Add(itm);
				}
				if (getimgs)
				{
					var con = new System.Threading.Tasks.Task(() =>
					{
						foreach (var itm in daten)
						{
							if (!string.IsNullOrEmpty(itm.icon) && itm.icon.StartsWith("http"))
							{
								itm.icon = GetImageFile(itm.icon, "Icons");
							}
						}
					});
					con.Start();
				}
			}

			if (this.Cal != null)
			{
				this.Cal.Events = eventCollection;
				this.Cal = null;
			}
		}
		catch (Exception ex)
		{
			var itm = new ListItem();
			itm.caption = "Fehler";
			itm.details = ex.Message;
			Common.CallWebservice("exeption:" + json + "\r\n" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
			daten.Add(itm);
		}
		return daten;
	}

	/// <summary>
	/// Picks a colour from a string or a ControlItem's color. pos -1 uses the whole string;
	/// otherwise the comma part at pos. For "x,,y", pos 1 is empty and gives the default and pos 2
	/// gives y. Unparseable hex also returns the default.
	/// </summary>
	private Color GetItemColor(Object parameter, Color defaultcolor, int pos = -1)
	{
		if (parameter == null)
			return defaultcolor;

		string colorstring;
		if (parameter is string)
			colorstring = parameter as string;
		else if (parameter is ControlItem)
			colorstring = (parameter as ControlItem).color;
		else
			return defaultcolor;

		if (string.IsNullOrEmpty(colorstring))
			return defaultcolor;

		try
		{
			if (pos == -1)
			{
				if (colorstring != "")
					return Color.FromHex(colorstring);
			}
			else
			{
				var colstrings = colorstring.Split(',');
				if (colstrings.Length > pos && !string.IsNullOrEmpty(colstrings[pos]))
					return Color.FromHex(colstrings[pos]);
			}
		}
		catch (Exception)
		{
		}
		return defaultcolor;
	}
	/// <summary>
	/// Keeps only the text after the last '/' as the file name, for example "a.png" from
	/// ".../icons/a.png". Returns the cached path when that file exists in the subfolder, otherwise
	/// null.
	/// </summary>
	private string GetImageFileName(string url, string subpfad)
	{
		var telroRel = DependencyService.Get<ITelroRel>();

		string imagefile = url;
		while (imagefile.Contains("/"))
			imagefile = imagefile.Substring(imagefile.IndexOf("/") + 1);
		string localpath = System.IO.Path.Combine(telroRel.GetDownloadPath(subpfad, 0), imagefile);

		if (Common.Exists(localpath))
			return localpath;
		else
			return null;
	}
	/// <summary>
	/// Downloads synchronously into the subfolder unless the file is already there. A last segment
	/// starting with '?' becomes the text after "id=" plus ".jpg", so "?id=42" is stored as
	/// "42.jpg". Download errors are reported and the path is returned anyway; without file access
	/// it returns "".
	/// </summary>
	private string GetImageFile(string url, string subpfad)
	{
		ITelroRel telroRel = DependencyService.Get<ITelroRel>();
		if (!telroRel.HasPermissionFilesystem())
			return "";

		string imagefile = url;
		while (imagefile.Contains("/"))
			imagefile = imagefile.Substring(imagefile.IndexOf("/") + 1);
		if (imagefile.StartsWith("?"))
		{
			Common.Parse(ref imagefile, "id=");
			imagefile = imagefile + ".jpg";
		}
        string localpath = GetFilename(subpfad, imagefile);

		if (!Common.Exists(localpath))
		{
			try
			{
				System.Net.WebClient client = new System.Net.WebClient();
				client.DownloadFile(url, localpath);
			}
			catch (Exception ex)
			{
				Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace, null, null, false, false);
			}
		}

		return localpath;
	}

	/// <summary>
	/// Adds one message to chatItems. The first 10 characters of caption are the date, and a date
	/// row is added whenever it differs from vor. The rest of the caption is shown as the message
	/// header. link flags: "i" is an info row, "l" marks the other side, "u" marks a new message.
	/// </summary>
	private void ChatAddRow(ListItem itm, ref string vor)
	{
		// Messages whose details are "#-" are skipped entirely.
		if (itm.details == "#-")//PinPush deleted
			return;

		if (vor == "" || vor != itm.caption.Substring(0, 10))
		{
			this.AddTextToChat(null, itm.caption.Substring(0, 10));
		}
		vor = itm.caption.Substring(0, 10);
		if (itm.link == "i")
		{
			this.AddTextToChat(itm, itm.details);
			return;
		}

		string text = itm.details;
		string vorschauname = null;
		// "#BILD:name|text" is split into the picture name and the text shown below the header.
		if (text.StartsWith("#BILD:"))
		{
			vorschauname = text.Substring("#BILD:".Length, text.IndexOf('|') - "#BILD:".Length);
			text = text.Substring(text.IndexOf('|') + 1);
		}

		bool ungelesen = itm.link.Contains("l");
		var fs = new FormattedString();
        if(!string.IsNullOrEmpty(itm.caption) && itm.caption.Length>10)
        {
            fs.Spans.Add(this.AddSpan(itm.caption.Substring(10).Trim(), 14, ungelesen ? "" : "r", AppColors.ChatDate));
        }
        if (itm.link.Contains("u"))
        {
            fs.Spans.Add(this.AddSpan(" - NEUE NACHRICHT!", 16, "b", AppColors.ChatNewMark));
        }

        if (!string.IsNullOrEmpty(text))
		{
			fs.Spans.Add(this.AddSpan("\n", 18));
			IList<StringSection> sections = this.ProcessString(text);
			foreach (var section in sections)
			{
				fs.Spans.Add(this.AddSpan(section));
			}
		}
		this.AddFormatToChat(itm, fs, ungelesen ? "l" : "r");

        // Only button controls whose webservice starts with "einladungannehmen" become chat
        // buttons; other controls on a message are ignored.
        if (itm.controls != null && itm.controls.Count > 0)
        {
            foreach (ControlItem ctl in itm.controls)
            {
                if(ctl.type == "button" && ctl.webservice.StartsWith("einladungannehmen"))
                {
                    this.AddButtonToChat(itm, ctl);
                }
            }
        }

		if (vorschauname != null)
		{
			// The preview is requested 160 units narrower than the main page; tapping it opens the
			// full image under "bilder/".
			var url = new Uri(Common.Url + "?bild=" + vorschauname + "&width=" + (Application.Current.MainPage.Width - 160));
			var fullUrl = new Uri(Common.Url + "bilder/" + vorschauname);
			var image = this.GetImage(url, fullUrl, "Chat-Bilder", vorschauname, 200);
			this.AddImageToChat(itm, image, fullUrl);
		}
	}

	/// <summary>
	/// Rows carrying data inherit the message id, which ChatAction uses to find and delete all rows
	/// of one message. With chatInsert 1, the first insert goes to index 0 and chatInsert becomes
	/// 2, so the next goes to index 1.
	/// </summary>
	private void AddToChat(ChatItem itm)
	{
		if (itm.Item != null)
			itm.id = itm.Item.id;
		if (this.chatInsert == 0)
		{
			this.chatItems.Add(itm);
		}
		else
		{
			this.chatItems.Insert(this.chatInsert - 1, itm);
			this.chatInsert = this.chatInsert + 1;
		}
	}
	/// <summary>
	/// Date and info rows use Typ "" and keep their text in Vor, which ChatWeitereLaden compares to
	/// spot a repeated date.
	/// </summary>
	private void AddTextToChat(ListItem listitem, string txt)
	{
		var fs = new FormattedString();
		fs.Spans.Add(this.AddSpan(txt, 12));
		this.AddFormatToChat(listitem, fs, "", txt);
	}
	/// <summary>
	/// "l" rows use the colour for the other party and "r" rows the colour for the own side; other
	/// types get no colour.
	/// </summary>
	private void AddFormatToChat(ListItem listitem, FormattedString fs, string typ, string vor = null)
	{
		var itm = new ChatItem();
		itm.Typ = typ;
		itm.Text = fs;
		itm.Vor = vor;
		itm.Item = listitem;
		if (typ == "l")
			itm.Color = AppColors.ChatOther;
		if (typ == "r")
			itm.Color = AppColors.ChatMe;
		this.AddToChat(itm);
	}
	private void AddImageToChat(ListItem listitem, Image img, Uri fullUrl)
	{
			var itm = new ChatItem();
			itm.Typ = "i";
			itm.Image = img;
			itm.FullUrl = fullUrl;
			itm.Item = listitem;
			this.AddToChat(itm);
	}

    private void AddButtonToChat(ListItem listitem, ControlItem ctl)
    {
        var itm = new ChatItem();
        itm.Typ = "b";
        itm.ButtonText = ctl.caption;
		// The command can always execute and runs ButtonClick without a prefix, posting all fields
		// of the page.
		itm.Command = new Command(() => { this.ButtonClick(ctl); }, () => { return true; });
		itm.Item = listitem;
        this.AddToChat(itm);
    }

	/// <summary>
	/// setStandard makes the label bold with a top margin on iOS. The text and background colours
	/// come from positions 0 and 1 of ctl's colour list when given.
	/// </summary>
	private Label GetLabel(string text = null, bool setStandard = false, bool center = false, ControlItem ctl = null)
	{
		var label = new Label();
		if (text != null)
			label.Text = text;
		if (setStandard) 
			label.FontAttributes = Common.iOS ? FontAttributes.Bold : FontAttributes.None;
		if (setStandard) 
			label.Margin = new Thickness(0, Common.iOS ? 10 : 0, 0, 0);
		if (center) 
			label.HorizontalOptions = LayoutOptions.Center;
		label.TextColor = GetItemColor(ctl, AppColors.LabelText, 0);
		label.BackgroundColor = GetItemColor(ctl, AppColors.Back, 1);
		Common.SetFont(label);
		AutomationProperties.SetIsInAccessibleTree(label, true);
		AutomationProperties.SetHelpText(label, label.Text);

		return label;
	}
	private Label GetLabelCenter(string text)
	{
		var label = new Label() { LineBreakMode = LineBreakMode.WordWrap };
		label.Margin = new Thickness(3);
		label.Text = text;
		label.HorizontalTextAlignment = TextAlignment.Center;
		label.TextColor = AppColors.Text;
		label.BackgroundColor = AppColors.Back;
		Common.SetFont(label);
		return label;
	}

	private Button GetButton(string caption, ControlItem ctl = null)
	{
		var button = new Button();
		button.Text = caption;
		AutomationProperties.SetIsInAccessibleTree(button, true);
		AutomationProperties.SetHelpText(button, button.Text);
		button.TextColor = GetItemColor(ctl, AppColors.ButtonText, 0);
		button.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack, 1);
		Common.SetFont(button);
		return button;
	}

	/// <summary>
	/// art "b" makes the span bold and "i" italic; with both letters the later assignment leaves it
	/// italic.
	/// </summary>
	private Span AddSpan(string text, int fontsize, string art = "", Color? color = null)
	{
		var span = new Span();
		span.Text = text;
		span.FontSize = fontsize;
		Common.SetFont(span);
		if (art.Contains("b"))
			span.FontAttributes = FontAttributes.Bold;
		if (art.Contains("i"))
			span.FontAttributes = FontAttributes.Italic;
		if (color.HasValue)
			span.ForegroundColor = color.Value;
		else
			span.ForegroundColor = AppColors.ChatText;
		return span;
	}

	/// <summary>
	/// Splits chat text into plain and link sections. Anchor tags become a section with the
	/// tag-free text and the href value, and the text between anchors is scanned for bare http(s)
	/// URLs. "see &lt;a href=…&gt;here&lt;/a&gt; now" gives "see ", "here" linked to the href, and
	/// " now".
	/// </summary>
	public IList<StringSection> ProcessString(string rawText)
	{
		rawText = rawText.Replace("<A", "<a").Replace("</A", "</a");
		MatchCollection mc = Regex.Matches(rawText, @"(<a.*?>.*?</a>)", RegexOptions.Singleline);
		IList<StringSection> sections = new List<StringSection>();
		int lastIndex = 0;
		foreach (Match m in mc)
		{
			if (m.Index > lastIndex)
			    this.ProcessStringText(ref sections, rawText.Substring(lastIndex, m.Index - lastIndex));
			lastIndex = m.Index + m.Length;
            sections.Add(new StringSection(
                Regex.Replace(m.Value, @"<.*?>", string.Empty),
                Regex.Match(m.Value, @"(?<=href=\"")[\S]+(?=\"")").Value));
		}
		if (lastIndex < rawText.Length)
			this.ProcessStringText(ref sections, rawText.Substring(lastIndex));
		return sections;
	}

	/// <summary>
	/// A bare URL runs until the next space, CR, LF or '&lt;', or to the end. "go LINK more" gives
	/// "go ", the link, and " more".
	/// </summary>
	private void ProcessStringText(ref IList<StringSection> sections, string text)
	{
		while (text.Length > 0)
		{
			int b_http = this.GetFirst(text, new[] { "http://", "https://" });
			if (b_http < 0)
			{
				sections.Add(new StringSection(text));
				break;
			}
			if (b_http > 0)
				sections.Add(new StringSection(text.Substring(0, b_http)));
			int b_ende = this.GetFirst(text, new[] { " ", "\r", "\n", "<" }, b_http);
			var httpLink = b_ende < 0 ? text.Substring(b_http) : text.Substring(b_http, b_ende - b_http);
			text = b_ende < 0 ? "" : text.Substring(b_ende);
			sections.Add(new StringSection(httpLink, httpLink));
		}
	}

	/// <summary>
	/// Returns the smallest index of any needle at or after startPos, or -1. Needles " " and "\n"
	/// in "a b\nc" give 1.
	/// </summary>
	private int GetFirst(string text, string[] find, int startPos = 0)
	{
		int smallest = -1;
		foreach (var fi in find)
		{
			int pos = text.IndexOf(fi, startPos);
			if (pos >= 0)
			{
				if (pos < smallest || smallest == -1)
					smallest = pos;
			}
		}
		return smallest;
	}

	private Span AddSpan(StringSection section)
	{
		var span = new Span();
		span.Text = section.Text;
		span.FontSize = 18;
		Common.SetFont(span);
		span.ForegroundColor = AppColors.ChatText;
		// Sections with a link become tappable and take the link colour.
		if (!string.IsNullOrEmpty(section.Link))
		{
			span.GestureRecognizers.Add(new TapGestureRecognizer()
			{
				Command = new Command<string>((url) => { Common.OpenUrl(url); }),
				CommandParameter = section.Link
            });
			span.TextColor = AppColors.ChatLink;
		}
		return span;
	}

    /// <summary>
    /// Shows the cached file when present, otherwise downloads the preview URI into the cache and
    /// shows that file. height 0 leaves the size free. When uriFull is set, a tap opens the full
    /// image.
    /// </summary>
    private Image GetImage(Uri uriPreview, Uri uriFull, string subpfad, string filename, long height, EventHandler handler = null)
    {
        string fn = this.GetFilename(subpfad, filename);
        var ret = new Image();
        ret.Aspect = Aspect.AspectFit;
        if (height > 0)
            ret.MinimumHeightRequest = height;
        if (height > 0)
            ret.HeightRequest = height;
        ret.HorizontalOptions = LayoutOptions.FillAndExpand;
        ret.VerticalOptions = LayoutOptions.FillAndExpand;
        TapGestureRecognizer tap = null;
        if (uriFull != null)
        {
            tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => { Common.OpenUrl(uriFull); };
        }
        if (Common.Exists(fn))
        {
            ret.Source = ImageSource.FromFile(fn);
            if (handler != null)
            {
                ret.SizeChanged += handler;
            }
            if (uriFull != null)
            {
                ret.GestureRecognizers.Add(tap);
            }
        }
        else
        {
            Common.Download(uriPreview.AbsoluteUri, fn);
            ret.Source = ImageSource.FromFile(fn);
            if (handler != null)
            {
                ret.SizeChanged += handler;
            }
            if (uriFull != null)
            {
                ret.GestureRecognizers.Add(tap);
            }
        }

        return ret;
    }

    /// <summary>
    /// Returns a path inside the platform download subfolder and throws ArgumentException for names
    /// that resolve outside it. Outside iOS an empty ".nomedia" file is created in the folder, the
    /// Android marker that keeps media scanners from listing its files.
    /// </summary>
    private string GetFilename(string subpfad, string filename)
    {
        var localPath = DependencyService.Get<ITelroRel>().GetDownloadPath(subpfad, 0);
        if (!Common.iOS)
        {
            string nomediaFileName = Path.Combine(localPath, ".nomedia");
            if (!Common.Exists(nomediaFileName))
                Common.Write(nomediaFileName, "");
        }
        string fullName = Path.Combine(localPath, filename);
        if (!IsInsideFolder(localPath, fullName))
            throw new ArgumentException("Ungültiger Dateiname: " + filename);
        return fullName;
    }

    private static bool IsInsideFolder(string folder, string path)
    {
        // A trailing separator is added so "/a/b" does not accept "/a/bc/x". Both paths are made
        // absolute first, so "../" segments are resolved before the ordinal, case-sensitive prefix
        // test.
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.Ordinal);
    }

    /// <summary>
    /// Expands placeholders in order: the selection's fields through MainPage.Replace, then
    /// #ACCOUNTID#, #CONFIG#, #INFO# and #FIELD:name#. null gives "".
    /// </summary>
    private string Replace(string txt)
	{
		if (txt == null) return "";
		txt = MainPage.Replace(txt, this.Auswahl);
		txt = txt.Replace("#ACCOUNTID#", this.AccountID.ToString());
		txt = txt.Replace("#CONFIG#", this.MainPage.configuration.Text());
		if (txt.Contains("#INFO#"))
		{
			// The diagnostic HTML is built only when the placeholder is present.
			txt = txt.Replace("#INFO#", this.GetInfo());
		}
		if (txt.Contains("#FIELD:"))
		{
			// Each #FIELD:name# becomes that field's current value; an unknown name becomes empty.
			// "q=#FIELD:suche#&x" gives "q=" + value + "&x": Parse returns "q=", then "suche", and
			// the remaining "&x" is appended after the loop.
			var fields = this.GetPostFields();
			string res = "";
			while (txt.Contains("#FIELD:"))
			{
				res += Common.Parse(ref txt, "#FIELD:");
				var f = Common.Parse(ref txt, "#");
				if (fields.ContainsKey(f))
					res += fields[f];
			}
			txt = res + txt;
		}

		return txt;
	}

	/// <summary>
	/// Builds an HTML diagnostic block: push token, app directory, download folders 0 to 3 with
	/// whether they exist, the Icons ".nomedia" marker outside iOS, and the stored files with their
	/// sizes. Each lookup has its own try, so a failure shows its message in place of the value.
	/// </summary>
	private string GetInfo()
	{
		ITelroRel telroRel = DependencyService.Get<ITelroRel>();
		string pushtoken;
		try
		{
			pushtoken = telroRel == null ? "NULL" : Common.Read("pushtoken.txt");
		}
		catch (Exception ex)
		{
			pushtoken = ex.Message;
		}
		string local;
		try
		{
			local = telroRel == null ? "NULL" : telroRel.GetDownloadPath("Dateien", 0);
		}
		catch (Exception ex)
		{
			local = ex.Message;
		}
		string ext;
		try
		{
			ext = telroRel == null ? "NULL" : telroRel.GetDownloadPath("Dateien", 1);
		}
		catch (Exception ex)
		{
			ext = ex.Message;
		}
		string ext2;
		try
		{
			ext2 = telroRel == null ? "NULL" : telroRel.GetDownloadPath("Dateien", 2);
		}
		catch (Exception ex)
		{
			ext2 = ex.Message;
		}
		string ext3;
		try
		{
			ext3 = telroRel == null ? "NULL" : telroRel.GetDownloadPath("Dateien", 3);
		}
		catch (Exception ex)
		{
			ext3 = ex.Message;
		}

		var back = "<B>Push-Token:</B><BR>" + pushtoken + "<BR>";

		back += "<BR>";
		back += "<B>App-Verzeichnis:</B><BR>";
		back += Common.ConfigPath + " (" + (Directory.Exists(Common.ConfigPath) ? "existiert" : "existiert nicht") + ")<BR>";

		back += "<BR>";
		back += "<B>Download-Verzeichnis:</B><BR>";
		back += local + " (" + (Directory.Exists(local) ? "existiert" : "existiert nicht") + ")<BR>";
		try
		{
			if (!Common.iOS)
			{
				var nomediaIconsFileName = System.IO.Path.Combine(telroRel.GetDownloadPath("Icons", 0), ".nomedia");
				back += nomediaIconsFileName + " (" + (Common.Exists(nomediaIconsFileName) ? "existiert" : "existiert nicht") + ")<BR>";
			}


			back += "<BR>";
			if (ext != "")
				back += "#1 " + ext + " (" + (Directory.Exists(ext) ? "existiert" : "existiert nicht") + ")<BR>";
			if (ext2 != "")
				back += "#2 " + ext2 + " (" + (Directory.Exists(ext2) ? "existiert" : "existiert nicht") + ")<BR>";
			if (ext3 != "")
				back += "#3 " + ext3 + " (" + (Directory.Exists(ext3) ? "existiert" : "existiert nicht") + ")<BR>";

			back += "<BR>";
			back += "<B>Offline-Dateien:</B> " + Common.ConfigPath + " (" + (Directory.Exists(Common.ConfigPath) ? "existiert" : "existiert nicht") + ")<BR>";
			var di = new DirectoryInfo(Common.ConfigPath);
			foreach (FileInfo fi in di.GetFiles())
			{
				back += fi.Name + " (" + fi.Length + ")<BR>";
			}
		}
		catch (Exception ex)
		{
			back += ex.Message;
		}

		return back;
	}

	/// <summary>
	/// Returns null to hide a control, "" to show it, or text to append to its caption. "#ifgeo"
	/// and "#ifnotgeo" depend on whether Common.geopos holds a comma pair. A DIAL: action is shown
	/// only when the selection has a non-empty number at that index, and that number is the
	/// returned text.
	/// </summary>
	private string IsActionVisible(ControlItem ctl)
	{
		if (ctl.status == "#ifgeo" || ctl.status == "#ifnotgeo")
		{
			var gps = Common.geopos != null && Common.geopos.Contains(",");
			if (!(ctl.status == "#ifgeo" ? gps : !gps))
				return null;
			return "";
		}

		if (ctl.action != null && ctl.action.StartsWith("DIAL:"))
		{
			if (this.Auswahl == null || string.IsNullOrEmpty(this.Auswahl.dial))
				return null;
			var numbers = this.Auswahl.dial.Split('~');
			var pos = Convert.ToInt32(ctl.action.Substring("DIAL:".Length));
			if (numbers.Length <= pos || string.IsNullOrEmpty(numbers[pos]))
				return null;
			return numbers[pos];
		}

		// Any other status shows the control only if some '|'-separated part of the selection's
		// status occurs within ctl.status. Status "B|C" against "A,B" shows it; an empty part
		// matches any status.
		if (!string.IsNullOrEmpty(ctl.status) && this.Auswahl != null && this.Auswahl.status != null)
		{
			var statuse = this.Auswahl.status.Split('|');
			bool visible = false;
			foreach (var status in statuse)
				visible = visible || ctl.status.Contains(status);
			if (!visible)
				return null;
		}
		return "";
	}

	private void AddToolbarItems(List<ControlItem> list, ToolbarItemOrder order)
	{
		if (list == null) return;
        foreach (ControlItem ctl in list)
        {
            string s = this.IsActionVisible(ctl);
            if (s != null)
            {
                if (s != "")
                {
                    s = ": " + s;
                }
                ToolbarItem ti = new ToolbarItem { Text = ctl.caption + s };
                ti.Order = order;
                // iOS toolbar items use a Command; other platforms use Clicked. A visible number
                // is appended to the text as ": number".
                if (!Common.iOS)
                {
                    ti.Clicked += (object _sender, EventArgs _e) => { this.ButtonClick(ctl); };
                }
                else
                {
                    ti.Command = new Command((object sender) => { this.ButtonClick(ctl); });
                }
                this.Page.ToolbarItems.Add(ti);
            }
        }
    }

	/// <summary>
	/// Shows or hides the current indicator and disables the direct Button children of the current
	/// layout while busy; buttons nested in grids are not affected.
	/// </summary>
	private void ShowWaiting(bool show)
	{
		if (this.waiting != null)
		{
			this.waiting.IsVisible = show;
			this.waiting.IsRunning = show;
		}

		if (this.stackLayout != null)
		{
			foreach (var control in this.stackLayout.Children)
			{
				if (control is Button)
				{
					(control as Button).IsEnabled = !show;
				}
			}
		}
	}

    private WebView GetWebView()
    {
        var view = new WebView
        {
            BackgroundColor = AppColors.Back,
            WidthRequest = 1000,
            HeightRequest = 1000
        };
        return view;
    }

	/// <summary>
	/// Wraps content in a body styled with the app colours. ToHex gives "#AARRGGBB", and dropping
	/// three characters leaves RRGGBB for CSS.
	/// </summary>
	private string FormatHtml(string html)
    {
        string style = Common.iOS ? "font-family:Arial;font-size:24pt;" : "font-size:12pt;";
        style += "background-color:#" + AppColors.Back.ToHex().Substring(3) + ";";
		style += "color:#" + AppColors.Text.ToHex().Substring(3) + ";";
        return "<HTML><BODY style=\"" + style + "\">" + html + "</BODY></HTML>";
	}
}
}
