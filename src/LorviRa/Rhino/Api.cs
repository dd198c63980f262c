/*
 * Wraps the LorviRa HTTP service as async calls that return plain values or raw JSON. Every call
 * ends in Fetch, which sends one request through a single shared HttpClient and returns the status
 * and body bytes. Fetch turns a non-success answer into an ApiException carrying the server's
 * "error" text, and turns any other exception into an ApiException with status 0. Send adds the
 * base URL to a path and parses the answer as JSON. Download calls Fetch directly for raw bytes
 * and checks their sha256 before saving. Request attaches the bearer token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LorviRa.Rhino
{
  /// <summary>A failed call to LorviRa, with a sentence for the user. Status 0: the service could not be reached.</summary>
  public class ApiException : Exception
  {
    /// <summary>
    /// The HTTP status of a refused answer. It is 0 when no answer arrived or a download could not
    /// be checked or saved. An answer that is not JSON keeps its success status, for example 200.
    /// </summary>
    public int Status { get; }
    public bool SignInExpired => Status == 401;
    public bool NeedsCredits => Status == 402;

    public ApiException(int status, string message) : base(message) { Status = status; }
  }

  /// <summary>The LorviRa service, as the plug-in speaks it. Every failure reaches the caller as ApiException.</summary>
  public class Api
  {
    /// <summary>The model choices; the first is everyone's default.</summary>
    public static readonly (string Label, string Key)[] Tiers =
    {
      ("GPT-6 Astra (OpenAI)", "gpt_6_astra_openai"),
      ("Claude Opus 5.5 (subscription)", "claude_opus_5_5_subscription"),
    };

    public class CreditPackage
    {
      public string Name { get; set; }
      public double Credits { get; set; }
      public string Price { get; set; }
      [JsonProperty("tier_id")] public string TierId { get; set; }
    }

    /// <summary>
    /// One client serves every Api instance. When the 100 second timeout runs out, the client
    /// throws a TaskCanceledException, which Unreachable reports as "took too long".
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    private readonly string _baseUrl;
    private readonly string _token;

    public Api(string baseUrl, string token)
    {
      _baseUrl = (baseUrl ?? "").TrimEnd('/');
      _token = token ?? "";
    }

    public async Task<(string email, bool admin)> Me()
    {
      var me = await Send(HttpMethod.Get, "/api/me");
      // A missing or null is_admin counts as false. The email is passed on as sent, so it can be
      // null.
      return ((string)me["email"], (bool?)me["is_admin"] ?? false);
    }

    public async Task<double> Balance() => (double)(await Send(HttpMethod.Get, "/api/credits"))["balance"];

    public async Task<double> Estimate(string tier)
      => (double)(await Send(HttpMethod.Get, "/api/credits/estimate?tier=" + Uri.EscapeDataString(tier ?? "")))["credits"];

    public async Task<double> EstimateWorkflow(string workflow, string tier)
      => (double)(await Send(HttpMethod.Get, "/api/credits/estimate?workflow=" + Uri.EscapeDataString(workflow) + "&tier=" + Uri.EscapeDataString(tier ?? "")))["credits"];

    public async Task<List<CreditPackage>> CreditPackages()
      => (await Send(HttpMethod.Get, "/api/credits/packages")).ToObject<List<CreditPackage>>();

    public async Task<string> Checkout(string tierId)
      => (string)(await Send(HttpMethod.Post, "/api/credits/checkout", Json(new JObject { ["tier_id"] = tierId })))["url"];

    /// <summary>One upload per photo; the descriptors in the same order.</summary>
    public async Task<JArray> UploadPhotos(IEnumerable<string> paths)
    {
      // Photos are uploaded one after another. Each file is read whole into memory and sent as a
      // raw octet-stream body.
      var uploaded = new JArray();
      foreach (var path in paths)
      {
        var body = new ByteArrayContent(File.ReadAllBytes(path));
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Only the file name goes in the query, never its folder.
        uploaded.Add(await Send(HttpMethod.Post, "/api/uploads?filename=" + Uri.EscapeDataString(Path.GetFileName(path)), body));
      }
      return uploaded;
    }

    public async Task<string> Start(string type, string description, JArray photos, string tier)
    {
      // A null description is sent as "" and null photos as an empty array. Type and tier are sent
      // exactly as given.
      var body = new JObject
      {
        ["jewelry_type"] = type,
        ["description"] = description ?? "",
        ["photos"] = photos ?? new JArray(),
        ["tier"] = tier,
      };
      return (string)(await Send(HttpMethod.Post, "/api/generations", Json(body)))["id"];
    }

    /// <summary>
    /// Status and Result hand back the raw JSON and honour the caller's cancellation token. The
    /// other calls cannot be cancelled.
    /// </summary>
    public Task<JToken> Status(string id, CancellationToken ct)
      => Send(HttpMethod.Get, "/api/generations/" + Uri.EscapeDataString(id) + "/status", null, ct);

    public Task<JToken> Result(string id, CancellationToken ct)
      => Send(HttpMethod.Get, "/api/generations/" + Uri.EscapeDataString(id) + "/result", null, ct);

    /// <summary>The saved version a generation's model belongs to; null while it is not saved.</summary>
    public async Task<(string asset, string family, bool improvable)?> VersionFor(string jobId)
    {
      // A 404 means the model has no saved version yet, so it gives null. Every other failure
      // still throws.
      try
      {
        var v = await Send(HttpMethod.Get, "/api/generations/" + Uri.EscapeDataString(jobId) + "/version");
        return ((string)v["asset_id"], (string)v["family"], (bool?)v["improvable"] ?? false);
      }
      catch (ApiException e) when (e.Status == 404) { return null; }
    }

    public async Task<string> Improve(string assetId)
      => (string)(await Send(HttpMethod.Post, "/api/assets/" + Uri.EscapeDataString(assetId) + "/improve", Json(new JObject())))["id"];

    public async Task<JArray> Assets(string kind, int limit)
      => (JArray)await Send(HttpMethod.Get, "/api/assets?kind=" + Uri.EscapeDataString(kind) + "&limit=" + limit);

    /// <summary>Fetches a descriptor's url (else uri) to path. A file failing the descriptor's sha256 is not kept.</summary>
    public async Task Download(JToken descriptor, string path, CancellationToken ct)
    {
      // "url" is preferred over "uri". A relative address is joined to the base URL, so
      // "/files/ab" becomes base + "/files/ab", and Request then gives it the token.
      var url = (string)descriptor["url"] ?? (string)descriptor["uri"];
      if (string.IsNullOrEmpty(url)) throw new ApiException(0, "The file has no address to download from.");
      // The prefix test also accepts "https" addresses.
      if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = _baseUrl + "/" + url.TrimStart('/');
      // Fetch is used instead of Send because the body is a file, not JSON.
      var (_, bytes) = await Fetch(HttpMethod.Get, url, null, ct).ConfigureAwait(false);

      // The check runs only when the descriptor has a sha256. The hex digest is compared ignoring
      // case.
      var expected = (string)descriptor["sha256"];
      if (!string.IsNullOrEmpty(expected))
      {
        string actual;
        using (var sha = SHA256.Create())
          actual = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
          throw new ApiException(0, "The downloaded file was damaged on the way (checksum mismatch). Try again.");
      }
      // Bytes are written only after the checksum passes, so a damaged download never reaches
      // path. A write error becomes an ApiException with status 0.
      try { File.WriteAllBytes(path, bytes); }
      catch (Exception e) { throw new ApiException(0, "Couldn't save the file: " + e.Message); }
    }

    public async Task<string> DownloadToTemp(JToken descriptor, string name)
    {
      // The name is "lorvira-" plus the given name in the temp folder. Reusing a name overwrites
      // the earlier file.
      var path = Path.Combine(Path.GetTempPath(), "lorvira-" + name);
      await Download(descriptor, path, CancellationToken.None).ConfigureAwait(false);
      return path;
    }

    // ---- plumbing ----------------------------------------------------------

    private static StringContent Json(JToken body)
      => new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

    /// <summary>
    /// The token is added only when the URL starts with the base URL followed by "/", ignoring
    /// case. A download address on another host therefore goes without it.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string url)
    {
      var request = new HttpRequestMessage(method, url);
      // The key goes only to the LorviRa host itself.
      if (url.StartsWith(_baseUrl + "/", StringComparison.OrdinalIgnoreCase))
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
      return request;
    }

    private async Task<JToken> Send(HttpMethod method, string path, HttpContent body = null, CancellationToken ct = default)
    {
      var (status, bytes) = await Fetch(method, _baseUrl + path, body, ct).ConfigureAwait(false);
      try { return JToken.Parse(Encoding.UTF8.GetString(bytes)); }
      catch (JsonException) { throw new ApiException(status, "LorviRa sent an answer that couldn't be read."); }
    }

    /// <summary>One request: the answer's status and bytes, or ApiException.</summary>
    private async Task<(int status, byte[] bytes)> Fetch(HttpMethod method, string url, HttpContent body, CancellationToken ct)
    {
      // An ApiException from Failure is rethrown unchanged. Anything else, including cancellation
      // by the caller's token, becomes Unreachable's status-0 exception, so a cancel also reads as
      // "took too long".
      try
      {
        using (var request = Request(method, url))
        {
          // Disposing the request also disposes its content, so a body object cannot be sent
          // twice.
          request.Content = body;
          using (var response = await Http.SendAsync(request, ct).ConfigureAwait(false))
          {
            // The failure is read from the response before the response is disposed.
            if (!response.IsSuccessStatusCode) throw await Failure(response).ConfigureAwait(false);
            return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
          }
        }
      }
      catch (ApiException) { throw; }
      catch (Exception e) { throw Unreachable(e); }
    }

    private static async Task<ApiException> Failure(HttpResponseMessage response)
    {
      string message = null;
      // If the body is not a JSON object with an "error" string, the message falls back to the
      // status line, for example "LorviRa answered 500 Internal Server Error.".
      try { message = (string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["error"]; }
      catch (Exception) { }
      return new ApiException((int)response.StatusCode,
          string.IsNullOrWhiteSpace(message) ? "LorviRa answered " + (int)response.StatusCode + " " + response.ReasonPhrase + "." : message);
    }

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so the second test alone
    /// would cover both.
    /// </summary>
    private static ApiException Unreachable(Exception e)
      => new ApiException(0, e is TaskCanceledException || e is OperationCanceledException
          ? "LorviRa took too long to answer. Check your connection and try again."
          : "Couldn't reach LorviRa. Check your connection and try again.");
  }
}
