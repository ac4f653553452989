// Stand-in for the update server, to try the launcher here; the real server is not part of this
// project. Serves the .pak files of --paks DIR and a manifest.json computed from them at each request.
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var paksDir = Path.GetFullPath(app.Configuration["paks"] ?? ".");

app.MapGet("/manifest.json", () => Results.Json(new
{
    paks = Directory.GetFiles(paksDir, "*.pak").ToDictionary(
        f => Path.GetFileNameWithoutExtension(f),
        f => new { sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))), size = new FileInfo(f).Length }),
}));

app.MapGet("/{name}.pak", (string name) =>
{
    var path = Path.Combine(paksDir, name + ".pak");
    return File.Exists(path)
        ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.Run();
