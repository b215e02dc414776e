// Stand-ins for the HTTP services that the back end calls on other servers, on 127.0.0.1:8090, one path a service,
// each doing plain work on its input. Its data goes under the folder given as the first argument (var/services).
//   POST /projectcache/changesets  the project cache: takes a project's changesets, {"projectID":..,"token":..,"changesets":[..]},
//                                  appends them to {data}/projectcache/{projectID}.json (one line a changeset) and answers
//                                  {"Result":0,"projectID":..,"received":n,"version":m}, m the changesets the project has now.
using System.Text.Json;
using System.Text.Json.Nodes;

string data = args.Length > 0 ? args[0] : "var/services";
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

app.Run("http://127.0.0.1:8090");
