using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LorviRa.Rhino
{
  /// <summary>One generation run. Survives plugin reloads (serialised into settings).</summary>
  public class Job
  {
    public string Id { get; set; }
    public string Title { get; set; }
    public string JewelryType { get; set; }
    public DateTime StartedUtc { get; set; }
    public string State { get; set; } = "running";   // running, completed, failed
    public string Phase { get; set; } = "Starting";
    public double Progress { get; set; }
    public string Error { get; set; }
    /// <summary>"generate" or "improve".</summary>
    public string Kind { get; set; } = "generate";
    /// <summary>Which family's CAD task serves this model, so Improve re-enters the right one.</summary>
    public string Family { get; set; }
    /// <summary>Raw artifact JSON kept so the artifact downloader can fetch it again.</summary>
    public string ThreedmArtifact { get; set; }
    public bool Inserted { get; set; }
    /// <summary>Objects this job added, so they can be taken back out.</summary>
    public List<string> InsertedIds { get; set; } = new List<string>();
    /// <summary>What the inspection found.</summary>
    public string ReviewNote { get; set; }
    public string AssetId { get; set; }
    public bool? Improvable { get; set; }
    /// <summary>Runtime serial of the document this job was inserted into.</summary>
    public uint DocSerial { get; set; }

    [JsonIgnore] public bool Running => State == "running";
    [JsonIgnore] public TimeSpan Elapsed => DateTime.UtcNow - StartedUtc;
  }

  /// <summary>
  /// Runs generations to completion independently of the UI, in the background of
  /// Rhino. Polls the server, notifies when a model is ready, and can insert it.
  /// Polling continues after the panel is closed.
  /// </summary>
  public class Jobs
  {
    public static readonly Jobs Shared = new Jobs();

    /// <summary>Insert finished jobs into the active document automatically.</summary>
    public bool AutoInsert
    {
      get { return LorviRaPlugin.Instance.Settings.GetBool("auto_insert", true); }
      set { LorviRaPlugin.Instance.Settings.SetBool("auto_insert", value); }
    }

    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(95);
    private const  double ExpectedSteps = 70;

    // Phases, recognised from the node-visit counters the runtime already
    // reports. Matching on structure keeps a renamed node from showing a stale
    // name; an unrecognised counter changes nothing, and the closing line remains.
    private static readonly (string[] keys, string phase)[] Phases =
    {
      (new[]{"postprocess","publish","prepare","capture_validation","generate_capture"}, "Finishing your files"),
      (new[]{"j_gen_","ringrev_"},                                                      "Comparing the model with your photos"),
      (new[]{"build","run_cad","retry_gate","repair"},                                  "Building and checking the model"),
      (new[]{"structure","hardware","assemble","band_module","top_module"},             "Writing the CAD"),
      (new[]{"contract"},                                                               "Planning every part"),
      (new[]{"analysis"},                                                               "Reading your design"),
      (new[]{"text_image","text_reference","viewpoint"},                                "Drawing a reference from your description"),
      (new[]{"research"},                                                               "Studying how this piece is made"),
      (new[]{"reference","route_product","run_config"},                                 "Preparing your photos"),
    };

    public event Action Updated;

    private readonly object _lock = new object();
    private List<Job> _jobs;

    public IReadOnlyList<Job> All
    {
      get
      {
        lock (_lock) { Load(); return _jobs.OrderByDescending(j => j.StartedUtc).ToList(); }
      }
    }

    private void Load()
    {
      // Settings are read once; after that the in-memory list is the source and is written back on
      // each change.
      if (_jobs != null) return;
      try
      {
        _jobs = JsonConvert.DeserializeObject<List<Job>>(
            LorviRaPlugin.Instance.Settings.GetString("jobs", "[]")) ?? new List<Job>();
      }
      catch (Exception) { _jobs = new List<Job>(); }
    }

    private void Save()
    {
      // Only the 30 most recent jobs by start time are kept; older ones, running or not, drop out
      // of both memory and settings.
      var keep = _jobs.OrderByDescending(j => j.StartedUtc).Take(30).ToList(); // no unbounded growth
      _jobs = keep;
      LorviRaPlugin.Instance.Settings.SetString("jobs", JsonConvert.SerializeObject(keep));
    }

    private void Changed()
    {
      // Save holds the lock, but Updated is raised outside it on the UI thread, so handlers can
      // read All without deadlocking.
      lock (_lock) { Save(); }
      RhinoApp.InvokeOnUiThread(() => Updated?.Invoke());
    }

    public void Add(Job job)
    {
      lock (_lock) { Load(); _jobs.Add(job); }
      Changed();
      EnsurePolling();
    }

    public void Remove(Job job)
    {
      lock (_lock) { Load(); _jobs.RemoveAll(j => j.Id == job.Id); }
      Changed();
    }

    /// <summary>Resumes polling for saved jobs that are still running.</summary>
    public void ResumeSaved()
    {
      lock (_lock) { Load(); }
      if (_jobs.Any(j => j.Running)) EnsurePolling();
    }

    // ---- polling -----------------------------------------------------------

    private CancellationTokenSource _poll;

    /// <summary>
    /// Only one poll loop at a time. The loop clears _poll itself when no job is running, so a
    /// later Add starts a new one.
    /// </summary>
    private void EnsurePolling()
    {
      lock (_lock)
      {
        if (_poll != null) return;
        _poll = new CancellationTokenSource();
      }
      var token = _poll.Token;
      Task.Run(async () =>
      {
        while (!token.IsCancellationRequested)
        {
          List<Job> active;
          // Ends the loop once nothing is running; Add or ResumeSaved start it again. _poll is
          // cleared under the same lock that Add takes, so a job added now starts a new loop.
          lock (_lock)
          {
            active = _jobs.Where(j => j.Running).ToList();
            if (active.Count == 0) { _poll = null; return; }
          }

          // While signed out, jobs are not checked, so the GiveUpAfter timeout is not applied
          // either.
          if (Session.Shared.SignedIn)
            foreach (var job in active)
              await Check(job, token).ConfigureAwait(false);

          // Cancelling the delay only ends the wait; the while condition then exits the loop.
          try { await Task.Delay(PollEvery, token).ConfigureAwait(false); }
          catch (TaskCanceledException) { }
        }
        lock (_lock) { _poll = null; }
      });
    }

    private async Task Check(Job job, CancellationToken ct)
    {
      var api = Session.Shared.Api;
      try
      {
        var status = await api.Status(job.Id, ct).ConfigureAwait(false);
        // Prefers runtime.state, then the top-level status, then empty; lower-casing lets
        // "COMPLETED" and "completed" match alike.
        var state  = ((string)status.SelectToken("runtime.state") ?? (string)status["status"] ?? "").ToLowerInvariant();
        // An unrecognised or empty counter set returns null, so the last known phase stays shown.
        job.Phase = PhaseOf(status) ?? job.Phase;

        // Progress from the runtime's visit counter. Never reaches 100 until the
        // runtime reports a terminal state.
        var visits = (double?)status.SelectToken("runtime.total_visits");
        if (visits.HasValue)
          job.Progress = Math.Min(0.95, Math.Max(job.Progress, visits.Value / ExpectedSteps));

        if (state == "completed")
          await Finish(job, api, ct).ConfigureAwait(false);
        else if (state == "failed" || state == "budget_exhausted" || state == "cancelled" || state == "canceled" || state == "timed_out")
          await Fail(job, api, ct).ConfigureAwait(false);
        else if (job.Elapsed > GiveUpAfter)
        {
          job.State = "failed";
          job.Error = "This generation is taking far longer than usual. It may still finish on LorviRa; check your history there.";
        }
      }
      catch (ApiException ex) when (ex.SignInExpired) { Session.Shared.SignOut(); }
      catch (ApiException ex) when (ex.Status == 404 && job.Elapsed > TimeSpan.FromMinutes(3))
      {
        job.State = "failed"; job.Error = "LorviRa can't find this generation any more.";
      }
      catch (Exception) { /* transient; keep polling */ }
      // Runs on every poll, even after a transient error, so each job's changes are saved and the
      // UI refreshes.
      Changed();
    }

    // Keys are node names, plus variant-scoped ids. The first phase in the list
    // with any matching key wins.
    private static string PhaseOf(JToken status)
    {
      var names = new HashSet<string>();
      foreach (var path in new[] { "node_visits", "node_visit_seq", "runtime.node_visits" })
        if (status.SelectToken(path) is JObject o)
          foreach (var p in o.Properties()) names.Add(p.Name);
      if (names.Count == 0) return null;

      foreach (var (keys, phase) in Phases)
        if (names.Any(name => keys.Any(k => name.Contains(k)))) return phase;
      return null;
    }

    private async Task Finish(Job job, Api api, CancellationToken ct)
    {
      var result = await api.Result(job.Id, ct).ConfigureAwait(false);
      // The prevalidation artifact is the fallback when the main one is missing or holds no
      // uri/url.
      var artifact = FindArtifact(result, "threedm_artifact") ?? FindArtifact(result, "prevalidation_threedm_artifact");
      if (artifact == null)
      {
        job.State = "failed";
        job.Error = (string)result.SelectToken("$..user_message")
                    ?? "The generation ended without a model. Your credits were not used for it.";
        return;
      }

      job.ThreedmArtifact = artifact.ToString(Formatting.None);
      job.State = "completed";
      job.Progress = 1;
      job.Phase = "Ready";

      var mfc = (string)result.SelectToken("$..manufacturing_status");
      if (mfc == "needs_review")
        job.ReviewNote = "Some manufacturing checks need a look before casting (see the object notes).";

      // Finds the saved version before the UI callback, so Improve and the panel have the asset id
      // when the model is announced.
      await FindVersion(job, api).ConfigureAwait(false);

      // Notification and insertion touch Rhino's UI and document, so they run on the UI thread.
      RhinoApp.InvokeOnUiThread(() =>
      {
        Notify.Ready(job);
        if (AutoInsert) Insert(job);
      });
    }

    /// <summary>The saved version a job's model belongs to.</summary>
    public static async Task FindVersion(Job job, Api api)
    {
      try
      {
        var match = await api.VersionFor(job.Id).ConfigureAwait(false);
        if (match == null) return;
        job.AssetId    = match.Value.asset;
        job.Family     = match.Value.family;
        job.Improvable = match.Value.improvable;
      }
      catch (ApiException) { /* virtual jobs, or still saving: retried on Improve. */ }
    }

    /// <summary>Starts an improvement run for this result's saved version.</summary>
    public async Task<Job> Improve(Job job)
    {
      var api = Session.Shared.Api;
      // The version may still be saving when the job finishes, so it is looked up again here.
      if (string.IsNullOrEmpty(job.AssetId)) await FindVersion(job, api).ConfigureAwait(false);
      if (string.IsNullOrEmpty(job.AssetId))
        throw new ApiException(404, "LorviRa is still saving this model. Try Improve again in a minute.");
      var id   = await api.Improve(job.AssetId).ConfigureAwait(false);
      var next = new Job
      {
        Id = id, Kind = "improve", JewelryType = job.JewelryType, Family = job.Family,
        StartedUtc = DateTime.UtcNow, Title = job.Title + " (improved)"
      };
      // One pass per version.
      job.Improvable = false;
      Add(next);
      return next;
    }

    /// <summary>Which saved workflow improves a model of this family.</summary>
    public static string ImproveWorkflow(Job job)
    {
      switch (job.Family)
      {
        case "jewelry": return "jewelry_cad_improve";
        // Any family other than "jewelry", including null, uses the ring workflow.
        default:        return "ring_cad_improve";
      }
    }

    /// <summary>Takes a previously inserted job's objects back out.</summary>
    public void RemoveInserted(Job job)
    {
      var doc = RhinoDoc.FromRuntimeSerialNumber(job.DocSerial);
      if (doc == null || job.InsertedIds == null) return;

      // Deletes as one undo step, so a single Undo restores every removed object.
      var record = doc.BeginUndoRecord("LorviRa remove");
      foreach (var str in job.InsertedIds)
        if (Guid.TryParse(str, out var id)) doc.Objects.Delete(id, true);
      doc.EndUndoRecord(record);
      // Runs after the undo record closes, so layer cleanup is not part of the Undo step.
      Importer.PurgeEmptyLayers(doc);
      doc.Views.Redraw();

      job.Inserted = false;
      job.InsertedIds = new List<string>();
      Changed();
    }

    private async Task Fail(Job job, Api api, CancellationToken ct)
    {
      job.State = "failed";
      try
      {
        var result = await api.Result(job.Id, ct).ConfigureAwait(false);
        job.Error = (string)result.SelectToken("$..user_message");
      }
      catch (ApiException e) { job.Error = e.Message; }
      catch (Exception) { /* the default text below is shown */ }
      // A blank server message or an empty exception message both fall back to this default text.
      job.Error = string.IsNullOrWhiteSpace(job.Error)
          ? "This generation could not be completed. Credits held for it are released." : job.Error;
    }

    /// <summary>The first object under the given key that carries a "uri" or "url".</summary>
    private static JToken FindArtifact(JToken result, string key)
    {
      foreach (var t in result.SelectTokens("$.." + key))
        if (t is JObject o && (o["uri"] != null || o["url"] != null)) return o;
      // Only an object with a uri or url counts, so a key holding a string or JSON null is
      // skipped.
      return null;   // literal JSON null counts as absent
    }

    public void Insert(Job job)
    {
      if (string.IsNullOrEmpty(job.ThreedmArtifact)) return;
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) return;
      // Parsed on the calling thread so a malformed stored artifact throws to the caller, not in
      // the background task.
      var artifact = JToken.Parse(job.ThreedmArtifact);
      var api = Session.Shared.Api;

      Task.Run(async () =>
      {
        // A fixed name per job id, so inserting the same job again overwrites the same temp file.
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorvira-" + job.Id + ".3dm");
        try
        {
          await api.Download(artifact, path, CancellationToken.None).ConfigureAwait(false);
          RhinoApp.InvokeOnUiThread(() =>
          {
            // The document was captured before the download, so the model goes into the document
            // that was active when Insert was called.
            try
            {
              var (note, ids) = Importer.Insert(doc, path, job.Title);
              job.Inserted = true;
              job.InsertedIds = ids.Select(g => g.ToString()).ToList();
              job.DocSerial = doc.RuntimeSerialNumber;
              job.ReviewNote = note;
              job.Error = null;
            }
            catch (Exception ex) { job.Error = "Couldn't insert the model: " + ex.Message; }
            Changed();
          });
        }
        catch (Exception ex)
        {
          job.Error = "Couldn't insert the model: " + ex.Message;
          Changed();
        }
      });
    }
  }

  internal static class Notify
  {
    public static void Ready(Job job)
    {
      var msg = "LorviRa: \"" + job.Title + "\" is ready" +
                (Jobs.Shared.AutoInsert ? " and is being added to your file." : ". Open the LorviRa panel to insert it.");
      RhinoApp.WriteLine(msg);
      // The status bar is the quiet, always-visible place; the panel opens too.
      try { global::Rhino.UI.StatusBar.SetMessagePane(msg); } catch (Exception) { }
      try { LorviRaCommand.Show(); } catch (Exception) { }
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        // Windows only: a soft system sound.
        try { System.Media.SystemSounds.Asterisk.Play(); } catch (Exception) { }
      }
    }
  }
}
