// Stand-ins for the HTTP services that the back end calls on other servers, on 127.0.0.1:8090, one path a service,
// each doing plain work on its input. Its data goes under the folder given as the first argument (var/services); the
// second names the back end's settings (config/Pilot.xml), where it finds the secrets it checks.
//   POST /projectcache/changesets  the project cache: takes a project's changesets, {"projectID":..,"token":..,"changesets":[..]},
//                                  appends them to {data}/projectcache/{projectID}.json (one line a changeset) and answers
//                                  {"Result":0,"projectID":..,"received":n,"version":m}, m the changesets the project has now.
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
