// ServiceStub: the stand-in for the MeltaVex online service that the installer's ServiceHelper
// calls, for trying the program and for CI. It is not the real service: it keeps no state, checks
// nothing and refuses every licence.
//
// Usage: dotnet run --project stubs/ServiceStub -- <port> <packagesFolder> <version> [<catalogue>]
//   port            listens on http://127.0.0.1:<port>/ only
//   packagesFolder  the archives to offer (file names as the catalogue's Abbreviation), and
//                   optionally MeltaVex.exe, served as the newest installer
//   version         the installer version that /version answers, e.g. 1.0.0
//   catalogue       the package catalogue; default Packages.json next to the stub's binary
//                   (copied there from src/Packages.json by the build)
// Point the installer at it with App.config's ServiceUrl = http://127.0.0.1:<port>/
//
// Paths: GET version, items?version=N, news, files/<name>, installer; POST license, events.
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length < 3 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Usage: ServiceStub <port> <packagesFolder> <version> [<catalogue>]");
    return 1;
}

string packages = Path.GetFullPath(args[1]);
string version = args[2];
string cataloguePath = args.Length > 3 ? args[3] : Path.Combine(AppContext.BaseDirectory, "Packages.json");
string newsPath = Path.Combine(AppContext.BaseDirectory, "news.json");
string prefix = $"http://127.0.0.1:{port}/";
var catalogue = JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(cataloguePath)) ?? new List<Item>();

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"MeltaVex service stub on {prefix}, packages from {packages}, version {version}");

while (true)
{
    var context = listener.GetContext();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    Console.WriteLine($"{request.HttpMethod} {request.RawUrl}");
    try
    {
        string path = request.Url!.AbsolutePath;
        bool get = request.HttpMethod == "GET";
        bool post = request.HttpMethod == "POST";

        if (get && path == "/version")
        {
            Send(response, 200, "text/plain", version);
        }
        else if (get && path == "/items")
        {
            var items = catalogue
                .Select(entry => (entry, file: new FileInfo(Path.Combine(packages, entry.Abbreviation ?? ""))))
                .Where(pair => pair.entry.Abbreviation != null && pair.file.Exists)
                .Select(pair => pair.entry with
                {
                    Url = prefix + "files/" + Uri.EscapeDataString(pair.file.Name),
                    FileSize = pair.file.Length.ToString(),
                    DateModified = pair.file.LastWriteTimeUtc
                })
                .ToList();
            Send(response, 200, "application/json", JsonSerializer.Serialize(items));
        }
        else if (get && path == "/news")
        {
            Send(response, 200, "application/json", File.ReadAllText(newsPath));
        }
        else if (post && path == "/license")
        {
            Send(response, 200, "application/json",
                "{\"IsValid\": false, \"Version\": 0, \"IsRelease\": false, \"ServiceStatus\": 1}");
        }
        else if (post && path == "/events")
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                Console.WriteLine("  event: " + reader.ReadToEnd());
            }
            Send(response, 200, "text/plain", "");
        }
        else if (get && path.StartsWith("/files/"))
        {
            string name = Uri.UnescapeDataString(path.Substring("/files/".Length));
            if (name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
            {
                Send(response, 400, "text/plain", "Bad file name");
            }
            else
            {
                SendFile(response, Path.Combine(packages, name));
            }
        }
        else if (get && path == "/installer")
        {
            SendFile(response, Path.Combine(packages, "MeltaVex.exe"));
        }
        else
        {
            Send(response, 404, "text/plain", "Not found");
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("  error: " + ex.Message);
        try
        {
            response.StatusCode = 500;
        }
        catch
        {
        }
    }
    finally
    {
        response.Close();
    }
}

static void Send(HttpListenerResponse response, int status, string contentType, string body)
{
    byte[] bytes = Encoding.UTF8.GetBytes(body);
    response.StatusCode = status;
    response.ContentType = contentType + "; charset=utf-8";
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes, 0, bytes.Length);
}

static void SendFile(HttpListenerResponse response, string file)
{
    if (!File.Exists(file))
    {
        Send(response, 404, "text/plain", "Not found");
        return;
    }

    using var stream = File.OpenRead(file);
    response.StatusCode = 200;
    response.ContentType = "application/octet-stream";
    response.ContentLength64 = stream.Length;
    stream.CopyTo(response.OutputStream);
}

/// <summary>
/// A catalogue entry, in the shape of the installer's DownloadModel.
/// </summary>
record Item
{
    public string? Url { get; init; }
    public string? ItemName { get; init; }
    public string? Description { get; init; }
    public string? Abbreviation { get; init; }
    public int Section { get; init; }
    public string? IconName { get; init; }
    public string? RegistryDisplayName { get; init; }
    public DateTime DateModified { get; init; }
    public string? FileSize { get; init; }
    public bool IsAvailable { get; init; }
    public bool RequiresMain { get; init; }
}
