/*
 * Exercises the chat pages through the Phone harness. It covers message actions, invitations and
 * links, deleting and forwarding messages, and writing new ones. It also checks how a chunked chat
 * list loads older messages and refreshes on a push. What the app posted is read back from the
 * server's chat.json. Two tests alter the copied data before start, one to switch the chat type
 * and one to mark a message unread.
 */
using System.Linq;
using Xunit;

namespace TelroRel.Tests
{
    public class ChatTests
    {
        [Fact]
        public void ChatActionsInvitationLinksAndSending()
        {
            using var p = Phone.LoggedIn();
            // The chat shows an invitation button and a message with an image.
            p.Menu("Chat", "Knopf: Einladung annehmen", "Das Foto für dich");
            p.Do("tap Einladung annehmen", "Einladung angenommen: Apotheke");
            p.Do("tap OK", "Knopf: Einladung annehmen");
            // Link and image taps open outside the app, so they are sent without waiting and
            // checked in the raw output.
            p.Send("tap Link: https://www.telrorel.example/karte");
            p.Send("tap (antippbar)");
            p.WaitForOutput("*** Browser: https://www.telrorel.example/karte");
            p.WaitForOutput("/bilder/bild1.jpg");
            p.Do("tap Danke, gleichfalls", "Knopf: Nachricht löschen");
            p.Do("tap Nachricht löschen", "Wirklich löschen?");
            p.Do("tap Ja", "Knopf: Einladung annehmen");
            // The deletion reaches chat.json after the screen returns, so the file is polled.
            p.WaitUntil(() => !p.ServerFile("chat.json").Contains("gleichfalls"));
            p.Do("tap Das Foto für dich", "Knopf: Nachricht mit Bild weiterleiten");
            // Forwarding prefills the page with the message text and its image.
            p.Do("tap Nachricht mit Bild weiterleiten", "=== Weiterleiten ===", "Textfeld (Nachricht): Das Foto für dich", "Text: Bild: bild1.jpg", "Clara Wolf]");
            p.Send("type (An) Ben Schulz");
            p.Do("tap Knopf: Weiterleiten", "Nachricht weitergeleitet");
            // The newest chat.json line with the image must go from user 1 to user 2, the id
            // posted for the chosen Ben Schulz.
            Assert.Contains("\"von\":\"1\",\"an\":\"2\"", p.ServerFile("chat.json").Split('\n').Last(l => l.Contains("bild1.jpg")));
            p.Do("tap OK", "Symbolleiste: Schreiben");
            p.Do("tap Symbolleiste: Schreiben", "=== Nachricht schreiben ===");
            p.Send("type Nachricht Hallo Welt");
            p.Do("tap Senden", "=== Chat ===", "Anna Maier / Hallo Welt");
        }

        [Fact]
        public void BareChatShowsEveryMessageWithoutOlderButton()
        {
            // Changing the layout type from chat20 to chat drops the chunking, so every message
            // shows and no older button appears.
            using var p = Phone.LoggedIn(serverData: Phone.Change("layout.json", "\"type\":\"chat20\"", "\"type\":\"chat\""));
            Assert.DoesNotContain("ältere laden", p.Menu("Chat", "Guten Morgen zusammen!", "Das Foto für dich"));
        }

        [Fact]
        public void ChatChunkWidensToFirstUnreadLoadsOlderAndRefreshesOnPush()
        {
            // Removing user 1 from the message's read list makes it unread. The chunk then starts
            // at it with the NEUE NACHRICHT mark, and two older messages stay behind the button.
            using var p = Phone.LoggedIn(serverData: Phone.Change("chat.json", "\"Ich komme um 10.\",\"bild\":\"\",\"typ\":\"\",\"konto\":\"\",\"gelesen\":[\"1\",", "\"Ich komme um 10.\",\"bild\":\"\",\"typ\":\"\",\"konto\":\"\",\"gelesen\":["));
            var s = p.Menu("Chat", "Knopf: ältere laden (2)", "11:14 Clara Wolf - NEUE NACHRICHT! / Ich komme um 10.");
            Assert.DoesNotContain("Guten Morgen", s);
            s = p.Do("tap ältere laden", "09:00 Anna Maier / Guten Morgen zusammen!");
            Assert.DoesNotContain("ältere laden", s);
            // After older messages are merged, each date separator still appears only once.
            Assert.Single(s.Split('\n'), l => l.EndsWith("Zeile: 04.03.2025"));
            Phone.Change("chat.json", "Das Foto für dich", "Das Foto für euch")(p.ServerData);
            // An empty push reloads the open chat, which must show the edited text while keeping
            // older messages before newer ones.
            p.Send("push {}");
            s = p.WaitFor("Das Foto für euch");
            Assert.Single(s.Split('\n'), l => l.EndsWith("Zeile: 11.03.2025"));
            Assert.InRange(s.IndexOf("Guten Morgen"), 0, s.IndexOf("Wer hat Zeit für einen Kaffee?"));
            p.Menu("Start {", "Knopf: Abmelden");
            // After a visit to the start page, reopening shows no unread mark and counts six older
            // messages.
            Assert.DoesNotContain("NEUE NACHRICHT", p.Menu("Chat", "Knopf: ältere laden (6)", "Das Foto für euch"));
        }
    }
}
