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
