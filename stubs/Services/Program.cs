// Stand-ins for the HTTP services that the back end calls on other servers, on 127.0.0.1:8090, one path a service,
// each doing plain work on its input. Its data goes under the folder given as the first argument (var/services); the
// second names the back end's settings (config/Pilot.xml), where it finds the secrets it checks.
//   POST /projectcache/changesets  the project cache: takes a project's changesets, {"projectID":..,"token":..,"changesets":[..]},
//                                  appends them to {data}/projectcache/{projectID}.json (one line a changeset) and answers
//                                  {"Result":0,"projectID":..,"received":n,"version":m}, m the changesets the project has now.
//   GET /layouts/convert?path=http://{bucket}/{key}   the layout converter: reads the layout XML (gzipped or not) from the
//                                  object store (Pilot s3StoreDirectory) and answers it as JSON: an element is an object
//                                  of its attributes ("@name"), its children (an array where a name repeats) and its text ("#text").
//   POST /PrivateServices/AddToTheme.aspx?theme=&backgroundIDs=   the backgrounds server: groups the backgrounds (ids, "N"
//                                  GUIDs) under the theme, one line each in {data}/backgrounds/{theme}.txt, and answers
//                                  <ServiceResult><Result>0</Result></ServiceResult>, or -1 for no theme or a bad id.
//   the payment gateway, a billing service: it declines (unpaid) every card and PayPal payment that a test has not
//   approved first; its answers are name=value pairs (RESULT 0 approved, 12 declined, PNREF, RESPMSG, TOKEN):
//   POST /payment/approve (card= or token=)        approves the card, or the PayPal payment of the token
//   POST /payment/charge (merchant, order, amount, card, expMonth, expYear)   charges the card
//   POST /payment/paypal/start (merchant, order, amount)   starts a PayPal payment, pending until confirmed: TOKEN
//   GET  /payment/paypal/checkout?token=           the buyer's PayPal page
//   POST /payment/paypal/confirm (token, amount)  completes the PayPal payment when the buyer approved it
//   every charge is kept, one line each, in {data}/payments/charges.txt
//   GET|POST /recaptcha/api/siteverify?secret=&response=   reCAPTCHA: {"success":true} for the site's secret (Pilot
//                                  recaptchaSecretKey) and a response, {"success":false,"error-codes":[...]} otherwise.
using System.Text.Json;
using System.Text.Json.Nodes;

string data = args.Length > 0 ? args[0] : "var/services";
var pilot = System.Xml.Linq.XDocument.Load(args.Length > 1 ? args[1] : "config/Pilot.xml");
string Setting(string key) => pilot.Descendants("add").Where(a => (string)a.Attribute("key") == key).Select(a => (string)a.Attribute("value")).FirstOrDefault();
var app = WebApplication.Create();
object sync = new object();

app.MapPost("/projectcache/changesets", async (HttpRequest request) =>
{
    JsonNode body = await JsonNode.ParseAsync(request.Body);
    long projectID = body["projectID"].GetValue<long>();
    JsonArray changesets = body["changesets"].AsArray();
    string file = Path.Combine(data, "projectcache", projectID + ".json");
    int version;
    lock (sync)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.AppendAllLines(file, changesets.Select(changeset => changeset.ToJsonString()));
        version = File.ReadLines(file).Count();
    }
    return Results.Json(new { Result = 0, projectID, received = changesets.Count, version }, new JsonSerializerOptions());
});

app.MapGet("/layouts/convert", (string path) =>
{
    var url = new Uri(path);
    string file = Path.Combine(Environment.ExpandEnvironmentVariables(Setting("s3StoreDirectory")), url.Host, url.AbsolutePath.TrimStart('/'));
    if (!File.Exists(file))
    {
        return Results.NotFound();
    }
    byte[] bytes = File.ReadAllBytes(file);
    Stream content = new MemoryStream(bytes);
    if (bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b)
    {
        content = new System.IO.Compression.GZipStream(content, System.IO.Compression.CompressionMode.Decompress);
    }
    var root = System.Xml.Linq.XElement.Load(content);
    return Results.Text(new JsonObject { [root.Name.LocalName] = ToJson(root) }.ToJsonString(), "application/json");
});

