// Stand-in for the modpack's HTTPS server (catalog, maintenance status, package files, screenshots
// and audio, live-stream status, installer release manifest and file). It answers on 127.0.0.1 from
// a data folder that it re-reads on every request:
//   mods.json               the catalog source; each mod's "file" names a package in files/
//   files/, media/, installer/   package files, screenshots and audio, installer builds
//   maintenance.json, twitch-status.json   served as they are
//   installer-release.json  {"version", "file"}; url, sha256 and size are added
//   maintenance.on          while present, every answer is 503 with Retry-After (its number, or 30)
// Usage: dotnet run --project stubs/ModpackServer -- <data folder> [port]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var app = Renmeren.Modpack.Stubs.StubServer.Build(Path.GetFullPath(args[0]), args.Length > 1 ? int.Parse(args[1]) : 8443);
await app.RunAsync();

namespace Renmeren.Modpack.Stubs
{
    public static class StubServer
    {
        public static WebApplication Build(string data, int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(
                Path.Combine(AppContext.BaseDirectory, "localhost.pfx"), "renmeren-stub");
            builder.WebHost.ConfigureKestrel(kestrel =>
                kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
            var app = builder.Build();
            app.Use(async (context, next) =>
            {
                var switchFile = Path.Combine(data, "maintenance.on");
                if (!File.Exists(switchFile)) { await next(context); return; }
                var seconds = int.TryParse(File.ReadAllText(switchFile).Trim(), out var value) ? value : 30;
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                context.Response.Headers.RetryAfter = seconds.ToString();
            });
            app.MapGet("/catalog.json", (HttpRequest request) => Results.Text(Catalog(data, Base(request)), "application/json"));
            app.MapGet("/installer-release.json", (HttpRequest request) =>
            {
                var release = Read(Path.Combine(data, "installer-release.json"));
                var file = Path.Combine(data, "installer", (string)release["file"]!);
                release["url"] = $"{Base(request)}/installer/{Uri.EscapeDataString(Path.GetFileName(file))}";
                release["sha256"] = Sha256(file);
                release["size"] = new FileInfo(file).Length;
                return Results.Text(release.ToJsonString(), "application/json");
            });
            // Static answers carry ETag and Last-Modified and honour conditional requests with 304.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(data),
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream"
            });
            return app;
        }

        private static string Base(HttpRequest request) => $"https://{request.Host}";

        private static JsonObject Read(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

        private static string Sha256(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>Builds the catalog from mods.json with each package's real hash, size and address.</summary>
        private static string Catalog(string data, string root)
        {
            var catalog = Read(Path.Combine(data, "mods.json"));
            var packages = new JsonArray();
            foreach (var mod in catalog["mods"]!.AsArray().Select(node => node!.AsObject()))
            {
                foreach (var list in new[] { "screenshots", "audioPreviews" })
                    if (mod[list] is JsonArray media)
                        mod[list] = new JsonArray([.. media.Select(name => (JsonNode)new JsonObject
                            { ["url"] = $"{root}/media/{Uri.EscapeDataString((string)name!)}" })]);
                if (mod["file"] is not { } fileNode) continue;
                var file = Path.Combine(data, "files", (string)fileNode!);
                var package = new JsonObject
                {
                    ["modKey"] = (string)mod["modKey"]!,
                    ["name"] = (string)mod["name"]!,
                    ["filename"] = Path.GetFileName(file),
                    ["version"] = (string?)mod["version"],
                    ["sha256"] = Sha256(file),
                    ["size"] = new FileInfo(file).Length,
                    ["downloadUrl"] = $"{root}/files/{Uri.EscapeDataString(Path.GetFileName(file))}"
                };
                mod.Remove("file");
                mod["package"] = package.DeepClone();
                packages.Add(package);
            }
            catalog["packages"] = packages;
            return catalog.ToJsonString();
        }
    }
}
