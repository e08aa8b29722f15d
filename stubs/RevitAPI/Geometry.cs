// Stand-in for Revit's API (curves, solids, meshes, bounding boxes), written from the add-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GeometryObject : APIObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    }

    public abstract class Curve : GeometryObject
    {
        public abstract double Length { get; }
        public virtual bool IsBound => true;
        public abstract XYZ Evaluate(double parameter, bool normalized);
        /// <summary>
        /// For an unbound Line this returns the origin and the point one unit along the direction.
        /// Revit throws instead, because an unbound curve has no end points.
        /// </summary>
        public XYZ GetEndPoint(int index) => Evaluate(index == 0 ? 0 : 1, true);
        public double ApproximateLength => Length;
        public abstract Curve CreateTransformed(Transform t);
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        /// <summary>
        /// Only a two-point tessellation is rebuilt reversed. An Arc tessellates to at least three
        /// points, so it comes back as the same unreversed object, unlike Revit, which returns a
        /// reversed copy of any bound curve.
        /// </summary>
        public Curve CreateReversed() { var pts = Tessellate().Reverse().ToList(); return pts.Count == 2 ? (Curve)Line.CreateBound(pts[0], pts[1]) : this; }
        public double Distance(XYZ p) => Project(p)?.Distance ?? double.MaxValue;
        /// <summary>
        /// Finds the nearest point over the tessellated segments. Parameter is the 0..1 fraction
        /// along the nearest segment, not the curve's own parameter that Revit returns, so for an
        /// Arc it does not place the point along the whole arc.
        /// </summary>
        public virtual IntersectionResult Project(XYZ p)
        {
            var pts = Tessellate(); IntersectionResult best = null;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var d = pts[i + 1] - a; double l2 = d.DotProduct(d);
                double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(d) / l2));
                var q = a + d * t; double dist = q.DistanceTo(p);
                if (best == null || dist < best.Distance) best = new IntersectionResult { XYZPoint = q, Distance = dist, Parameter = t };
            }
            return best;
        }
    }
    public class IntersectionResult { public XYZ XYZPoint { get; internal set; } public double Distance { get; internal set; } public double Parameter { get; internal set; } }

    public class Line : Curve
    {
        XYZ _p0, _p1; bool _bound = true;
        public static Line CreateBound(XYZ p0, XYZ p1)
        {
            if (p0.DistanceTo(p1) < 1.0 / 256 / 12) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line { _p0 = p0, _p1 = p1 };
        }
        public static Line CreateUnbound(XYZ origin, XYZ dir) => new Line { _p0 = origin, _p1 = origin + dir.Normalize(), _bound = false };
        public override bool IsBound => _bound;
        public XYZ Origin => _p0;
        public XYZ Direction => (_p1 - _p0).Normalize();
        public override double Length => _bound ? _p0.DistanceTo(_p1) : double.PositiveInfinity;
        public override XYZ Evaluate(double p, bool normalized) => _p0 + (_p1 - _p0) * (normalized ? p : p / Math.Max(1e-12, _p0.DistanceTo(_p1)));
        public override Curve CreateTransformed(Transform t) => new Line { _p0 = t.OfPoint(_p0), _p1 = t.OfPoint(_p1), _bound = _bound };
    }

    public class Arc : Curve
    {
        XYZ _c, _x, _y; double _r, _a0, _a1;
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) => new Arc { _c = center, _r = radius, _a0 = startAngle, _a1 = endAngle, _x = xAxis.Normalize(), _y = yAxis.Normalize() };
        /// <summary>
        /// Reads only X and Y of the three points, puts the centre at the first point's Z, and
        /// fixes the axes to BasisX and BasisY. Unlike Revit, it therefore builds arcs only in a
        /// horizontal plane.
        /// </summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            double ax = end0.X, ay = end0.Y, bx = end1.X, by = end1.Y, cx = pointOnArc.X, cy = pointOnArc.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
            double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
            var c = new XYZ(ux, uy, end0.Z);
            double a0 = Math.Atan2(ay - uy, ax - ux), a1 = Math.Atan2(by - uy, bx - ux), am = Math.Atan2(cy - uy, cx - ux);
            double Ccw(double a) { a -= a0; while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; return a; }
            double sweep = Ccw(am) < Ccw(a1) ? Ccw(a1) : -(2 * Math.PI - Ccw(a1));
            return new Arc { _c = c, _r = c.DistanceTo(end0), _a0 = a0, _a1 = a0 + sweep, _x = XYZ.BasisX, _y = XYZ.BasisY };
        }
        public XYZ Center => _c;
        public double Radius => _r;
        public XYZ Normal => _x.CrossProduct(_y);
        public override double Length => Math.Abs(_a1 - _a0) * _r;
        public override XYZ Evaluate(double p, bool normalized) { double t = normalized ? p : p / Math.Max(1e-12, Length); double a = _a0 + (_a1 - _a0) * t; return _c + _x * (_r * Math.Cos(a)) + _y * (_r * Math.Sin(a)); }
        public override Curve CreateTransformed(Transform t) => new Arc { _c = t.OfPoint(_c), _r = _r, _a0 = _a0, _a1 = _a1, _x = t.OfVector(_x), _y = t.OfVector(_y) };
        public override IList<XYZ> Tessellate() { int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(_a1 - _a0) / (Math.PI / 16))); return Enumerable.Range(0, n + 1).Select(i => Evaluate(i / (double)n, true)).ToList(); }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        internal List<Curve> Curves = new List<Curve>();
        public CurveLoop() { }
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); foreach (var c in curves) l.Append(c); return l; }
        public static CurveLoop CreateViaCopy(CurveLoop o) => Create(o.Curves);
        /// <summary>
        /// Adds the curve without checking that it starts where the previous one ends, a check
        /// Revit's CurveLoop makes on append. IsOpen then compares only the first start point with
        /// the last end point.
        /// </summary>
        public void Append(Curve c) => Curves.Add(c);
        public int NumberOfCurves() => Curves.Count;
        public double GetExactLength() => Curves.Sum(c => c.Length);
        public bool IsOpen() => Curves.Count == 0 || Curves[0].GetEndPoint(0).DistanceTo(Curves[Curves.Count - 1].GetEndPoint(1)) > 1e-6;
        internal List<XYZ> Points() { var pts = new List<XYZ>(); foreach (var c in Curves) { var t = c.Tessellate(); pts.AddRange(t.Take(t.Count - 1)); } return pts; }
        public bool IsCounterclockwise(XYZ normal)
        {
            var pts = Points(); var n = XYZ.Zero;
            for (int i = 0; i < pts.Count; i++) n = n + pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
            return n.DotProduct(normal) > 0;
        }
        public void Flip() { Curves.Reverse(); Curves = Curves.Select(c => c.CreateReversed()).ToList(); }
        public void Transform(Transform t) { Curves = Curves.Select(c => c.CreateTransformed(t)).ToList(); }
        public IEnumerator<Curve> GetEnumerator() => Curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class CurveArray : IEnumerable
    {
        internal List<Curve> Items = new List<Curve>();
        public void Append(Curve c) => Items.Add(c);
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Curve get_Item(int i) => Items[i];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Plane : GeometryObject
    {
        public XYZ Origin { get; private set; } public XYZ Normal { get; private set; } public XYZ XVec { get; private set; } public XYZ YVec { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize(); var x = Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ x, XYZ y) => new Plane { Origin = origin, XVec = x.Normalize(), YVec = y.Normalize(), Normal = x.CrossProduct(y).Normalize() };
    }

    public class MeshTriangle : APIObject
    {
        internal uint[] Idx; internal Mesh Owner;
        public uint get_Index(int i) => Idx[i];
        public XYZ get_Vertex(int i) => Owner.Vertices[(int)Idx[i]];
    }
    public class Mesh : GeometryObject
    {
        internal List<XYZ> Verts = new List<XYZ>(); internal List<uint[]> Tris = new List<uint[]>();
        public IList<XYZ> Vertices => Verts;
        public int NumTriangles => Tris.Count;
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public MeshTriangle get_Triangle(int i) => new MeshTriangle { Idx = Tris[i], Owner = this };
        public Mesh get_Transformed(Transform t) => new Mesh { Verts = Verts.Select(t.OfPoint).ToList(), Tris = Tris, MaterialElementId = MaterialElementId };
    }

    public class Face : GeometryObject
    {
        internal List<XYZ> Poly = new List<XYZ>();
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public double Area { get { var n = XYZ.Zero; for (int i = 0; i < Poly.Count; i++) n = n + Poly[i].CrossProduct(Poly[(i + 1) % Poly.Count]); return n.GetLength() / 2; } }
        public XYZ FaceNormal { get { var n = XYZ.Zero; for (int i = 0; i < Poly.Count; i++) n = n + Poly[i].CrossProduct(Poly[(i + 1) % Poly.Count]); return n.Normalize(); } }
        /// <summary>
        /// Ignores uv and returns the single polygon normal, whereas Revit evaluates the normal at
        /// the given point.
        /// </summary>
        public XYZ ComputeNormal(UV uv) => FaceNormal;
        public Mesh Triangulate() => Triangulate(0.5);
        /// <summary>
        /// levelOfDetail is ignored: the polygon is always ear-clipped over its own vertices with
        /// no added points, whatever detail is asked for.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail)
        {
            var m = new Mesh { Verts = new List<XYZ>(Poly), MaterialElementId = MaterialElementId };
            foreach (var t in Geom.EarClip(Poly, FaceNormal)) m.Tris.Add(t);
            return m;
        }
        public IList<CurveLoop> GetEdgesAsCurveLoops() { var l = new CurveLoop(); for (int i = 0; i < Poly.Count; i++) l.Append(Line.CreateBound(Poly[i], Poly[(i + 1) % Poly.Count])); return new List<CurveLoop> { l }; }
    }
    public class PlanarFace : Face { public XYZ Origin => Poly.FirstOrDefault(); }
    public class UV { public UV(double u, double v) { U = u; V = v; } public double U { get; } public double V { get; } }

    public class FaceArray : IEnumerable
    {
        internal List<Face> Items = new List<Face>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Face get_Item(int i) => Items[i];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        internal List<Face> FaceList = new List<Face>();
        public FaceArray Faces => new FaceArray { Items = FaceList };
        public double Volume
        {
            get
            {
                double v = 0;
                foreach (var f in FaceList) { var m = f.Triangulate(); foreach (var t in m.Tris) v += m.Verts[(int)t[0]].DotProduct(m.Verts[(int)t[1]].CrossProduct(m.Verts[(int)t[2]])); }
                return Math.Abs(v / 6);
            }
        }
        public double SurfaceArea => FaceList.Sum(f => f.Area);
        /// <summary>
        /// Averages the face vertices, counting each corner once for every face it belongs to. For
        /// a box this equals the centre of mass that Revit returns, but not for shapes in general.
        /// </summary>
        public XYZ ComputeCentroid() { var pts = FaceList.SelectMany(f => f.Poly).ToList(); return pts.Count == 0 ? XYZ.Zero : pts.Aggregate(XYZ.Zero, (a, b) => a + b) / pts.Count; }
        public BoundingBoxXYZ GetBoundingBox() => Geom.Box(FaceList.SelectMany(f => f.Poly));
        internal Solid Transformed(Transform t) => new Solid { FaceList = FaceList.Select(f => (Face)new PlanarFace { Poly = f.Poly.Select(t.OfPoint).ToList(), MaterialElementId = f.MaterialElementId }).ToList(), GraphicsStyleId = GraphicsStyleId };
    }
    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid s, Transform t) => s.Transformed(t);
        public static Solid Clone(Solid s) => s.Transformed(Transform.Identity);
    }
    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; } public ElementId GraphicsStyleId { get; set; }
    }
    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ dir, double dist) => CreateExtrusionGeometry(profile, dir, dist, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
        /// <summary>
        /// Builds the prism from the first loop alone, so inner loops that Revit would cut as holes
        /// are ignored. A null, empty or open profile throws, as it does in Revit.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ dir, double dist, SolidOptions o)
        {
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen())) throw new ArgumentException("The input curve loops cannot be used to create an extrusion.");
            var s = Geom.Prism(profile[0].Points(), dir.Normalize() * dist, o?.MaterialId ?? ElementId.InvalidElementId);
            s.GraphicsStyleId = o?.GraphicsStyleId ?? ElementId.InvalidElementId;
            return s;
        }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal List<GeometryObject> Items = new List<GeometryObject>();
        public GeometryElement GetTransformed(Transform t) => new GeometryElement { Items = Items.Select(g => Geom.Transformed(g, t)).ToList() };
        public BoundingBoxXYZ GetBoundingBox() => Geom.Box(Geom.Points(this));
        public IEnumerator<GeometryObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class GeometryInstance : GeometryObject
    {
        internal GeometryElement Symbol; internal Transform Xf;
        public Transform Transform => new Transform(Xf);
        public GeometryElement GetInstanceGeometry() => Symbol.GetTransformed(Xf);
        public GeometryElement GetInstanceGeometry(Transform t) => Symbol.GetTransformed(t.Multiply(Xf));
        public GeometryElement GetSymbolGeometry() => Symbol;
        public GeometryElement SymbolGeometry => Symbol;
    }

    public class BoundingBoxXYZ : APIObject
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }
    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; } public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public bool Intersects(Outline o, double tol) => !(o.MinimumPoint.X > MaximumPoint.X + tol || o.MaximumPoint.X < MinimumPoint.X - tol || o.MinimumPoint.Y > MaximumPoint.Y + tol || o.MaximumPoint.Y < MinimumPoint.Y - tol || o.MinimumPoint.Z > MaximumPoint.Z + tol || o.MaximumPoint.Z < MinimumPoint.Z - tol);
        public bool Contains(XYZ p, double tol) => p.X >= MinimumPoint.X - tol && p.X <= MaximumPoint.X + tol && p.Y >= MinimumPoint.Y - tol && p.Y <= MaximumPoint.Y + tol && p.Z >= MinimumPoint.Z - tol && p.Z <= MaximumPoint.Z + tol;
    }
    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    internal static class Geom
    {
        internal static BoundingBoxXYZ Box(IEnumerable<XYZ> pts)
        {
            var l = pts.ToList(); if (l.Count == 0) return null;
            return new BoundingBoxXYZ { Min = new XYZ(l.Min(p => p.X), l.Min(p => p.Y), l.Min(p => p.Z)), Max = new XYZ(l.Max(p => p.X), l.Max(p => p.Y), l.Max(p => p.Z)) };
        }
        internal static IEnumerable<XYZ> Points(IEnumerable<GeometryObject> g)
        {
            foreach (var o in g)
            {
                if (o is Solid s) foreach (var f in s.FaceList) foreach (var p in f.Poly) yield return p;
                if (o is Mesh m) foreach (var p in m.Verts) yield return p;
                if (o is GeometryInstance gi) foreach (var p in Points(gi.GetInstanceGeometry())) yield return p;
                if (o is Curve c) foreach (var p in c.Tessellate()) yield return p;
            }
        }
        internal static GeometryObject Transformed(GeometryObject g, Transform t) => g switch
        {
            Solid s => s.Transformed(t),
            Mesh m => m.get_Transformed(t),
            Curve c => c.CreateTransformed(t),
            GeometryInstance gi => new GeometryInstance { Symbol = gi.Symbol, Xf = t.Multiply(gi.Xf) },
            _ => g
        };
        // Prism over a closed polygon: bottom, top and one quad per edge, outward-facing.
        internal static Solid Prism(IList<XYZ> poly, XYZ extrusion, ElementId mat)
        {
            var b = poly.ToList(); var n = XYZ.Zero;
            for (int i = 0; i < b.Count; i++) n = n + b[i].CrossProduct(b[(i + 1) % b.Count]);
            if (n.DotProduct(extrusion) > 0) b.Reverse();
            var top = b.Select(p => p + extrusion).ToList();
            var s = new Solid();
            s.FaceList.Add(new PlanarFace { Poly = b, MaterialElementId = mat });
            var t = new List<XYZ>(top); t.Reverse();
            s.FaceList.Add(new PlanarFace { Poly = t, MaterialElementId = mat });
            for (int i = 0; i < b.Count; i++) { int j = (i + 1) % b.Count; s.FaceList.Add(new PlanarFace { Poly = new List<XYZ> { b[j], b[i], top[i], top[j] }, MaterialElementId = mat }); }
            return s;
        }
        internal static Solid Box(XYZ origin, XYZ dx, XYZ dy, double h, ElementId mat) => Prism(new List<XYZ> { origin, origin + dx, origin + dx + dy, origin + dy }, new XYZ(0, 0, h), mat);
        internal static IEnumerable<uint[]> EarClip(List<XYZ> poly, XYZ normal)
        {
            var idx = Enumerable.Range(0, poly.Count).ToList(); var res = new List<uint[]>();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                    var cr = (poly[b] - poly[a]).CrossProduct(poly[c] - poly[b]);
                    if (cr.DotProduct(normal) <= 1e-12) continue;
                    bool inside = idx.Any(o => o != a && o != b && o != c && InTri(poly[o], poly[a], poly[b], poly[c], normal));
                    if (inside) continue;
                    res.Add(new[] { (uint)a, (uint)b, (uint)c }); idx.RemoveAt(k); cut = true; break;
                }
                if (!cut) { for (int k = 1; k + 1 < idx.Count; k++) res.Add(new[] { (uint)idx[0], (uint)idx[k], (uint)idx[k + 1] }); idx.Clear(); }
            }
            if (idx.Count == 3) res.Add(new[] { (uint)idx[0], (uint)idx[1], (uint)idx[2] });
            return res;
        }
        static bool InTri(XYZ p, XYZ a, XYZ b, XYZ c, XYZ n)
        {
            double s1 = (b - a).CrossProduct(p - a).DotProduct(n), s2 = (c - b).CrossProduct(p - b).DotProduct(n), s3 = (a - c).CrossProduct(p - c).DotProduct(n);
            return s1 >= 0 && s2 >= 0 && s3 >= 0;
        }
    }
}
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException { public ApplicationException(string m) : base(m) { } }
    public class ArgumentException : System.ArgumentException { public ArgumentException(string m) : base(m) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string m) : base(m) { } }
    public class ArgumentNullException : System.ArgumentNullException { public ArgumentNullException(string p) : base(p) { } }
    public class InvalidOperationException : System.InvalidOperationException { public InvalidOperationException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m) : base(m) { } }
    public class InvalidObjectException : InvalidOperationException { public InvalidObjectException(string m) : base(m) { } }
    public class FileNotFoundException : System.IO.FileNotFoundException { public FileNotFoundException(string m) : base(m) { } }
}
