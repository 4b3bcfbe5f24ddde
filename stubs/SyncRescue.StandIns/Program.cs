// Stand-in for Google's sign-in, the part of the Drive v3 API that GoogleDriveEngine calls, and
// the licence server, for tests and tries on this machine. It is not Google or the licence
// server: sign-in consents at once for its one account, Drive keeps files for real in a folder
// (a file's id is its path, in hex), and the licence server always refuses.
// Start: dotnet run --project stubs/SyncRescue.StandIns -- --urls http://127.0.0.1:5080 --data FOLDER
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

// Codes and tokens live only in memory, so a restart signs everyone out, and Drive ids turn into
// paths under the data folder through IdOf and PathOf, so each Drive endpoint works on the file
// system directly.
const string Email = "backup.tester@example.com";
const string FolderType = "application/vnd.google-apps.folder";

var app = WebApplication.CreateBuilder(args).Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "syncrescue-drive"));
Directory.CreateDirectory(data);
var codes = new ConcurrentDictionary<string, (string Challenge, string Redirect)>();
var accessTokens = new ConcurrentDictionary<string, DateTimeOffset>();
var refreshTokens = new ConcurrentDictionary<string, bool>();

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
string IdOf(string relative) => relative.Length == 0 ? "root" : Convert.ToHexString(Encoding.UTF8.GetBytes(relative));
string PathOf(string id) => Path.Combine(data, id == "root" ? string.Empty : Encoding.UTF8.GetString(Convert.FromHexString(id)));
// Where a new file or folder goes: its metadata names it and its parent.
string NewPath(JsonElement metadata) =>
    Path.Combine(PathOf(metadata.GetProperty("parents")[0].GetString()!), metadata.GetProperty("name").GetString()!);
string Relative(string path) => Path.GetRelativePath(data, path).Replace('\\', '/');

object Describe(string path) => Directory.Exists(path)
    ? new { id = IdOf(Relative(path)), name = Path.GetFileName(path), mimeType = FolderType }
    : new
    {
        id = IdOf(Relative(path)), name = Path.GetFileName(path), mimeType = "application/octet-stream",
        size = new FileInfo(path).Length.ToString(),
        md5Checksum = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path))),
    };

// Google's OAuth: the consent page answers at once with a code on the app's redirect.
app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) =>
{
    var redirect = request.Query["redirect_uri"].ToString();
    // Any non-empty client_id is accepted, unlike Google, which rejects a client that is not
    // registered.
    if (string.IsNullOrEmpty(request.Query["client_id"]) || !redirect.StartsWith("http://127.0.0.1:"))
    {
        return Results.BadRequest("invalid_request");
    }

    var code = NewToken();
    codes[code] = (request.Query["code_challenge"].ToString(), redirect);
    return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(request.Query["state"].ToString())}");
});

app.MapPost("/token", (HttpRequest request) =>
{
    var form = request.Form;
    if (form["grant_type"] == "authorization_code")
    {
        var verifier = form["code_verifier"].ToString();
        // Only the S256 method is checked and code_challenge_method is ignored, whereas Google
        // also accepts plain.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (!codes.TryRemove(form["code"].ToString(), out var issued) || issued.Challenge != challenge || issued.Redirect != form["redirect_uri"])
        {
            return Results.BadRequest(new { error = "invalid_grant" });
        }
    }
    else if (form["grant_type"] != "refresh_token" || !refreshTokens.ContainsKey(form["refresh_token"].ToString()))
    {
        return Results.BadRequest(new { error = "invalid_grant" });
    }

    var access = NewToken();
    accessTokens[access] = DateTimeOffset.UtcNow.AddHours(1);
    var refresh = form["grant_type"] == "refresh_token" ? null : NewToken();
    if (refresh is not null)
    {
        refreshTokens[refresh] = true;
    }

    return Results.Json(new { access_token = access, expires_in = 3600, refresh_token = refresh, token_type = "Bearer" });
});

app.MapPost("/revoke", (HttpRequest request) =>
{
    var token = request.Form["token"].ToString();
    return refreshTokens.TryRemove(token, out _) | accessTokens.TryRemove(token, out _) ? Results.Ok() : Results.BadRequest();
});

// Drive refuses every call without a token that the sign-in above issued.
var drive = app.MapGroup("/").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && accessTokens.TryGetValue(header[7..], out var expires) && expires > DateTimeOffset.UtcNow
        ? await next(context)
        : Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401);
});

drive.MapGet("/drive/v3/about", () => Results.Json(new { user = new { emailAddress = Email } }));

drive.MapGet("/drive/v3/files", (string q) =>
{
    var parent = Regex.Match(q, @"'([^']*)' in parents").Groups[1].Value;
    var name = Regex.Match(q, @"name = '((?:[^'\\]|\\.)*)'");
    var folder = PathOf(parent);
    var files = Directory.Exists(folder)
        ? Directory.EnumerateFileSystemEntries(folder)
            .Where(path => !name.Success || Path.GetFileName(path) == Regex.Unescape(name.Groups[1].Value))
            .Where(path => !q.Contains($"mimeType = '{FolderType}'") || Directory.Exists(path))
            .Select(Describe).ToList()
        : [];
    return Results.Json(new { files });
});

drive.MapPost("/drive/v3/files", async (HttpRequest request) =>
{
    var metadata = await JsonDocument.ParseAsync(request.Body);
    var path = NewPath(metadata.RootElement);
    if (metadata.RootElement.TryGetProperty("mimeType", out var type) && type.GetString() == FolderType)
    {
        Directory.CreateDirectory(path);
    }
    else
    {
        File.WriteAllBytes(path, []);
    }

    return Results.Json(Describe(path));
});

drive.MapDelete("/drive/v3/files/{id}", (string id) =>
{
    var path = PathOf(id);
    if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    else if (File.Exists(path)) File.Delete(path);
    else return Results.NotFound();
    return Results.NoContent();
});

// Multipart uploads: the first part is the JSON metadata, the second the content.
async Task<IResult> Upload(HttpRequest request, string? id)
{
    var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value!;
    var reader = new MultipartReader(boundary, request.Body);
    var metadata = await JsonDocument.ParseAsync((await reader.ReadNextSectionAsync())!.Body);
    var content = (await reader.ReadNextSectionAsync())!.Body;
    // The name is the path, so a second file of the same name in a folder replaces the first,
    // unlike Drive, which keeps both.
    var path = id is null
        ? NewPath(metadata.RootElement)
        : PathOf(id);
    if (id is not null && !File.Exists(path))
    {
        return Results.NotFound();
    }

    await using (var file = File.Create(path))
    {
        await content.CopyToAsync(file);
    }

    return Results.Json(Describe(path));
}

drive.MapPost("/upload/drive/v3/files", (HttpRequest request) => Upload(request, null));
// On update the metadata part is read but ignored, unlike Drive, which applies it, such as a new
// name.
drive.MapPatch("/upload/drive/v3/files/{id}", (HttpRequest request, string id) => Upload(request, id));

// The licence server: it always refuses.
app.MapPost("/licence/{action}", (string action) =>
    Results.Json(new { error = "The licence server refused this key." }, statusCode: 403));

app.Run();
