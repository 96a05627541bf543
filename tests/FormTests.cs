/*
 * Covers pages that send data back: a form with every field type, settings, and a profile with a
 * password change. It also covers picture upload by camera, picker or preset, nested rating
 * controls, countdown and waiting actions, QR codes and scanning, and inline HTML with links.
 * Input goes in as type, tap, pick, camera and scan commands. Results are checked in the server's
 * JSON files, in the copied pictures or on the next screen.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TelroRel.Tests
{
    public class FormTests
    {
        [Fact]
        public void FormPostsEveryFieldTypeAndFollowsSelection()
        {
            using var p = Phone.LoggedIn();
            p.Do("tap Formular", "Clara Wolf]");
            p.Do("tap Absenden", "Formular absenden?");
            // An empty form fails validation only after confirmation, and OK returns to the form.
            p.Do("tap Ja", "Bitte Name und gültige E-Mail-Adresse angeben");
            p.Do("tap OK", "Knopf: Absenden");
            // Field inputs are sent without waiting, and the next Do waits only for the screen
            // after Absenden.
            foreach (var c in new[] { "type Name Eva", "type E-Mail eva@x.de", "type Anzahl 3", "type Datum 01.02.2025", "tap Herr",
                "type Rückruf Ja", "type (An) Clara Wolf", "tap ☆", "type Nachricht Hallo" })
                p.Send(c);
            p.Do("tap Absenden", "Formular absenden?");
            p.Do("tap Ja", "=== Formular Nr. 1 ===", "Gespeichert: Eva, eva@x.de, Anzahl 3", "Formular gespeichert");
            // The posted record keeps the field order. Rückruf Ja posts 1, the chosen Clara Wolf
            // posts contact 3, and the star tap posts rating 4.
            Assert.Contains("{\"quelle\":\"app\",\"nummer\":\"neu\",\"name\":\"Eva\",\"email\":\"eva@x.de\",\"anzahl\":\"3\",\"datum\":\"01.02.2025\",\"anrede\":\"Herr\","
                + "\"rueckruf\":\"1\",\"kontakt\":\"3\",\"bewertung\":\"4\",\"nachricht\":\"Hallo\",", p.ServerFile("formulare.json"));
            p.Do("tap OK", "Knopf: Zum Start");
            p.Do("tap Zum Start", "=== Hallo Anna Maier ===");
            // The mail summary starts off, and one tap plus save stores opt_mail 1.
            p.Menu("Einstellungen", "Zusammenfassung per E-Mail [aus]");
            p.Send("tap Zusammenfassung");
            p.Do("tap Speichern", "Einstellungen gespeichert");
            Assert.Contains("\"opt_mail\":\"1\"", p.ServerFile("users.json").Split('\n')[1]);
        }

        [Fact]
        public void SavedProfileWithNewPasswordKeepsNewToken()
        {
            using var p = Phone.LoggedIn();
            // The birth date shown as 17.05.1990 is posted as 1990-05-17.
            p.Do("tap Profil", "Datum: 17.05.1990", "Knopf: Speichern");
            p.Send("type Telefon 0341 999");
            p.Send("type Neues neu123");
            // Saving a new password renews the token, and the phone's token file must equal the
            // only token in the record.
            p.Do("tap Speichern", "Profil gespeichert");
            var anna = p.ServerFile("users.json").Split('\n')[1];
            Assert.Contains("\"telefon\":\"0341 999\",\"geburtsdatum\":\"1990-05-17\"", anna);
            Assert.Contains("\"passwort\":\"neu123\"", anna);
            Assert.Contains("\"tokens\":[\"" + p.PhoneFile("files/token.txt") + "\"]", anna);
        }

        [Fact]
        public void CameraPictureAndPresetPictureArePosted()
        {
            // Setting anna's photo to bild1.jpg before start gives the profile a preset picture
            // from the chat images.
            using var p = Phone.LoggedIn(serverData: Phone.Change("users.json", "\"foto\":\"profil1.png\"", "\"foto\":\"bild1.jpg\""));
            var bilder = Path.Combine(p.ServerData, "bilder");
            p.Do("tap Hochladen", "Bildknopf:");
            p.Send("tap Kamera");
            p.WaitForOutput("*** Kamera offen");
            // The camera command delivers the file as the taken picture, shown as a stream.
            p.Do("camera " + Path.Combine(bilder, "foto2.jpg"), "Bild: (Datenstrom)");
            p.Do("tap Bildknopf", "1 Datei(en) hochgeladen", "=== Hallo Anna Maier ===");
            // The upload must be the single file ending _foto in dateien, byte for byte equal to
            // the source.
            Assert.Equal(File.ReadAllBytes(Path.Combine(bilder, "foto2.jpg")), File.ReadAllBytes(Directory.GetFiles(Path.Combine(p.ServerData, "dateien"), "*_foto").Single()));
            p.Do("tap OK", "Knopf: Profil");
            p.Do("tap Profil", "Chat-Bilder/bild1.jpg", "Knopf: Speichern");
            p.Do("tap Speichern", "Profil gespeichert");
            // Saving the profile writes the preset picture's bytes as profil1.jpg.
            Assert.Equal(File.ReadAllBytes(Path.Combine(bilder, "bild1.jpg")), File.ReadAllBytes(Path.Combine(bilder, "profil1.jpg")));
        }

        [Fact]
        public void PickedPictureIsPostedAndCancelledPickKeepsPageUsable()
        {
            using var p = Phone.LoggedIn();
            var foto = Path.Combine(p.ServerData, "bilder", "foto3.jpg");
            p.Do("tap Hochladen", "Bildknopf:");
            p.Do("tap Bild-Auswahl", "Lädt ...");
            // A pick with no file cancels, and the page stays usable with its button.
            p.Do("pick", "[1] Knopf: Bild-Auswahl");
            p.Do("tap Bild-Auswahl", "Lädt ...");
            p.Do("pick " + foto, "Bild: (Datenstrom)", "Text: foto3.jpg");
            p.Do("tap Bildknopf", "1 Datei(en) hochgeladen");
            // A picked picture keeps its extension (_foto.jpg), unlike the camera upload above
            // (_foto).
            Assert.Equal(File.ReadAllBytes(foto), File.ReadAllBytes(Directory.GetFiles(Path.Combine(p.ServerData, "dateien"), "*_foto.jpg").Single()));
            p.Do("tap OK", "Knopf: Hochladen");
            p.Do("tap Hochladen", "Knopf: Datei wählen");
            p.Do("tap Datei wählen", "Lädt ...");
            p.Do("pick " + Path.Combine(p.ServerData, "dateien", "info.pdf"), "Text: info.pdf");
            // A picked PDF is stored with its extension as _file.pdf.
            p.Do("tap Bildknopf", "1 Datei(en) hochgeladen: 1_", "_file.pdf");
        }

        [Fact]
        public void NestedControlsPostTheirOwnFields()
        {
            using var p = Phone.LoggedIn();
            p.Menu("Bewertung", "Wie zufrieden sind Sie mit der Beratung?", "[15] Knopf: Bewerten");
            // Tap 13 chooses an answer, and tap 15 is the numbered Bewerten button. The answer is
            // posted as value 4 under question q2.
            p.Send("tap 13");
            p.Do("tap 15", "Danke! Bewertung: 4 von 5");
            Assert.Contains("\"id\":\"q2\",\"frage\":\"Wie zufrieden sind Sie mit der Beratung?\",\"werte\":{\"1\":\"4\"}", p.ServerFile("fragen.json"));
        }

        [Fact]
        public void CountdownReturnsToStartAndWaitingOpensNextPage()
        {
            using var p = Phone.LoggedIn();
            // The check waits, then opens the help page as a page that offers back.
            p.Do("tap Verbindung prüfen", "=== Hilfe ===", "zurück möglich");
            p.Do("back", "Knopf: Countdown");
            Phone.Change("layout.json", "Kein Standort bekannt.", "Neu geladen.")(p.ServerData);
            // The countdown ticks down from five and then reloads the start page, which must show
            // the edited server text.
            p.Do("tap Countdown", "Zurück zum Start in 5 Sekunden");
            p.WaitFor("Zurück zum Start in 3 Sekunden");
            p.WaitFor("=== Hallo Anna Maier ===", "Text: Neu geladen.");
        }

        [Fact]
        public void QrCodeScanFieldAndScanPage()
        {
            using var p = Phone.LoggedIn();
            // The QR field shows the user's code at 350x350.
            p.Menu("Mein Code", "QR-Code: TELROREL-1 (350x350)");
            p.Menu("Scannen", "Scanner (scannt)");
            p.Do("tap Mit Kamera scannen", "=== Scan QrCode ===", "Scanner (scannt)");
            // scan feeds a code to the scanner page. Checking an unknown code alerts, while a
            // known code names its user.
            p.Do("scan XYZ", "=== Scannen ===", "Eingabe: XYZ");
            p.Do("tap Prüfen", "Unbekannter Code: XYZ");
            p.Do("tap OK", "Knopf: Prüfen");
            p.Do("scan TELROREL-2", "Eingabe: TELROREL-2", "Code von Ben Schulz erkannt");
        }

        [Fact]
        public void HtmlInlineFromWebserviceAndUrlWithLinks()
        {
            using var p = Phone.LoggedIn();
            // The help HTML comes inline from the webservice, next to a page loaded from the local
            // server URL.
            p.Do("tap Symbolleiste: Hilfe", "Web: Hilfe Wählen Sie eine Seite im Menü.", "Web: TelroRel Service", "Web: http://127.0.0.1:");
            // Links open the browser, the dialer and mail outside the app, so they are checked in
            // the raw output.
            p.Send("tap Link: https://www.telrorel.example/");
            p.WaitForOutput("*** Browser: https://www.telrorel.example/");
            p.Send("tap Link: tel:");
            p.WaitForOutput("*** Telefon: wählen +49341000000");
            p.Send("tap Link: mailto:");
            p.WaitForOutput("*** E-Mail: an info@telrorel.example");
        }
    }
}
