using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.FileIO;

namespace LorviRa.Rhino
{
    // Brings a model file into the open Rhino document.
    // The whole insert, including the finishing work below, is put behind a single undo record.
    public static class Importer
    {
        const string Root = "LorviRa";

        // Returns the message and the identity of every object on the part's layers.
        public static (string Message, List<Guid> Ids) Insert(RhinoDoc doc, string path, string title)
        {
            using var file = File3dm.Read(path);
            if (file == null) throw new InvalidOperationException("the model file could not be read");

            // The time makes an old copy easy to tell from the one that has just been asked for. It
            // is written without a colon, which a layer name can't hold.
            string stamp = DateTime.Now.ToString("HH.mm");
            string part = Clean(string.IsNullOrWhiteSpace(title) ? "Model" : title) + " " + stamp;

            // A part goes in its own layer together with the cut shapes it was cut with.
            int root = Layer(doc, Root, -1, Color.FromArgb(200, 170, 90), true);
            int piece = Layer(doc, part, root, Color.FromArgb(200, 170, 90), true);
            int metal = Layer(doc, "Metal", piece, Color.FromArgb(212, 175, 55), true);
            int stones = Layer(doc, "Stones", piece, Color.FromArgb(140, 210, 255), true);
            int cut = Layer(doc, "Cut tools", piece, Color.FromArgb(255, 80, 80), false);
            int hidden = Layer(doc, "Before finishing", piece, Color.FromArgb(160, 160, 160), false);

            var byIndex = file.AllLayers.ToDictionary(l => l.Index, l => l.Name ?? "");
            var added = new List<(Guid id, ObjectAttributes attr, GeometryBase geometry, string name)>();

            uint undo = doc.BeginUndoRecord("LorviRa insert");
            try
            {
                foreach (var obj in file.Objects)
                {
                    // Objects whose layer index is not in the file's table are treated as metal.
                    string name = byIndex.TryGetValue(obj.Attributes.LayerIndex, out var n) ? n.ToUpperInvariant() : "METAL";
                    var attr = obj.Attributes.Duplicate();
                    // Source layer names are matched case-insensitively. "CUT_TOOLS" goes to the
                    // cutter layer, "GEMS" to stones, and everything else to metal.
                    attr.LayerIndex = name == "CUT_TOOLS" ? cut : name == "GEMS" ? stones : metal;
                    attr.ColorSource = ObjectColorSource.ColorFromLayer; // take the colour of the layer it is put on
                    // Groups from the file are dropped because their indices refer to the file's
                    // group table, not the document's.
                    attr.RemoveFromAllGroups();
                    var id = doc.Objects.Add(obj.Geometry, attr);
                    // Objects the document rejects get an empty id and are left out of all later
                    // work and of the count.
                    if (id != Guid.Empty) added.Add((id, attr, obj.Geometry, name));
                }

                string message = Finish(doc, added, hidden);

                // Cutters are left out of the frame, but the hidden originals still count. A
                // failed join therefore still frames all of its parts.
                var bounds = BoundingBox.Empty;
                foreach (var a in added)
                {
                    var o = doc.Objects.FindId(a.id);
                    if (o != null && o.Attributes.LayerIndex != cut) bounds.Union(o.Geometry.GetBoundingBox(true));
                }
                // The freshly opened part is the whole of what is being worked on, so it is
                // what is left selected.
                doc.Objects.UnselectAll();
                foreach (var o in doc.Objects.Where(x => IsUnder(doc, x.Attributes.LayerIndex, piece)))
                {
                    if (o.Attributes.LayerIndex != cut && o.Attributes.LayerIndex != hidden) o.Select(true);
                }
                // The frame is skipped when nothing visible was added, because an empty box is not
                // valid.
                if (bounds.IsValid) foreach (var v in doc.Views) v.ActiveViewport.ZoomBoundingBox(bounds);
                doc.Views.Redraw();
                RhinoApp.WriteLine("LorviRa: inserted \"{0}\" ({1} objects). {2}", part, added.Count, message);
                // Everything now under the part layer is returned, including results made by
                // Finish that are not in the added list.
                var fresh = doc.Objects.Where(o => IsUnder(doc, o.Attributes.LayerIndex, piece)).Select(o => o.Id).ToList();
                return (message, fresh);
            }
            finally
            {
                // Closing the record in finally keeps the document from being left inside an open
                // undo record when a step throws.
                doc.EndUndoRecord(undo);
            }
        }