static JsonNode ToJson(System.Xml.Linq.XElement element)
{
    var json = new JsonObject();
    foreach (var attribute in element.Attributes())
    {
        json["@" + attribute.Name.LocalName] = attribute.Value;
    }
    foreach (var group in element.Elements().GroupBy(e => e.Name.LocalName))
    {
        json[group.Key] = group.Count() == 1 ? ToJson(group.First()) : new JsonArray(group.Select(ToJson).ToArray());
    }
    if (!element.HasElements && element.Value.Length > 0)
    {
        json["#text"] = element.Value;
    }
    return json;
}

app.MapPost("/PrivateServices/AddToTheme.aspx", (string theme, string backgroundIDs) =>
{
    string[] ids = (backgroundIDs ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
    bool valid = !string.IsNullOrWhiteSpace(theme) && ids.Length > 0 && ids.All(id => Guid.TryParseExact(id, "N", out _));
    if (valid)
    {
        string file = Path.Combine(data, "backgrounds", string.Concat(theme.Split(Path.GetInvalidFileNameChars())) + ".txt");
        lock (sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllLines(file, ids);
        }
    }
    return Results.Text("<ServiceResult><Result>" + (valid ? 0 : -1) + "</Result></ServiceResult>", "text/xml");
});

var approved = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
var payPalPayments = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
IResult Answer(string fields) => Results.Text(fields, "text/plain");
IResult Charge(string what, string order, string amount)
{
    string reference = "P" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
    lock (sync)
    {
        Directory.CreateDirectory(Path.Combine(data, "payments"));
        File.AppendAllLines(Path.Combine(data, "payments", "charges.txt"), new[] { string.Join('\t', reference, order, amount, what) });
    }
    return Answer("RESULT=0&PNREF=" + reference + "&RESPMSG=Approved");
}

app.MapPost("/payment/approve", (HttpRequest request) =>
{
    string key = request.Form["card"].FirstOrDefault() ?? "token:" + request.Form["token"];
    approved[key] = true;
    return Answer("RESULT=0&RESPMSG=Approved");
});
app.MapPost("/payment/charge", (HttpRequest request) =>
{
    var form = request.Form;
    return approved.ContainsKey(form["card"].ToString())
        ? Charge("card " + form["card"].ToString()[^4..], form["order"], form["amount"])
        : Answer("RESULT=12&RESPMSG=Declined");
});
app.MapPost("/payment/paypal/start", (HttpRequest request) =>
{
    string token = "EC-" + Guid.NewGuid().ToString("N").Substring(0, 17).ToUpperInvariant();
    payPalPayments[token] = request.Form["order"] + "\t" + request.Form["amount"];
    return Answer("RESULT=0&TOKEN=" + token + "&RESPMSG=Pending");
});
app.MapGet("/payment/paypal/checkout", (string token) => payPalPayments.TryGetValue(token ?? "", out string payment)
    ? Results.Content("<html><body><h2>PayPal</h2><p>Pay $" + payment.Split('\t')[1] + " for order " + payment.Split('\t')[0] + ".</p></body></html>", "text/html")
    : Results.NotFound());
app.MapPost("/payment/paypal/confirm", (HttpRequest request) =>
{
    string token = request.Form["token"];
    return payPalPayments.TryGetValue(token ?? "", out string payment) && approved.ContainsKey("token:" + token)
        ? Charge("PayPal " + token, payment.Split('\t')[0], request.Form["amount"])
        : Answer("RESULT=12&RESPMSG=Not approved by the buyer");
});

app.MapMethods("/recaptcha/api/siteverify", new[] { "GET", "POST" }, (HttpRequest request) =>
{
    string secret = request.Query["secret"], response = request.Query["response"];
    if (secret != Setting("recaptchaSecretKey"))
    {
        return Results.Json(new Dictionary<string, object> { ["success"] = false, ["error-codes"] = new[] { "invalid-input-secret" } });
    }
    if (string.IsNullOrEmpty(response))
    {
        return Results.Json(new Dictionary<string, object> { ["success"] = false, ["error-codes"] = new[] { "missing-input-response" } });
    }
    return Results.Json(new Dictionary<string, object> { ["success"] = true, ["hostname"] = "127.0.0.1" });
});

app.Run("http://127.0.0.1:8090");
