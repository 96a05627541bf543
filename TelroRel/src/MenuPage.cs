/*
 * Builds the flyout menu and keeps it in step with the webservice. The constructor sets up the
 * list, loads the layout and starts a two-minute timer that reports position changes. LoadLayout
 * fetches the layout JSON with the push token and caches it in layout.txt, falling back to that
 * cache when the server answers with an error or the call fails. BuildMainMenu stores the layout
 * in App.layout, rebuilds colors and the visible item list, refreshes badges and shows the start
 * page. The badges dictionary feeds both menu items and MainPage's tab badges through GetBadge.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace TelroRel
{
    public class MenuPage : ContentPage
    {
        ListView listView;
        /// <summary>
        /// Holds only the items visible for the current login state; stays null until BuildMainMenu
        /// runs, and RefreshBadges and SetStartBadge iterate it.
        /// </summary>
        List<MenuItem> menu=null;

        public ListView ListView
        {
            get { return listView; }
        }

        /// <summary>
        /// Badge counts as strings, keyed by menu action or layout page name, with the account id
        /// appended for autotab tabs; null until a successful refreshbadges reply.
        /// </summary>
        public Dictionary<string,string> badges;

        public MenuPage(MainPage mainPage)
        {
            try
            {
                listView = new ListView();
                listView.SeparatorVisibility = SeparatorVisibility.None;
                listView.Margin = new Thickness(0);
                listView.HasUnevenRows = true;
                listView.ItemTemplate = new MenuTemplateSelector();

                Title = "Menü";
                BackgroundColor = AppColors.MenuBack;
                if (Common.iOS)
                    IconImageSource = "hamburger.png";
                

                var layout = new StackLayout();
                layout.Children.Add(listView);
                Content = layout;

                LoadLayout(mainPage);
                MainRefresh();

                // Returning true keeps the timer repeating every two minutes.
                Device.StartTimer(TimeSpan.FromMinutes(2), () =>
                {
                    MainRefresh();
                    return true;
                });
            }
            catch (Exception ex)
            {
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                ITelroRel nativeio = DependencyService.Get<ITelroRel>();
                if (nativeio != null)
                    nativeio.Alert("Fehler", ex.Message);
            }
        }

        public void LoadLayout(MainPage mainPage)
        {
                ITelroRel nativeio = DependencyService.Get<ITelroRel>();
                string token = "";

            // Without a registered native implementation, the menu request is sent with an empty
            // push token.
            if (nativeio != null)
                token = nativeio.InitToken();
            Common.CallWebservice("menu&pushtoken=" + token, (string result) =>
                {
                    // Format "ERROR:message|ACTION:x". Any non-empty action logs the user out and
                    // reloads the layout. Without an action, the cached layout is kept and shown.
                    if (result.StartsWith("ERROR:"))
                    {
                        string fehler=result.Substring(6);
                        string action="";
                        if (fehler.Contains("|ACTION:"))
                        {
                            // "ERROR:Session expired|ACTION:logout" gives fehler "Session expired"
                            // and action "logout"; 8 is the length of "|ACTION:".
                            action = fehler.Substring(fehler.IndexOf("|ACTION:") + 8);
                            fehler = fehler.Substring(0, fehler.IndexOf("|ACTION:"));
                        }
                        mainPage.DisplayAlert("Fehler", fehler, "OK");

                        if (action!="")
                        {
                            App.token = "";
                            Common.Write("token.txt", App.token);
                            // RefreshLayout runs LoadLayout again, now with no token.
                            mainPage.RefreshLayout();
                            return;
                        }
                        result = Common.Read("layout.txt");
                        if (result == "")
                            return;
                    }
                    else
                        Common.Write("layout.txt", result);
                    BuildMainMenu(mainPage, result, true);
                },
                (string result) =>
                {
                    string json = Common.Read("layout.txt");
                    if (!string.IsNullOrEmpty(json))
                        BuildMainMenu(mainPage, json, false);
                    else
                    {
                        mainPage.Detail = new ContentPage
                        {
                            Content = new StackLayout
                            {
                                Children ={
                                new Image{
                                    Source="logo.png",Margin=new Thickness(30)
                                },
                                new Label {
                                    Text=result,
                                    Margin=new Thickness(30)
                                }
                            }
                            }
                        };
                    }
                }
                );
        }

        void MainRefresh()
        {
               Common.GetGeoPos((string result) =>
                {
                    // Common.geopos is updated even when logged out, so after a later login an
                    // unchanged position is not sent until it changes.
                    if (Common.geopos == null || Common.geopos != result)
                    {
                        Common.geopos = result;
                        if (!string.IsNullOrEmpty(App.token))
                            Common.CallWebservice("geopos&pos=" + Common.geopos);
                    }
                });
        }

        void BuildMainMenu(MainPage mainPage,string json,bool online)
        {
            try
            {
                //Menü anzeigen
                App.layout = JsonConvert.DeserializeObject<Layout>(json);
                menu = new List<MenuItem>();
                // Colors are reset first so values from a previous layout do not carry over;
                // layout keys are lowercased before they are added.
                AppColors.Reset();
                if (App.layout.colors != null)
                {
                    foreach (KeyValItem item in App.layout.colors)
                    {
                        AppColors.Add(item.key.ToLower(), Color.FromHex(item.val));
                    }
                }
                foreach (MenuItem item in App.layout.menu)
                {
                    if (MenuSichtbar(item.sichtbar))
                    {
                        // Each kept item starts with the unselected color.
                        item.selectedcolor = AppColors.MenuBack;
                        menu.Add(item);
                    }
                }
                listView.ItemsSource = menu;
                listView.SelectedItem = null;
                ListView.BackgroundColor=AppColors.MenuBack;                

                // Read by the #STATUS# placeholder in MainPage.Replace.
                App.status = online ? "online" : "offline";
                RefreshBadges();
                mainPage.ShowStart();
            }
            catch (Exception ex)
            {
                Common.CallWebservice("exeption:" + ex.Message + "\r\n" + ex.StackTrace);
                ITelroRel nativeio = DependencyService.Get<ITelroRel>();
                if (nativeio != null)
                    nativeio.Alert("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Empty visibility always shows the item. Otherwise logged-out users see only "extern"
        /// items and logged-in users only "intern" ones, so any other value hides the item.
        /// </summary>
        bool MenuSichtbar(string sichtbar)
        {
            if (string.IsNullOrEmpty(sichtbar))
                return true;
            if (App.token=="")
                return (sichtbar=="extern");
            else
                return (sichtbar=="intern");
        }

        /// <summary>
        /// Returns "" when there are no badges, the key is unknown or the count is "0", so zero
        /// counts show no badge.
        /// </summary>
        public string GetBadge(string key)
        {
            if (badges == null) return "";
            if (!badges.ContainsKey(key)) return "";
            if (badges[key] == "0") return "";
            return badges[key];
        }

        public void RefreshBadges()
        {
            Common.CallWebservice("refreshbadges", (string result) =>
            {
                // An error reply holds no badges; the shown ones stay.
                if (result.StartsWith("ERROR:"))
                    return;
                badges = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                // Only the visible items are updated, each by its action.
                foreach (MenuItem item in menu)
                    item.badge = GetBadge(item.action);
                //Doppelter Zuweisung notwendig!
                listView.ItemsSource = null;
                listView.ItemsSource = menu;
            });
        }

        /// <summary>
        /// Sets the badge of every item with action "start" locally, and 0 clears it. The badges
        /// dictionary is not touched, so the next RefreshBadges overwrites this value.
        /// </summary>
        public void SetStartBadge(int badge)
        {
            foreach (MenuItem item in menu)
                if (item.action == "start")
                    item.badge = badge == 0 ? "" : badge.ToString();
                        
            //Doppelter Zuweisung notwendig!
            listView.ItemsSource = null;
            listView.ItemsSource = menu;
        }
    }
}