        // Finishing that needs Rhino geometry: cut shapes taken out of a piece, then pieces
        // that are to be one solid welded back together.
        static string Finish(RhinoDoc doc, List<(Guid id, ObjectAttributes attr, GeometryBase geometry, string name)> added, int originals)
        {
            double tol = doc.ModelAbsoluteTolerance;

            // Cut the shapes out of the piece they were asked to be cut from.
            var byName = added.Where(a => !string.IsNullOrEmpty(a.attr.Name))
                              .GroupBy(a => a.attr.Name).ToDictionary(g => g.Key, g => g.First());
            int cuts = 0, joins = 0, fails = 0;
            // What each cut piece became, so a join takes the cut shapes and not the original.
            var results = new Dictionary<Guid, Guid[]>();
            // A cutter may name several targets, separated by '|', and blank entries are dropped.
            // Grouping by target lets every cutter for one piece go into a single difference, so
            // "A|B" on one cutter and "A" on another gives two differences: A with two cutters, B
            // with one.
            foreach (var group in added
                .Where(a => a.name == "CUT_TOOLS" && !string.IsNullOrEmpty(a.attr.GetUserString("cut_into")))
                .SelectMany(a => a.attr.GetUserString("cut_into").Split('|').Select(b => b.Trim())
                    .Where(b => b.Length > 0).Select(b => (target: b, cutter: a)))
                .GroupBy(x => x.target))
            {
                // A target name with no matching object, or one that is not a Brep, counts as a
                // failure and its cutters are left untouched.
                if (!byName.TryGetValue(group.Key, out var piece) || !(piece.geometry is Brep brep)) { fails++; continue; }
                var cutters = group.Select(c => c.cutter.geometry as Brep).Where(b => b != null).ToArray();
                var result = cutters.Length == 0 ? null
                    : Brep.CreateBooleanDifference(new[] { brep }, cutters, tol);
                if (result == null || result.Length == 0) { fails++; continue; }

                results[piece.id] = Replace(doc, piece.id, result, originals);
                cuts++;
            }

            // Join the pieces of each join group back into one solid.
            foreach (var group in added.Where(a => a.name != "CUT_TOOLS" && a.name != "GEMS" && !string.IsNullOrEmpty(a.attr.GetUserString("join_group"))).GroupBy(a => a.attr.GetUserString("join_group")).Where(g => g.Count() > 1))
            {
                // A cut piece is replaced by what the cut made, because the cut has moved the
                // original onto the hidden layer and its stored geometry is the uncut shape.
                var members = group.SelectMany(a => results.TryGetValue(a.id, out var r) ? r : new[] { a.id })
                                   .Select(id => (obj: doc.Objects.FindId(id), id))
                                   .Where(m => m.obj?.Geometry is Brep).ToList();
                // At least two Breps must still be found, or there is nothing to union and the
                // group is skipped without counting as a failure.
                if (members.Count < 2) continue;
                var parts = members.Select(m => (Brep)m.obj.Geometry).ToArray();
                var joined = Brep.CreateBooleanUnion(parts, tol);
                if (joined == null || joined.Length == 0) { fails++; continue; } // keep the parts as they were made

                // The union result takes the first member's attributes, and the other members are
                // moved to the hidden layer so their shapes are not shown twice.
                var keep = members[0];
                Replace(doc, keep.id, joined, originals);
                foreach (var extra in members.Skip(1))
                    doc.Objects.ModifyAttributes(extra.id, Hidden(extra.obj.Attributes, originals), true);
                joins++;
            }

            var notes = new List<string>();
            if (cuts > 0) notes.Add(cuts + " cut" + (cuts == 1 ? "" : "s") + " applied");
            if (joins > 0) notes.Add(joins + " join" + (joins == 1 ? "" : "s") + " applied");
            if (fails > 0) notes.Add(fails + " left for you (originals are on the hidden \"Before finishing\" layer)");
            bool cutTools = added.Any(a => a.name == "CUT_TOOLS");
            if (cuts == 0 && joins == 0 && cutTools) notes.Add("cut shapes are on the hidden \"Cut tools\" layer");
            return notes.Count == 0 ? "Ready to edit." : string.Join("; ", notes) + ".";
        }

