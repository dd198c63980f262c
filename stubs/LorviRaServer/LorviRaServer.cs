// Replacement for the LorviRa backend, which cannot be had here: a small working server on
// loopback with its state in memory. It follows ../shared/api.md. The generation itself is a
// plain stand-in (no served package makes CAD from photos): it writes boxes for the type asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorviRa.Server
{
    public class LorviRaServer : IDisposable
    {
        public const double StartingBalance = 100;
        static readonly Dictionary<string, double> TierCosts = new Dictionary<string, double>
        {
            ["gpt_6_astra_openai"] = 40, ["claude_opus_5_5_subscription"] = 60,
        };
        static readonly Dictionary<string, double> WorkflowCosts = new Dictionary<string, double>
        {
            ["ring_cad_improve"] = 20, ["jewelry_cad_improve"] = 25,
        };
        static readonly (string Name, double Credits, string Price, string TierId)[] Packages =
        {
            ("Starter", 100, "$10", "pack_100"), ("Studio", 500, "$45", "pack_500"), ("Atelier", 1500, "$120", "pack_1500"),
        };
        static readonly string[] Nodes = { "reference", "research", "analysis", "contract", "structure", "build", "postprocess" };

        class Account { public double Balance = StartingBalance; public bool Admin; public List<JObject> Assets = new List<JObject>(); }
        class Run
        {
            public string Id, Owner, Type, Description, Tier, ImproveOf, FailReason;
            public JArray Photos;
            public double Cost;
            public int Polls;
            public string State = "running";
            public JObject Result, Version;
        }

        readonly HttpListener _listener = new HttpListener();
        readonly byte[] _secret = new byte[32];
        readonly object _lock = new object();
        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        readonly Dictionary<string, Run> _runs = new Dictionary<string, Run>();
        readonly HashSet<string> _improved = new HashSet<string>();
        readonly int _pollsPerRun;

        public string Url { get; }

        public LorviRaServer(int port, int pollsPerRun = 6)
        {
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(_secret);
            _pollsPerRun = Math.Max(1, pollsPerRun);
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string Option(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
            var server = new LorviRaServer(int.Parse(Option("--port", "8765")), int.Parse(Option("--polls", "6")));
            Console.WriteLine("LorviRa server replacement on " + server.Url + "  (sign-in key: " + server.Url + "/connect-rhino)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() { try { _listener.Close(); } catch (Exception) { } }

        /// <summary>Adds credits to an account: only a test's own in-process call does this (checkout never pays).</summary>
        public void AddCredits(string email, double credits) { lock (_lock) AccountOf(email, false).Balance += credits; }

        public double BalanceOf(string email) { lock (_lock) return AccountOf(email, false).Balance; }

        /// <summary>A fresh signed key, as the sign-in page shows it.</summary>
        public string KeyFor(string email, bool admin, TimeSpan? lifetime = null)
        {
            var header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var exp = DateTimeOffset.UtcNow.Add(lifetime ?? TimeSpan.FromDays(30)).ToUnixTimeSeconds();
            var payload = B64(Encoding.UTF8.GetBytes(new JObject { ["email"] = email, ["admin"] = admin, ["exp"] = exp }.ToString(Formatting.None)));
            return header + "." + payload + "." + Sign(header + "." + payload);
        }

        string Sign(string data) { using (var h = new HMACSHA256(_secret)) return B64(h.ComputeHash(Encoding.UTF8.GetBytes(data))); }
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static byte[] UnB64(string s) { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }

        /// <returns>The key's payload, or null for a missing, forged or expired key.</returns>
        JObject Verify(string key)
        {
            var parts = (key ?? "").Split('.');
            if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2]) return null;
            try
            {
                var payload = JObject.Parse(Encoding.UTF8.GetString(UnB64(parts[1])));
                return (long)payload["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
            }
            catch (Exception) { return null; }
        }

        Account AccountOf(string email, bool admin)
        {
            if (!_accounts.TryGetValue(email, out var a)) _accounts[email] = a = new Account();
            a.Admin |= admin;
            return a;
        }

        class Answer : Exception { public int Status; public Answer(int status, string message) : base(message) { Status = status; } }

        void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                object body;
                lock (_lock) body = Route(context.Request);
                var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body is string html ? html : ((JToken)body).ToString(Formatting.None));
                response.ContentType = body is byte[] ? "application/octet-stream" : body is string ? "text/html; charset=utf-8" : "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                var answer = e as Answer ?? new Answer(500, "Something went wrong on LorviRa: " + e.Message);
                response.StatusCode = answer.Status;
                response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(new JObject { ["error"] = answer.Message }.ToString(Formatting.None));
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally { try { response.Close(); } catch (Exception) { } }
        }

        object Route(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            var get = request.HttpMethod == "GET";
            Match m;

            if (get && path == "/connect-rhino")
            {
                var email = string.IsNullOrEmpty(query["email"]) ? "you@example.com" : query["email"];
                return "<html><body><h1>Connect Rhino</h1><p>Signed in as " + WebUtility.HtmlEncode(email) +
                       ". Copy Rhino sign-in key:</p><pre>" + KeyFor(email, query["admin"] == "1") + "</pre></body></html>";
            }
            if (get && path.StartsWith("/checkout/"))
                return "<html><body><h1>Checkout</h1><p>This is a payment stand-in: the payment was not taken and no credits were added.</p></body></html>";
            if (get && (m = Regex.Match(path, "^/files/([0-9a-f]+)$")).Success)
                return _files.TryGetValue(m.Groups[1].Value, out var file) ? file : throw new Answer(404, "No such file.");
            if (!path.StartsWith("/api/")) throw new Answer(404, "No such page.");

            var claims = Verify(request.Headers["Authorization"]?.Replace("Bearer ", "").Trim());
            if (claims == null) throw new Answer(401, "Your sign-in key is missing, invalid or expired. Sign in again.");
            var me = (string)claims["email"];
            var account = AccountOf(me, (bool)claims["admin"]);

            if (get && path == "/api/me") return new JObject { ["email"] = me, ["is_admin"] = account.Admin };
            if (get && path == "/api/credits") return new JObject { ["balance"] = account.Balance };
            if (get && path == "/api/credits/estimate")
                return new JObject { ["credits"] = query["workflow"] != null ? Cost(WorkflowCosts, query["workflow"]) : Cost(TierCosts, query["tier"]) };
            if (get && path == "/api/credits/packages")
                return new JArray(Packages.Select(p => new JObject { ["name"] = p.Name, ["credits"] = p.Credits, ["price"] = p.Price, ["tier_id"] = p.TierId }));
            if (!get && path == "/api/credits/checkout")
            {
                var tier = (string)ReadJson(request)["tier_id"];
                if (!Packages.Any(p => p.TierId == tier)) throw new Answer(404, "No such credit package.");
                return new JObject { ["url"] = Url + "/checkout/" + NewId() };
            }
            if (!get && path == "/api/uploads")
            {
                byte[] bytes;
                using (var ms = new MemoryStream()) { request.InputStream.CopyTo(ms); bytes = ms.ToArray(); }
                if (bytes.Length == 0) throw new Answer(400, "The upload was empty.");
                var (id, url, sha) = Store(bytes);
                account.Assets.Add(new JObject
                {
                    ["id"] = id, ["kind"] = "jewelry_photo", ["created_at"] = DateTime.UtcNow.ToString("o"),
                    ["artifact_url"] = url, ["artifact_sha256"] = sha, ["thumbnail_url"] = url, ["filename"] = query["filename"],
                });
                return new JObject { ["id"] = id, ["url"] = url, ["sha256"] = sha };
            }
            if (!get && path == "/api/generations")
            {
                var body = ReadJson(request);
                var photos = body["photos"] as JArray ?? new JArray();
                var description = ((string)body["description"] ?? "").Trim();
                if (photos.Count == 0 && description.Length < 10) throw new Answer(400, "Add a photo or describe the piece.");
                var tier = (string)body["tier"];
                var run = new Run { Owner = me, Type = (string)body["jewelry_type"] ?? "ring", Description = description, Photos = photos, Tier = tier, Cost = Cost(TierCosts, tier) };
                return new JObject { ["id"] = Begin(account, run) };
            }
            if (!get && (m = Regex.Match(path, "^/api/assets/([^/]+)/improve$")).Success)
            {
                var asset = account.Assets.FirstOrDefault(a => (string)a["id"] == m.Groups[1].Value && (string)a["kind"] == "generated_cad")
                            ?? throw new Answer(404, "No such model on your account.");
                if (_improved.Contains((string)asset["id"]) || asset["improve_of"] != null) throw new Answer(409, "This version has been improved already.");
                var workflow = (string)asset["family"] == "ring" ? "ring_cad_improve" : "jewelry_cad_improve";
                var source = _runs[(string)asset["run_id"]];
                var run = new Run { Owner = me, Type = source.Type, Description = source.Description, Photos = source.Photos, Tier = source.Tier, Cost = WorkflowCosts[workflow], ImproveOf = (string)asset["id"] };
                var id = Begin(account, run);
                _improved.Add((string)asset["id"]);
                return new JObject { ["id"] = id };
            }
            if (get && path == "/api/assets")
            {
                int.TryParse(query["limit"], out var limit);
                return new JArray(account.Assets.Where(a => (string)a["kind"] == query["kind"]).Reverse().Take(limit > 0 ? limit : 30));
            }
            if (get && (m = Regex.Match(path, "^/api/generations/([^/]+)/(status|result|version)$")).Success)
            {
                if (!_runs.TryGetValue(m.Groups[1].Value, out var run) || run.Owner != me) throw new Answer(404, "No such generation.");
                switch (m.Groups[2].Value)
                {
                    case "status": return Poll(account, run);
                    case "result": return run.Result ?? throw new Answer(409, "This generation has not finished yet.");
                    default: return run.Version ?? throw new Answer(404, "This model is not saved yet.");
                }
            }
            throw new Answer(404, "No such call.");
        }

        static double Cost(Dictionary<string, double> costs, string key)
            => key != null && costs.TryGetValue(key, out var c) ? c : throw new Answer(400, "Unknown choice: " + key);

        static JObject ReadJson(HttpListenerRequest request)
        {
            try { using (var r = new StreamReader(request.InputStream, Encoding.UTF8)) return JObject.Parse(r.ReadToEnd()); }
            catch (JsonException) { throw new Answer(400, "The request could not be read."); }
        }

        static string NewId() => Guid.NewGuid().ToString("N");

        (string id, string url, string sha) Store(byte[] bytes)
        {
            var id = NewId();
            _files[id] = bytes;
            using (var sha = SHA256.Create())
                return (id, Url + "/files/" + id, string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))));
        }

        string Begin(Account account, Run run)
        {
            if (account.Balance < run.Cost)
                throw new Answer(402, $"Not enough credits: this needs {run.Cost:0} and you have {account.Balance:0}.");
            account.Balance -= run.Cost;
            run.Id = NewId();
            _runs[run.Id] = run;
            return run.Id;
        }

        /// <summary>Each poll moves a run one step; after the set number of polls it finishes.</summary>
        JObject Poll(Account account, Run run)
        {
            if (run.State == "running" && ++run.Polls >= _pollsPerRun) Finish(account, run);
            var reached = Math.Min(Nodes.Length, 1 + run.Polls * Nodes.Length / _pollsPerRun);
            var visits = new JObject();
            foreach (var node in Nodes.Take(reached)) visits[node] = 1;
            return new JObject
            {
                ["status"] = run.State,
                ["runtime"] = new JObject { ["state"] = run.State, ["total_visits"] = run.Polls * 25, ["node_visits"] = visits },
            };
        }

        void Finish(Account account, Run run)
        {
            foreach (var photo in run.Photos)
            {
                var id = ((string)photo["url"] ?? "").Split('/').Last();
                if (!_files.TryGetValue(id, out var bytes) || !IsImage(bytes))
                    run.FailReason = "One of the photos is not a JPEG, PNG or WEBP image. Upload the photos again as images.";
            }
            if (run.FailReason != null)
            {
                run.State = "failed";
                account.Balance += run.Cost;
                run.Result = new JObject { ["error"] = new JObject { ["user_message"] = run.FailReason } };
                return;
            }

            var model = Store(Encoding.UTF8.GetBytes(Model(run.Type).ToString(Formatting.Indented)));
            var thumb = Store(Blank());
            var family = run.Type == "ring" ? "ring" : "jewelry";
            var artifact = new JObject { ["url"] = model.url, ["sha256"] = model.sha };
            // Manufacturing review is asked for when the description names a size under 1 mm.
            var review = Regex.Matches(run.Description, @"(\d+(?:\.\d+)?)\s*mm").Cast<Match>().Any(x => double.Parse(x.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 1.0);
            run.Result = new JObject { ["outputs"] = new JObject { ["threedm_artifact"] = artifact, ["manufacturing_status"] = review ? "needs_review" : "ok" } };
            run.State = "completed";

            var words = run.Description.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Take(6).ToList();
            var asset = new JObject
            {
                ["id"] = NewId(), ["kind"] = "generated_cad", ["run_id"] = run.Id, ["family"] = family,
                ["display_name"] = (words.Count > 0 ? string.Join(" ", words) : char.ToUpper(run.Type[0]) + run.Type.Substring(1)) + (run.ImproveOf != null ? " (improved)" : ""),
                ["created_at"] = DateTime.UtcNow.ToString("o"), ["thumbnail_url"] = thumb.url,
                ["metadata"] = new JObject
                {
                    ["category"] = run.Type,
                    ["cad_version"] = new JObject { ["files"] = new JObject { ["threedm"] = artifact.DeepClone(), ["thumbnail"] = new JObject { ["url"] = thumb.url } } },
                },
            };
            if (run.ImproveOf != null) asset["improve_of"] = run.ImproveOf;
            account.Assets.Add(asset);
            run.Version = new JObject { ["asset_id"] = asset["id"], ["family"] = family, ["improvable"] = run.ImproveOf == null };

            if (run.Photos.Count == 0)
            {
                var reference = Store(Blank());
                account.Assets.Add(new JObject
                {
                    ["id"] = NewId(), ["kind"] = "cad_reference", ["created_at"] = DateTime.UtcNow.ToString("o"),
                    ["artifact_url"] = reference.url, ["artifact_sha256"] = reference.sha, ["thumbnail_url"] = reference.url,
                });
            }
        }

        static bool IsImage(byte[] b)
            => b.Length > 12 && ((b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
                || (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                || (Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP"));

        /// <summary>A blank placeholder image, for thumbnails and reference pictures.</summary>
        static byte[] Blank()
        {
            using (var bitmap = new System.Drawing.Bitmap(64, 64))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>The model file: a main piece and its mount welded by one join group, a stone, and a seat cut into the mount.</summary>
        static JObject Model(string type)
        {
            var (piece, mount) = type == "necklace" ? ("pendant", "bail") : type == "earring" ? ("drop", "hook")
                : type == "bracelet" ? ("band", "clasp") : type == "ring" ? ("shank", "head") : ("body", "mount");
            JObject Part(int layer, string name, JObject user, params double[][] boxes)
                => new JObject { ["layer"] = layer, ["name"] = name, ["user"] = user, ["boxes"] = JArray.FromObject(boxes) };
            return new JObject
            {
                ["layers"] = new JArray(new JObject { ["index"] = 0, ["name"] = "METAL" }, new JObject { ["index"] = 1, ["name"] = "GEMS" }, new JObject { ["index"] = 2, ["name"] = "CUT_TOOLS" }),
                ["objects"] = new JArray(
                    Part(0, piece, new JObject { ["join_group"] = type }, new[] { -10.0, -1, -10, 10, 1, -8 }, new[] { -10.0, -1, -8, -8, 1, 8 }, new[] { 8.0, -1, -8, 10, 1, 8 }),
                    Part(0, mount, new JObject { ["join_group"] = type }, new[] { -4.0, -4, 8, 4, 4, 12 }),
                    Part(1, "stone", new JObject(), new[] { -2.5, -2.5, 11, 2.5, 2.5, 14 }),
                    Part(2, "seat", new JObject { ["cut_into"] = mount }, new[] { -2.6, -2.6, 10.5, 2.6, 2.6, 14 })),
            };
        }
    }
}
