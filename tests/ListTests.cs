/*
 * Tests list-style pages of the app end to end. Each test logs in a Phone session, drives it with
 * text commands such as menu, tap and type, and asserts on the text that comes back or is awaited.
 * Phone.Change rewrites a server data file by replacing text. It is applied before login through
 * serverData, or during a session on p.ServerData, so a test can shape the server's replies. Each
 * session is disposed by a using statement.
 */
using Xunit;

namespace TelroRel.Tests
{
    public class ListTests
    {
        [Fact]
        public void ListRowsSwipeSearchReloadAndRowAction()
        {
            using var p = Phone.LoggedIn();
            // Each row ends with a badge count in the same · [n] form that menu entries use.
            var s = p.Menu("Kontakte", "Lena Vogel");
            Assert.Contains("Dr. Eva Berger · Praxis Nord, Allgemeinmedizin · [2]", s);
            p.WaitForOutput("App-Symbol: Zähler 3");
            // Swiping a row marks it with a ★ prefix, and the search that follows offers
            // Markierung entfernen.
            p.Do("tap Wischen", "★ Dr. Eva Berger");
            Assert.DoesNotContain("Lena Vogel", p.Do("type Suchbegriff praxis", "Markierung entfernen", "Anna Neumann"));
            // Reloading from the toolbar clears the praxis filter, so Lena Vogel is listed again.
            p.Do("tap Symbolleiste: Neu laden", "Lena Vogel");
            p.Do("tap Anna Neumann", "=== Anna Neumann ===", "Knopf: Deaktivieren");
            // After the inactive notice, deactivating a contact returns to the Kontakte list.
            p.Do("tap Deaktivieren", "Anna Neumann ist jetzt inaktiv", "=== Kontakte ===");
        }

        [Fact]
        public void MapWithFixedPinAndPinsWhoseInfoWindowOpensPage()
        {
            using var p = Phone.LoggedIn();
            var s = p.Menu("Karte", "Pin [pingreen] Labor");
            // The map's centre and its 60 km radius are checked along with pins of different
            // colours, before a pin is tapped.
            Assert.Contains("Karte: Mitte 51.3397,12.3731, 60 km", s);
            Assert.Contains("Pin [pinwine] Zentrale", s);
            p.Do("tap Praxis Nord", "=== Praxis Nord ===", "Nordstraße 1", "Position: 51.3540,12.3731");
        }

        [Fact]
        public void CarouselOfAlbumsOpensPicturePages()
        {
            using var p = Phone.LoggedIn();
            p.Menu("Galerie", "Karussell:", "Sommerfest · 3 Bilder");
            // An album opens on picture 1 of 3, and Seite 3 jumps straight to the last picture.
            p.Do("tap Sommerfest", "=== Sommerfest ===", "Bild 1 / 3", "Bildergalerie/foto1.jpg", "Begrüßung der Gäste Fotos vom Sommerfest");
            p.Do("tap Seite 3", "Bild 3 / 3", "Bildergalerie/foto3.jpg");
        }

        [Fact]
        public void TabAndAutotabPages()
        {
            // An Archiv entry is appended to the layout after refreshaufgaben, and the next
            // assertion checks that it does not appear as a tab on Übersicht.
            using var p = Phone.LoggedIn(serverData: Phone.Change("layout.json", "\"refreshaufgaben\"}]", "\"refreshaufgaben\"},{\"caption\":\"Archiv\",\"action\":\"archiv\"}]"));
            Assert.DoesNotContain("Reiter: Archiv", p.Menu("Übersicht", "Reiter: News (2) [gewählt]", "Wartung am Samstag"));
            p.Do("tap Reiter: Aufgaben", "Reiter: Aufgaben (2) [gewählt]", "Rezept abholen");
            // The autotab page gives each account its own tab with a count in brackets, and Labor
            // gets no tab.
            var s = p.Menu("Konten {", "Reiter: Praxis Nord (1) [gewählt]", "Konto Nr. 7", "Neue Sprechzeiten");
            Assert.DoesNotContain("Reiter: Labor", s);
            p.Do("tap Reiter: Praxis Süd", "Konto Nr. 8", "Umzug");
        }

        [Fact]
        public void BadgesInMenuStartEntryAndAppIcon()
        {
            using var p = Phone.LoggedIn();
            Assert.Contains("News · [2]", p.Do("menu", "Chat · [4]", "Aufgaben · [2]"));
            p.Do("tap Aufgaben", "Rezept abholen");
            // After the Aufgaben page is opened, the app icon count is expected to read 2.
            p.WaitForOutput("App-Symbol: Zähler 2");
            p.Menu("Info {", "Knopf: Badge 3");
            p.Send("tap Badge 3");
            p.WaitForOutput("App-Symbol: Zähler 3");
            p.Send("tap Badge löschen");
            p.WaitForOutput("App-Symbol: Zähler 0");
            // Kontakte (badgesum) sets the start entry; unlike a refresh... page it asks for no menu
            // badges, whose reply would reset that entry.
            p.Menu("Kontakte {", "Dr. Eva Berger");
            p.Do("menu", "Start · [3]");
        }

        [Fact]
        public void TaskReplyErrorWithActionClosesAndInfoReplacesList()
        {
            using var p = Phone.LoggedIn();
            p.Menu("Aufgaben", "Termin bestätigen");
            p.Do("tap Rezept abholen", "Aufgabe öffnen?");
            p.Do("tap Ja", "=== Rezept abholen ===", "Knopf: Erledigt");
            // The task is marked done on the server while its page is open, so the later Erledigt
            // request gets an error reply that closes the page and shows the empty list.
            Phone.Change("aufgaben.json", "\"erledigt\":false", "\"erledigt\":true")(p.ServerData);
            p.Do("tap Erledigt", "Als erledigt markieren?");
            p.Do("tap Ja", "Aufgabe ist bereits erledigt", "=== Aufgaben ===", "Text: Keine offenen Aufgaben");
        }

        [Fact]
        public void SearchFallsBackToStoredList()
        {
            using var p = Phone.LoggedIn();
            p.Menu("Kontakte", "Lena Vogel");
            p.Do("tap Wischen", "★ Dr. Eva Berger");
            Assert.DoesNotContain("Lena Vogel", p.Do("type Suchbegriff nord", "Markierung entfernen"));
            p.Do("tap Offline suchen", "· Dr. Eva Berger", "Wischen: Markieren");
            // With the server stopped, the next search has to come from the list kept by Offline
            // suchen, and no dialog may appear.
            p.StopServer();
            var s = p.Do("type Suchbegriff labor", "Suchbegriff): labor", "Max Hoffmann");
            Assert.DoesNotContain("Dr. Eva Berger", s);
            Assert.DoesNotContain("Dialog", s);
        }

        [Fact]
        public void AutotabKeepsAccountsByModule()
        {
            // Three users are compared: the default user with module X gets only Praxis Nord, ben
            // gets a list without tabs, and clara has no connected system.
            using (var p = Phone.LoggedIn())
                Assert.DoesNotContain("Praxis Süd", p.Menu("Konten mit Modul X", "Reiter: Praxis Nord (1) [gewählt]", "Konto Nr. 7"));
            using (var p = Phone.LoggedIn("ben"))
                Assert.DoesNotContain("Reiter:", p.Menu("Konten {", "=== Konten ===", "Konto Nr. 7", "Urlaub"));
            using (var p = Phone.LoggedIn("clara"))
                p.Menu("Konten {", "Sie sind mit keinem TelroRel-System verbunden");
        }
    }
}
