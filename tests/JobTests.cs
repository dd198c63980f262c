/*
 * Runs each user job against a new test server and a host process, typing commands and clicking
 * panel controls by their captions, then checking the printed panel, the host's log, the server's
 * balance or the settings file. Tests that start a second HostSession on the same settings folder
 * check what survives a restart. The server gives a signed-in account 100 credits; the numbers
 * checked below work out to 40 per generation on the default tier and 20 per improvement.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LorviRa.Rhino;
using Newtonsoft.Json.Linq;
using Xunit;
using static LorviRa.Tests.HostSession;

namespace LorviRa.Tests
{
    /// <summary>One test a job of shared/jobs.md, started where a user starts it, in the host example.</summary>
    public class JobTests
    {
        /// <summary>
        /// "answer files" sets the files the host's next file dialog returns; the click then opens
        /// that dialog, found by the start of its caption.
        /// </summary>
        static void AddPhoto(HostSession host, string name = "ring.png")
        {
            host.Do("answer files " + Photo(name));
            host.Click("(Add photos");
        }

        [Fact]
        public void Job01_LorviRaCommandOpensThePanelOnItsSignInView()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                var panel = host.Do("LorviRa");
                Assert.Contains("Connect your LorviRa account", panel);
                Assert.Contains("(Sign in with Google)", panel);
            }
        }

        [Fact]
        public void Job02_SignInByPageKeyEnterOrClipboardAndSayWhyNot()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                host.Do("LorviRa");
                // The host does not open a browser; it prints the address it would open.
                Assert.Contains("[browser] opens " + server.Url + "/connect-rhino", host.Click("Sign in with Google"));
                // Connect with an empty key field is refused with a message and nothing is sent.
                Assert.Contains("Paste the key from the Connect Rhino page first.", host.Click("(Connect)"));

                // This key expired a minute ago; it is sent with Enter in the key field instead of
                // Connect, and the refusal comes back later, hence WaitFor.
                host.Type("[key:", server.KeyFor("old@example.com", false, TimeSpan.FromMinutes(-1)));
                host.Do("enter " + host.Num("[key:"));
                host.WaitFor("That key isn't valid or has expired.", 10);

                // No click follows, so this sign-in comes from the key put on the clipboard alone.
                host.Do("clipboard " + server.KeyFor("clip@example.com", false));
                Assert.Contains("Sign out", host.WaitFor("clip@example.com", 10));
            }
        }

        [Fact]
        public void Job03_StaysSignedInAcrossARestart()
        {
            using (var server = NewServer())
            {
                var folder = Folder();
                string key;
                // The first host signs in and exits; its key is kept to search the settings file
                // for later.
                using (var host = new HostSession(server, folder)) { host.SignIn(); key = host.Key; }
                using (var host = new HostSession(server, folder))
                {
                    // The second host shows the account and balance without a new sign-in.
                    Assert.Contains("you@example.com", host.Do("LorviRa"));
                    Assert.Contains("100 credits", host.Panel);
                    // The key is stored, but not as the text that was typed in.
                    Assert.DoesNotContain(key, File.ReadAllText(Path.Combine(folder, "LorviRa.Rhino.json")));
                }
            }
        }

        [Fact]
        public void Job04_PhotosFromDialogDropAndPicturesWithRefusalsAndRemove()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                host.SignIn();
                // Two photos from one dialog give two <Remove> lines; b.jpg holds PNG bytes.
                host.Do("answer files " + Photo("a.png") + " " + Photo("b.jpg"));
                host.Click("(Add photos");
                Assert.Equal(2, Regex.Matches(host.Panel, "<Remove>").Count);

                host.Do("drop " + Photo("c.png") + " " + Photo("d.png"));
                host.Do("Picture " + Photo("e.png"));
                // Two dropped files and one placed picture, picked up by the button, bring the
                // list to 2 + 2 + 1 = 5.
                Assert.Equal(5, Regex.Matches(host.Click("Use pictures placed"), "<Remove>").Count);

                // With five photos a sixth is refused; after one is removed, a text file and a
                // missing file are refused with the same message, and the list stays at 4.
                var refused = "Only JPG, PNG or WEBP photos, up to 5, can be used.";
                Assert.Contains(refused, host.Do("drop " + Photo("f.png")));
                host.Click("<Remove>");
                Assert.Equal(4, Regex.Matches(host.Panel, "<Remove>").Count);
                var notes = Path.Combine(Folder(), "notes.txt");
                File.WriteAllText(notes, "not a photo");
                Assert.Contains(refused, host.Do("drop " + notes));
                Assert.Contains(refused, host.Do("drop " + Path.Combine(Folder(), "gone.png")));
                Assert.Equal(4, Regex.Matches(host.Panel, "<Remove>").Count);
            }
        }

        [Fact]
        public void Job05_GenerateFromDescriptionOrPhotosAndShortOfCreditsOpensTopUp()
        {
            using (var server = NewServer(polls: 50))
            using (var host = new HostSession(server))
            {
                host.SignIn();
                host.Click("(From a description)");
                host.Type("[text:", "A slim band with one oval stone");
                var panel = host.Click("(Generate)");
                // The title starts with the description; 100 - 40 leaves the 60 credits shown
                // next.
                Assert.Contains("Started: A slim band with one oval", panel);
                Assert.Contains("you have 60", panel);

                host.Click("(From photos)");
                AddPhoto(host);
                // Spent elsewhere meanwhile: the panel still counts 60 credits, the server 20.
                new Api(server.Url, host.Key).Start("ring", "a ring from elsewhere", null, "gpt_6_astra_openai").Wait();
                panel = host.Click("(Generate)");
                // The panel still counts 60, so it asks the server, which refuses with 20 left;
                // the credits page opens and the photo stays in the list.
                Assert.Contains("Not enough credits for this generation.", panel);
                Assert.Contains("[browser] opens " + server.Url + "/credits", panel);
                Assert.Contains("<Remove>", panel);

                // 20 + 40 = 60 is enough; the photo job starts as "Ring from 1 photo" and leaves
                // 60 - 40 = 20.
                server.AddCredits("you@example.com", 40);
                Assert.Contains("Started: Ring from 1 photo", host.Click("(Generate)"));
                Assert.Equal(20, server.BalanceOf("you@example.com"));
            }
        }

        [Fact]
        public void Job06_FollowsAGenerationResumedAfterARestartUntilReady()
        {
            using (var server = NewServer(polls: 3))
            {
                var folder = Folder();
                using (var host = new HostSession(server, folder))
                {
                    host.SignIn();
                    AddPhoto(host);
                    host.Click("(Generate)");
                    // "View progress" shows a progress line for the running job.
                    Assert.Contains("[progress ", host.Click("View progress"));
                }
                // This host is never told to open the panel, yet WaitFor finds it signed in once
                // the job that was saved before the restart completes.
                using (var host = new HostSession(server, folder))
                {
                    // The panel opens by itself when the model is ready.
                    host.WaitFor("<Sign out>");
                    // The ready message goes to the command line and, through the status bar, into
                    // the log again behind its prefix.
                    Assert.Contains("LorviRa: \"Ring from 1 photo\" is ready and is being added to your file.", host.Log.ToString());
                    Assert.Contains("[status bar] LorviRa: \"Ring from 1 photo\" is ready", host.Log.ToString());
                    Assert.Contains("Inserted into this file", host.Click("(Past generations)"));
                    // The resumed job is the one saved job, completed and at its last phase.
                    var saved = host.SavedJobs.Single();
                    Assert.Equal("completed", (string)saved["State"]);
                    Assert.Equal("Ready", (string)saved["Phase"]);
                }
            }
        }

        /// <summary>
        /// Without a description a photo job is made; returns the panel shown by "View progress".
        /// </summary>
        static string Generate(HostSession host, string description = null)
        {
            if (description == null)
            {
                host.Click("(From photos)");
                AddPhoto(host);
            }
            else
            {
                host.Click("(From a description)");
                host.Type("[text:", description);
            }
            host.Click("(Generate)");
            return host.Click("View progress");
        }

        [Fact]
        public void Job07_InsertsTheModelByItselfOrByTheButtonOntoItsLayers()
        {
            using (var server = NewServer())
            {
                var folder = Folder();
                using (var host = new HostSession(server, folder))
                {
                    host.SignIn();
                    // The click turns inserting when ready off; the setting is stored as the text
                    // "False".
                    host.Click("Insert into the open file when ready");
                    Assert.Equal("False", (string)host.Settings["auto_insert"]);
                    Generate(host);
                    host.WaitFor("(Insert into this file)");
                    // With inserting off nothing is added: Default is empty and there is no
                    // LorviRa layer.
                    Assert.Contains("Default (visible): 0 objects", host.Do("Layers"));
                    Assert.DoesNotContain("LorviRa", host.Do("Layers"));

                    host.Click("(Insert into this file)");
                    var layers = host.Do("Layers");
                    // The part layer is the job title plus a time, as two digits, a dot and two
                    // digits, so its name is read back from the listing.
                    var part = "LorviRa/" + Regex.Match(layers, @"LorviRa/(Ring from 1 photo \d\d\.\d\d)/Metal").Groups[1].Value;
                    // Each part lands on its own sub-layer, cut tools and originals hidden, and
                    // the stone and shank are left selected.
                    Assert.Contains(part + "/Metal (visible): 1 objects: shank", layers);
                    Assert.Contains(part + "/Stones (visible): 1 objects: stone", layers);
                    Assert.Contains(part + "/Cut tools (hidden): 1 objects: seat", layers);
                    Assert.Contains(part + "/Before finishing (hidden): 3 objects", layers);
                    Assert.Contains("Selected: 2 (stone, shank)", layers);
                    Assert.Contains("1 cut applied; 1 join applied.", host.Log.ToString());
                    Assert.Contains("Inserted into this file", host.Panel);
                    // Shank, stone, seat and the three originals give six inserted ids.
                    Assert.Equal(6, host.SavedJobs.Single()["InsertedIds"].Count());
                }

                // A downloaded file that is no model says so on the job.
                var file = Path.Combine(folder, "LorviRa.Rhino.json");
                var settings = JObject.Parse(File.ReadAllText(file));
                var photo = new Api(server.Url, server.KeyFor("you@example.com", false)).UploadPhotos(new[] { Photo("ring.png") }).Result[0];
                // Written while no host runs: a completed job whose model file is a photo
                // descriptor, so the download works but the file does not read as a model.
                settings["jobs"] = new JArray(new JObject { ["Id"] = "broken", ["Title"] = "Broken", ["State"] = "completed", ["StartedUtc"] = DateTime.UtcNow, ["ThreedmArtifact"] = photo.ToString() }).ToString();
                File.WriteAllText(file, settings.ToString());
                using (var host = new HostSession(server, folder))
                {
                    host.Do("LorviRa");
                    host.Click("(Past generations)");
                    // The inserted model can be taken out again with "<Remove from file>", which
                    // leaves no LorviRa layer and an empty Default layer.
                    host.Click("(Insert into this file)");
                    host.WaitFor("Couldn't insert the model: the model file could not be read", 10);
                }
            }
        }

        [Fact]
        public void Job08_RemoveFromFileTakesTheModelOutAndRemoveDropsAFailedJob()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                host.SignIn();
                Generate(host);
                host.WaitFor("<Remove from file>");
                host.Click("<Remove from file>");
                var layers = host.Do("Layers");
                Assert.DoesNotContain("LorviRa", layers);
                Assert.Contains("Default (visible): 0 objects", layers);

                // Text under a .jpg name passes the panel's file check; the job fails later with a
                // message about the image.
                var fake = Path.Combine(Folder(), "fake.jpg");
                File.WriteAllText(fake, "these bytes are not an image at all");
                host.Click("(Create)");
                host.Do("drop " + fake);
                host.Click("(Generate)");
                host.Click("View progress");
                host.WaitFor("not a JPEG, PNG or WEBP image");
                // The saved list holds the earlier completed job and the failed one; Remove drops
                // only the failed one.
                Assert.Equal(2, host.SavedJobs.Count);
                host.Click("<Remove>");
                Assert.DoesNotContain("not a JPEG, PNG or WEBP image", host.Panel);
                Assert.Single(host.SavedJobs);
            }
        }

        [Fact]
        public void Job09_ImproveAsksOnceStartsTheRunAndSaysWhenShortOrDone()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                host.SignIn();
                Generate(host, "A first ring with a round stone");
                host.WaitFor("(Insert again)");
                // "answer Cancel" sets the next confirmation's reply; the panel shows the question
                // with that reply, and the balance stays 100 - 40 = 60.
                host.Do("answer Cancel");
                Assert.Contains("This uses up to 20 credits.  -> Cancel", host.Click("(Improve it)"));
                Assert.Equal(60, server.BalanceOf("you@example.com"));
                // Confirmed this time, the improved version starts and costs 20, leaving 40.
                host.Do("answer OK");
                Assert.Contains("A first ring with a round (improved)", host.Click("(Improve it)"));
                Assert.Equal(40, server.BalanceOf("you@example.com"));
                // Only the area above "Past generations" is checked; the improved model no longer
                // offers "(Improve it)" there.
                Assert.DoesNotContain("(Improve it)", host.Panel.Substring(0, host.Panel.IndexOf("Past generations")));

                host.Click("(Create)");
                Generate(host, "A second ring with a square stone");
                // The second job leaves 40 - 40 = 0; the expected title line ends after "square",
                // the sixth word of the description.
                host.WaitFor("A second ring with a square\n✓  Inserted");
                host.Do("answer OK");
                // With no credits left, Improve opens the credits page, and the refusal message is
                // on the panel after switching to Create.
                Assert.Contains("[browser] opens " + server.Url + "/credits", host.Click("(Improve it)"));
                Assert.Contains("Not enough credits to improve this model.", host.Click("(Create)"));

                server.AddCredits("you@example.com", 100);
                host.Click("(Past generations)");
                host.Do("answer OK");
                // With 100 credits added, the last "(Improve it)" on the page is pressed; the
                // message shows it belongs to a version already improved.
                host.Do("click " + host.Num("(Improve it)", last: true));
                Assert.Contains("This version has been improved already.", host.Click("(Create)"));
            }
        }

        [Fact]
        public void Job10_BuyAreaListsPackagesOpensCheckoutAndRereadsTheBalance()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                host.SignIn();
                // The package list, prices and the per-generation cost are shown with the balance.
                var panel = host.Click("<Buy credits>");
                Assert.Contains("Credit packages  ·  you have 100 credits", panel);
                Assert.Contains("Studio  ·  500 credits  ·  $45", panel);
                Assert.Contains("Each generation uses 40 credits  ·  you have 100", panel);
                // Checkout happens in the browser, so the balance does not change until the server
                // adds credits.
                Assert.Contains("[browser] opens " + server.Url + "/checkout/", host.Click("(Buy)"));
                Assert.Equal(100, server.BalanceOf("you@example.com"));

                server.AddCredits("you@example.com", 500);
                // 100 + 500 = 600 appears without a click, so the panel reads the balance again by
                // itself.
                host.WaitFor("600 credits", 15);
                Assert.DoesNotContain("Credit packages", host.Click("<Close>"));
            }
        }

        [Fact]
        public void Job11_PastGenerationsListsTheAccountsModelsToInsert()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                host.SignIn();
                // The click turns inserting when ready off, so the new model waits in the list to
                // be inserted.
                host.Click("Insert into the open file when ready");
                Generate(host, "A signet ring with a flat top");
                host.WaitFor("(Insert into this file)");
                var panel = host.Click("(Past generations)");
                // Only the part from the "Past generations" heading on is searched; each entry
                // shows a 110×110 picture.
                Assert.Contains("A signet ring with a flat\n", panel.Substring(panel.IndexOf("Past generations\n")));
                Assert.Contains("[image 110x110]", panel);
                // The last "(Insert into this file)" on the page belongs to this model, as the
                // layer name checked next shows.
                host.Do("click " + host.Num("(Insert into this file)", last: true));
                Assert.Contains("LorviRa/A signet ring with a flat ", host.Do("Layers"));
            }
        }

        [Fact]
        public void Job12_YourUploadsListsPhotosAndReferencesToUseAgain()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                host.SignIn();
                Generate(host, "A cocktail ring with a big stone");
                host.WaitFor("(Insert again)");
                host.Click("(Create)");
                Generate(host);
                var panel = host.Click("(Your uploads)");
                // After a description job and a photo job the uploads list offers two entries to
                // use.
                Assert.Equal(2, Regex.Matches(panel, @"\(Use\)").Count);
                // Using one returns to the new model view with that upload in the list.
                panel = host.Click("(Use)");
                Assert.Contains("New model", panel);
                Assert.Contains("<Remove>", panel);
            }
        }

        [Fact]
        public void Job13_AdminChoosesTheModelAndSwitchesToProduction()
        {
            using (var server = NewServer())
            using (var host = new HostSession(server))
            {
                // An admin sees the model choice; the default model costs 60 credits per
                // generation.
                var panel = host.SignIn(admin: true);
                Assert.Contains("Model (admin only)", panel);
                Assert.Contains("Each generation uses 60 credits", panel);
                // "pick" chooses an option in the dropdown found by its current text; the cheaper
                // model costs 40 and its id is saved as the tier.
                panel = host.Do("pick " + host.Num("Claude Opus") + " GPT-6 Astra (OpenAI)");
                Assert.Contains("Each generation uses 40 credits", panel);
                Assert.Equal("gpt_6_astra_openai", (string)host.Settings["tier"]);

                Assert.Contains("LorviRa for Rhino 1.0.0  ·  staging", panel);
                // Switching to production saves the new base URL and signs out, so the sign-in
                // view and the way back to staging show.
                panel = host.Click("<Use production>");
                Assert.Equal(Session.ProductionUrl, (string)host.Settings["base_url"]);
                Assert.Contains("Connect your LorviRa account", panel);
                Assert.Contains("<Use staging>", panel);
                host.Click("<Use staging>");
                Assert.Equal(Session.StagingUrl, (string)host.Settings["base_url"]);
            }
        }

        [Fact]
        public void Job14_SignOutForgetsTheKey()
        {
            using (var server = NewServer())
            {
                var folder = Folder();
                using (var host = new HostSession(server, folder))
                {
                    host.SignIn();
                    Assert.Contains("Connect your LorviRa account", host.Click("<Sign out>"));
                    // Signing out leaves an empty token in the settings, so the next host starts
                    // on the sign-in view.
                    Assert.Equal("", (string)host.Settings["token"]);
                }
                using (var host = new HostSession(server, folder))
                    Assert.Contains("Connect your LorviRa account", host.Do("LorviRa"));
            }
        }
    }
}
