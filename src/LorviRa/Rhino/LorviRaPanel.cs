/*
 * Builds the LorviRa Rhino panel in Eto. When Session.Shared reports no sign-in, it shows a
 * sign-in view that also polls the clipboard for a key. Otherwise it shows a tabbed main view for
 * starting generations, following jobs, browsing past generations and uploads, and buying credits.
 * Build replaces the whole Content and runs again on session changes and on most mode or tab
 * switches, while controls held in fields are reused so their contents survive each rebuild.
 * Refresh derives the credit labels, buy area and Generate button from _photos, _cost, _balance,
 * _busy and _textMode, and runs after any of them changes. Network calls go through
 * Session.Shared.Api, and ApiException flags decide between signing out, offering credits or
 * showing the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;

namespace LorviRa.Rhino
{
    /// <summary>
    /// Rhino looks up panel classes by this Guid, so the value must stay unique and unchanged for
    /// this panel.
    /// </summary>
    [Guid("b3a5c7e2-4d1f-4f8e-9c2a-6e7d8f9a0b13")]
    public class LorviRaPanel : global::Eto.Forms.Panel
    {
        /// <summary>
        /// Local file paths for the next photo generation. AddPhotos keeps at most 5 and skips
        /// paths already present (ignoring case), and Generate clears the list only after a
        /// successful start.
        /// </summary>
        private readonly List<string> _photos = new List<string>();
        /// <summary>
        /// Credits one generation costs on the current tier, taken from Api.Estimate. It is null
        /// while unknown or after a failed estimate, and Refresh then treats the balance as enough
        /// so Generate is not blocked.
        /// </summary>
        private double? _cost;
        /// <summary>
        /// Last fetched credit balance; null until LoadCredits first succeeds, which shows "…" in
        /// the big balance label.
        /// </summary>
        private double? _balance;
        /// <summary>
        /// True while Generate runs. It stops a second start, and it keeps Refresh from overwriting
        /// the progress text Generate puts on the button.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// These labels are fields rather than locals so their text survives Build swapping
        /// Content; Build and Refresh only reset their Text and colour.
        /// </summary>
        private readonly global::Eto.Forms.Label _account = new global::Eto.Forms.Label { TextColor = Muted, Wrap = WrapMode.Word };
        private readonly global::Eto.Forms.Label _credits = new global::Eto.Forms.Label { Wrap = WrapMode.Word };
        private readonly global::Eto.Forms.Label _message = new global::Eto.Forms.Label { Wrap = WrapMode.Word };
        /// <summary>
        /// Horizontal strip of photo thumbnails with Remove links, refilled from _photos by
        /// RenderPhotos.
        /// </summary>
        private readonly global::Eto.Forms.StackLayout _photoStrip = new global::Eto.Forms.StackLayout { Orientation = global::Eto.Forms.Orientation.Horizontal, Spacing = 6 };
        /// <summary>
        /// One text area serves both modes: in text mode it is the description, in photo mode the
        /// same text is shown under "Dimensions" and is still sent to Api.Start.
        /// </summary>
        private readonly HintTextArea _description = new HintTextArea("e.g.  Ring size US 7  ·  face 13 × 17 mm  ·  band 2.0 to 2.5 mm thick  ·  18k yellow gold") { Height = 96 };
        /// <summary>
        /// Holds label/key pairs from Types; SelectedKey is the key sent to Api.Start.
        /// </summary>
        private readonly global::Eto.Forms.DropDown _type = new global::Eto.Forms.DropDown();
        private readonly ActionButton _generate = new ActionButton("Generate", primary: true);
        private readonly global::Eto.Forms.StackLayout _jobList = new global::Eto.Forms.StackLayout { Spacing = 10, HorizontalContentAlignment = global::Eto.Forms.HorizontalAlignment.Stretch };
        /// <summary>
        /// Mirrors Jobs.Shared.AutoInsert both ways: read once in the constructor, written on every
        /// toggle.
        /// </summary>
        private readonly global::Eto.Forms.CheckBox _autoInsert = new global::Eto.Forms.CheckBox { Text = "Insert into the open file when ready" };
        /// <summary>
        /// Engine tier choice, refilled from Api.Tiers each time MainView builds; only admins see
        /// it.
        /// </summary>
        private readonly global::Eto.Forms.DropDown _model = new global::Eto.Forms.DropDown();
        /// <summary>
        /// Static, so the docking attempt in RoomToWork happens once per Rhino process, not once
        /// per panel instance.
        /// </summary>
        private static bool _triedDocking;
        /// <summary>
        /// Selected tab: 0 is Create, 1 is Past generations (jobs plus account models), 2 is Your
        /// uploads; MainView picks the content from it.
        /// </summary>
        private int _tab;
        private readonly global::Eto.Forms.Label _balanceBig = new global::Eto.Forms.Label { Font = SystemFonts.Bold(15), TextColor = Palette.Gold };
        /// <summary>
        /// Filled by LoadAccountModels when tab 1 is opened.
        /// </summary>
        private readonly global::Eto.Forms.StackLayout _accountModels = new global::Eto.Forms.StackLayout { Spacing = 10, HorizontalContentAlignment = global::Eto.Forms.HorizontalAlignment.Stretch };
        /// <summary>
        /// Filled by LoadVault when tab 2 is opened.
        /// </summary>
        private readonly global::Eto.Forms.StackLayout _vault = new global::Eto.Forms.StackLayout { Spacing = 10, HorizontalContentAlignment = global::Eto.Forms.HorizontalAlignment.Stretch };
        /// <summary>
        /// Placeholder inside the Create card whose Content ShowBuyArea replaces, or sets to null
        /// to hide it.
        /// </summary>
        private readonly global::Eto.Forms.Panel _buyArea = new global::Eto.Forms.Panel();
        /// <summary>
        /// Set by the Buy credits link so the package list shows even when the balance covers the
        /// cost; the Close link clears it.
        /// </summary>
        private bool _showPlans;
        /// <summary>
        /// Null means not fetched yet. A failed fetch stores an empty list, so Refresh does not
        /// start another request every time it runs.
        /// </summary>
        private List<Api.CreditPackage> _packages;
        /// <summary>
        /// Created on first use by ShowBuyArea; it polls the balance every 8 seconds while the buy
        /// area is visible so a purchase made in the browser shows up.
        /// </summary>
        private global::Eto.Forms.UITimer _balanceWatch;
        /// <summary>
        /// True when the user chose "From a description": photos are hidden and not sent, and
        /// Generate needs at least 10 characters of text.
        /// </summary>
        private bool _textMode;

        /// <summary>
        /// Label shown in the dropdown and key sent to the API. The label's first word also names
        /// photo-only jobs in TitleFor, e.g. "Pendant or necklace" gives "Pendant".
        /// </summary>
        private static readonly (string Label, string Key)[] Types =
        {
            ("Ring", "ring"),
            ("Pendant or necklace", "necklace"),
            ("Earring", "earring"),
            ("Bracelet or bangle", "bracelet"),
            ("Other", "other"),
        };

        /// <summary>
        /// Shorthands for shared palette colours and fonts used throughout the layout helpers.
        /// </summary>
        private static Color Gold => Palette.Gold;
        private static Color Muted => Palette.Muted;
        private static Color Danger => Palette.Danger;
        private static readonly Font Small = SystemFonts.Default(9);
        private static readonly Font Heading = SystemFonts.Bold(10);

        /// <summary>
        /// Wires events once, then calls Build to fill Content. Handlers for Session and Jobs
        /// events go through AsyncInvoke, which queues the work on the UI thread wherever the event
        /// was raised.
        /// </summary>
        public LorviRaPanel(uint documentSerialNumber)
        {
            MinimumSize = new Size(300, 300);
            Padding = new Padding(16, 14);

            // Items.Add(text, key) stores the key so SelectedKey later yields "ring", "necklace"
            // and so on.
            foreach (var t in Types) _type.Items.Add(t.Label, t.Key);
            _type.SelectedIndex = 0;
            // Refresh re-checks the 10-character minimum on each keystroke, so the Generate button
            // enables as soon as a description is long enough.
            _description.TextChanged += (s, e) => Refresh();
            // Async lambda handler: exceptions Generate does not catch escape the event with no
            // caller to observe them.
            _generate.Click += async (s, e) => await Generate();
            _autoInsert.Checked = Jobs.Shared.AutoInsert;
            // Checked is a nullable bool, so comparing with true maps the indeterminate state to
            // off.
            _autoInsert.CheckedChanged += (s, e) => Jobs.Shared.AutoInsert = _autoInsert.Checked == true;

            // Photos can be dragged straight onto the panel.
            AllowDrop = true;
            // The Copy effect is set only for a signed-in user dragging URIs; otherwise the effect
            // is left as is and no drop is offered.
            DragOver += (s, e) => { if (Session.Shared.SignedIn && e.Data.ContainsUris) e.Effects = DragEffects.Copy; };
            // Only local file URIs pass; AddPhotos then drops missing files and unsupported
            // extensions and counts them as rejected.
            DragDrop += (s, e) => AddPhotos(e.Data.Uris.Where(u => u.IsFile).Select(u => u.LocalPath));

            // Sign-in, sign-out and server switches rebuild the whole view, because sign-in and
            // main views differ entirely.
            Session.Shared.Changed += () => Application.Instance.AsyncInvoke(Build);
            // Job progress redraws only the job list, so typing in the description is not
            // interrupted.
            Jobs.Shared.Updated += () => Application.Instance.AsyncInvoke(RenderJobs);
            Build();
            // Deferred with AsyncInvoke so the show event finishes before RoomToWork runs.
            Shown += (s, e) => Application.Instance.AsyncInvoke(RoomToWork);
        }

        /// <summary>
        /// The static flag limits the LorviRaCommand.Show call to the first time any panel instance
        /// is shown in this process.
        /// </summary>
        private void RoomToWork()
        {
            if (_triedDocking) return;
            _triedDocking = true;
            LorviRaCommand.Show();
        }

        /// <summary>
        /// Replaces Content with the view for the current session. The field controls are placed
        /// into the new layout each time, so their state carries over. The signed-in branch refills
        /// text, photos and jobs, then starts a background balance fetch.
        /// </summary>
        private void Build()
        {
            Content = Session.Shared.SignedIn ? MainView() : SignInView();
            if (Session.Shared.SignedIn)
            {
                // The account email, with a staging marker appended when the session points at the
                // staging server.
                _account.Text = Session.Shared.Email + (Session.Shared.IsStaging ? "  ·  staging" : "");
                RenderPhotos();
                RenderJobs();
                Refresh();
                // Not awaited: LoadCredits runs on and calls Refresh itself when the balance and
                // estimate arrive.
                LoadCredits();
            }
        }

        // ------------------------------------------------------------------ layout

        /// <summary>A vertical stack that spaces its children evenly (TableLayout is the stable way to space in Eto).</summary>
        private static global::Eto.Forms.TableLayout Column(int spacing, params global::Eto.Forms.Control[] rows)
        {
            // Vertical spacing only; null rows are skipped, so callers can pass a conditional
            // control as null to leave it out.
            var layout = new global::Eto.Forms.TableLayout { Spacing = new Size(0, spacing) };
            foreach (var row in rows)
                if (row != null) layout.Rows.Add(new global::Eto.Forms.TableRow(new global::Eto.Forms.TableCell(row, true)));
            return layout;
        }

        /// <summary>
        /// Label-above-input block with an optional small hint below; a null hint is dropped by
        /// Column.
        /// </summary>
        private static global::Eto.Forms.Control Field(string label, global::Eto.Forms.Control input, string hint = null)
            => Column(6, new global::Eto.Forms.Control[]
            {
                new global::Eto.Forms.Label { Text = label, Font = Heading },
                input,
                hint == null ? null : new global::Eto.Forms.Label { Text = hint, TextColor = Muted, Wrap = WrapMode.Word, Font = Small },
            });

        /// <summary>
        /// Puts the items side by side in one row where every cell scales, so they share the width
        /// equally; MainView pads with empty panels to keep its two links at a quarter width each.
        /// </summary>
        private static global::Eto.Forms.Control Row(params global::Eto.Forms.Control[] items)
        {
            var layout = new global::Eto.Forms.TableLayout { Spacing = new Size(8, 0) };
            var row = new global::Eto.Forms.TableRow();
            foreach (var it in items) row.Cells.Add(new global::Eto.Forms.TableCell(it, true));
            layout.Rows.Add(row);
            return layout;
        }

        /// <summary>
        /// A one-pixel panel in the border colour used as a horizontal rule.
        /// </summary>
        private static global::Eto.Forms.Control Divider() => new global::Eto.Forms.Panel { Height = 1, BackgroundColor = Palette.Border };

        /// <summary>
        /// Large bold gold heading used at the top of both the sign-in and main views.
        /// </summary>
        private Control Title(string text) => new global::Eto.Forms.Label
        {
            Text = text,
            Font = SystemFonts.Bold(18),
            TextColor = Gold,
        };

        /// <summary>The one surface: every section sits in it, so the panel reads as one tool.</summary>
        private static global::Eto.Forms.Control Card(params global::Eto.Forms.Control[] rows)
            => new global::Eto.Forms.Panel
            {
                // Column(12) spaces the rows, and nulls drop out, which is how the optional banner
                // and admin-only sections disappear.
                Padding = new Padding(14),
                BackgroundColor = Palette.Card,
                Content = Column(12, rows),
            };

        /// <summary>
        /// Same shape as Field, but the heading uses the main text colour; used for the numbered
        /// steps and the form sections.
        /// </summary>
        private static global::Eto.Forms.Control Section(string title, global::Eto.Forms.Control input, string caption = null)
            => Column(6, new global::Eto.Forms.Control[]
            {
                new global::Eto.Forms.Label { Text = title, Font = Heading, TextColor = Palette.Text },
                input,
                caption == null ? null : new global::Eto.Forms.Label { Text = caption, TextColor = Muted, Wrap = WrapMode.Word, Font = Small },
            });

        // ------------------------------------------------------------------ sign in

        private Control SignInView()
        {
            // Opens the site's connect page in the browser; SiteUrl picks the staging or
            // production root.
            var open = new ActionButton("Sign in with Google");
            open.Click += (s, e) => Open(SiteUrl("/connect-rhino"));

            // Masks the pasted key on screen.
            var key = new global::Eto.Forms.PasswordBox { Height = 30 };
            var status = new global::Eto.Forms.Label { TextColor = Danger, Wrap = WrapMode.Word };
            var connect = new ActionButton("Connect", primary: true);

            // Validates the key by calling Me with a fresh Api built from the current BaseUrl and
            // this token. The session is updated only after that call succeeds, so a bad key never
            // replaces the stored one. It returns true on success for callers that need it.
            async Task<bool> TryConnect()
            {
                var token = (key.Text ?? "").Trim();
                // An empty or whitespace key is rejected locally without a network call.
                if (token.Length == 0) { status.Text = "Paste the key from the Connect Rhino page first."; return false; }
                // Disabled during the request so Enter, the button and the clipboard timer cannot
                // start overlapping attempts from one click.
                connect.Enabled = false;
                connect.Text = "Connecting…";
                status.Text = "";
                try
                {
                    // Me returns the account email and whether it has admin rights; the admin flag
                    // is stored before SignedInAs.
                    var (email, admin) = await new Api(Session.Shared.BaseUrl, token).Me();
                    Session.Shared.IsAdmin = admin;
                    Session.Shared.SignedInAs(email, token);
                    // After sign-in, jobs saved earlier are picked up again by Jobs.Shared.
                    Jobs.Shared.ResumeSaved();
                    return true;
                }
                catch (ApiException e)
                {
                    // An expired or invalid key gets a fixed hint; any other API error shows its
                    // own message.
                    status.Text = e.SignInExpired ? "That key isn't valid or has expired. Copy a fresh one from the page." : e.Message;
                    return false;
                }
                finally
                {
                    // Runs on success and failure alike, so the button always returns to its idle
                    // state.
                    connect.Enabled = true;
                    connect.Text = "Connect";
                }
            }

            connect.Click += async (s, e) => await TryConnect();
            // Enter in the key box connects too; Handled keeps the key press from being processed
            // further.
            key.KeyDown += async (s, e) =>
            {
                if (e.Key == Keys.Enter) { e.Handled = true; await TryConnect(); }
            };

            // Watch the clipboard: when the page has been copied and the panel is open, connect on its own.
            string lastTried = null;
            // Checks the clipboard once a second while this view is loaded. lastTried holds the
            // last text attempted, so a key that failed is not resent on every tick.
            var watch = new global::Eto.Forms.UITimer { Interval = 1.0 };
            watch.Elapsed += async (s, e) =>
            {
                // Once signed in, the timer stops itself even if the view has not been unloaded
                // yet.
                if (Session.Shared.SignedIn) { watch.Stop(); return; }
                string text;
                // A clipboard that cannot be read skips this tick quietly; the next tick tries
                // again.
                try { text = (new global::Eto.Forms.Clipboard().Text ?? "").Trim(); } catch { return; }
                // Text equal to the last attempt, or text failing LooksLikeKey, is ignored, so
                // copying ordinary text does nothing.
                if (text == lastTried || !LooksLikeKey(text)) return;
                lastTried = text;
                key.Text = text;
                // Neutral colour for the progress line; TryConnect clears it, and a failure sets
                // the error text.
                status.TextColor = Muted;
                status.Text = "Found your key, signing in…";
                await TryConnect();
                // Only a failed attempt turns the status red again, so an error shows in the
                // danger colour.
                if (!Session.Shared.SignedIn) status.TextColor = Danger;
            };
            watch.Start();

            // Scrollable wrapper so the steps stay reachable in a short docked panel.
            var view = new global::Eto.Forms.Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                Content = Column(18,
                    Column(4,
                        Title("LorviRa"),
                        new global::Eto.Forms.Label { Text = "Jewelry photos or a description in. Editable, cast-ready NURBS out.", Wrap = WrapMode.Word, TextColor = Muted }),
                    Card(
                        new global::Eto.Forms.Label { Text = "Connect your LorviRa account", Font = SystemFonts.Bold(11), TextColor = Palette.Text },
                        Section("Step 1", open, "Opens LorviRa in your browser. Sign in with Google, then click \"Copy Rhino sign-in key\"."),
                        Section("Step 2",
                            new global::Eto.Forms.Label { Text = "Come back to Rhino. You are signed in automatically.", TextColor = Palette.Text, Wrap = WrapMode.Word },
                            "If it doesn't, paste the key here and press Connect:"),
                        key,
                        connect,
                        status),
                    new global::Eto.Forms.Label { Text = "You only do this once. Rhino remembers you.", Wrap = WrapMode.Word, TextColor = Muted, Font = Small },
                    Footer()),
            };
            // The timer stops when this view is swapped out or the panel closes, and starts again
            // when the panel shows it once more.
            view.UnLoad += (s, e) => watch.Stop();
            // Restarts polling when this view is shown again after being unloaded.
            view.Load += (s, e) => watch.Start();
            return view;
        }

        // The real tokens start eyJhbGciOi… and never contain a space.
        private static bool LooksLikeKey(string text)
            => text.StartsWith("eyJ") && text.Length > 80 && text.Split('.').Length == 3 && text.IndexOf(' ') < 0;

        // ------------------------------------------------------------------ main

        private Control MainView()
        {
            // Sign out goes through the session; rebuilding to the sign-in view follows from its
            // Changed event handler.
            var signOut = new global::Eto.Forms.LinkButton { Text = "Sign out" };
            signOut.Click += (s, e) => Session.Shared.SignOut();

            var buyCredits = new global::Eto.Forms.LinkButton { Text = "Buy credits" };
            // Toggles the package list and jumps to the Create tab, because the buy area sits
            // inside the Create card. Build recreates the view, then Refresh fills the buy area.
            buyCredits.Click += (s, e) => { _showPlans = !_showPlans; _tab = 0; Build(); Refresh(); };

            // Opens a file dialog; chosen files go through the same checks as dropped ones.
            var add = new ActionButton("Add photos…");
            add.Click += (s, e) => PickPhotos();

            // Takes image paths from Picture objects selected in the active Rhino document.
            var fromRhino = new global::Eto.Forms.LinkButton { Text = "Use pictures placed in this Rhino file", ToolTip = "Select reference pictures you placed with Rhino's Picture command, then click here." };
            fromRhino.Click += (s, e) => UseSelectedPictures();

            // Two ways in: photos, or a sentence. One is primary; the other stays reachable.
            var fromPhotos = new ActionButton("From photos", primary: !_textMode);
            var fromText = new ActionButton("From a description", primary: _textMode);
            // Switching mode keeps the photos and the text; it only clears the message and
            // rebuilds with the other section shown.
            fromPhotos.Click += (s, e) => { _textMode = false; Say(""); Build(); };
            fromText.Click += (s, e) => { _textMode = true; Say(""); Build(); };

            // Cleared first because Build runs MainView again on each rebuild and would otherwise
            // add the tiers twice.
            _model.Items.Clear();
            foreach (var t in Api.Tiers) _model.Items.Add(t.Label, t.Key);
            // Selects the stored tier by key; an unknown key leaves no selection, so the first
            // tier is used instead.
            _model.SelectedKey = Session.Shared.Tier;
            if (_model.SelectedIndex < 0) _model.SelectedIndex = 0;
            // A new tier invalidates the old estimate, so _cost is cleared. Refresh shows only the
            // balance until LoadCredits fetches the new price.
            _model.SelectedIndexChanged += (s, e) => { Session.Shared.Tier = _model.SelectedKey; _cost = null; Refresh(); LoadCredits(); };

            // The strip is 28 tall when empty and 92 with thumbnails, so AddPhotos rebuilds the
            // view to resize it.
            var photos = Column(10,
                new global::Eto.Forms.Scrollable { Content = _photoStrip, Height = _photos.Count == 0 ? 28 : 92, Border = BorderType.None, ExpandContentHeight = false, BackgroundColor = Palette.Card },
                add,
                fromRhino);

            // Create card; null entries (no banner, text mode, non-admin) are dropped by Column.
            var create = Card(
                new global::Eto.Forms.Label { Text = "New model", Font = SystemFonts.Bold(12), TextColor = Palette.Text },
                StartedLine(),
                _buyArea,
                Row(fromPhotos, fromText),
                _textMode ? null : Section("Photos", photos, "Up to 5 photos of the same piece. You can also drag them onto this panel."),
                _textMode
                    ? Section("Describe the piece", _description,
                        "What it is, its shape and style, stones and their sizes, metal, and any dimensions: for example a ring size or a pendant height.")
                    : Section("Dimensions", _description,
                        "Exact sizes make the model match: ring size, face or stone sizes, band width and thickness, metal."),
                Section("Type", _type),
                // The engine choice is a billing lever, not a cosmetic one — admins only.
                Session.Shared.IsAdmin ? Section("Model (admin only)", _model) : null,
                _credits,
                _generate,
                _message,
                _autoInsert);

            // _tab 0 shows the create card, 2 the uploads list, and any other value the job list
            // plus past generations.
            return new global::Eto.Forms.Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                Content = Column(16,
                    Column(4,
                        Title("LorviRa"),
                        _balanceBig,
                        _account,
                        Row(buyCredits, signOut, new global::Eto.Forms.Panel(), new global::Eto.Forms.Panel())),
                    Tabs(),
                    _tab == 0 ? create : _tab == 2 ? _vault : Column(10,
                        new global::Eto.Forms.Label { Text = "In progress", Font = SystemFonts.Bold(12), TextColor = Palette.Text },
                        _jobList,
                        new global::Eto.Forms.Label { Text = "Past generations", Font = SystemFonts.Bold(12), TextColor = Palette.Text },
                        _accountModels),
                    Footer()),
            };
        }

        /// <summary>
        /// Version.ToString(3) gives major.minor.build; admins also see which server is in use and
        /// a link to switch.
        /// </summary>
        private Control Footer()
        {
            var staging = new global::Eto.Forms.LinkButton { Text = Session.Shared.IsStaging ? "Use production" : "Use staging" };
            // Flips BaseUrl between the two known servers; any rebuild comes from the session's
            // own change handling.
            staging.Click += (s, e) => Session.Shared.BaseUrl = Session.Shared.IsStaging ? Session.ProductionUrl : Session.StagingUrl;
            return new global::Eto.Forms.StackLayout
            {
                Spacing = 2,
                Items =
                {
                    new global::Eto.Forms.Label { Text = "LorviRa for Rhino " + typeof(LorviRaPanel).Assembly.GetName().Version.ToString(3) + (Session.Shared.IsAdmin ? "  ·  " + (Session.Shared.IsStaging ? "staging" : "lorvira.example") : ""), TextColor = Muted, Font = Small },
                    Session.Shared.IsAdmin ? staging : null,
                },
            };
        }

        /// <summary>
        /// The dialog filter lists the same extensions AddPhotos accepts, though AddPhotos checks
        /// them again.
        /// </summary>
        private void PickPhotos()
        {
            var dialog = new global::Eto.Forms.OpenFileDialog { Title = "Choose jewelry photos", MultiSelect = true };
            dialog.Filters.Add(new global::Eto.Forms.FileFilter("Photos", ".jpg", ".jpeg", ".png", ".webp"));
            // Modal; cancelling leaves the photo list untouched.
            if (dialog.ShowDialog(this) == DialogResult.Ok) AddPhotos(dialog.Filenames);
        }

        /// <summary>Use reference pictures placed in this Rhino file (Picture command) as photos for a generation.</summary>
        private void UseSelectedPictures()
        {
            // FromSelection returns readable image paths and counts the selected pictures it had
            // to skip.
            var doc = RhinoDoc.ActiveDoc;
            var paths = Pictures.FromSelection(doc, out var skipped, out var notPictures);

            // With nothing usable, the message depends on the skip count: e.g. two selected
            // embedded pictures give the embedded advice, and an empty selection gives the "select
            // first" hint.
            if (paths.Count == 0)
            {
                Say(skipped > 0
                    ? "Those pictures are embedded in the file, so their originals can't be read. Use Add photos instead."
                    : "Select one or more reference pictures in the viewport first (placed with the Picture command).", problem: true);
                return;
            }

            AddPhotos(paths);
            // Say replaces AddPhotos' own message, so a partial skip note shows instead of its
            // text.
            if (skipped > 0) Say(skipped + " embedded picture(s) were skipped; add them with Add photos.", problem: true);
        }

        /// <summary>
        /// Example: with 4 photos held, adding three valid new files keeps the first (now 5) and
        /// rejects the other two, so the limit message shows. A path already in the list is skipped
        /// silently and not counted.
        /// </summary>
        private void AddPhotos(IEnumerable<string> paths)
        {
            var supported = new[] { ".jpg", ".jpeg", ".png", ".webp" };
            var rejected = 0;
            foreach (var path in paths)
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // The extension is lower-cased first, so ".JPG" passes; a missing file counts as
                // rejected like a wrong type.
                if (!File.Exists(path) || !supported.Contains(ext)) { rejected++; continue; }
                if (_photos.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                if (_photos.Count >= 5) { rejected++; continue; }
                _photos.Add(path);
            }
            // With no rejections the message is cleared, which also removes any earlier error.
            Say(rejected > 0 ? "Only JPG, PNG or WEBP photos, up to 5, can be used." : "", problem: rejected > 0);
            // The first photo can change how much of the panel the photo strip needs.
            if (_photos.Count > 0) Build();
            RenderPhotos();
            Refresh();
        }

        private void RenderPhotos()
        {
            // Rebuilt from scratch each time; the strip holds no state of its own.
            _photoStrip.Items.Clear();
            if (_photos.Count == 0)
            {
                _photoStrip.Items.Add(new global::Eto.Forms.Label { Text = "No photos yet.", TextColor = Muted, VerticalAlignment = global::Eto.Forms.VerticalAlignment.Center });
                return;
            }

            // Iterates a copy of the list while building rows.
            foreach (var path in _photos.ToList())
            {
                global::Eto.Forms.Control preview;
                try
                {
                    // The source bitmap is disposed after the scaled copy is made. Example: a
                    // 1200×800 photo gives scale 64/1200, about 0.053, and a 64×42 thumbnail in a
                    // 64×64 view.
                    using (var bmp = new Bitmap(path))
                    {
                        var scale = 64.0 / Math.Max(bmp.Width, bmp.Height);
                        preview = new global::Eto.Forms.ImageView
                        {
                            Image = new Bitmap(bmp, (int)(bmp.Width * scale), (int)(bmp.Height * scale), ImageInterpolation.Default),
                            Size = new Size(64, 64),
                        };
                    }
                }
                catch (Exception)
                {
                    // An image that cannot be decoded still gets a tile with its file name, so it
                    // stays visible and removable.
                    preview = new global::Eto.Forms.Label { Text = Path.GetFileName(path), Width = 64, Wrap = WrapMode.Character };
                }

                var remove = new global::Eto.Forms.LinkButton { Text = "Remove" };
                // Removing only redraws the strip and re-checks the button; Build is not called,
                // so the strip keeps its height.
                remove.Click += (s, e) => { _photos.Remove(path); RenderPhotos(); Refresh(); };

                _photoStrip.Items.Add(new global::Eto.Forms.StackLayout
                {
                    Spacing = 2,
                    HorizontalContentAlignment = global::Eto.Forms.HorizontalAlignment.Center,
                    Items = { preview, remove },
                });
            }
        }

        /// <summary>Person and balance load independently.</summary>
        private async Task LoadCredits()
        {
            // Runs the account check first, then balance and estimate together. An expired sign-in
            // anywhere signs out; other API failures leave the current values in place.
            try
            {
                var api = Session.Shared.Api;
                try
                {
                    // Only the admin flag is used; the view is rebuilt only when it changed, which
                    // shows or hides the admin-only controls.
                    var (email, admin) = await api.Me();
                    if (admin != Session.Shared.IsAdmin) { Session.Shared.IsAdmin = admin; Application.Instance.AsyncInvoke(Build); }
                }
                catch (ApiException e) when (!e.SignInExpired)
                {
                    // Could not reach the account endpoint; the balance still matters.
                }

                // Both requests start before either is awaited, so they run at once. A balance
                // failure falls to the outer handlers, while a failed estimate only clears _cost.
                var balanceTask = api.Balance();
                var costTask = api.Estimate(Session.Shared.Tier);
                var balance = await balanceTask;
                // Stored before the estimate is awaited, so the balance is kept even if the
                // estimate then fails.
                _balance = balance;
                try { _cost = await costTask; }
                catch (ApiException) { _cost = null; }
            }
            catch (ApiException e) when (e.SignInExpired)
            {
                // Returns without Refresh because sign-out rebuilds into the sign-in view.
                Session.Shared.SignOut(); return;
            }
            catch (ApiException)
            {
                // Backend hiccup: the account row and balance area stay as they are.
            }
            // Runs after success and after a non-expiry failure, so the labels reflect whatever
            // values are held now.
            Refresh();
        }

        /// <summary>
        /// Recomputes the credit labels, the buy area and the Generate button from the fields; it
        /// returns early when signed out because those controls are not shown then.
        /// </summary>
        private void Refresh()
        {
            if (!Session.Shared.SignedIn) return;

            // Text mode needs at least 10 non-blank characters; photo mode needs at least one
            // photo and ignores the text.
            var hasInput = _textMode ? _description.Value.Trim().Length >= 10 : _photos.Count > 0;
            // Only a known shortfall blocks: cost 40 and balance 25 gives false, while a missing
            // cost or balance gives true.
            var enough = !(_cost.HasValue && _balance.HasValue) || (_balance.Value >= _cost.Value);

            if (_cost.HasValue && _balance.HasValue)
                _credits.Text = string.Format("Each generation uses {0:0} credits  ·  you have {1:0}", _cost, _balance);
            else if (_balance.HasValue)
                _credits.Text = string.Format("You have {0:0} credits", _balance);
            else
                _credits.Text = "Checking your credits…";
            _credits.TextColor = enough ? Muted : Danger;

            _balanceBig.Text = _balance.HasValue ? string.Format("{0:N0} credits", _balance.Value) : "…";

            // Shown for a known shortfall or when the user opened the plans; the shortfall flag
            // picks the red heading without a Close link.
            ShowBuyArea(show: (!enough && _cost.HasValue && _balance.HasValue) || _showPlans, shortOfCredits: !enough);

            _generate.Enabled = !_busy && hasInput && enough;
            // While busy the button keeps the text Generate set, e.g. "Uploading photos…";
            // otherwise the label explains what is missing.
            _generate.Text = _busy ? _generate.Text
                : !enough ? "Not enough credits"
                : hasInput ? "Generate"
                : _textMode ? "Describe the piece first" : "Add a photo first";
        }

        private async Task Generate()
        {
            // Guards against a second click arriving while the first generation is still starting.
            if (_busy) return;
            var description = _description.Value.Trim();
            // Accepts either a photo or a description of 10 or more characters, whichever mode is
            // shown.
            if (_photos.Count == 0 && description.Length < 10)
            {
                Say("Add at least one photo, or describe the piece in a sentence or two.", problem: true);
                return;
            }

            _busy = true;
            Say("");
            // Falls back to "ring" when nothing is selected in the type list.
            var type = _type.SelectedKey ?? "ring";
            // Text mode sends no photos even if some are held; the copy keeps later list edits
            // from affecting this run.
            var photos = _textMode ? new List<string>() : _photos.ToList();

            try
            {
                var api = Session.Shared.Api;
                JArray uploaded = null;
                // Photos are uploaded first and the returned JArray is passed to Start; it stays
                // null for description-only runs.
                if (photos.Count > 0)
                {
                    _generate.Text = "Uploading photos…";
                    // Refresh leaves the button disabled because _busy is set, but shows the new
                    // text.
                    Refresh();
                    uploaded = await api.UploadPhotos(photos);
                }
                _generate.Text = "Starting…";
                Refresh();

                // Start returns the new job id, which is kept for tracking and logged to the Rhino
                // command line.
                var id = await api.Start(type, description, uploaded, Session.Shared.Tier);
                // Title example: "Thin band with three round stones set in a row" becomes "Thin
                // band with three round stones"; no text with type "Ring" and 2 photos gives "Ring
                // from 2 photos".
                Jobs.Shared.Add(new Job
                {
                    Id = id,
                    JewelryType = type,
                    StartedUtc = DateTime.UtcNow,
                    Title = TitleFor(description, photos.Count, _type.SelectedValue?.ToString() ?? "Piece"),
                });
                RhinoApp.WriteLine("LorviRa: generation started ({0}).", id);
                // Inputs are cleared only after a successful start; on any failure the photos and
                // text stay for a retry.
                _photos.Clear();
                _description.Value = "";
                RenderPhotos();
                RenderJobs();
                // Read by StartedLine, which shows the "Started" banner in the rebuilt Create
                // card.
                _lastStarted = TitleFor(description, photos.Count, _type.SelectedValue?.ToString() ?? "Piece");
                Say("");
                Build();
                // Fetches the balance again after the generation used credits.
                LoadCredits();
            }
            catch (ApiException e) when (e.SignInExpired)
            {
                // Checked before the credits case, so an expired sign-in always signs out.
                Session.Shared.SignOut();
            }
            catch (ApiException e) when (e.NeedsCredits)
            {
                // Keeps the inputs and opens the top-up page in the browser.
                Say("Not enough credits for this generation. Buy credits, then press Generate again.", problem: true);
                Open(Session.Shared.TopUpUrl);
            }
            catch (ApiException e)
            {
                Say(e.Message, problem: true);
            }
            catch (IOException e)
            {
                // A photo that cannot be read during upload surfaces here with its message.
                Say("Couldn't read a photo: " + e.Message, problem: true);
            }
            finally
            {
                // Sets "Generate" as a placeholder; Refresh then replaces it with the label that
                // fits the current state.
                _busy = false;
                _generate.Text = "Generate";
                Refresh();
            }
        }

        /// <summary>
        /// Title of the last started generation, shown by StartedLine until "View progress" clears
        /// it.
        /// </summary>
        private string _lastStarted;

        private void ShowBuyArea(bool show, bool shortOfCredits)
        {
            // Hiding also stops balance polling, which is only needed while packages are on offer.
            if (!show)
            {
                _buyArea.Content = null;
                _balanceWatch?.Stop();
                return;
            }

            var heading = new global::Eto.Forms.Label
            {
                // The shortfall text quotes cost and balance rounded, e.g. needs 40, you have 25;
                // otherwise a plain heading with the balance.
                Text = shortOfCredits
                    ? string.Format("This generation needs {0:0} credits. You have {1:0}. Buy credits to continue. Your photos and description stay here.", _cost, _balance)
                    : string.Format("Credit packages  ·  you have {0:N0} credits", _balance),
                TextColor = shortOfCredits ? Danger : Palette.Text,
                Font = Heading,
                Wrap = WrapMode.Word,
            };
            var rows = new List<global::Eto.Forms.Control> { heading };

            // Close appears only when the user opened the plans; in a shortfall the area stays
            // until the balance covers the cost.
            if (!shortOfCredits)
            {
                var close = new global::Eto.Forms.LinkButton { Text = "Close" };
                close.Click += (s, e) => { _showPlans = false; Refresh(); };
                rows.Add(close);
            }

            // The first showing starts the fetch; LoadPackages calls Refresh when done, which
            // rebuilds this area with the list.
            if (_packages == null)
            {
                rows.Add(new global::Eto.Forms.Label { Text = "Loading packages…", TextColor = Muted, Font = Small });
                LoadPackages();
            }
            else
            {
                foreach (var pack in _packages)
                {
                    // A package is highlighted when it would cover the cost: balance 25, cost 40
                    // and a 20-credit pack gives 45 ≥ 40. Unknown values count as 0.
                    var buy = new ActionButton("Buy", primary: pack.Credits + _balance.GetValueOrDefault() >= _cost.GetValueOrDefault());
                    // Each closure captures its own package and button.
                    buy.Click += async (s, e) => await Buy(pack, buy);

                    var name = new global::Eto.Forms.Label
                    {
                        Text = string.Format("{0}  ·  {1} credits", pack.Name, pack.Credits) + (string.IsNullOrEmpty(pack.Price) ? "" : "  ·  " + pack.Price),
                        TextColor = Palette.Text,
                        Wrap = WrapMode.Word,
                        VerticalAlignment = global::Eto.Forms.VerticalAlignment.Center,
                    };
                    var line = new global::Eto.Forms.TableLayout { Spacing = new Size(8, 0) };
                    line.Rows.Add(new global::Eto.Forms.TableRow(
                        new global::Eto.Forms.TableCell(name, true),
                        new global::Eto.Forms.TableCell(new global::Eto.Forms.Panel { Width = 80, Content = buy }, false)));
                    rows.Add(line);
                }

                // Link to the full top-up page on the site.
                var allOptions = new global::Eto.Forms.LinkButton { Text = "See all options on lorvira.example" };
                allOptions.Click += (s, e) => Open(Session.Shared.TopUpUrl);
                rows.Add(allOptions);
            }

            // Rebuilt on every Refresh while shown, so the quoted balance stays current.
            _buyArea.Content = new global::Eto.Forms.Panel
            {
                Padding = new Padding(12),
                BackgroundColor = Palette.Card,
                Content = Column(8, rows.ToArray()),
            };

            // Created once and reused. Each tick runs LoadCredits, whose Refresh hides the area
            // and stops the timer once credits suffice and the plans are closed.
            if (_balanceWatch == null)
            {
                _balanceWatch = new global::Eto.Forms.UITimer { Interval = 8.0 };
                _balanceWatch.Elapsed += async (s, e) => await LoadCredits();
            }
            _balanceWatch.Start();
        }

        /// <summary>
        /// Any API failure becomes an empty list, leaving only the heading and the site link.
        /// </summary>
        private async Task LoadPackages()
        {
            try { _packages = await Session.Shared.Api.CreditPackages(); }
            catch (ApiException) { _packages = new List<Api.CreditPackage>(); }
            // Queued on the UI thread because the await may resume elsewhere.
            Application.Instance.AsyncInvoke(Refresh);
        }

        /// <summary>
        /// Checkout returns a payment page address that is opened in the browser; the new balance
        /// arrives later through the 8-second balance timer.
        /// </summary>
        private async Task Buy(Api.CreditPackage pack, ActionButton button)
        {
            button.Enabled = false;
            button.Text = "Opening…";
            try
            {
                Open(await Session.Shared.Api.Checkout(pack.TierId));
                Say("Finish the payment in your browser (secure card page). Your new balance shows here as soon as it arrives.");
            }
            catch (ApiException e) when (e.SignInExpired)
            {
                Session.Shared.SignOut();
            }
            catch (ApiException e)
            {
                Say(e.Message, problem: true);
                // On failure the general top-up page opens as a fallback.
                Open(Session.Shared.TopUpUrl);
            }
            finally
            {
                button.Enabled = true;
                button.Text = "Buy";
            }
        }

        /// <summary>
        /// Returns null when nothing was started, which Column drops from the card.
        /// </summary>
        private Control StartedLine()
        {
            if (string.IsNullOrEmpty(_lastStarted)) return null;

            var view = new global::Eto.Forms.LinkButton { Text = "View progress" };
            // Jumps to the jobs tab, clears the banner and loads past generations for that tab.
            view.Click += (s, e) => { _tab = 1; _lastStarted = null; Build(); LoadAccountModels(); };

            var started = new global::Eto.Forms.Label
            {
                Text = "✓  Started: " + _lastStarted + ". Usually 30 to 50 min. You can start another one now.",
                TextColor = Palette.Success,
                Wrap = WrapMode.Word,
            };

            return new global::Eto.Forms.Panel
            {
                Padding = new Padding(10),
                BackgroundColor = Palette.Card,
                Content = Column(4, started, view),
            };
        }

        /// <summary>
        /// Tab buttons highlight the current index. A click rebuilds first and then loads data for
        /// tabs 1 and 2, because those lists are refilled only on demand.
        /// </summary>
        private Control Tabs()
        {
            ActionButton Tab(string text, int index)
            {
                var button = new ActionButton(text, primary: _tab == index);
                button.Click += (s, e) =>
                {
                    _tab = index;
                    Build();
                    if (index == 1) LoadAccountModels();
                    if (index == 2) LoadVault();
                };
                return button;
            }

            return Row(Tab("Create", 0), Tab("Past generations", 1), Tab("Your uploads", 2));
        }

        /// <summary>
        /// Prefers the display name, then the name, then a generic label.
        /// </summary>
        private static string AssetName(JToken asset)
            => (string)asset["display_name"] ?? (string)asset["name"] ?? "CAD model";

        /// <summary>
        /// Shows the creation time in local time as day, short month, year and 24-hour time; an
        /// empty string when it is missing or unparsable.
        /// </summary>
        private static string AssetDate(JToken asset)
            => DateTime.TryParse((string)asset["created_at"], out var created) ? created.ToLocalTime().ToString("d MMM yyyy, HH:mm") : "";

        /// <summary>A thumbnail for an account asset, loaded in the background.</summary>
        private void LoadThumb(JToken asset, global::Eto.Forms.Panel cell, int size)
        {
            // Uses thumbnail_url, else the url or uri under metadata.cad_version.files.thumbnail.
            var url = (string)asset["thumbnail_url"];
            var md = asset.SelectToken("metadata.cad_version.files.thumbnail");
            if (string.IsNullOrEmpty(url) && md != null) url = (string)md["url"] ?? (string)md["uri"];
            // The grey placeholder shows at once and stays when no address exists or loading
            // fails.
            cell.BackgroundColor = Palette.Border;
            if (string.IsNullOrEmpty(url)) return;

            var id = (string)asset["id"];
            // Download runs off the UI thread; decoding and setting the image go back through
            // AsyncInvoke because controls are touched.
            Task.Run(async () =>
            {
                string path;
                // The temp file name is keyed on the asset id; any download error leaves the
                // placeholder.
                try { path = await Session.Shared.Api.DownloadToTemp(new JObject { ["url"] = url }, "thumb-" + id + ".img"); }
                catch (Exception) { return; }
                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        using (var bmp = new Bitmap(path))
                        {
                            // Fits the longer side to size, e.g. 600×300 in a 110 cell becomes
                            // 110×55.
                            var scale = (double)size / Math.Max(bmp.Width, bmp.Height);
                            cell.Content = new global::Eto.Forms.ImageView
                            {
                                Image = new Bitmap(bmp, (int)(bmp.Width * scale), (int)(bmp.Height * scale), ImageInterpolation.Default),
                                Size = new Size(size, size),
                            };
                        }
                    }
                    catch (Exception) { /* keep the grey placeholder */ }
                });
            });
        }

        private async Task LoadAccountModels()
        {
            // Shows "Loading…" until the request ends; on failure the error replaces it in red.
            _accountModels.Items.Clear();
            _accountModels.Items.Add(new global::Eto.Forms.Label { Text = "Loading…", TextColor = Muted, Font = Small });
            JArray assets;
            // Requests the "generated_cad" assets with 30 as the second argument.
            try { assets = await Session.Shared.Api.Assets("generated_cad", 30); }
            catch (ApiException e) when (e.SignInExpired) { Session.Shared.SignOut(); return; }
            catch (ApiException e)
            {
                _accountModels.Items.Clear();
                _accountModels.Items.Add(new global::Eto.Forms.Label { Text = e.Message, TextColor = Danger });
                return;
            }
            _accountModels.Items.Clear();
            if (assets.Count == 0)
                _accountModels.Items.Add(new global::Eto.Forms.Label { Text = "No generations on your account yet.", TextColor = Muted, Font = Small });

            // Each asset becomes a completed Job, so insert and improve use the same Jobs.Shared
            // paths as live jobs.
            foreach (var a in assets)
            {
                // The 3dm file descriptor; without one the Insert button is disabled.
                var threedm = a.SelectToken("metadata.cad_version.files")?["threedm"];
                var job = new Job
                {
                    Id = (string)a["id"],
                    Title = AssetName(a),
                    State = "completed",
                    AssetId = (string)a["id"],
                    Family = (string)a.SelectToken("metadata.category") == "ring" ? "ring" : "jewelry",
                    ThreedmArtifact = threedm?.ToString(Newtonsoft.Json.Formatting.None),
                };
                // Only assets with a 3dm artifact can be inserted; ThreedmArtifact carries it as
                // compact JSON for Jobs.Shared.
                var insert = new ActionButton("Insert into this file") { Enabled = threedm != null };
                // Stays disabled showing "Inserting…" until this list is loaded again.
                insert.Click += (s, e) => { insert.Enabled = false; insert.Text = "Inserting…"; Jobs.Shared.Insert(job); };

                var improve = new ActionButton("Improve it");
                improve.Click += async (s, e) => await Improve(job, improve);

                var thumb = new global::Eto.Forms.Panel { Size = new Size(110, 110) };

                _accountModels.Items.Add(new global::Eto.Forms.Panel
                {
                    Padding = new Padding(12),
                    BackgroundColor = Palette.Card,
                    Content = Column(8,
                        // The model itself, not a glyph: the account's thumbnail beside its name.
                        new global::Eto.Forms.TableLayout
                        {
                            Spacing = new Size(10, 0),
                            Rows =
                            {
                                new global::Eto.Forms.TableRow(
                                    new global::Eto.Forms.TableCell(thumb, false),
                                    new global::Eto.Forms.TableCell(Column(4,
                                        new global::Eto.Forms.Label { Text = job.Title, Font = Heading, TextColor = Palette.Text, Wrap = WrapMode.Word },
                                        new global::Eto.Forms.Label { Text = AssetDate(a), TextColor = Muted, Font = Small }), true)),
                            },
                        },
                        insert,
                        improve),
                });
                // Called after the row is added so the grey tile shows while the picture
                // downloads.
                LoadThumb(a, thumb, 110);
            }
        }

        private async Task LoadVault()
        {
            // Shows "Loading…" first; both asset kinds are fetched one after the other into one
            // list.
            _vault.Items.Clear();
            _vault.Items.Add(new global::Eto.Forms.Label { Text = "Loading…", TextColor = Muted, Font = Small });
            var items = new JArray();
            try
            {
                foreach (var kind in new[] { "cad_reference", "jewelry_photo" })
                foreach (var a in await Session.Shared.Api.Assets(kind, 24))
                    items.Add(a);
            }
            catch (ApiException e) when (e.SignInExpired) { Session.Shared.SignOut(); return; }
            catch (ApiException e)
            {
                // A failure in either request discards everything and shows that error.
                _vault.Items.Clear();
                _vault.Items.Add(new global::Eto.Forms.Label { Text = e.Message, TextColor = Danger });
                return;
            }
            _vault.Items.Clear();
            if (items.Count == 0)
                _vault.Items.Add(new global::Eto.Forms.Label { Text = "Nothing uploaded yet.", TextColor = Muted, Font = Small });

            foreach (var asset in items)
            {
                var thumb = new global::Eto.Forms.Panel { Size = new Size(96, 96) };
                var use = new ActionButton("Use");
                use.Click += async (s, e) =>
                {
                    use.Enabled = false;
                    use.Text = "Adding…";
                    try
                    {
                        // Takes the first address field present. A plain string is wrapped with
                        // its hash; an object descriptor is passed through as is.
                        var url = asset["artifact_url"] ?? asset["url"] ?? asset["uri"] ?? asset["thumbnail_url"];
                        var descriptor = url.Type == JTokenType.String
                            ? new JObject { ["url"] = url, ["sha256"] = asset["artifact_sha256"] ?? asset["sha256"] }
                            : url;
                        // Saved to a temp .jpg named by asset id, then added like any local photo.
                        var path = await Session.Shared.Api.DownloadToTemp(descriptor, "photo-" + (string)asset["id"] + ".jpg");
                        // Switches to the Create tab in photo mode before adding, so the new photo
                        // is visible.
                        _tab = 0;
                        _textMode = false;
                        Build();
                        AddPhotos(new[] { path });
                    }
                    catch (ApiException ex) { Say(ex.Message, problem: true); }
                    finally { use.Enabled = true; use.Text = "Use"; }
                };

                // Each photo finds its own picture: grey until the thumbnail arrives, then the image.
                _vault.Items.Add(new global::Eto.Forms.Panel
                {
                    Padding = new Padding(10),
                    BackgroundColor = Palette.Card,
                    Content = new TableLayout
                    {
                        Spacing = new Size(10, 0),
                        Rows =
                        {
                            new TableRow(
                                new TableCell(thumb) { ScaleWidth = false },
                                new TableCell(Column(6,
                                    new global::Eto.Forms.Label { Text = AssetDate(asset), TextColor = Muted, Font = Small },
                                    use)) { ScaleWidth = true }),
                        },
                    },
                });
                // Loads the thumbnail in the background once the row is in place.
                LoadThumb(asset, thumb, 96);
            }
        }

        /// <summary>
        /// The first six whitespace-separated words of the description when there is one; otherwise
        /// a count of photos after the type's first word.
        /// </summary>
        private static string TitleFor(string description, int photos, string type)
        {
            var kind = type.Split(' ')[0];
            if (!string.IsNullOrWhiteSpace(description))
            {
                var words = description.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Take(6);
                return string.Join(" ", words);
            }
            return kind + " from " + photos + " photo" + (photos == 1 ? "" : "s");
        }

        /// <summary>
        /// Shows up to the first 12 jobs in Jobs.Shared.All. Errors go to the Rhino command line
        /// instead of propagating, because this runs from queued UI callbacks.
        /// </summary>
        private void RenderJobs()
        {
            if (!Session.Shared.SignedIn) return;
            try
            {
                _jobList.Items.Clear();
                // The list is copied so the rows are built from one consistent snapshot.
                var recent = Jobs.Shared.All.Take(12).ToList();

                if (recent.Count == 0)
                    _jobList.Items.Add(new global::Eto.Forms.Label
                    {
                        Text = "Nothing yet. Your generations appear here and stay here after you close Rhino.",
                        TextColor = Muted,
                        Wrap = WrapMode.Word,
                        Font = Small,
                    });

                foreach (var job in recent)
                    _jobList.Items.Add(JobRow(job));
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("LorviRa: could not show your generations ({0}).", e.Message);
            }

            // Let the scroller re-measure now that the rows have changed.
            (Content as global::Eto.Forms.Scrollable)?.UpdateScrollSizes();
            // Forces a repaint after the list changes.
            Invalidate();
        }

        /// <summary>
        /// One card per job in three states: running with progress, completed with insert and
        /// improve actions, or anything else treated as failed.
        /// </summary>
        private Control JobRow(Job job)
        {
            var content = new List<global::Eto.Forms.Control>();
            content.Add(new global::Eto.Forms.Label { Text = job.Title, Font = SystemFonts.Bold(10), TextColor = Palette.Text, Wrap = WrapMode.Word });

            if (job.Running)
            {
                content.Add(new global::Eto.Forms.Label { Text = "Creating your model  ·  " + Minutes(job.Elapsed) + "  ·  usually 30 to 50 min", TextColor = Muted, Font = Small, Wrap = WrapMode.Word });
                // Shows at least 3% so a fresh job has a visible bar; Progress 0.42 draws 42.
                content.Add(new global::Eto.Forms.ProgressBar { MinValue = 0, MaxValue = 100, Value = (int)Math.Round(Math.Max(0.03, job.Progress) * 100) });
            }
            else if (job.State == "completed")
            {
                // Completed jobs show whether they were inserted into this file.
                content.Add(new global::Eto.Forms.Label { Text = job.Inserted ? "✓  Inserted into this file" : "✓  Ready", TextColor = Palette.Success, Font = Heading });
                if (!string.IsNullOrEmpty(job.ReviewNote))
                    content.Add(new global::Eto.Forms.Label { Text = job.ReviewNote, TextColor = Muted, Wrap = WrapMode.Word, Font = Small });
                if (!string.IsNullOrEmpty(job.Error))
                    content.Add(new global::Eto.Forms.Label { Text = job.Error, TextColor = Danger, Wrap = WrapMode.Word });

                // After insertion the label reads "Insert again" and Improve becomes the primary
                // action instead.
                var insert = new ActionButton(job.Inserted ? "Insert again" : "Insert into this file", primary: !job.Inserted);
                insert.Click += (s, e) =>
                {
                    insert.Enabled = false;
                    insert.Text = "Inserting…";
                    Jobs.Shared.Insert(job);
                };
                content.Add(insert);

                // Offered unless the job is known to have nothing left to improve.
                if (job.Improvable != false)
                {
                    // Improvable is compared with false, so an unknown value still shows the
                    // button.
                    var improve = new ActionButton("Improve it", primary: job.Inserted);
                    improve.Click += async (s, e) => await Improve(job, improve);
                    content.Add(improve);
                    content.Add(new global::Eto.Forms.Label { Text = "Not quite right? LorviRa compares the model with your photos again and fixes what differs. The improved version arrives as a new model.", TextColor = Muted, Wrap = WrapMode.Word, Font = Small });
                }

                // Offered only when inserted object ids were recorded; a null list counts as none.
                if (job.Inserted && job.InsertedIds?.Count > 0)
                {
                    var remove = new global::Eto.Forms.LinkButton { Text = "Remove from file" };
                    remove.Click += (s, e) => Jobs.Shared.RemoveInserted(job);
                    content.Add(remove);
                }
            }
            else
            {
                // Failed or unknown states show the job's error or a default line, with a Remove
                // link.
                content.Add(new global::Eto.Forms.Label { Text = job.Error ?? "This generation didn't finish.", TextColor = Danger, Wrap = WrapMode.Word });
                var remove = new global::Eto.Forms.LinkButton { Text = "Remove" };
                remove.Click += (s, e) => Jobs.Shared.Remove(job);
                content.Add(remove);
            }

            return new global::Eto.Forms.Panel
            {
                Padding = new Padding(12),
                BackgroundColor = Palette.Card,
                Content = Column(8, content.ToArray()),
            };
        }

        /// <summary>One new generation for the model this row names: quote it, ask once, then start it.</summary>
        private async Task Improve(Job job, ActionButton button)
        {
            // Disabled for the whole call; the finally block restores it whether the user cancels,
            // fails or succeeds.
            button.Enabled = false;
            try
            {
                double? quote = null;
                // The quote is only informative; if it fails the dialog just omits the price.
                try { quote = await Session.Shared.Api.EstimateWorkflow(Jobs.ImproveWorkflow(job), Session.Shared.Tier); }
                catch (ApiException) { /* no quote, ask anyway: the start error below is the source of truth */ }

                // A quote of 12.4 reads "up to 12 credits".
                var ask = "Improve \"" + job.Title + "\"?\n\nLorviRa reviews the model against your photos and fixes what differs." +
                          (quote.HasValue ? "\n\nThis uses up to " + quote.Value.ToString("0") + " credits." : "");
                // Cancelling returns here, and the finally block resets the button.
                if (MessageBox.Show(this, ask, "LorviRa", MessageBoxButtons.OKCancel, MessageBoxType.Question) != DialogResult.Ok)
                    return;

                button.Text = "Starting…";
                // The improve run itself is started by Jobs.Shared.Improve.
                await Jobs.Shared.Improve(job);
                Say("Improving. The new version arrives as its own model, next to this one.");
                // The balance is fetched again after credits may have been used.
                LoadCredits();
            }
            catch (ApiException e) when (e.SignInExpired) { Session.Shared.SignOut(); }
            catch (ApiException e) when (e.NeedsCredits)
            {
                Say("Not enough credits to improve this model. Buy credits, then try again.", problem: true);
                // Opens the top-up page so credits can be bought before retrying.
                Open(Session.Shared.TopUpUrl);
            }
            catch (ApiException e) { Say(e.Message, problem: true); }
            finally
            {
                button.Enabled = true;
                button.Text = "Improve it";
            }
        }

        /// <summary>
        /// Under one minute reads "just started"; otherwise whole minutes truncated, so 37.9 gives
        /// "37 min".
        /// </summary>
        private static string Minutes(TimeSpan t) => t.TotalMinutes < 1 ? "just started" : (int)t.TotalMinutes + " min";

        /// <summary>
        /// The single message line under Generate; an empty string clears it, and problem switches
        /// it to the danger colour.
        /// </summary>
        private void Say(string text, bool problem = false)
        {
            _message.Text = text;
            _message.TextColor = problem ? Danger : Muted;
        }

        /// <summary>
        /// Staging uses its BaseUrl without a trailing slash; production uses the fixed site root.
        /// The path should start with a slash.
        /// </summary>
        private static string SiteUrl(string path)
            => (Session.Shared.IsStaging ? Session.Shared.BaseUrl.TrimEnd('/') : "https://lorvira.example") + path;

        private static void Open(string url)
        {
            // Any failure to open the browser is ignored so the click handler does not throw.
            try { Application.Instance.Open(url); }
            catch (Exception) { }
        }
    }
}
