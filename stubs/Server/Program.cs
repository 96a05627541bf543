// Stand-in for the app's web service: answers TelroRel's requests from the files in its data folder (TELROREL_DATA_DIR,
// default data/ beside the program) and stores there what the app sends. GET|POST /?action=<name>&...&token=<t>, /?bild=x, /bilder/x.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using R = (int code, string type, byte[] data);

CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var builder = WebApplication.CreateBuilder(args);
string urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
string dir = Environment.GetEnvironmentVariable("TELROREL_DATA_DIR") is { Length: > 0 } env ? env : Path.Combine(AppContext.BaseDirectory, "data");
if (urls.Split(';').Any(u => !u.StartsWith("http://127.0.0.1:")) || !File.Exists(Path.Combine(dir, "layout.json")))
{
  Console.Error.WriteLine($"Nur http://127.0.0.1:<port> ({urls}) und ein Datenordner mit layout.json ({dir})");
  return 1;
}
builder.WebHost.UseUrls(urls);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var jo = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
object gate = new();
var app = builder.Build();
app.Run(async ctx =>
{
  JsonObject? body = null;
  if (HttpMethods.IsPost(ctx.Request.Method))
    try { body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject; } catch (JsonException) { }
  R r;
  lock (gate)
    try
    {
      var db = new Dictionary<string, JsonNode>();
      r = Handle(ctx.Request, body, $"{ctx.Request.Scheme}://{ctx.Request.Host}/", f => db.TryGetValue(f, out var n) ? n : db[f] = Load(f));
      foreach (var (f, n) in db) Save(f, n);
    }
    catch (Exception ex) { r = (500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Serverfehler: " + ex.Message)); }
  (ctx.Response.StatusCode, ctx.Response.ContentType) = (r.code, r.type);
  await ctx.Response.Body.WriteAsync(r.data);
});
app.Run();
return 0;

string P(params string[] f) => Path.Combine([dir, .. f]);
JsonNode Load(string f) => JsonNode.Parse(File.ReadAllText(P(f)))!;
// Arrays are written one item per line, as the data files come.
void Save(string f, JsonNode n) => File.WriteAllText(P(f), n is JsonArray a ? "[\n" + string.Join(",\n", a.Select(x => x!.ToJsonString(jo))) + "\n]\n" : n.ToJsonString(jo));
static string S(JsonNode? n, string k) => n?[k]?.ToString() ?? "";
static bool Has(JsonNode? n, string k, string v) => n?[k] is JsonArray a && a.Any(x => x?.ToString() == v);
static JsonArray List(JsonNode n, string k) => (n[k] ??= new JsonArray()).AsArray();
static JsonNode? ById(JsonArray a, string id) => a.FirstOrDefault(x => S(x, "id") == id);
static string NextId(JsonArray a) => (a.Select(x => int.TryParse(S(x, "id"), out var i) ? i : 0).DefaultIfEmpty(0).Max() + 1).ToString();
static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
static string Pic(string name, string fotoname) => name + (Path.GetExtension(fotoname).ToLowerInvariant() == ".png" ? ".png" : ".jpg");
static JsonObject Obj(params (string k, JsonNode? v)[] f) { var o = new JsonObject(); foreach (var (k, v) in f) o[k] = v; return o; }
// Copies string fields of n: "a" copies a, "a=b" sets a from b.
static JsonObject Pick(JsonNode? n, params string[] keys) { var o = new JsonObject(); foreach (var k in keys) o[k.Split('=')[0]] = S(n, k.Split('=')[^1]); return o; }

// Every data file read through D is written back after the request.
R Handle(HttpRequest rq, JsonObject? body, string baseUrl, Func<string, JsonNode> D)
{
  JsonArray A(string f) => D(f + ".json").AsArray();
  string Q(string k) => rq.Query[k].ToString();
  string F(string k) => body?[k]?.ToString() ?? Q(k);
  R Txt(string s, int code = 200) => (code, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(s.Replace("%URL%", baseUrl)));
  R Json(object n) => Txt((n as JsonNode ?? new JsonArray(((IEnumerable<JsonNode>)n).ToArray())).ToJsonString(jo));
  R Ok(string msg) => Json(Obj(("ok", msg)));
  R Err(string msg) => Txt("ERROR:" + msg);
  R Send(string sub, string name)
  {
    string f = P(sub, Path.GetFileName(name));
    if (name == "" || !File.Exists(f)) return Txt("Nicht gefunden: " + name, 404);
    return (200, new FileExtensionContentTypeProvider().TryGetContentType(f, out var t) ? t : "application/octet-stream", File.ReadAllBytes(f));
  }
  // Writes Base64 data to sub/name; null when it is no Base64.
  string? Store(string sub, string b64, string name)
  {
    try { File.WriteAllBytes(P(sub, name = Path.GetFileName(name)), Convert.FromBase64String(b64)); } catch (FormatException) { return null; }
    return name;
  }

  string path = rq.Path.Value ?? "/";
  if (path.StartsWith("/fotosklein/") || path.StartsWith("/bilder/")) return Send("bilder", path[(path.LastIndexOf('/') + 1)..]);
  if (path != "/") return Txt("Nicht gefunden", 404);
  if (Q("bild") != "") return Send("bilder", Q("bild"));
  string action = Q("action"), name = action.StartsWith("exeption:") ? "exeption" : action, token = Q("token");
  var users = A("users");
  var me = token == "" ? null : users.FirstOrDefault(u => Has(u, "tokens", token));
  string uid = S(me, "id");

  switch (name)
  {
    case "menu":
    case "settoken":
      if (name == "menu" && token != "" && me == null) return Err("Bitte neu anmelden|ACTION:#logout");
      if (F("pushtoken") is { Length: > 0 } pt)
      {
        if (me != null) me["pushtoken"] = pt;
        D("devices.json")[pt] = Obj(("benutzer", S(me, "benutzer")), ("zeit", Now()));
      }
      return Txt(name == "menu" ? File.ReadAllText(P("layout.json")) : "");
    case "login":
      var user = users.FirstOrDefault(u => S(u, "benutzer") == F("benutzer").Trim().ToLowerInvariant() && S(u, "passwort") == F("passwort"));
      if (user == null) return Err("Benutzer oder Passwort falsch");
      List(user, "tokens").Add(token = NewToken());
      return Json(Obj(("token", token)));
    case "logout":
      if (me != null) { var l = List(me, "tokens"); l.Remove(l.First(x => x?.ToString() == token)); }
      return Txt("");
    case "exeption":
      File.AppendAllText(P("log.txt"), $"{Now()} [{S(me, "benutzer")}] {action[9..]}\n");
      return Txt("");
    case "kontaktinfo":
      var fa = Load("firma.json");
      return Txt($"<p><b>{S(fa, "name")}</b><br>" + string.Join("<br>", new[] { "mailto:" + S(fa, "email"), "tel:" + S(fa, "telefon"), S(fa, "web") }
        .Select(l => $"<a href=\"{l}\">{l}</a>")) + "</p>");
  }
  if (me == null)
    return name == "refreshbadges" ? Txt("{}") : name == "getaccounts" ? Txt("[]") : Txt("ERROR:Bitte neu anmelden" + (name is "bild" or "datei" ? "" : "|ACTION:#logout"), name is "bild" or "datei" ? 403 : 200);

  JsonArray konten = A("konten"), chat = A("chat"), news = A("news"), kontakte = A("kontakte"), aufgaben = A("aufgaben");
  var meine = konten.Where(k => Has(k, "mitglieder", uid)).ToList();
  var meinChat = chat.Where(m => S(m, "an") == "" || S(m, "an") == uid || S(m, "von") == uid).ToList();
  bool ChatNeu(JsonNode? m) => S(m, "von") != uid && !Has(m, "gelesen", uid);
  bool NewsNeu(JsonNode? n) => !Has(n, "gelesen", uid);
  bool Offen(JsonNode? a) => S(a, "user") == uid && S(a, "erledigt") != "true";
  bool Darf(string konto) => konto == "" || meine.Any(k => S(k, "id") == konto);
  JsonObject Badges()
  {
    var b = new JsonObject();
    void Add(string k, int n) => b[k] = n.ToString();
    Add("refreshnews", news.Count(n => S(n, "konto") == "" && NewsNeu(n)));
    Add("chat", meinChat.Count(ChatNeu));
    Add("refreshaufgaben", aufgaben.Count(Offen));
    foreach (var id in meine.Select(k => S(k, "id")))
      foreach (var p in new[] { "konten", "kontenx" }) Add(p + id, news.Count(x => S(x, "konto") == id && NewsNeu(x)));
    return b;
  }
  // A message as the app's chat reads it: caption "dd.MM.yyyy HH:mm sender", link l (other), u (first unread), i (info).
  JsonObject ChatRow(JsonNode m, bool erstesNeu)
  {
    bool fremd = S(m, "von") != uid;
    var row = Obj(("id", S(m, "id")), ("caption", S(m, "zeit") + " " + S(ById(users, S(m, "von")), "name")),
      ("details", S(m, "bild") != "" ? $"#BILD:{S(m, "bild")}|{S(m, "text")}" : S(m, "text")),
      ("link", S(m, "typ") == "info" ? "i" : (fremd ? "l" : "") + (erstesNeu ? "u" : "")), ("status", fremd ? "" : "D"));
    if (S(m, "typ") == "einladung" && fremd && !Has(m, "angenommen", uid))
      row["controls"] = new JsonArray(Obj(("type", "button"), ("caption", "Einladung annehmen"), ("webservice", "einladungannehmen&id=" + S(m, "id"))));
    return row;
  }
  JsonNode AddChat(string an, string text, string bild, string typ)
  {
    var m = Obj(("id", NextId(chat)), ("von", uid), ("an", an), ("zeit", DateTime.Now.ToString("dd.MM.yyyy HH:mm")), ("text", text), ("bild", bild), ("typ", typ), ("gelesen", new JsonArray(uid)));
    chat.Add(m);
    return m;
  }
  JsonObject KontaktRow(JsonNode k)
  {
    bool mark = S(k, "markiert") == "true";
    var o = Pick(k, "id", "details", "dial", "status", "extra1=email", "icon", "badge");
    o["caption"] = (mark ? "★ " : "") + S(k, "caption");
    o["color"] = mark ? "#E65100" : S(k, "status") == "I" ? "#9E9E9E" : S(k, "color");
    (o["swipecaption1"], o["swipecolor1"], o["swipecommand1"]) = (mark ? "Markierung entfernen" : "Markieren", "#FFC107", "markieren&id=" + S(k, "id"));
    (o["swipevisible1"], o["swipevisible2"], o["swipevisible3"]) = (true, false, false);
    return o;
  }
  R ListOrInfo(IEnumerable<JsonNode> rows, string info) => rows.Any() ? Json(rows) : Txt("INFO:" + info);

  switch (name)
  {
    case "refreshbadges": return Json(Badges());
    case "getaccounts": return Json(meine.Select(k => Pick(k, "id", "caption", "modules")));
    case "geopos":
      if (!F("pos").Contains(',')) return Err("Ungültige Position");
      me["geopos"] = F("pos");
      return Txt("");
    case "startwerte": return Json(Obj(("caption", "Hallo " + S(me, "name")), ("details", $"{meinChat.Count(ChatNeu)} neue Chat-Nachrichten")));
    case "profil": return Json(Pick(me, "name", "email", "telefon", "geburtsdatum", "geschlecht", "extra2=foto"));
    case "saveprofil":
    {
      string pw = F("passwort"), geb = F("geburtsdatum").Split(' ')[0];
      DateTime d = default;
      if (F("name").Trim() == "" || (F("email") != "" && !F("email").Contains('@'))) return Err("Bitte Name und gültige E-Mail-Adresse angeben");
      if (geb != "" && !DateTime.TryParseExact(geb, ["yyyy-MM-dd", "dd.MM.yyyy", "MM/dd/yyyy"], null, 0, out d)) return Err("Ungültiges Geburtsdatum");
      string? foto = F("foto") == "" ? S(me, "foto") : Store("bilder", F("foto"), Pic("profil" + uid, F("fotoname")));
      if (foto == null) return Err("Das Bild ist ungültig");
      foreach (var k in new[] { "name", "email", "telefon", "geschlecht" }.Where(k => body?[k] != null))
        me[k] = F(k).Trim();
      (me["foto"], me["geburtsdatum"]) = (foto, geb == "" ? S(me, "geburtsdatum") : d.ToString("yyyy-MM-dd"));
      var res = Obj(("ok", "Profil gespeichert"));
      if (pw != "")
        (me["passwort"], me["tokens"], res["token"]) = (pw, new JsonArray(token = NewToken()), token);
      return Json(res);
    }
    case "news":
    case "kontonews":
      string konto = name == "news" ? "" : F("konto");
      if (!Darf(konto)) return Err("Kein Zugriff auf dieses Konto");
      return ListOrInfo(news.Where(n => S(n, "konto") == konto).Select(n =>
      {
        var o = Pick(n, "id", "caption", "details", "html", "action", "extra1=datum");
        (o["icon"], o["color"], o["badge"]) = ("logo.png", NewsNeu(n) ? "#B71C1C" : "", NewsNeu(n) ? "1" : "");
        return o;
      }).ToList(), "Keine Nachrichten");
    case "newslesen":
      var nw = ById(news, F("id"));
      if (nw == null || !Darf(S(nw, "konto"))) return Txt("Nachricht nicht gefunden", 404);
      if (NewsNeu(nw)) List(nw, "gelesen").Add(uid);
      return Json(Pick(nw, "caption", "details", "extra1=datum"));
    case "aufgaben": return ListOrInfo(aufgaben.Where(Offen).Select(a => Pick(a, "id", "caption", "details")).ToList(), "Keine offenen Aufgaben");
    case "aufgabe":
    case "aufgabeerledigt":
      var af = ById(aufgaben, F("id"));
      bool erledigt = S(af, "erledigt") == "true";
      if (af == null || S(af, "user") != uid) return name == "aufgabe" ? Txt("Aufgabe nicht gefunden", 404) : Err("Aufgabe nicht gefunden");
      if (name == "aufgabe") return Json(Obj(("caption", S(af, "caption")), ("details", S(af, "details")), ("status", erledigt ? "E" : "O")));
      if (erledigt) return Err("Aufgabe ist bereits erledigt|ACTION:#closereloadlistview");
      af["erledigt"] = true;
      return Ok("Aufgabe erledigt");
    case "aufgabeneu":
      if (F("titel").Trim() == "") return Err("Bitte einen Titel eingeben");
      aufgaben.Add(Obj(("id", NextId(aufgaben)), ("user", uid), ("caption", F("titel").Trim()), ("details", F("text")), ("erledigt", false)));
      return Ok("Aufgabe angelegt");
    case "kontakte":
      var worte = F("suche").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
      return kontakte.Count == 0 ? Txt("INFO:Keine Kontakte vorhanden")
        : Json(kontakte.Where(k => worte.All(w => (S(k, "caption") + " " + S(k, "details")).ToLowerInvariant().Contains(w))).Select(k => KontaktRow(k!)));
    case "kontakt":
    case "kontaktstatus":
    case "markieren":
      var kt = ById(kontakte, F("id"));
      if (kt == null) return name == "kontakt" ? Txt("Kontakt nicht gefunden", 404) : Err("Kontakt nicht gefunden");
      if (name == "kontakt") return Json(Pick(kt, "caption", "details", "extra1=email", "status"));
      if (name == "markieren") kt["markiert"] = S(kt, "markiert") != "true";
      else if (F("status") is "A" or "I") kt["status"] = F("status");
      else return Err("Ungültiger Status: " + F("status"));
      return name == "markieren" ? Json(KontaktRow(kt)) : Ok(S(kt, "caption") + (S(kt, "status") == "A" ? " ist jetzt aktiv" : " ist jetzt inaktiv"));
    case "chat":
      var (rows, erstes) = (new JsonArray(), true);
      foreach (var m in meinChat)
      {
        bool neu = ChatNeu(m);
        rows.Add(ChatRow(m!, neu && erstes));
        if (neu) { erstes = false; List(m!, "gelesen").Add(uid); }
      }
      return Json(rows);
    case "chatsenden":
      string? bild = F("foto") == "" ? "" : Store("bilder", F("foto"), Pic("chat" + NextId(chat), F("fotoname")));
      if (bild == null) return Err("Das Bild ist ungültig");
      if (F("text").Trim() == "" && bild == "") return Err("Bitte einen Text eingeben oder ein Bild wählen");
      return Json(new JsonArray(ChatRow(AddChat("", F("text").Trim(), bild, ""), false)));
    case "deletechatmessage":
      var dm = ById(chat, F("id"));
      if (dm == null || S(dm, "von") != uid) return Err(dm == null ? "Nachricht nicht gefunden" : "Nur eigene Nachrichten können gelöscht werden");
      chat.Remove(dm);
      return Txt("");
    case "einladungannehmen":
      var em = meinChat.FirstOrDefault(x => S(x, "id") == F("id") && S(x, "typ") == "einladung");
      var ek = ById(konten, S(em, "konto"));
      if (em == null || ek == null || Has(em, "angenommen", uid)) return Err(em == null || ek == null ? "Einladung nicht gefunden" : "Einladung wurde bereits angenommen");
      List(em, "angenommen").Add(uid);
      if (!Has(ek, "mitglieder", uid)) List(ek, "mitglieder").Add(uid);
      AddChat("", $"{S(me, "name")} ist dem Konto {S(ek, "caption")} beigetreten", "", "info");
      return Ok("Einladung angenommen: " + S(ek, "caption"));
    case "empfaenger": return Json(new[] { Obj(("id", ""), ("caption", "Alle")) }.Concat(users.Where(u => S(u, "id") != uid).Select(u => Pick(u, "id", "caption=name"))));
    case "weiterleiten":
      string an = F("an"), text = F("text").Trim(), wb = Path.GetFileName(F("bild"));
      if (an != "" && ById(users, an) == null) return Err("Unbekannter Empfänger");
      if (text == "" && wb == "") return Err("Nichts zum Weiterleiten");
      AddChat(an, text, wb, "");
      return Ok("Nachricht weitergeleitet");
    case "standorte": return Json(A("standorte").Select(s => Pick(s, "id", "caption", "details", "extra1=pos", "color=farbe", "action")));
    case "galerie":
      return Json(A("galerie").Select(a =>
      {
        var o = Pick(a, "id", "caption", "details", "html");
        o["icon"] = baseUrl + "bilder/" + S(a, "icon");
        o["link"] = string.Join("\n", List(a!, "bilder").Select(b => $"bild&id={S(a, "id")}&file={S(b, "file")}&{S(b, "info")}#{S(b, "html")}"));
        return o;
      }));
    case "bild": return Send("bilder", F("file"));
    case "datei": return Send("dateien", F("file"));
    case "einstellungen": return Json(A("einstellungen").Select(o => Obj(("id", S(o, "id")), ("caption", S(o, "caption")), ("details", S(me["optionen"], S(o, "id"))))));
    case "einstellungenspeichern":
      var opt = me["optionen"] ??= new JsonObject();
      foreach (var id in A("einstellungen").Select(o => S(o, "id")).Where(id => body?[id] != null))
        opt[id] = F(id) == "1" ? "1" : "";
      return Ok("Einstellungen gespeichert");
    case "fragen":
      return Json(A("fragen").Select(f => Obj(("id", S(f, "id")), ("controls", new JsonArray(Obj(("type", "label"), ("caption", S(f, "frage"))),
        Obj(("type", "fieldrating5"), ("name", "wert"), ("value", S(f!["werte"], uid))), Obj(("type", "button"), ("caption", "Bewerten"), ("webservice", "bewerten&id=" + S(f, "id"))))))));
    case "bewerten":
      var fragen = A("fragen");
      var fr = ById(fragen, F("id"));
      if (fr == null || !int.TryParse(F("wert"), out int w) || w < 1 || w > 5) return Err("Bitte 1 bis 5 Sterne vergeben");
      (fr["werte"] ??= new JsonObject())[uid] = w.ToString();
      return Ok($"Danke! Bewertung: {w} von 5");
    case "meincode": return Json(Pick(me, "code"));
    case "scan":
      string code = F("code") != "" ? F("code") : F("code2");
      var su = users.FirstOrDefault(x => S(x, "code") == code);
      return code == "" ? Err("Kein Code gescannt") : su == null ? Err("Unbekannter Code: " + code) : Ok($"Code von {S(su, "name")} erkannt");
    case "formular":
      if (F("name").Trim() == "" || !F("email").Contains('@')) return Err("Bitte Name und gültige E-Mail-Adresse angeben");
      if (!int.TryParse(F("anzahl"), out int n) || n < 1 || n > 10) return Err("Die Anzahl muss zwischen 1 und 10 liegen");
      var fs = A("formulare");
      var e = (JsonObject)(body ?? new JsonObject()).DeepClone();
      (e["id"], e["benutzer"], e["zeit"]) = (NextId(fs), S(me, "benutzer"), Now());
      fs.Add(e);
      // "auswahl": the app runs this item's action (opens the receipt page) as if it had been tapped.
      var beleg = Obj(("id", e["id"]!.ToString()), ("caption", $"Formular Nr. {e["id"]}"), ("details", $"{F("name")}, {F("email")}, Anzahl {n}"), ("action", "formularok"));
      return Json(Obj(("ok", "Formular gespeichert"), ("auswahl", beleg.ToJsonString(jo))));
    case "upload":
      var saved = new List<string?>();
      foreach (var k in new[] { "foto", "video", "file" }.Where(k => F(k) != ""))
        saved.Add(Store("dateien", F(k), $"{uid}_{DateTime.Now:HHmmss}_{k}{Path.GetExtension(F(k + "name"))}"));
      return saved.Count == 0 || saved.Contains(null) ? Err("Bitte eine gültige Datei wählen") : Ok($"{saved.Count} Datei(en) hochgeladen: {string.Join(", ", saved)}");
  }
  return Txt("Unbekannte Aktion: " + name, 400);
}
