/*
 * Builds the root flyout shell and turns layout page descriptions into Xamarin.Forms pages. The
 * constructor loads the stored token and config and creates the menu page. It then routes menu
 * selections through MenuClick, which looks up a layout page and hands it to OpenPage. OpenPage
 * and CreatePage pick a page kind from the item's type: a single content page, a carousel, tabs
 * built from other layout pages, or autotab tabs with one tab per account returned by the
 * webservice. State is shared through App.token, App.layout, App.status and files in
 * Common.ConfigPath. Logout clears the token and the cache before reloading the layout and the
 * start page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Plugin.Badge;
using Xamarin.Forms;

namespace TelroRel
{
    public class MainPage : FlyoutPage
    {
        /// <summary>
        /// Set in the constructor; CreatePage reads tab badges from it through
        /// mainPage.menuPage.GetBadge.
        /// </summary>
        public MenuPage menuPage;
        /// <summary>
        /// Parsed from config.txt; ShowStart takes its StartPage entry when the layout names no
        /// start page.
        /// </summary>
        public Ini configuration;

        public MainPage()
        {
            try
            {
                App.masterMainPage = this;
                // An empty token means logged out: ShowStart then opens the login page, and
                // MenuPage shows only items marked extern.
                App.token = Common.Read("token.txt");
                configuration = new Ini(Common.Read("config.txt"));
                Common.SetStdColors();
                // An empty placeholder detail that stays until the layout arrives and ShowStart
                // replaces it.
                Detail = CreateNavigationPage(new ContentPage());
                // The menu page gets this instance so its layout callbacks can call ShowStart,
                // RefreshLayout and DisplayAlert on it.
                Flyout = menuPage=new MenuPage(this);

                // Captured by the handler below to remember the previously highlighted item, so
                // its color can be reset on the next selection.
                MenuItem selected=null;
                menuPage.ListView.ItemSelected += (sender, e) =>
                {
                    if (selected != null)
                        selected.selectedcolor = AppColors.MenuBack;
                    selected = e.SelectedItem as MenuItem;
                    // Actions "-" and "#" do not navigate; for them the highlight is reset and the
                    // list selection is cleared so the same row can fire again. Clearing
                    // SelectedItem re-enters this handler with a null item, which only sets
                    // selected to null.
                    if (selected != null && selected.action!="-" && selected.action!="#")
                    {
                        selected.selectedcolor = AppColors.MenuTextSelected;
                        MenuClick(selected);
                    }
                    else
                    {
                        if (selected != null)
                        {
                            selected.selectedcolor = AppColors.MenuBack;
                            menuPage.ListView.SelectedItem = null;
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                // Construction errors are shown with their stack trace and also reported to the
                // webservice with the "exeption:" prefix used by the other catch blocks.
                DisplayAlert("Fehler",ex.Message+"\r\n"+ex.StackTrace,"OK");
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// An action of the form page-id is split at its first hyphen: "detail-42" opens layout
        /// page "detail" with a ListItem whose id is "42", and "a-b-c" gives page "a" with id
        /// "b-c". Without a hyphen, no ListItem is passed.
        /// </summary>
        public void MenuClick(MenuItem item)
        {
            if (item != null)
            {
                if (item.action == "#exit")
                    Exit();
                else if (item.action == "#logout")
                {
                    Logout();
                    // Closes the flyout once logout has rebuilt the menu and start page.
                    IsPresented = false;
                }
                else
                {
                    ListItem auswahl = null;
                    string seite = item.action;
                    if (seite.Contains("-"))
                    {
                        auswahl = new ListItem();
                        int pos = seite.IndexOf("-");
                        auswahl.id = seite.Substring(pos + 1);
                        seite = seite.Substring(0, pos);
                    }

                    PageItem page = Common.GetPage(seite);
                    if (page != null)
                    {
                        OpenPage(page, auswahl);
                        IsPresented = false;
                    }
                    else
                        DisplayAlert("Fehler", "Layout " + seite + " nicht gefunden", "OK");
                }
            }
        }

        /// <summary>
        /// Every detail page is wrapped this way, so the navigation bar takes its background and
        /// title colors from AppColors when it is created.
        /// </summary>
        public NavigationPage CreateNavigationPage(Page page)
        {
            NavigationPage np = new NavigationPage(page);
            np.BackgroundColor = AppColors.Back;
            np.BarBackgroundColor = AppColors.TitleBack;
            np.BarTextColor = AppColors.TitleText;
            return np;
        }

        /// <summary>
        /// Static so the static CreatePage can build tabbed pages; the bar uses BarBack and BarText
        /// rather than the title colors.
        /// </summary>
        public static TabbedPage CreateTabbedPage(string caption)
        {
            TabbedPage tp = new TabbedPage { Title = caption };
            tp.BackgroundColor = AppColors.Back;
            tp.BarBackgroundColor = AppColors.BarBack;
            tp.BarTextColor = AppColors.BarText;
            return tp;
        }

        public void RefreshLayout()
        {
            // Refetches the layout; on success its callback rebuilds the menu and calls ShowStart,
            // so the detail page is replaced as well.
            menuPage.LoadLayout(this);
        }

        public void Exit()
        {
            ITelroRel nativeio = DependencyService.Get<ITelroRel>();
            if (nativeio != null)
                nativeio.Exit();
        }

        /// <summary>
        /// The order matters: with the token cleared in memory and in token.txt, the reloaded
        /// layout shows only extern menu items and ShowStart opens the login page. Cached files are
        /// removed and the app badge is cleared in between.
        /// </summary>
        public void Logout()
        {
            Common.CallWebservice("logout");
            App.token = "";
            Common.Write("token.txt",App.token);
            CacheLoeschen();
            CrossBadge.Current.ClearBadge();
            RefreshLayout();
            ShowStart();
        }

        /// <summary>
        /// Only top-level files of Common.ConfigPath are removed; subdirectories are left as they
        /// are.
        /// </summary>
        public void CacheLoeschen()
        {
            //Cache löschen
            DirectoryInfo dir = new DirectoryInfo(Common.ConfigPath);
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo fi in files)
            {
                //Token bleibt bestehen, alle anderen Dateien werden gelöscht
                if (fi.Name != "token.txt")
                    fi.Delete();
            }
        }

        /// <summary>
        /// Page choice: an empty token always gives "login". Otherwise the layout's "start" setting
        /// is used, then the StartPage entry of config.txt, and finally "start".
        /// </summary>
        public void ShowStart()
        {
            //Startseite aus dem Layout ermitteln
            string seite=App.layout.GetConfig("start");
            if (App.token == "")
                seite = "login";
            else
                if (seite == null)
                    seite = configuration.Get("StartPage", "start");
            PageItem page=Common.GetPage(seite);

            //wenn gefunden, dann die Seite als Detail anzeigen
            if (page != null)
            {
                OpenPage(page, null);
            }
            else
                DisplayAlert("Fehler", "Start-Layout '" + seite + "' nicht gefunden", "OK");
        }

        /// <summary>
        /// Autotab pages need the account list first, so they are built inside the getaccounts
        /// callback, and the method returns without setting Detail itself. All other pages are
        /// built immediately.
        /// </summary>
        public void OpenPage(PageItem pageitm, ListItem auswahl)
        {
            if (!string.IsNullOrEmpty(pageitm.type) && pageitm.type.StartsWith("autotab"))
            {
                Common.CallWebservice("getaccounts", (string result) =>
                {
                    //auf gültige Module prüfen
                    List<ListItem> accountlist = JsonConvert.DeserializeObject<List<ListItem>>(result);
                    Dictionary<long, string> accounts = new Dictionary<long, string>();
                    // Counts every returned account before filtering; CreatePage uses a count of 1
                    // to show a plain page instead of tabs.
                    int accountcount = accountlist.Count;
                    foreach (ListItem account in accountlist)
                    {
                        // An account with empty modules always passes. Type exactly "autotab"
                        // takes accounts whose modules lack "E". A longer type takes accounts
                        // whose modules contain the suffix after "autotab", so "autotabPB" keeps
                        // an account with modules "XPB". A duplicate id makes Dictionary.Add
                        // throw.
                        if (string.IsNullOrEmpty(account.modules) || (pageitm.type.Length==7 && !account.modules.Contains("E")) || (pageitm.type.Length > 7 && account.modules.Contains(pageitm.type.Substring(7))))
                            accounts.Add(Convert.ToInt32(account.id), account.caption);
                    }
                    if (accounts.Count==0)
                    {
                        DisplayAlert("Hinweis", "Sie sind mit keinem TelroRel-System verbunden", "OK");
                        return;
                    }
                    // accountid is 0 here, so CreatePage shows tabs unless exactly one account was
                    // returned in total.
                    Detail = CreateNavigationPage(CreatePage(pageitm, this,null,null,accounts,0,accountcount));
                }, null, true);
                return;
            }
            Detail = CreateNavigationPage(CreatePage(pageitm, this, null, auswahl));
        }

        /// <summary>
        /// Dispatches on item.type and recurses for tab children. Any exception is reported to the
        /// webservice and gives null, so callers must expect a missing page.
        /// </summary>
        public static Page CreatePage(PageItem item, MainPage mainPage, LayoutPage parentPage=null, ListItem auswahl=null, Dictionary<long,string> accounts=null, long accountid=0,int accountcount=0)
        {
            try
            {
                Page page = null;
                if (string.IsNullOrEmpty(item.type) || item.type.StartsWith("badge") || item.type=="scrollview" || item.type=="refreshview" || ((item.type.StartsWith("autotab") && accountcount==1) || (item.type.StartsWith("autotab") && accountid!=0)))
                {
                    //Normale Page mit 1 Control. Beim Beenden der Page werden die Controls wieder zerstört
                    ContentPage cpage = new ContentPage();
                    // For a single-account autotab, the loop leaves accountid at the last key of
                    // accounts. That is the only key, since OpenPage stops when no account passes
                    // its filter.
                    if (accountid == 0)
                        if (item.type != null && item.type.StartsWith("autotab"))
                            foreach (KeyValuePair<long, string> acc in accounts)
                                accountid = acc.Key;

                    // Caption placeholders are filled from the selected item by Replace.
                    if (item.caption != null)
                        cpage.Title = Replace(item.caption, auswahl);
                    //Inhalt der Seite erstellen (berücksichtigt verschiedene Verschachtelungen)
                    new LayoutPage(cpage, item, mainPage, parentPage, auswahl, accountid);
                    page = cpage;
                }
                else if (item.type == "carousel")
                {
                    CarouselPage carouselPage = new CarouselPage();
                    if (item.caption != null)
                        carouselPage.Title = Replace(item.caption, auswahl);
                    //Inhalt der Seite erstellen (berücksichtigt verschiedene Verschachtelungen)
                    new LayoutPage(carouselPage, item, mainPage, parentPage, auswahl, accountid);
                    page = carouselPage;
                }
                else
                if (item.type == "tab")
                {
                    //interne Seite im TabbedPage anzeigen
                    TabbedPage tabPage = CreateTabbedPage(item.caption);
                    // Each control of a "tab" item names another layout page that is built as its
                    // own tab; the badge key is that page name. A page that can't be built gets no tab.
                    foreach (ControlItem control in item.controls)
                    {
                        PageItem item2 = Common.GetPage(control.action);
                        // Children get parentPage and auswahl but no accounts; a failed child
                        // build is reported by that inner call before it returns null.
                        Page page2 = CreatePage(item2, mainPage, parentPage, auswahl);
                        if (page2 == null)
                            continue;
                        page2.Title = control.caption;
                        if (Common.iOS)
                            page2.IconImageSource = string.IsNullOrEmpty(item2.icon) ? "settings25.png" : (FileImageSource)item2.icon;
                        TabBadge.SetBadgeText(page2, mainPage.menuPage.GetBadge(control.action));
                        TabBadge.SetBadgeColor(page2, AppColors.BadgeTabColor);
                        TabBadge.SetBadgeTextColor(page2, AppColors.BadgeTextColor);
                        tabPage.Children.Add(page2);
                    }
                    page = tabPage;
                }
                else
                if (item.type.StartsWith("autotab"))
                {
                    //interne Seite im TabbedPage anzeigen
                    TabbedPage tabPage = CreateTabbedPage(item.caption);
                    if (accounts != null)
                    {
                        foreach (KeyValuePair<long, string> account in accounts)
                        {
                            // Each tab rebuilds the same layout page with a concrete account id,
                            // which sends the recursive call into the single content page branch.
                            PageItem item2 = Common.GetPage(item.name);
                            Page page2 = CreatePage(item2, mainPage, parentPage, auswahl, accounts, account.Key);
                            page2.Title = account.Value;
                            if (Common.iOS)
                                page2.IconImageSource=string.IsNullOrEmpty(item2.icon)?"settings25.png":(FileImageSource)item2.icon;
                            // Tab badge keys join page name and account id: page "inbox" with
                            // account 17 gives "inbox17".
                            TabBadge.SetBadgeText(page2, mainPage.menuPage.GetBadge(item.name+account.Key.ToString()));
                            TabBadge.SetBadgeColor(page2, AppColors.BadgeTabColor);
                            TabBadge.SetBadgeTextColor(page2, AppColors.BadgeTextColor);
                            tabPage.Children.Add(page2);
                        }
                    }
                    page = tabPage;
                }
                return page;
            }
            catch (Exception ex)
            {
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                return null;
            }
        }


        /// <summary>
        /// Fills #...# placeholders from the selected item; a missing item or empty field becomes
        /// "". So "Ticket #ID#" with id "42" gives "Ticket 42", and without a selection "Ticket ".
        /// #TOKEN# takes App.token.
        /// </summary>
        public static string Replace(string txt, ListItem auswahl)
        {
            if (txt == null) return "";

            txt = txt.Replace("#ID#", auswahl == null || string.IsNullOrEmpty(auswahl.id) ? "" : auswahl.id);
            txt = txt.Replace("#CAPTION#", auswahl == null || string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption);
            txt = txt.Replace("#DETAILS#", auswahl == null || string.IsNullOrEmpty(auswahl.details) ? "" : auswahl.details);
            txt = txt.Replace("#HTML#", auswahl == null || string.IsNullOrEmpty(auswahl.html) ? "" : auswahl.html);
            txt = txt.Replace("#LINK#", auswahl == null || string.IsNullOrEmpty(auswahl.link) ? "" : auswahl.link);
            txt = txt.Replace("#DEBUGSTATUS#", auswahl == null || string.IsNullOrEmpty(auswahl.status) ? "" : auswahl.status);
            txt = txt.Replace("#EXTRA1#", auswahl == null || string.IsNullOrEmpty(auswahl.extra1) ? "" : auswahl.extra1);
            txt = txt.Replace("#EXTRA2#", auswahl == null || string.IsNullOrEmpty(auswahl.extra2) ? "" : auswahl.extra2);
            txt = txt.Replace("#EXTRA3#", auswahl == null || string.IsNullOrEmpty(auswahl.extra3) ? "" : auswahl.extra3);
            txt = txt.Replace("#EXTRA4#", auswahl == null || string.IsNullOrEmpty(auswahl.extra4) ? "" : auswahl.extra4);
            txt = txt.Replace("#EXTRA5#", auswahl == null || string.IsNullOrEmpty(auswahl.extra5) ? "" : auswahl.extra5);
            txt = txt.Replace("#TOKEN#", App.token);
            // The native service is asked only when #STATUS# is present; the replacement is
            // App.status, a space and the app version, such as "offline " followed by the version.
            if (txt.Contains("#STATUS#"))
            {
                ITelroRel nativeio = DependencyService.Get<ITelroRel>();
                txt = txt.Replace("#STATUS#", App.status + " " + nativeio.GetAppVersion());
            }         

            return txt;
        }

    }
}
