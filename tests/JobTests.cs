using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LorviRa.Rhino;
using Xunit;
using static LorviRa.Tests.HostSession;

namespace LorviRa.Tests
{
    /// <summary>One test a job of shared/jobs.md, started where a user starts it, in the host example.</summary>
    public class JobTests
    {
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
                Assert.Contains("[browser] opens " + server.Url + "/connect-rhino", host.Click("Sign in with Google"));
                Assert.Contains("Paste the key from the Connect Rhino page first.", host.Click("(Connect)"));

                host.Type("[key:", server.KeyFor("old@example.com", false, TimeSpan.FromMinutes(-1)));
                Assert.Contains("That key isn't valid or has expired.", host.Do("enter " + host.Num("[key:")));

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
                using (var host = new HostSession(server, folder)) { host.SignIn(); key = host.Key; }
                using (var host = new HostSession(server, folder))
                {
                    Assert.Contains("you@example.com", host.Do("LorviRa"));
                    Assert.Contains("100 credits", host.Panel);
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
                host.Do("answer files " + Photo("a.png") + " " + Photo("b.jpg"));
                host.Click("(Add photos");
                Assert.Equal(2, Regex.Matches(host.Panel, "<Remove>").Count);

                host.Do("drop " + Photo("c.png") + " " + Photo("d.png"));
                host.Do("Picture " + Photo("e.png"));
                Assert.Equal(5, Regex.Matches(host.Click("Use pictures placed"), "<Remove>").Count);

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
                Assert.Contains("Started: A slim band with one oval", panel);
                Assert.Contains("you have 60", panel);

                host.Click("(From photos)");
                AddPhoto(host);
                // Spent elsewhere meanwhile: the panel still counts 60 credits, the server 20.
                new Api(server.Url, host.Key).Start("ring", "a ring from elsewhere", null, "gpt_6_astra_openai").Wait();
                panel = host.Click("(Generate)");
                Assert.Contains("Not enough credits for this generation.", panel);
                Assert.Contains("[browser] opens " + server.Url + "/credits", panel);
                Assert.Contains("<Remove>", panel);

                server.AddCredits("you@example.com", 40);
                Assert.Contains("Started: Ring from 1 photo", host.Click("(Generate)"));
                Assert.Equal(20, server.BalanceOf("you@example.com"));
            }
        }
    }
}
