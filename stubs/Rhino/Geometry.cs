// Stand-in for Rhino's geometry (RhinoCommon), which cannot be had here.
// This is the whole geometry kernel of the stand-in: a Brep is a set of axis-aligned boxes.
// A union keeps every box; a difference cuts each cutter box out of each piece box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>A plane by its origin; the stand-in's picture frames lie parallel to world XY.</summary>
    public struct Plane
    {
        public Point3d Origin;
        public Plane(Point3d origin) { Origin = origin; }
        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0));
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            Min = new Point3d(Math.Min(x0, x1), Math.Min(y0, y1), Math.Min(z0, z1));
            Max = new Point3d(Math.Max(x0, x1), Math.Max(y0, y1), Math.Max(z0, z1));
        }
        public static BoundingBox Empty => new BoundingBox { Min = new Point3d(1, 1, 1), Max = new Point3d(-1, -1, -1) };
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public override string ToString() => $"({Min.X},{Min.Y},{Min.Z})-({Max.X},{Max.Y},{Max.Z})";
    }

    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    /// <summary>A flat rectangle, the stand-in for a picture frame's surface.</summary>
    public class PlaneSurface : GeometryBase
    {
        public BoundingBox Box;
        public override BoundingBox GetBoundingBox(bool accurate) => Box;
    }

    public class Brep : GeometryBase
    {
        public List<BoundingBox> Boxes { get; } = new List<BoundingBox>();

        public Brep(IEnumerable<BoundingBox> boxes) { Boxes.AddRange(boxes); }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var b in Boxes) box.Union(b);
            return box;
        }

        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
            => new[] { new Brep(breps.SelectMany(b => b.Boxes)) };

        /// <returns>The pieces with the cutters taken out, or null when no cutter touches a piece.</returns>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var cutters = secondSet.SelectMany(b => b.Boxes).ToList();
            var result = new List<Brep>();
            bool touched = false;
            foreach (var piece in firstSet)
            {
                var boxes = piece.Boxes.ToList();
                foreach (var cutter in cutters)
                {
                    var next = new List<BoundingBox>();
                    foreach (var box in boxes)
                    {
                        if (!Overlaps(box, cutter, tolerance)) { next.Add(box); continue; }
                        touched = true;
                        next.AddRange(Subtract(box, cutter));
                    }
                    boxes = next;
                }
                result.Add(new Brep(boxes));
            }
            return touched ? result.ToArray() : null;
        }

        static bool Overlaps(BoundingBox a, BoundingBox b, double tol)
            => a.Min.X < b.Max.X - tol && b.Min.X < a.Max.X - tol
            && a.Min.Y < b.Max.Y - tol && b.Min.Y < a.Max.Y - tol
            && a.Min.Z < b.Max.Z - tol && b.Min.Z < a.Max.Z - tol;

        // A box less a box: at most six boxes, slab by slab along x, then y, then z.
        static IEnumerable<BoundingBox> Subtract(BoundingBox a, BoundingBox c)
        {
            double x0 = Math.Max(a.Min.X, c.Min.X), x1 = Math.Min(a.Max.X, c.Max.X);
            double y0 = Math.Max(a.Min.Y, c.Min.Y), y1 = Math.Min(a.Max.Y, c.Max.Y);
            double z0 = Math.Max(a.Min.Z, c.Min.Z), z1 = Math.Min(a.Max.Z, c.Max.Z);
            var parts = new[]
            {
                new BoundingBox(a.Min.X, a.Min.Y, a.Min.Z, x0, a.Max.Y, a.Max.Z),
                new BoundingBox(x1, a.Min.Y, a.Min.Z, a.Max.X, a.Max.Y, a.Max.Z),
                new BoundingBox(x0, a.Min.Y, a.Min.Z, x1, y0, a.Max.Z),
                new BoundingBox(x0, y1, a.Min.Z, x1, a.Max.Y, a.Max.Z),
                new BoundingBox(x0, y0, a.Min.Z, x1, y1, z0),
                new BoundingBox(x0, y0, z1, x1, y1, a.Max.Z),
            };
            return parts.Where(p => p.Max.X - p.Min.X > 0 && p.Max.Y - p.Min.Y > 0 && p.Max.Z - p.Min.Z > 0);
        }
    }
}
