using System;
using System.IO;
using System.Linq;
using System.Threading;
using LorviRa.Rhino;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LorviRa.Tests.HostSession;

namespace LorviRa.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Every model has the same three layers, at indexes 0 to 2, with names the importer has to
        /// map; each call writes to a new folder.
        /// </summary>
        static string Model(params JObject[] objects)
        {
            var path = Path.Combine(Folder(), "model.3dm");
            var layers = new JArray(new JObject { ["index"] = 0, ["name"] = "metal" }, new JObject { ["index"] = 1, ["name"] = "Gems" }, new JObject { ["index"] = 2, ["name"] = "cut_tools" });
            File.WriteAllText(path, new JObject { ["layers"] = layers, ["objects"] = new JArray(objects) }.ToString());
            return path;
        }

        /// <summary>
        /// One box per part, from the six values in order, checked later as min x, y, z then max x,
        /// y, z; a null key gives no user strings.
        /// </summary>
        static JObject Part(int layer, string name, string key, string value, params double[] box)
            => new JObject { ["layer"] = layer, ["name"] = name, ["user"] = key == null ? new JObject() : new JObject { [key] = value }, ["boxes"] = JArray.FromObject(new[] { box }) };

        /// <summary>
        /// Takes the first object with the name and gives the name of its layer.
        /// </summary>
        static string LayerOf(RhinoDoc doc, string name) => doc.Layers[doc.Objects.First(o => o.Attributes.Name == name).Attributes.LayerIndex].Name;

        [Fact]
        public void Importer_MapsLayersCutsEachTargetOnceAndJoinsItsGroup()
        {
            var doc = new RhinoDoc();
            // band and top are one join group; top sits on layer 7, which the model lacks; c1
            // names two targets, with a space after the bar, and c2 names top again.
            var path = Model(
                Part(0, "band", "join_group", "g", 0, 0, 0, 10, 2, 2),
                Part(7, "top", "join_group", "g", 3, 0, 2, 7, 2, 6),
                Part(1, "gem", null, null, 4, 0, 5, 6, 2, 7),
                Part(2, "c1", "cut_into", "band| top", 4, 0, 1, 6, 2, 6.5),
                Part(2, "c2", "cut_into", "top", 1, 0, 3, 9, 1, 4));
            var (message, ids) = Importer.Insert(doc, path, "Test ring");

            // Only two targets, band and top, are cut, although top is named by both c1 and c2.
            Assert.Equal("2 cuts applied; 1 join applied.", message);
            // Gems becomes Stones and cut_tools becomes Cut tools.
            Assert.Equal("Stones", LayerOf(doc, "gem"));
            Assert.Equal("Cut tools", LayerOf(doc, "c1"));
            // Two objects are named top after the insert, and none of them is on Stones.
            Assert.Equal(2, doc.Objects.Count(o => o.Attributes.Name == "top"));
            // The weld is made of the cut shapes: c2 is taken out of it.
            var weld = (Brep)doc.Objects.Single(o => doc.Layers[o.Attributes.LayerIndex].Name == "Metal").Geometry;
            // The point (5, 0.5, 3.5) lies inside c2 (x 1 to 9, y 0 to 1, z 3 to 4) and inside top
            // (x 3 to 7, y 0 to 2, z 2 to 6), so no box of the weld may hold it once c2 is cut
            // away.
            Assert.DoesNotContain(weld.Boxes, b => b.Min.X < 5 && 5 < b.Max.X && b.Min.Y < 0.5 && 0.5 < b.Max.Y && b.Min.Z < 3.5 && 3.5 < b.Max.Z);
            Assert.All(doc.Objects.Where(o => o.Attributes.Name == "top"), o => Assert.NotEqual("Stones", doc.Layers[o.Attributes.LayerIndex].Name));
            // Every object in the document came from this insert and is in the returned ids; the
            // undo record is closed and the view zoomed to a valid box.
            Assert.Equal(ids.Count, doc.Objects.Count());
            Assert.Equal(0u, doc.OpenUndoRecord);
            Assert.True(doc.Views.First().ActiveViewport.ZoomedTo.IsValid);
        }

        [Fact]
        public void Importer_LeavesFailedCutsForTheUserAndNeedsTwoBrepsToJoin()
        {
            var doc = new RhinoDoc();
            // solo is alone in its join group, lost names no part, and far lies well away from
            // solo, so no cut or join can succeed.
            var path = Model(
                Part(0, "solo", "join_group", "alone", 0, 0, 0, 2, 2, 2),
                Part(2, "lost", "cut_into", "nothing", 0, 0, 0, 1, 1, 1),
                Part(2, "far", "cut_into", "solo", 50, 50, 50, 51, 51, 51));
            // A blank title still gives a part layer, named from "Model ".
            var (message, _) = Importer.Insert(doc, path, "  ");

            Assert.Equal("2 left for you (originals are on the hidden \"Before finishing\" layer); cut shapes are on the hidden \"Cut tools\" layer.", message);
            Assert.Equal("Metal", LayerOf(doc, "solo"));
            Assert.Contains(doc.Layers, l => l.Name.StartsWith("Model "));
            // A model that cannot be read throws instead of inserting nothing.
            Assert.Throws<InvalidOperationException>(() => Importer.Insert(doc, Path.Combine(Folder(), "missing.3dm"), "x"));
        }

        [Fact]
        public void Importer_CleansThePartNameAndPurgesEmptyLayersButTheCurrentOne()
        {
            var doc = new RhinoDoc();
            var (_, ids) = Importer.Insert(doc, Model(Part(0, "band", null, null, 0, 0, 0, 1, 1, 1), Part(1, "gem", null, null, 0, 0, 1, 1, 1, 2)),
                "Ring: (gold) [18k] {big} \"x\"; a very long name that goes past forty characters");
            var part = doc.Layers.Single(l => l.Name.StartsWith("Ring"));
            Assert.Equal("Ring gold 18k big x a very long name tha " + DateTime.Now.ToString("HH.mm"), part.Name);

            foreach (var id in ids) doc.Objects.Delete(id, true);
            doc.Layers.CurrentLayerIndex = doc.Layers.Single(l => l.Name == "Stones").Index;
            // With the current layer on Stones, that layer and the layers above it stay, as does
            // Default; the other emptied layers go.
            Importer.PurgeEmptyLayers(doc);
            Assert.Equal(new[] { "Default", "LorviRa", part.Name, "Stones" }, doc.Layers.Where(l => !l.IsDeleted).Select(l => l.Name));

            doc.Layers.CurrentLayerIndex = 0;
            // With Default current, every layer the insert made goes.
            Importer.PurgeEmptyLayers(doc);
            Assert.Equal(new[] { "Default" }, doc.Layers.Where(l => !l.IsDeleted).Select(l => l.Name));
        }

        [Fact]
        public void Pictures_ListsEachFileOnceAndCountsEmbeddedAndNonPictures()
        {
            var doc = new RhinoDoc();
            var photo = Photo("placed.png");
            var notes = Path.Combine(Folder(), "notes.txt");
            File.WriteAllText(notes, "text");
            // placed.png is framed twice, inside.png is embedded, notes.txt is no picture, and a
            // box is added; the frame added after them is left unselected.
            var ids = new[]
            {
                doc.Objects.AddPictureFrame(Plane.WorldXY, photo, false, 1, 1, false, false),
                doc.Objects.AddPictureFrame(Plane.WorldXY, photo, false, 1, 1, false, false),
                doc.Objects.AddPictureFrame(Plane.WorldXY, Photo("inside.png"), false, 1, 1, false, true),
                doc.Objects.AddPictureFrame(Plane.WorldXY, notes, false, 1, 1, false, false),
                doc.Objects.AddBrep(new Brep(new[] { new BoundingBox(0, 0, 0, 1, 1, 1) }), new ObjectAttributes()),
            };
            doc.Objects.AddPictureFrame(Plane.WorldXY, Photo("unselected.png"), false, 1, 1, false, false);
            foreach (var id in ids) doc.Objects.FindId(id).Select(true);

            var files = Pictures.FromSelection(doc, out var embedded, out var notPictures);
            // The file framed twice is listed once; the unselected frame is not counted.
            Assert.Equal(new[] { photo }, files);
            Assert.Equal(2, embedded);
            Assert.Equal(1, notPictures);
        }

        [Fact]
        public void Session_ReadsTheTokenBackSignsOutOnAHostSwitchAndFixesTheTierForNonAdmins()
        {
            // Sets the process-wide settings folder and loads the plug-in only on the first call.
            InProcessPlugIn.Load();
            var session = Session.Shared;
            session.SignedInAs("a@example.com", "token-one");
            // A new Session reads the token back, yet the stored setting differs from the token.
            Assert.Equal("token-one", new Session().Token);
            Assert.NotEqual("token-one", LorviRaPlugin.Instance.Settings.GetString("token", ""));

            // A non-admin always reads the default tier; the set value is kept, as it reads back
            // once admin is true.
            session.IsAdmin = false;
            session.Tier = "claude_opus_5_5_subscription";
            Assert.Equal("gpt_6_astra_openai", session.Tier);
            session.IsAdmin = true;
            Assert.Equal("claude_opus_5_5_subscription", session.Tier);

            // Changing host signs out and clears the stored token; the top-up page lies under the
            // base URL.
            session.BaseUrl = Session.StagingUrl;
            Assert.False(session.SignedIn);
            Assert.Equal("", new Session().Token);
            Assert.Equal(Session.StagingUrl + "/credits", session.TopUpUrl);
            // A trailing slash still counts as production.
            session.BaseUrl = Session.ProductionUrl + "/";
            Assert.False(session.IsStaging);
        }

        [Fact]
        public void Api_TurnsRefusedKeysMissingCreditsNoServerAndBadChecksumsIntoApiException()
        {
            using (var server = NewServer())
            {
                // The same key with a character added is refused as an expired sign-in.
                var forged = Assert.Throws<ApiException>(() => Wait(new Api(server.Url, server.KeyFor("a@example.com", false) + "x").Me()));
                Assert.True(forged.SignInExpired);

                var api = new Api(server.Url, server.KeyFor("a@example.com", false));
                // Two generations take 100 to 20, so a third, needing 40, is refused with both
                // numbers.
                Wait(api.Start("ring", "one ring from the test", null, "gpt_6_astra_openai"));
                Wait(api.Start("ring", "two rings from the test", null, "gpt_6_astra_openai"));
                var shortOf = Assert.Throws<ApiException>(() => Wait(api.Start("ring", "three rings from the test", null, "gpt_6_astra_openai")));
                Assert.True(shortOf.NeedsCredits);
                Assert.Equal("Not enough credits: this needs 40 and you have 20.", shortOf.Message);

                var descriptor = (JObject)Wait(api.UploadPhotos(new[] { Photo("p.png") }))[0];
                var path = Path.Combine(Folder(), "copy.png");
                Wait(api.Download(descriptor, path, CancellationToken.None));
                Assert.True(File.Exists(path));
                File.Delete(path);
                // The download checks the file against its sha256; with a wrong hash it throws and
                // leaves no file.
                descriptor["sha256"] = new string('0', 64);
                Assert.Throws<ApiException>(() => Wait(api.Download(descriptor, path, CancellationToken.None)));
                Assert.False(File.Exists(path));

                // With no server to answer, the error carries status 0.
                server.Dispose();
                Assert.Equal(0, Assert.Throws<ApiException>(() => Wait(api.Balance())).Status);
            }
        }

        const string Tier = "gpt_6_astra_openai";

        [Fact]
        public void Jobs_FailAfterThreeMinutesGoneOrAt95MinutesCapProgressKeep30AndTakeTheServersMessage()
        {
            using (var server = NewServer(polls: 2))
            {
                var folder = Folder();
                string key;
                using (var host = new HostSession(server, folder)) { host.SignIn(); key = host.Key; }
                var api = new Api(server.Url, key);
                // Two jobs the server knows: one started normally and one from a text file under a
                // .jpg name.
                var slow = Wait(api.Start("ring", "a ring that takes too long", null, Tier));
                var text = Path.Combine(Folder(), "fake.jpg");
                File.WriteAllText(text, "there is no image in here");
                var bad = Wait(api.Start("ring", "", Wait(api.UploadPhotos(new[] { text })), Tier));

                var now = DateTime.UtcNow;
                // A saved job started the given number of minutes before now.
                JObject Job(string id, double minutesAgo, string state = "running", double progress = 0)
                    => new JObject { ["Id"] = id, ["Title"] = id, ["StartedUtc"] = now.AddMinutes(-minutesAgo), ["State"] = state, ["Progress"] = progress };
                // gone and new are unknown to the server, 4 and 1 minutes old; slow is made to
                // look 96 minutes old; 31 completed jobs, a day and more old, bring the list to
                // 35.
                var jobs = new JArray(Job("gone", 4), Job("new", 1), Job(slow, 96, progress: 0.99), Job(bad, 2));
                for (int i = 0; i < 31; i++) jobs.Add(Job("old-" + i, 60 * 24 + i, "completed"));
                var file = Path.Combine(folder, "LorviRa.Rhino.json");
                var settings = JObject.Parse(File.ReadAllText(file));
                settings["jobs"] = jobs.ToString();
                File.WriteAllText(file, settings.ToString());

                using (var host = new HostSession(server, folder))
                {
                    // Lets the host check every saved job.
                    host.Do("wait 7");
                    var saved = host.SavedJobs.ToDictionary(j => (string)j["Id"]);
                    // The list is cut to 30, and the oldest, old-30, is gone.
                    Assert.Equal(30, saved.Count);
                    Assert.False(saved.ContainsKey("old-30"));
                    // Past three minutes an unknown job fails, but at one minute it still runs.
                    Assert.Equal("LorviRa can't find this generation any more.", (string)saved["gone"]["Error"]);
                    Assert.Equal("running", (string)saved["new"]["State"]);
                    // Past 95 minutes the job fails, and its 0.99 progress is capped to 0.95.
                    Assert.StartsWith("This generation is taking far longer than usual.", (string)saved[slow]["Error"]);
                    Assert.Equal(0.95, (double)saved[slow]["Progress"]);
                    Assert.Equal("Planning every part", (string)saved[slow]["Phase"]);
                    Assert.Equal("failed", (string)saved[bad]["State"]);
                    Assert.StartsWith("One of the photos is not a JPEG, PNG or WEBP image.", (string)saved[bad]["Error"]);
                }
            }
        }

        [Fact]
        public void Panel_NeedsTenCharactersOfDescriptionAndEnoughCredits()
        {
            using (var server = NewServer(polls: 50))
            using (var host = new HostSession(server))
            {
                host.SignIn();
                host.Click("(From a description)");
                // "Gold ring" has 9 characters and keeps Generate disabled; "Gold rings" has 10
                // and ends the line with an enabled Generate.
                Assert.Contains("(Describe the piece first)  (disabled)", host.Type("[text:", "Gold ring"));
                Assert.Matches(new System.Text.RegularExpressions.Regex(@"\] \(Generate\)$", System.Text.RegularExpressions.RegexOptions.Multiline), host.Type("[text:", "Gold rings"));

                var api = new Api(server.Url, host.Key);
                // Two generations leave 100 - 80 = 20 credits, less than the 40 needed.
                Wait(api.Start("ring", "one ring from elsewhere", null, Tier));
                Wait(api.Start("ring", "two rings from elsewhere", null, Tier));
                var panel = host.Click("(From photos)");
                Assert.Contains("This generation needs 40 credits. You have 20.", panel);
                Assert.Contains("(Not enough credits)  (disabled)", panel);
            }
        }

        /// <summary>
        /// Returns the result once Wait has rethrown any failure as its inner exception.
        /// </summary>
        static T Wait<T>(System.Threading.Tasks.Task<T> task) { Wait((System.Threading.Tasks.Task)task); return task.Result; }
        static void Wait(System.Threading.Tasks.Task task)
        {
            try { task.Wait(); }
            catch (AggregateException e) { throw e.InnerException; }
        }
    }

    /// <summary>The plug-in loaded once into the test process by the Rhino stand-in, with its own settings folder.</summary>
    static class InProcessPlugIn
    {
        /// <summary>
        /// Kept for the whole test process, so the plug-in and its settings folder are set up only
        /// once.
        /// </summary>
        static bool _loaded;
        public static void Load()
        {
            if (_loaded) return;
            global::Rhino.Headless.Host.SettingsFolder = Folder();
            global::Rhino.Headless.Host.LoadPlugIn(typeof(LorviRaPlugin).Assembly.Location);
            _loaded = true;
        }
    }
}
