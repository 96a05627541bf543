/*
 * Checks how the app uses device features, as shown by the device process's printed output. This
 * covers permissions, dialing, notifications, push tokens and badges, and download folders. It
 * also covers the permission hint in the gallery, renderer details, position reporting and exit.
 * Several tests start the device with extra arguments to deny permissions, unmount the SD card or
 * set a position. Many expected lines start with ***, and they are waited for in the raw output,
 * not on a screen.
 */
using System.IO;
using Xunit;

namespace TelroRel.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void LaunchRequestsPermissionsAndLoadsApp()
        {
            using var p = new Phone();
            p.WaitFor("=== Anmeldung ===");
            // Both storage permissions are granted by default, and Firebase reports success.
            p.WaitForOutput("*** Berechtigung erteilt: android.permission.WRITE_EXTERNAL_STORAGE");
            p.WaitForOutput("*** Berechtigung erteilt: android.permission.READ_EXTERNAL_STORAGE");
            p.WaitForOutput("FIREBASE: app OK");
        }

        [Fact]
        public void DialButtonsDialTheRowsNumbers()
        {
            using var p = Phone.LoggedIn();
            p.Menu("Kontakte", "Lena Vogel");
            p.Do("tap Dr. Eva Berger", "Knopf: Mobil");
            // Both taps are sent without waiting, since dialing prints output instead of a screen.
            // Each button dials its own number from the row.
            p.Send("tap Festnetz");
            p.Send("tap Mobil");
            p.WaitForOutput("*** Telefon: wählen 0341 100100");
            p.WaitForOutput("*** Telefon: wählen 0170 1001001");
        }

        [Fact]
        public void AlertActionShowsNotification()
        {
            using var p = Phone.LoggedIn();
            p.Menu("Info {", "Knopf: Hinweis");
            p.Send("tap Hinweis");
            // An alert action becomes a notification with title and text.
            p.WaitForOutput("*** Benachrichtigung: Hinweis: Dies ist ein Hinweis.");
        }

        [Fact]
        public void PushTokenIsStoredAndSentWithMenu()
        {
            using var p = new Phone();
            p.WaitFor("Knopf: Anmelden");
            // The token command hands the app a new push token. It is stored on the phone and
            // registered in devices.json with an empty user before login.
            p.Send("token tok42");
            p.WaitUntilFile(Path.Combine(p.ServerData, "devices.json"), "\"tok42\":{\"benutzer\":\"\"");
            Assert.Equal("tok42", p.PhoneFile("files/pushtoken.txt"));
            p.Login();
            // After login the same token is attached to the second line of users.json.
            p.WaitUntil(() => p.ServerFile("users.json").Split('\n')[1].Contains("\"pushtoken\":\"tok42\""));
        }

        [Fact]
        public void PushMessageSetsBadgeNotifiesAndRefreshesList()
        {
            using var p = Phone.LoggedIn();
            p.Menu("News", "Kontaktdaten");
            Phone.Change("news.json", "Wartung am Samstag", "Wartung abgesagt")(p.ServerData);
            // A push with title, body and badge notifies and sets the icon counter to 5. It also
            // reloads the open News list, which must show the edited server text.
            p.Send("push {\"title\":\"Hallo\",\"body\":\"Neue News\",\"badge\":\"5\"}");
            p.WaitForOutput("*** Benachrichtigung: Hallo: Neue News");
            p.WaitForOutput("*** App-Symbol: Zähler 5");
            p.WaitFor("Wartung abgesagt");
        }

        [Fact]
        public void DownloadsGoToExternalStorage()
        {
            using var p = Phone.LoggedIn();
            // Downloads go under sdcard/Download/Dateien in the phone folder, and list icons are
            // loaded from a Download/Icons path.
            p.Menu("Info {", "Download-Verzeichnis: " + p.PhoneData + "/sdcard/Download/Dateien (existiert)");
            p.Menu("Kontakte", "Download/Icons/profil1.png) · Max Hoffmann");
        }

        [Fact]
        public void WithoutFilesystemPermissionGalleryShowsHint()
        {
            // Permissions are denied by argument, so the gallery still pages through the album but
            // shows a file access hint.
            using var p = Phone.LoggedIn(phoneArgs: "--permissions nein");
            p.WaitForOutput("*** Berechtigung verweigert: android.permission.WRITE_EXTERNAL_STORAGE");
            p.Menu("Galerie", "Sommerfest · 3 Bilder");
            p.Do("tap Sommerfest", "Bild 1 / 3", "Zugriff auf Dateisystem nicht erlaubt");
        }

        [Fact]
        public void StatusShowsAppVersion()
        {
            using var p = Phone.LoggedIn();
            // Status shows online followed by the app version.
            p.Menu("Info {", "Text: Status: online 3.1/31");
        }

        [Fact]
        public void RenderersTintIconsSizeEditorsAndDrawMarkers()
        {
            using var p = Phone.LoggedIn();
            var s = p.Menu("Kontakte", "Lena Vogel");
            // A built-in image is tinted with a colour, while a downloaded profile icon comes from
            // the Icons folder.
            Assert.Contains("(Bild logo.png (getönt #212121)) · Dr. Eva Berger", s);
            Assert.Contains("/Icons/profil1.png) · Max Hoffmann", s);
            p.Menu("Aufgaben", "Symbolleiste: Neu");
            // A multi-line editor is sized to five lines.
            p.Do("tap Symbolleiste: Neu", "Textfeld (Beschreibung):  (5 Zeilen)");
            // Each map pin carries a colour, title with address and an info text.
            s = p.Menu("Karte", "Pin [pingreen] Labor - Laborweg 2 | Info: *Labor* / Laborweg 2");
            Assert.Contains("Pin [pinred] Praxis Nord - Nordstraße 1 | Info: *Praxis Nord* / Nordstraße 1", s);
            Assert.Contains("Pin [pinwine] Praxis Süd", s);
        }

        [Fact]
        public void ExitFromToolbarFinishesActivity()
        {
            using var p = Phone.LoggedIn();
            p.Send("tap Symbolleiste: Beenden");
            p.WaitForOutput("App beendet");
        }

        [Fact]
        public void StartPageShowsLabelForUnknownPosition()
        {
            using var p = Phone.LoggedIn();
            // Without a --position argument, the start page shows the unknown-position label and
            // not the known one.
            Assert.DoesNotContain("Ihr Standort ist bekannt.", p.WaitFor("Text: Kein Standort bekannt."));
        }

        [Fact]
        public void LoggedInStartSendsPositionAndMapShowsIt()
        {
            // anna logged in at an earlier start: the phone keeps the token the server knows.
            using var p = new Phone("--position 51.34,12.37", dir =>
            {
                // Token t1 is stored for anna on the server and in the phone folder next to the
                // server folder before start, so the device starts already logged in.
                Phone.Change("users.json", "\"opt_mail\":\"\"},\"tokens\":[]", "\"opt_mail\":\"\"},\"tokens\":[\"t1\"]")(dir);
                Directory.CreateDirectory(Path.Combine(dir, "../phone/files"));
                File.WriteAllText(Path.Combine(dir, "../phone/files/token.txt"), "t1");
            });
            p.WaitFor("=== Hallo Anna Maier ===", "Text: Ihr Standort ist bekannt.");
            // The position given as argument is saved in anna's record.
            p.WaitUntil(() => p.ServerFile("users.json").Split('\n')[1].Contains("\"geopos\":\"51.34,12.37\""));
            p.Menu("Karte", "Mein Standort");
        }

        [Fact]
        public void DownloadPathFallsBackToAppFolderWithoutSdCard()
        {
            // With the SD card unmounted, downloads fall back to files/Dateien and icons land in
            // files/Icons. The empty text only checks that the icon file exists.
            using var p = Phone.LoggedIn(phoneArgs: "--sdcard unmounted");
            p.Menu("Info {", "Download-Verzeichnis: " + p.PhoneData + "/files/Dateien (existiert)");
            p.Menu("Kontakte", "Max Hoffmann");
            p.WaitUntilFile(Path.Combine(p.PhoneData, "files/Icons/profil1.png"), "");
        }
    }
}