        static Guid[] Replace(RhinoDoc doc, Guid id, Brep[] result, int originals)
        {
            var old = doc.Objects.FindId(id);
            if (old == null) return new Guid[0];
            var attr = old.Attributes.Duplicate();
            // Every resulting Brep is added with the old attributes, so a difference that splits a
            // piece keeps its name, user strings and layer on each part.
            var ids = result.Select(r => doc.Objects.AddBrep(r, attr)).ToArray();
            // The original is moved, not deleted, so the unfinished shape stays on the hidden
            // layer for comparison or manual work.
            doc.Objects.ModifyAttributes(id, Hidden(old.Attributes, originals), true);
            return ids;
        }

        static ObjectAttributes Hidden(ObjectAttributes attr, int layer)
        {
            var a = attr.Duplicate();
            a.LayerIndex = layer;
            return a;
        }

        static bool IsUnder(RhinoDoc doc, int layerIndex, int ancestor)
        {
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count) return false;
            var l = doc.Layers[layerIndex];
            var root = doc.Layers[ancestor].Id;
            while (l != null)
            {
                if (l.Id == root) return true;
                l = l.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(l.ParentLayerId);
            }
            // The parent chain ran out at a top-level layer without meeting the ancestor.
            return false;
        }

        // Removes the layers under the plugin's root layer that hold no objects and no sublayers.
        public static void PurgeEmptyLayers(RhinoDoc doc)
        {
            // Each pass empties the layers left behind by the one before it, until none are left.
            for (int pass = 0; pass < 4; pass++)
            {
                var root = doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.Name == Root && l.ParentLayerId == Guid.Empty);
                if (root == null) return;
                bool removed = false;
                foreach (var layer in doc.Layers.Where(l => !l.IsDeleted && IsUnder(doc, l.Index, root.Index)).ToList())
                {
                    var objs = doc.Objects.FindByLayer(layer);
                    bool hasChildren = doc.Layers.Any(c => !c.IsDeleted && c.ParentLayerId == layer.Id);
                    // The current layer cannot be deleted, so it is always kept even when it is
                    // empty.
                    if ((objs == null || objs.Length == 0) && !hasChildren && doc.Layers.CurrentLayerIndex != layer.Index)
                        removed |= doc.Layers.Delete(layer.Index, true);
                }
                if (!removed) break;
            }
        }

        static int Layer(RhinoDoc doc, string name, int parent, System.Drawing.Color color, bool visible)
        {
            var parentId = parent >= 0 ? doc.Layers[parent].Id : Guid.Empty;
            // Layers are reused by name under the same parent. A second insert with the same title
            // in the same minute goes onto the existing part layers.
            var existing = doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.Name == name && l.ParentLayerId == parentId);
            if (existing != null) return existing.Index;
            return doc.Layers.Add(new Layer { Name = name, Color = color, IsVisible = visible, ParentLayerId = parentId });
        }

        // Keeps a part name fit for a layer name.
        static string Clean(string text)
        {
            char[] bad = { ':', ';', '\"', '(', ')', '[', ']', '{', '}' };
            var cleaned = new string(text.Where(c => !bad.Contains(c)).ToArray()).Trim();
            // The name is cut to 40 characters and trimmed again, because the cut can leave a
            // trailing space.
            return cleaned.Length <= 40 ? cleaned : cleaned.Substring(0, 40).Trim();
        }
    }
}
