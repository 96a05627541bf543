/*
 * Drives the whole app through the Phone harness. Each test starts a fresh server process with its
 * own copy of the data, plus a device process pointed at it. It then types commands into the
 * device and waits for screens, raw device output or data files to show the expected text. The
 * tests cover the login page and menu, login and logout with their stored tokens, and menu
 * navigation. They also cover configuration and cache, page actions, and how webservice errors,
 * offline starts and revoked tokens are handled. Test parallelization is disabled for the
 * assembly, so each test owns its processes and temporary folders until disposal.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace TelroRel.Tests
{
    public class AppTests
    {
        [Fact]
        public void StartBuildsMenuAndColoursAndShowsLoginPage()
        {
            // A fresh phone starts logged out, so the first screen must show both the login
            // heading and the user field.
            using var p = new Phone();
            p.WaitFor("=== Anmeldung ===", "Eingabe (Benutzer)");
            // Do resets the screen counter before sending, so the returned text is a screen
            // printed after the menu command. Before login the menu has a coloured Anmelden entry
            // with the logo and no Kontakte entry.
            var s = p.Do("menu", "--- Menü ---");
            Assert.Contains("(Bild logo.png) · Anmelden {#FFECEFF1}", s);
            Assert.DoesNotContain("Kontakte", s);
        }

        [Fact]
        public void LoginKeepsTokenAndRebuildsMenu()
        {
            using var p = new Phone();
            // A wrong password comes first, and the alert must appear before the correct password
            // is tried in the same form.
            p.Login("anna", "falsch");
            p.WaitFor("Benutzer oder Passwort falsch");
            // OK returns to the login page. Only the password is retyped, so a successful login
            // here shows that the typed user name was kept.
            p.Do("tap OK", "Knopf: Anmelden");
            p.Send("type Passwort anna123");
            p.Do("enter Passwort", "=== Hallo Anna Maier ===");
            // The device stores a 32-character token, and the server's user record must list
            // exactly that token as its only entry.
            var token = p.PhoneFile("files/token.txt");
            Assert.Equal(32, token.Length);
            Assert.Contains("\"tokens\":[\"" + token + "\"]", p.ServerFile("users.json"));
            // After login the menu is rebuilt and now offers Kontakte.
            Assert.Contains("· Kontakte", p.Do("menu", "--- Menü ---"));
        }

        [Fact]
        public void MenuOpensPageWithIdSkipsSeparatorsAndAlertsUnknownPage()
        {
            using var p = Phone.LoggedIn();
            // Menu opens the menu and taps the first line containing the text, here an entry that
            // opens a contact page with its id.
            p.Menu("Kontakt Nr. 3", "=== Anna Neumann ===", "Praxis Süd, Empfang");
            p.Do("menu", "--- Menü ---");
            // These two taps are sent without waiting for a screen. The next Do resets the counter
            // again, so it waits only for the screen after Archiv, which must show the
            // missing-layout alert over the contact page.
            p.Send("tap ――――");
            p.Send("tap Weitere Seiten");
            p.Do("tap Archiv", "Layout archiv nicht gefunden", "=== Anna Neumann ===");
        }

        [Fact]
        public void LogoutEndsSessionAfterConfirm()
        {
            using var p = Phone.LoggedIn();
            // Logout asks for confirmation first, and only Ja returns to the login page.
            p.Do("tap Knopf: Abmelden", "Wirklich abmelden?");
            p.Do("tap Ja", "=== Anmeldung ===");
            // The token file must still exist and be empty, since a missing file would make the
            // read throw instead of returning "".
            Assert.Equal("", p.PhoneFile("files/token.txt"));
            // The server clears the token after the screen has changed, so the test polls the
            // second line of users.json. WaitUntil treats an IOException or an index error from a
            // half-written file as not yet there.
            p.WaitUntil(() => p.ServerFile("users.json").Split('\n')[1].Contains("\"tokens\":[]"));
        }

        [Fact]
        public void MenuExitEndsApp()
        {
            using var p = new Phone();
            // Waiting for the login button makes sure the app has finished starting before the
            // menu is opened.
            p.WaitFor("Knopf: Anmelden");
            p.Do("menu", "· Beenden");
            // Exiting prints no further screen, so the tap is sent without waiting and the raw
            // output is watched for the exit message.
            p.Send("tap · Beenden");
            p.WaitForOutput("App beendet");
        }

        [Fact]
        public void PageFromWebserviceValuesWithPlaceholders()
        {
            using var p = Phone.LoggedIn();
            // The contact page fills its text from webservice values, here an e-mail address.
            p.Menu("Kontakt Nr. 3", "=== Anna Neumann ===", "Text: E-Mail: empfang@telrorel.example");
            // The Info page fills placeholders with the stored token and the app folder path, and
            // reports that folder as existing.
            p.Menu("Info {", "Text: Token: " + p.PhoneFile("files/token.txt"), "App-Verzeichnis: " + p.PhoneData + "/files (existiert)");
        }

        [Fact]
        public void ConfigSavesStartPageAndCacheIsCleared()
        {
            using var p = Phone.LoggedIn();
            // The configuration page starts with no start page chosen.
            p.Menu("Konfiguration", "Auswahl (Startseite): -");
            p.Send("type Startseite News");
            p.Do("tap Speichern", "Auswahl (Startseite): News");
            // Info shows the saved configuration with the internal name of the chosen start page.
            p.Menu("Info {", "Konfiguration: StartPage=refreshnews");
            p.Menu("Konfiguration", "Auswahl (Startseite): News");
            p.Do("tap Cache löschen", "Alle gespeicherten Daten löschen?");
            // Confirming the clear lands on the News page and removes the config file from the
            // phone's data folder.
            p.Do("tap Ja", "=== News ===", "Wartung am Samstag");
            Assert.False(File.Exists(Path.Combine(p.PhoneData, "files/config.txt")));
        }

        [Fact]
        public void ActionsPageInPlacePdfWebPageAndRefreshStart()
        {
            using var p = Phone.LoggedIn();
            // Change edits the running server's copy of the layout, so only a reload that fetches
            // anew shows the changed text.
            Phone.Change("layout.json", "Kein Standort bekannt.", "Kein Standort (neu).")(p.ServerData);
            p.Do("tap Knopf: Neu laden", "Text: Kein Standort (neu).");
            // Hilfe opens in place, so its screen offers no back.
            p.Do("tap Symbolleiste: Hilfe", "=== Hilfe ===", "Wählen Sie eine Seite im Menü.");
            Assert.DoesNotContain("zurück möglich", p.Screen);
            p.Menu("Dokumente", "Knopf: Webseite");
            // The PDF opens from the external download folder with its MIME type. The screen after
            // it still shows the PDF button, as the file is shown outside the app.
            p.Send("tap Info-PDF öffnen");
            p.WaitForOutput("*** Anzeige: file://" + p.PhoneData + "/sdcard/Download/Dateien/info.pdf (application/pdf)");
            p.WaitFor("[1] Knopf: Info-PDF öffnen");
            // The browser variant requests the file from the webservice with the session token in
            // the query.
            p.Send("tap PDF im Browser");
            p.WaitForOutput("/?action=datei&file=info.pdf&token=" + p.PhoneFile("files/token.txt"));
            // A web page opens as a new page that offers back.
            p.Do("tap Webseite", "=== Webseite ===", "/?action=kontaktinfo", "zurück möglich");
        }

        [Fact]
        public void ErrorIsReportedToServiceAndAlerted()
        {
            // An element of type fieldrating is inserted before the help page's html element. The
            // page is then expected to fail, giving a notification and a line in the server's
            // log.txt tagged with the user.
            using var p = Phone.LoggedIn(serverData: Phone.Change("layout.json", "{\"type\":\"html\",\"caption\":\"<h3>", "{\"type\":\"fieldrating\"},{\"type\":\"html\",\"caption\":\"<h3>"));
            p.Send("tap Symbolleiste: Hilfe");
            p.WaitForOutput("*** Benachrichtigung: Fehler: ");
            p.WaitUntilFile(Path.Combine(p.ServerData, "log.txt"), "[anna] ");
        }

        [Fact]
        public void OfflineStartUsesStoredLayoutElseLogoAndError()
        {
            // A device pointed at a wrong path gets a 404 on its first start with nothing stored,
            // so it shows only the logo and the error text.
            using (var q = new Phone(urlPath: "weg/"))
                q.WaitFor("Bild: logo.png", "404 (Not Found)");
            using var p = Phone.LoggedIn();
            // With the server killed, the reload fails, but the stored layout still offers Zum
            // Start and Info reports offline.
            p.StopServer();
            p.Do("tap Knopf: Neu laden", "Die Seite konnte nicht geladen werden.", "--- Dialog: Fehler");
            p.Do("tap OK", "Knopf: Zum Start");
            p.Menu("Info {", "Status: offline");
        }

        [Fact]
        public void ErrorWithoutActionFromLayoutKeepsStoredLayout()
        {
            using var p = Phone.LoggedIn();
            p.StopServer();
            // A listener on the same port answers every request with an ERROR: body, so the device
            // gets a service error instead of a layout.
            using var service = new HttpListener { Prefixes = { "http://127.0.0.1:" + p.Port + "/" } };
            service.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext throws once the listener is disposed at the end of the test,
                        // which ends the loop, and the background thread cannot keep the process
                        // alive.
                        var c = service.GetContext();
                        c.Response.OutputStream.Write(Encoding.UTF8.GetBytes("ERROR:Wartungsarbeiten"));
                        c.Response.Close();
                    }
                }
                catch (System.Exception) { }
            }) { IsBackground = true }.Start();
            p.Do("tap Knopf: Neu laden", "Wartungsarbeiten");
            p.Do("tap OK", "Knopf: Zum Start");
            // The error carries no action, so the stored layout stays a JSON object and is not
            // overwritten by the error text.
            Assert.StartsWith("{", p.PhoneFile("files/layout.txt"));
        }

        [Fact]
        public void ErrorWithActionFromListOrLayoutLogsOut()
        {
            using var p = Phone.LoggedIn();
            // Replacing the current token in users.json with x revokes the session on the server.
            // The lambda reads the token file on each call, so it follows the token of each new
            // login.
            var revoke = () => Phone.Change("users.json", p.PhoneFile("files/token.txt"), "x")(p.ServerData);
            revoke();
            // First case: a list page fails and logs out.
            p.Menu("Kontakte", "Bitte neu anmelden");
            p.Do("tap OK", "=== Anmeldung ===");
            // The login layout must be stored on the phone before the next login.
            p.WaitUntilFile(Path.Combine(p.PhoneData, "files/layout.txt"), "login");
            p.Login();
            p.WaitFor("Knopf: Abmelden");
            revoke();
            // Second case: the reload of the start layout.
            p.Do("tap Knopf: Neu laden", "Bitte neu anmelden");
            p.Do("tap OK", "=== Anmeldung ===");
            Assert.Equal("", p.PhoneFile("files/token.txt"));
            p.Login();
            p.WaitFor("Knopf: Profil");
            revoke();
            // Third case: a page opened from a start page button.
            p.Do("tap Profil", "Bitte neu anmelden");
            p.Do("tap OK", "=== Anmeldung ===");
        }

        [Fact]
        public void WebserviceFailureShowsErrorPage()
        {
            using var p = Phone.LoggedIn();
            // A page whose webservice answers 400 shows its heading plus the load error.
            p.Menu("Defekte Seite", "=== Defekt ===", "Die Seite konnte nicht geladen werden.", "400 (Bad Request)");
            p.Do("tap OK", "Knopf: Zum Start");
            p.Do("tap Zum Start", "=== Hallo Anna Maier ===");
        }

        [Fact]
        public void VisibilityFollowsSichtbarStatusAndDialNumbers()
        {
            using var p = new Phone();
            p.WaitFor("Knopf: Anmelden");
            // Before login the menu shows Anmelden and not Abmelden, and back closes the menu.
            Assert.DoesNotContain("· Abmelden", p.Do("menu", "· Anmelden {"));
            p.Do("back", "Menü: zu");
            p.Login();
            p.WaitFor("Knopf: Abmelden");
            Assert.DoesNotContain("· Anmelden", p.Do("menu", "· Abmelden"));
            p.Do("tap Kontakte", "Lena Vogel");
            // Max shows only a landline button and Deaktivieren. Jonas below shows only a mobile
            // button and Aktivieren, so each button follows the row's data.
            var s = p.Do("tap Max Hoffmann", "Knopf: Festnetz", "Knopf: Deaktivieren");
            Assert.DoesNotContain("Mobil", s);
            p.Do("back", "Lena Vogel");
            s = p.Do("tap Jonas Krüger", "Knopf: Mobil", "Knopf: Aktivieren");
            Assert.DoesNotContain("Festnetz", s);
            Assert.DoesNotContain("Deaktivieren", s);
        }
    }
}
