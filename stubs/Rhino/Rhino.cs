// Stand-in for Rhino's document, application and settings (RhinoCommon), which cannot be had here.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino
{
    public class RhinoDoc
    {
        static uint _serials;
        static RhinoDoc _active;
        static readonly List<RhinoDoc> _docs = new List<RhinoDoc>();
        uint _undo;

        /// <summary>The one open document.</summary>
        public static RhinoDoc ActiveDoc => _active ?? (_active = new RhinoDoc());

        public uint RuntimeSerialNumber { get; } = ++_serials;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ObjectTable Objects { get; } = new ObjectTable();
        public LayerTable Layers { get; }
        public ViewTable Views { get; } = new ViewTable();
        /// <summary>The undo record still open, 0 when none (there is no undo engine).</summary>
        public uint OpenUndoRecord { get; private set; }

        public RhinoDoc() { Layers = new LayerTable(this); lock (_docs) _docs.Add(this); }

        /// <summary>The document with this runtime serial number; null when there is none.</summary>
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (_docs) return _docs.Find(d => d.RuntimeSerialNumber == serialNumber);
        }

        /// <summary>
        /// Rhino records the document's changes for undo from here on; this stub only hands out the
        /// next serial number and ignores the description.
        /// </summary>
        public uint BeginUndoRecord(string description) => OpenUndoRecord = ++_undo;
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (OpenUndoRecord != undoRecordSerialNumber) return false;
            OpenUndoRecord = 0;
            return true;
        }
    }

    public static class RhinoApp
    {
        /// <summary>The command line is standard output.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        public static void InvokeOnUiThread(Delegate method, params object[] args)
            => Headless.UiThread.Post(() => method.DynamicInvoke(args));

        /// <summary>Runs a command by its English name.</summary>
        public static bool RunScript(string script, bool echo)
        {
            // Unlike Rhino, which runs a whole macro and honours echo, this stub takes the trimmed
            // text as one command name once leading underscores and hyphens are gone, so anything
            // after the name makes it unknown. A leading hyphen, which makes Rhino run the command
            // in scripted mode, is dropped, and the command always runs as Interactive.
            var name = script.Trim().TrimStart('_', '-');
            if (!Commands.Command.Registered.TryGetValue(name, out var command))
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            return command.Run(RhinoDoc.ActiveDoc) == Commands.Result.Success;
        }
    }

    /// <summary>A plug-in's settings, kept in one file and written on every change.</summary>
    public class PersistentSettings
    {
        readonly string _file;
        readonly Dictionary<string, string> _values;

        public PersistentSettings(string file)
        {
            _file = file;
            _values = File.Exists(file)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        public string GetString(string key, string defaultValue)
        {
            lock (_values) return _values.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public void SetString(string key, string value)
        {
            lock (_values)
            {
                _values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonConvert.SerializeObject(_values, Formatting.Indented));
            }
        }

        public bool GetBool(string key, bool defaultValue) => bool.TryParse(GetString(key, null), out var b) ? b : defaultValue;
        public void SetBool(string key, bool value) => SetString(key, value.ToString());
    }
}

namespace Rhino.FileIO
{
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using Rhino.Geometry;

    public class File3dmObject
    {
        public ObjectAttributes Attributes { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
    }

    /// <summary>Reads the plain JSON model form that stands in for .3dm here.</summary>
    public class File3dm : IDisposable
    {
        public List<Layer> AllLayers { get; } = new List<Layer>();
        public List<File3dmObject> Objects { get; } = new List<File3dmObject>();

        /// <returns>null for a file that cannot be read.</returns>
        public static File3dm Read(string path)
        {
            try
            {
                var json = JObject.Parse(File.ReadAllText(path));
                var file = new File3dm();
                foreach (var l in json["layers"] ?? new JArray())
                    file.AllLayers.Add(new Layer { Name = (string)l["name"], Index = (int)l["index"] });
                foreach (var o in json["objects"] ?? new JArray())
                {
                    var attr = new ObjectAttributes { Name = (string)o["name"], LayerIndex = (int?)o["layer"] ?? 0 };
                    foreach (var p in (o["user"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        attr.SetUserString(p.Name, (string)p.Value);
                    var boxes = o["boxes"].Select(b => b.Select(v => (double)v).ToArray())
                                          .Select(v => new BoundingBox(v[0], v[1], v[2], v[3], v[4], v[5]));
                    file.Objects.Add(new File3dmObject { Attributes = attr, Geometry = new Brep(boxes) });
                }
                return file;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Nothing native is held here.</summary>
        public void Dispose() { }
    }
}
