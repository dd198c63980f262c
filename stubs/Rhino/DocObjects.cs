// Stand-in for Rhino's document objects, layers and views (RhinoCommon), which cannot be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }

    public class ObjectAttributes
    {
        readonly Dictionary<string, string> _user = new Dictionary<string, string>();
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public List<int> Groups { get; } = new List<int>();

        public string GetUserString(string key) => _user.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// A null value is stored here and read back as null; in RhinoCommon, setting a null value
        /// removes the key instead.
        /// </summary>
        public bool SetUserString(string key, string value) { _user[key] = value; return true; }
        public void RemoveFromAllGroups() => Groups.Clear();

        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes { Name = Name, LayerIndex = LayerIndex, ColorSource = ColorSource };
            foreach (var p in _user) copy._user[p.Key] = p.Value;
            copy.Groups.AddRange(Groups);
            return copy;
        }
    }

    public class Texture { public string FileName { get; set; } }

    public class Material
    {
        public Texture BitmapTexture { get; set; }
        public Texture GetBitmapTexture() => BitmapTexture;
    }

    public class RhinoObject
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public Material Material { get; internal set; }
        public bool IsSelected { get; internal set; }

        public Material GetMaterial(bool frontMaterial) => Material;
        public int Select(bool on) { IsSelected = on; return 1; }
    }

    public class Layer
    {
        public string Name { get; set; }
        public System.Drawing.Color Color { get; set; }
        public bool IsVisible { get; set; } = true;
        public Guid ParentLayerId { get; set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { _doc = doc; Add(new Layer { Name = "Default" }); }

        public int CurrentLayerIndex { get; set; }
        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];
        public Layer FindId(Guid id) => _layers.FirstOrDefault(l => l.Id == id && !l.IsDeleted);

        /// <summary>As Rhino does, refuses a name that holds a character a layer name can't, with -1.</summary>
        public int Add(Layer layer)
        {
            // Only the character check is made here; RhinoCommon also returns -1 for a name an
            // existing layer already has, which this stub accepts.
            if (layer.Name.IndexOfAny(":;\"()[]{}".ToCharArray()) >= 0) return -1;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        /// <summary>As Rhino does, refuses the current layer and a layer that still holds objects.</summary>
        public bool Delete(int index, bool quiet)
        {
            if (index < 0 || index >= _layers.Count || index == CurrentLayerIndex || _layers[index].IsDeleted) return false;
            if (_doc.Objects.Any(o => o.Attributes.LayerIndex == index)) return false;
            _layers[index].IsDeleted = true;
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            // Null attributes give layer index 0 here, not the current layer that RhinoCommon
            // takes from the document's default attributes.
            var obj = new RhinoObject { Geometry = geometry, Attributes = (attributes ?? new ObjectAttributes()).Duplicate() };
            _objects.Add(obj);
            return obj.Id;
        }

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);

        /// <summary>A picture frame whose material's bitmap texture names the file; embedded, a copy that is not on disk.</summary>
        public Guid AddPictureFrame(Plane plane, string texturePath, bool asMesh, double width, double height, bool selfIllumination, bool embedBitmap)
        {
            var o = plane.Origin;
            // asMesh and selfIllumination are ignored here; in RhinoCommon, asMesh true adds a
            // mesh object instead of a surface.
            var id = Add(new PlaneSurface { Box = new BoundingBox(o.X, o.Y, o.Z, o.X + width, o.Y + height, o.Z) }, null);
            var file = embedBitmap ? "embedded:" + System.IO.Path.GetFileName(texturePath) : texturePath;
            FindId(id).Material = new Material { BitmapTexture = new Texture { FileName = file } };
            return id;
        }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);
        public RhinoObject[] FindByLayer(Layer layer) => _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
            => _objects.Where(o => o.IsSelected).ToList();

        public int UnselectAll()
        {
            int n = 0;
            foreach (var o in _objects.Where(o => o.IsSelected)) { o.IsSelected = false; n++; }
            return n;
        }

        public bool ModifyAttributes(Guid id, ObjectAttributes attributes, bool quiet)
        {
            var obj = FindId(id);
            if (obj == null) return false;
            obj.Attributes = attributes.Duplicate();
            return true;
        }

        public bool Delete(Guid id, bool quiet) => _objects.RemoveAll(o => o.Id == id) > 0;

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class RhinoViewport
    {
        /// <summary>The box the view was last zoomed to.</summary>
        public BoundingBox ZoomedTo { get; private set; } = BoundingBox.Empty;
        public bool ZoomBoundingBox(BoundingBox box) { ZoomedTo = box; return true; }
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> _views = new List<RhinoView> { new RhinoView() };
        /// <summary>
        /// Does nothing here; in RhinoCommon this redraws every view.
        /// </summary>
        public void Redraw() { }
        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
