// The host example: plays Rhino's part on the Rhino stand-in (stubs/Rhino). It loads the plug-in
// as Rhino would, then reads lines from standard input as Rhino's command line does.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.Headless;

static class Program
{
    static int Main(string[] args)
    {
        // With no server URL, the host prints usage and exits with code 2.
        if (args.Length < 1)
        {
            Console.WriteLine("usage: LorviRaHost.exe <server url> [settings folder]");
            return 2;
        }
        // A second argument replaces the settings folder. Otherwise Host keeps its own.
        Host.SettingsFolder = args.Length > 1 ? args[1] : Host.SettingsFolder;
        // The plug-in DLL is expected beside the host executable.
        var plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorviRa.Rhino.dll");
        // A setting points the plug-in at this machine's server.
        new PersistentSettings(Path.Combine(Host.SettingsFolder, "LorviRa.Rhino.json")).SetString("base_url", args[0]);

        UiThread.Start();
        UiThread.Invoke(() => Host.LoadPlugIn(plugin));
        UiThread.Settle();
        // "-- ready --" is printed once after loading and after every handled line. Skipped lines
        // print nothing.
        Console.WriteLine("-- ready --");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with "#" are skipped.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // "Exit" in any case ends the loop with code 0, and so does the end of input.
            if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
            Console.WriteLine("> " + line);
            // A failing line prints the innermost exception's message, and the loop goes on.
            try { Run(line); }
            catch (Exception e)
            {
                while (e.InnerException != null) e = e.InnerException;
                Console.WriteLine("Error: " + e.Message);
            }
            UiThread.Settle();
            // Only the whole line "Layers" skips the screen print, because it prints its own
            // listing.
            if (!line.Equals("Layers", StringComparison.OrdinalIgnoreCase))
                UiThread.Invoke(() => Console.Write(Screen.Print()));
            Console.WriteLine("-- ready --");
        }
        return 0;
    }

    static void Run(string line)
    {
        // The line splits at its first space. For "type 3 gold ring", word is "type", rest is "3
        // gold ring", Number() gives 3 and AfterNumber() gives "gold ring".
        var parts = line.Split(new[] { ' ' }, 2);
        var word = parts[0].ToLowerInvariant();
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        // A first token that is not an integer throws a FormatException, which Main reports.
        int Number() => int.Parse(rest.Split(' ')[0]);
        string AfterNumber() => rest.Contains(' ') ? rest.Substring(rest.IndexOf(' ') + 1) : "";
        switch (word)
        {
            // "show" does nothing, so only the screen print after it runs.
            case "show": break;
            // The sleep holds the input thread, not the UI thread. The seconds are parsed with the
            // current culture.
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest))); break;
            case "click": UiThread.Invoke(() => Screen.Click(Number())); break;
            case "type": UiThread.Invoke(() => Screen.Type(Number(), AfterNumber())); break;
            case "enter": UiThread.Invoke(() => Screen.PressEnter(Number())); break;
            case "pick": UiThread.Invoke(() => Screen.Pick(Number(), AfterNumber())); break;
            case "drop": UiThread.Invoke(() => Screen.Drop(rest.Split(' '))); break;
            case "clipboard": UiThread.Invoke(() => new Eto.Forms.Clipboard().Text = rest); break;
            case "answer":
                // Answers are queued without going through UiThread. "files a.jpg b.png" queues
                // full paths resolved against the current directory. Any other text must be a
                // DialogResult name, matched ignoring case.
                if (rest.StartsWith("files ")) Screen.Answers.Enqueue(rest.Substring(6).Split(' ').Select(Path.GetFullPath).ToArray());
                else Screen.Answers.Enqueue((Eto.Forms.DialogResult)Enum.Parse(typeof(Eto.Forms.DialogResult), rest, true));
                break;
            case "picture": UiThread.Invoke(() => Picture(rest)); break;
            case "layers": UiThread.Invoke(Layers); break;
            // Unknown words send the whole original line, not lowercased, to RunScript.
            default: UiThread.Invoke(() => RhinoApp.RunScript(line, true)); break;
        }
    }

    /// <summary>As Rhino's Picture command: a picture frame for the file, left selected.</summary>
    static void Picture(string file)
    {
        var doc = RhinoDoc.ActiveDoc;
        // A 10 by 10 frame is placed on the world XY plane, using the file's full path.
        var id = doc.Objects.AddPictureFrame(Rhino.Geometry.Plane.WorldXY, Path.GetFullPath(file), false, 10, 10, false, false);
        doc.Objects.FindId(id).Select(true);
        RhinoApp.WriteLine("Picture placed: " + Path.GetFileName(file));
    }

    /// <summary>The document's layers, visible or hidden, with their objects, and what is selected.</summary>
    static void Layers()
    {
        var doc = RhinoDoc.ActiveDoc;
        // The parent chain is walked upward to build a path, for example "Parent/Child".
        string PathOf(Rhino.DocObjects.Layer l)
            => l.ParentLayerId == Guid.Empty ? l.Name : PathOf(doc.Layers.FindId(l.ParentLayerId)) + "/" + l.Name;
        // Deleted layers are left out.
        foreach (var layer in doc.Layers.Where(l => !l.IsDeleted))
        {
            var objects = doc.Objects.FindByLayer(layer);
            // Objects with no name are listed as "unnamed".
            Console.WriteLine("{0} ({1}): {2} objects{3}", PathOf(layer), layer.IsVisible ? "visible" : "hidden", objects.Length,
                objects.Length == 0 ? "" : ": " + string.Join(", ", objects.Select(o => o.Attributes.Name ?? "unnamed")));
        }
        var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
        Console.WriteLine("Selected: {0}{1}", selected.Count, selected.Count == 0 ? "" : " (" + string.Join(", ", selected.Select(o => o.Attributes.Name ?? "unnamed")) + ")");
    }
}
