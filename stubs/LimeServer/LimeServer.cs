// Stand-in for the server the client reaches under OBVIRO_SERVER_URL: the sign-in (POST api/lime/token),
// the catalog (lime/catalog, lime/catalog/version, lime/licenseusers/{user}, lime/products/{id}/entitlements)
// and the package download (lime/download[/direct]/{tokenId} answer a signed URL on this server that serves
// the file's bytes from the files folder). Its licence server part (PUT lime/activate, deactivate, verify,
// verify/batch, recover) always refuses: 501 with no body. Like the package manager on Linux, it also writes
// the data folder's catalog/ (catalog.json, product/, package/, component/) and token/token.txt.
// catalog.json here is one file in both formats: the V1 Catalog (components, packages, products with features)
// and the V2 index (products with etag, sharedPackages); each package holds one component (componentsV2[0]).
// Start: LimeServer [--url http://127.0.0.1:5080] --user name:password [--user ...] [--catalog catalog.json]
//        [--files <folder with the package files>] [--data <data folder to write>]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LimeServer
{
    public sealed class LimeServerHost : IDisposable
    {
        private readonly WebApplication app;
        private readonly List<KeyValuePair<string, string>> users;
        private readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        private readonly Dictionary<string, string> files = new Dictionary<string, string>();
        private readonly byte[] signKey = RandomNumberGenerator.GetBytes(32);
        private readonly JsonObject catalog;

        /// <summary>
        /// The address it listens on, e.g. http://127.0.0.1:41234 when started with port 0.
        /// </summary>
        public string Url { get; private set; }

        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5080", catalogPath = Path.Combine(AppContext.BaseDirectory, "catalog.json"), filesFolder = ".", dataFolder = null;
            List<string> users = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--url": url = args[++i]; break;
                    case "--user": users.Add(args[++i]); break;
                    case "--catalog": catalogPath = args[++i]; break;
                    case "--files": filesFolder = args[++i]; break;
                    case "--data": dataFolder = args[++i]; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            using (LimeServerHost host = Start(url, users, catalogPath, filesFolder, dataFolder))
            {
                Console.WriteLine("LimeServer listening, OBVIRO_SERVER_URL=" + host.Url);
                host.app.WaitForShutdown();
            }
        }

        /// <summary>
        /// Starts on url (port 0 picks a free port, see Url), accepting users given as "name:password".
        /// With a dataFolder, the catalog files and a token issued to the first user are written there.
        /// </summary>
        public static LimeServerHost Start(string url, IEnumerable<string> users, string catalogPath, string filesFolder, string dataFolder)
        {
            return new LimeServerHost(url, users, catalogPath, filesFolder, dataFolder);
        }

        private LimeServerHost(string url, IEnumerable<string> users, string catalogPath, string filesFolder, string dataFolder)
        {
            this.users = users.Select(u => u.Split(':', 2)).Select(u => new KeyValuePair<string, string>(u[0], u.Length > 1 ? u[1] : "")).ToList();
            catalog = JsonNode.Parse(File.ReadAllText(catalogPath)).AsObject();
            foreach (JsonNode file in Packages().SelectMany(p => p["componentsV2"].AsArray()).SelectMany(c => c["files"].AsArray()))
            {
                string path = Path.GetFullPath(Path.Combine(filesFolder, Path.GetFileName((string)file["filename"])));
                files[(string)file["tokenId"]] = path;
                if (File.Exists(path))
                    file["filesize"] = new FileInfo(path).Length;
            }
            foreach (JsonNode product in catalog["products"].AsArray())
                product["etag"] = Etag(product);
            catalog["sharedPackages"] = new JsonArray(Packages().Where(IsShared).Select(Ref).ToArray());

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            app = builder.Build();
            MapRoutes();
            app.StartAsync().GetAwaiter().GetResult();
            Url = app.Urls.First();
            if (dataFolder != null)
                WriteDataFolder(dataFolder);
        }

        private void MapRoutes()
        {
            // connectivity check
            app.MapGet("/", () => Results.Ok());
            app.MapPost("/api/lime/token", async (HttpRequest req) =>
            {
                IFormCollection form = await req.ReadFormAsync();
                if (form["grant_type"] != "password")
                    return Json(new JsonObject { ["error"] = "unsupported_grant_type" }, 400);
                string user = form["username"], password = form["password"];
                if (!users.Any(u => u.Key == user && u.Value == password))
                    return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The user name or password is incorrect." }, 400);
                return Json(new JsonObject { ["access_token"] = Issue(user), ["token_type"] = "bearer" }, 200);
            });
            app.MapGet("/lime/licenseusers/{user}", (HttpRequest req, string user) =>
            {
                if (Caller(req) == null)
                    return Results.Unauthorized();
                int i = users.FindIndex(u => u.Key == user);
                return i < 0 ? Results.NotFound() : Json(UserDetails(i), 200);
            });
            app.MapGet("/lime/catalog/version", (HttpRequest req) => Caller(req) == null ? Results.Unauthorized()
                : Json(new JsonObject { ["lastChanged"] = catalog["lastChanged"]?.DeepClone(), ["version"] = catalog["version"]?.DeepClone() }, 200));
            app.MapGet("/lime/catalog", (HttpRequest req) =>
            {
                string user = Caller(req);
                if (user == null)
                    return Results.Unauthorized();
                JsonObject c = catalog.DeepClone().AsObject();
                c["userDetails"] = UserDetails(users.FindIndex(u => u.Key == user));
                return Json(c, 200);
            });
            app.MapGet("/lime/products/{id}/entitlements", (HttpRequest req) => Caller(req) == null ? Results.Unauthorized() : Json(new JsonArray(), 200));
            app.MapGet("/lime/download/{tokenId}", (HttpRequest req, string tokenId) => SignedUrl(req, tokenId));
            app.MapGet("/lime/download/direct/{tokenId}", (HttpRequest req, string tokenId) => SignedUrl(req, tokenId));
            app.MapGet("/files/{tokenId}", (string tokenId, long expires, string sig) =>
                sig != Sign(tokenId, expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? Results.StatusCode(403)
                : files.TryGetValue(tokenId, out string path) && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound());
            // the licence server always refuses
            foreach (string command in new[] { "activate", "deactivate", "verify", "verify/batch", "recover" })
                app.MapPut("/lime/" + command, (HttpRequest req) => Caller(req) == null ? Results.Unauthorized() : Results.StatusCode(501));
        }

        private string Issue(string user)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = user;
            return token;
        }

        private string Caller(HttpRequest req)
        {
            string auth = req.Headers.Authorization;
            return auth != null && auth.StartsWith("Bearer ") && tokens.TryGetValue(auth.Substring(7).Trim(), out string user) ? user : null;
        }

        private IResult SignedUrl(HttpRequest req, string tokenId)
        {
            if (Caller(req) == null)
                return Results.Unauthorized();
            if (!files.ContainsKey(tokenId))
                return Results.NotFound();
            long expires = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds();
            return Results.Text($"{req.Scheme}://{req.Host}/files/{tokenId}?expires={expires}&sig={Sign(tokenId, expires)}");
        }

        private string Sign(string tokenId, long expires)
        {
            return Convert.ToHexString(HMACSHA256.HashData(signKey, Encoding.UTF8.GetBytes(tokenId + "|" + expires)));
        }

        private JsonObject UserDetails(int i)
        {
            return new JsonObject { ["partyId"] = i + 1, ["roles"] = new JsonArray(), ["username"] = users[i].Key };
        }

        private static IResult Json(JsonNode body, int status)
        {
            return Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);
        }

        private JsonArray Packages()
        {
            return catalog["packages"].AsArray();
        }

        private static bool IsShared(JsonNode package)
        {
            return string.Equals((string)package["packageType"], "Shared", StringComparison.OrdinalIgnoreCase);
        }

        private static string Etag(JsonNode node)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(node.ToJsonString()))).ToLowerInvariant();
        }

        // a package entry of the V2 index or of a V2 product
        private static JsonNode Ref(JsonNode package)
        {
            return new JsonObject { ["etag"] = Etag(package), ["componentType"] = package["componentsV2"][0]["componentType"]?.DeepClone(), ["id"] = package["id"].DeepClone() };
        }

        // copies the keys present in from, each given as "name" or "name=nameInFrom"
        private static void Copy(JsonObject to, JsonNode from, params string[] keys)
        {
            foreach (string[] k in keys.Select(k => k.Split('=')))
                if (from[k[k.Length - 1]] != null)
                    to[k[0]] = from[k[k.Length - 1]].DeepClone();
        }

        private void WriteDataFolder(string dataFolder)
        {
            string dir = Path.Combine(dataFolder, "catalog");
            foreach (string sub in new[] { "product", "package", "component" })
                Directory.CreateDirectory(Path.Combine(dir, sub));
            File.WriteAllText(Path.Combine(dir, "catalog.json"), catalog.ToJsonString());
            foreach (JsonNode product in catalog["products"].AsArray())
            {
                JsonObject v2 = product.DeepClone().AsObject();
                v2["packages"] = new JsonArray(Packages().Where(p => !IsShared(p) && (string)p["productId"] == (string)product["id"]).Select(Ref).ToArray());
                File.WriteAllText(Path.Combine(dir, "product", (string)product["id"] + ".json"), v2.ToJsonString());
            }
            foreach (JsonNode package in Packages())
            {
                JsonNode component = package["componentsV2"][0];
                JsonObject v2 = new JsonObject { ["etag"] = Etag(package) };
                Copy(v2, package, "id", "productId", "packageType", "releaseBranch", "targetOS", "targetArch", "isAutoUpdateEnabled", "isAutoUpdateOptional", "name=filename", "releaseDateUTC=datePublished");
                Copy(v2, component, "componentId", "componentType", "version", "releaseNote", "updateLevel", "updateSchedule", "updateDeadlineUTC", "notificationDuration", "updateOfflineOnly", "files");
                Copy(v2, catalog["components"].AsArray().FirstOrDefault(c => (string)c["id"] == (string)component["componentId"]), "componentName=name");
                File.WriteAllText(Path.Combine(dir, "package", (string)package["id"] + ".json"), v2.ToJsonString());
            }
            foreach (JsonNode component in catalog["components"].AsArray())
                File.WriteAllText(Path.Combine(dir, "component", (string)component["name"] + ".json"), component.ToJsonString());
            if (users.Count > 0)
            {
                Directory.CreateDirectory(Path.Combine(dataFolder, "token"));
                File.WriteAllText(Path.Combine(dataFolder, "token", "token.txt"), Issue(users[0].Key) + "\n");
            }
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
