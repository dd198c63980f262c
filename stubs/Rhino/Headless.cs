// Stand-in for the Eto platform that Rhino ships, and for the host's screen and input.
// A plain, headless platform: every Eto handler interface is served by one property bag that
// holds what is set on it and hands it back. Nothing is drawn; a panel is printed as text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Headless
{
    public class HeadlessPlatform : Platform
    {
        public override string ID => "headless";
        public override bool IsDesktop => true;

        public HeadlessPlatform()
        {
            // Every nested, non-generic IHandler interface in the Eto assembly is served by a
            // HandlerBag proxy, so no native control is ever made, unlike Eto's desktop platforms.
            foreach (var type in typeof(Platform).Assembly.GetTypes()
                         .Where(t => t.IsInterface && t.IsNested && t.Name == "IHandler" && !t.ContainsGenericParameters))
                Add(type, () => new HandlerBag(type).GetTransparentProxy());
        }
    }

    /// <summary>One handler: a property bag over its interface, with the few members a real platform acts on.</summary>
    internal class HandlerBag : RealProxy
    {
        static readonly Dictionary<string, object> ClipboardValues = new Dictionary<string, object>();
        static readonly Dictionary<string, object> Defaults = new Dictionary<string, object>
        {
            ["Visible"] = true, ["Enabled"] = true, ["SelectedIndex"] = -1, ["Interval"] = 1.0,
        };

        readonly Type _type;
        readonly Dictionary<string, object> _values;
        Timer _timer;

        public HandlerBag(Type type) : base(type)
        {
            _type = type;
            _values = type == typeof(Clipboard.IHandler) ? ClipboardValues : new Dictionary<string, object>();
        }

        internal static HandlerBag Of(Widget widget)
            => System.Runtime.Remoting.RemotingServices.GetRealProxy(((IHandlerSource)widget).Handler) as HandlerBag;

        internal object this[string key]
        {
            get { lock (_values) return _values.TryGetValue(key, out var v) ? v : Defaults.TryGetValue(key, out v) ? v : null; }
            set { lock (_values) _values[key] = value; }
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            object result = null;
            try { result = Call(method.Name, call.Args, method.ReturnType); }
            catch (Exception e) { return new ReturnMessage(e, call); }
            if (result == null && method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                result = Activator.CreateInstance(method.ReturnType);
            return new ReturnMessage(result, call.Args, call.Args.Length, call.LogicalCallContext, call);
        }

        object Call(string name, object[] args, Type returns)
        {
            if (name.StartsWith("get_Contains") && args.Length == 0) return this[name.Substring(12)] != null;
            if (name.StartsWith("get_") && args.Length == 0) { var v = this[name.Substring(4)]; return returns.IsInstanceOfType(v) ? v : null; }
            // Setting a property only stores it and fires no event, unlike Eto's real handlers, so
            // Screen raises TextChanged, CheckedChanged and SelectedIndexChanged itself after
            // setting values.
            if (name.StartsWith("set_") && args.Length == 1) { this[name.Substring(4)] = args[0]; return null; }

            if (_type == typeof(Application.IHandler))
                switch (name)
                {
                    case "Run": UiThread.Run(); return null;
                    case "Quit": UiThread.Quit(); return null;
                    case "Invoke": UiThread.Invoke((Action)args[0]); return null;
                    case "AsyncInvoke": UiThread.Post((Action)args[0]); return null;
                    // Eto opens the address in the default browser; here it is only printed on the
                    // command line.
                    case "Open": RhinoApp.WriteLine("[browser] opens " + args[0]); return null;
                }
            if (_type == typeof(UITimer.IHandler) && (name == "Start" || name == "Stop"))
            {
                _timer?.Dispose();
                _timer = null;
                if (name == "Start")
                {
                    var widget = (UITimer)this["Widget"];
                    var ms = (int)Math.Max(50, (double)this["Interval"] * 1000);
                    Timer timer = null;
                    _timer = timer = new Timer(_ => UiThread.Post(() =>
                    {
                        if (_timer == timer) Screen.Raise<UITimer.ICallback>(widget, c => c.OnElapsed(widget, EventArgs.Empty));
                    }), null, ms, ms);
                }
                return null;
            }
            if (_type == typeof(MessageBox.IHandler) && name == "ShowDialog")
            {
                // Eto waits for the user to close the box; here the next queued answer is taken at
                // once, and an empty queue or an answer that is not a DialogResult gives Cancel,
                // the dequeued item being consumed either way.
                var answer = Screen.Answers.TryDequeue(out var a) && a is DialogResult r ? r : DialogResult.Cancel;
                RhinoApp.WriteLine("[message box] " + this["Text"] + "  -> " + answer);
                return answer;
            }
            if (_type == typeof(OpenFileDialog.IHandler) && name == "ShowDialog")
            {
                RhinoApp.WriteLine("[file dialog] " + this["Title"]);
                // Without a queued string array the dialog cancels at once, and Filenames and
                // FileName keep their earlier values.
                if (!Screen.Answers.TryDequeue(out var a) || !(a is string[] files)) return DialogResult.Cancel;
                this["Filenames"] = files;
                this["FileName"] = files.FirstOrDefault();
                return DialogResult.Ok;
            }
            if (_type == typeof(Bitmap.IHandler) && name == "Create")
            {
                // Only the image's size is kept; no pixels are loaded, unlike Eto's Bitmap.
                if (args[0] is string file)
                    using (var image = System.Drawing.Image.FromFile(file)) this["Size"] = new Size(image.Width, image.Height);
                else if (args.Length == 4) this["Size"] = new Size((int)args[1], (int)args[2]);
                return null;
            }
            return null;
        }
    }

    /// <summary>The one UI thread: queued calls run there in order.</summary>
    public static class UiThread
    {
        static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        static int _busy;
        public static Thread Thread { get; private set; }
        /// <summary>When the UI thread last finished a call.</summary>
        public static DateTime LastActive { get; private set; } = DateTime.UtcNow;
        public static bool Idle => Queue.Count == 0 && _busy == 0;

        class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => UiThread.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        public static void Post(Action action) => Queue.Add(action);

        public static void Invoke(Action action)
        {
            if (Thread == null || Thread.CurrentThread == Thread) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new TargetInvocationException(error);
        }

        /// <summary>Runs queued calls on this thread until Quit. A call that throws is reported on the command line.</summary>
        public static void Run()
        {
            Thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new Context());
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                Interlocked.Exchange(ref _busy, 1);
                try { action(); }
                catch (Exception e)
                {
                    while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    RhinoApp.WriteLine("Error: " + e.GetType().Name + ": " + e.Message);
                }
                LastActive = DateTime.UtcNow;
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        public static void Quit() => Queue.CompleteAdding();

        /// <summary>Starts the UI thread with an Eto application on the headless platform.</summary>
        public static void Start()
        {
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    Platform.Initialize(new HeadlessPlatform());
                    var app = new Application();
                    Thread = Thread.CurrentThread;
                    ready.Set();
                    app.Run();
                }) { IsBackground = true, Name = "UI" };
                thread.Start();
                ready.Wait();
            }
        }

        /// <summary>Waits until the UI thread has had nothing to do for a moment.</summary>
        public static void Settle(int quietMs = 300, int maxMs = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(maxMs);
            do Thread.Sleep(50);
            while (DateTime.UtcNow < until && !(Idle && (DateTime.UtcNow - LastActive).TotalMilliseconds > quietMs));
        }
    }

    /// <summary>The host's screen and input: prints the shown panel and drives it as a person does.</summary>
    public static class Screen
    {
        /// <summary>Answers for the next message box (a DialogResult) or file dialog (the chosen files).</summary>
        public static readonly ConcurrentQueue<object> Answers = new ConcurrentQueue<object>();

        public static void Raise<T>(Widget widget, Action<T> raise) => raise((T)((ICallbackSource)widget).Callback);

        static IEnumerable<Control> Walk(Control control)
        {
            if (control == null || !control.Visible) yield break;
            yield return control;
            IEnumerable<Control> children =
                control is StackLayout stack ? stack.Items.Select(i => i?.Control)
                : control is TableLayout table ? table.Rows.SelectMany(r => r.Cells).Select(c => c?.Control)
                : control is Panel panel ? new[] { panel.Content }
                : control is Container container ? container.Controls
                : Enumerable.Empty<Control>();
            foreach (var child in children)
                foreach (var c in Walk(child)) yield return c;
        }

        static string Text(Control c) => c.GetType().GetProperty("Text", typeof(string))?.GetValue(c) as string;

        static bool Usable(Control c)
            => c is LinkButton || c is TextBox || c is PasswordBox || c is TextArea || c is CheckBox || c is DropDown
               || (c is Drawable && Text(c) != null);

        static bool Enabled(Control c)
            => c.GetType().GetProperty("Enabled", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)?.GetValue(c) as bool? ?? c.Enabled;

        /// <summary>The usable controls of the shown panel, in the order they are printed (1-based numbers).</summary>
        public static List<Control> Targets() => Walk(UI.Panels.Shown).Where(Usable).ToList();

        public static string Print()
        {
            var root = UI.Panels.Shown;
            if (root == null) return "(no panel open)" + Environment.NewLine;
            var sb = new StringBuilder();
            int n = 0;
            foreach (var c in Walk(root))
            {
                string line = null;
                if (c is LinkButton link) line = "<" + link.Text + ">";
                else if (c is Label label) line = string.IsNullOrEmpty(label.Text) ? null : label.Text;
                else if (c is CheckBox check) line = (check.Checked == true ? "[x] " : "[ ] ") + check.Text;
                else if (c is PasswordBox pw) line = "[key: " + new string('*', (pw.Text ?? "").Length) + "]";
                else if (c is TextControl box) line = "[text: " + box.Text + "]";
                else if (c is DropDown drop) line = "[" + (drop.SelectedIndex >= 0 ? drop.Items[drop.SelectedIndex].Text : "") + " v]  (" + string.Join(" | ", drop.Items.Select(i => i.Text)) + ")";
                else if (c is ProgressBar bar) line = "[progress " + bar.Value + "%]";
                else if (c is ImageView image) line = "[image " + image.Image?.Width + "x" + image.Image?.Height + "]";
                else if (c is Drawable && Text(c) != null) line = "(" + Text(c) + ")";
                if (Usable(c)) line = "[" + ++n + "] " + line + (Enabled(c) ? "" : "  (disabled)");
                if (line != null) sb.AppendLine(line);
            }
            return sb.ToString();
        }

        static Control Target(int n)
        {
            var targets = Targets();
            if (n < 1 || n > targets.Count) throw new ArgumentException("No control numbered " + n);
            return targets[n - 1];
        }

        public static void Click(int n)
        {
            var c = Target(n);
            if (c is LinkButton link) Raise<LinkButton.ICallback>(link, cb => cb.OnClick(link, EventArgs.Empty));
            else if (c is CheckBox check)
            {
                check.Checked = check.Checked != true;
                Raise<CheckBox.ICallback>(check, cb => cb.OnCheckedChanged(check, EventArgs.Empty));
            }
            else
            {
                // Any other control gets a mouse down and up at point (0, 0), whatever its size.
                var at = new MouseEventArgs(MouseButtons.Primary, Keys.None, new PointF(0, 0));
                Raise<Control.ICallback>(c, cb => cb.OnMouseDown(c, at));
                Raise<Control.ICallback>(c, cb => cb.OnMouseUp(c, at));
            }
        }

        /// <summary>Types into a text control as a person does: focus, text, TextChanged, focus lost.</summary>
        public static void Type(int n, string text)
        {
            var box = (TextControl)Target(n);
            HandlerBag.Of(box)["HasFocus"] = true;
            Raise<Control.ICallback>(box, cb => cb.OnGotFocus(box, EventArgs.Empty));
            box.Text = text;
            Raise<TextControl.ICallback>(box, cb => cb.OnTextChanged(box, EventArgs.Empty));
            HandlerBag.Of(box)["HasFocus"] = false;
            Raise<Control.ICallback>(box, cb => cb.OnLostFocus(box, EventArgs.Empty));
        }

        public static void PressEnter(int n)
        {
            var c = Target(n);
            // Only KeyDown is raised; no KeyUp follows, as it would from a real keyboard.
            Raise<Control.ICallback>(c, cb => cb.OnKeyDown(c, new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown)));
        }

        public static void Pick(int n, string item)
        {
            var drop = (DropDown)Target(n);
            var index = drop.Items.ToList().FindIndex(i => string.Equals(i.Text, item, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new ArgumentException("No item " + item);
            drop.SelectedIndex = index;
            Raise<ListControl.ICallback>(drop, cb => cb.OnSelectedIndexChanged(drop, EventArgs.Empty));
        }

        /// <summary>Drops files onto the shown panel.</summary>
        public static void Drop(IEnumerable<string> files)
        {
            var panel = UI.Panels.Shown;
            var data = new DataObject { Uris = files.Select(f => new Uri(Path.GetFullPath(f))).ToArray() };
            var e = new DragEventArgs(null, data, DragEffects.All, PointF.Empty, Keys.None, MouseButtons.Primary, null) { Effects = DragEffects.None };
            Raise<Control.ICallback>(panel, cb => cb.OnDragOver(panel, e));
            if (e.Effects == DragEffects.None) { RhinoApp.WriteLine("[drop] refused"); return; }
            Raise<Control.ICallback>(panel, cb => cb.OnDragDrop(panel, e));
        }
    }

    /// <summary>The host's side of loading a plug-in.</summary>
    public static class Host
    {
        /// <summary>Where each plug-in's settings file lives.</summary>
        public static string SettingsFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorviRaHost");

        /// <summary>Creates the assembly's PlugIn, gives it its settings, loads it and registers its commands.</summary>
        public static PlugIns.PlugIn LoadPlugIn(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugin = (PlugIns.PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIns.PlugIn).IsAssignableFrom(t)));
            plugin.Settings = new PersistentSettings(Path.Combine(SettingsFolder, assembly.GetName().Name + ".json"));
            string error = null;
            if (plugin.Load(ref error) != PlugIns.LoadReturnCode.Success) throw new InvalidOperationException(error ?? "The plug-in did not load.");
            foreach (var type in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t)))
            {
                var command = (Commands.Command)Activator.CreateInstance(type);
                Commands.Command.Registered[command.EnglishName] = command;
            }
            return plugin;
        }
    }
}
