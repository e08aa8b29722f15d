/*
 * Turns a raster drawing into straight line segments and serves two HTTP endpoints that read or
 * change the open Revit document. The pixel helpers work on byte grids indexed [x, y], where 1
 * marks a foreground pixel: a luminance threshold chosen by maximising between-class variance,
 * removal of small 8-connected blobs, two-subpass thinning to one-pixel skeletons, tracing
 * skeletons into polylines, and Douglas-Peucker simplification. The segment helpers take
 * VectorSegment lists and merge near-collinear pieces, snap horizontal ends onto vertical lines,
 * split segments where a horizontal and a vertical cross, and drop short loose pieces. The two
 * handlers run their work through RunOnRevitThread and write the JSON string it returns with
 * WriteResponseRaw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        // --- VECTORIZER HELPERS ---

        private static int ComputeOtsuThreshold(System.Drawing.Bitmap bmp)
        {
            // Builds a 256-bin luminance histogram, then picks the level t that best splits the
            // pixels into a dark class (levels up to t) and a light class (levels above t).
            // GetPixel is called once per pixel.
            int[] histogram = new int[256];
            int totalPixels = bmp.Width * bmp.Height;
            for (int y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    var color = bmp.GetPixel(x, y);
                    // The three weights add up to 1.0 and the cast truncates, so lum always falls
                    // in 0..255 and indexes the histogram safely.
                    int lum = (int)(0.299 * color.R + 0.587 * color.G + 0.114 * color.B);
                    histogram[lum]++;
                }
            }

            double sum = 0;
            for (int t = 0; t < 256; t++) sum += t * histogram[t];

            double sumB = 0;
            int wB = 0;
            double varMax = 0;
            // Fallback used when no split is ever scored. For example, if every pixel has
            // luminance 200, bins 0..199 are skipped because wB is 0, and at 200 wF becomes 0, so
            // 180 is returned.
            int threshold = 180;

            for (int t = 0; t < 256; t++)
            {
                wB += histogram[t];
                // Skips levels below the darkest pixel, where the dark class is still empty and
                // its mean would divide by zero.
                if (wB == 0) continue;
                int wF = totalPixels - wB;
                // Once the dark class holds every pixel the light class is empty, and no higher t
                // can change that, so the scan stops.
                if (wF == 0) break;

                sumB += t * histogram[t];
                double mB = sumB / wB;
                double mF = (sum - sumB) / wF;

                // Between-class variance without dividing by totalPixels squared. That factor is
                // the same for every t, so the best t does not change. Because the test is strict,
                // ties keep the lowest t.
                double varBetween = (double)wB * wF * (mB - mF) * (mB - mF);
                if (varBetween > varMax)
                {
                    varMax = varBetween;
                    threshold = t;
                }
            }
            // The result is always forced into 155..215. For example, a computed 120 becomes 155
            // and 230 becomes 215.
            return Math.Clamp(threshold, 155, 215);
        }

        private static void FilterTextComponents(byte[,] binary, int w, int h, int maxDim, int maxArea)
        {
            // Finds every 8-connected blob of 1-pixels with a breadth-first flood fill and erases,
            // in place, each blob that is small in both extent and pixel count. Blobs that fail
            // either test are left untouched.
            bool[,] visited = new bool[w, h];
            var queue = new System.Collections.Generic.Queue<System.Drawing.Point>();
            var component = new System.Collections.Generic.List<System.Drawing.Point>();

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (binary[x, y] == 1 && !visited[x, y])
                    {
                        component.Clear();
                        queue.Enqueue(new System.Drawing.Point(x, y));
                        // Pixels are marked as visited when they are queued, not when they are
                        // dequeued, so no pixel enters the queue twice.
                        visited[x, y] = true;

                        int minX = x, maxX = x, minY = y, maxY = y;
                        while (queue.Count > 0)
                        {
                            var p = queue.Dequeue();
                            component.Add(p);

                            if (p.X < minX) minX = p.X;
                            if (p.X > maxX) maxX = p.X;
                            if (p.Y < minY) minY = p.Y;
                            if (p.Y > maxY) maxY = p.Y;

                            for (int dy = -1; dy <= 1; dy++)
                            {
                                for (int dx = -1; dx <= 1; dx++)
                                {
                                    if (dx == 0 && dy == 0) continue;
                                    int nx = p.X + dx;
                                    int ny = p.Y + dy;
                                    if (nx >= 0 && nx < w && ny >= 0 && ny < h && binary[nx, ny] == 1 && !visited[nx, ny])
                                    {
                                        visited[nx, ny] = true;
                                        queue.Enqueue(new System.Drawing.Point(nx, ny));
                                    }
                                }
                            }
                        }

                        int compW = maxX - minX + 1;
                        int compH = maxY - minY + 1;
                        if (compW <= maxDim && compH <= maxDim && component.Count <= maxArea)
                        {
                            foreach (var p in component) binary[p.X, p.Y] = 0;
                        }
                    }
                }
            }
        }

        internal static void MergeCollinearSegments(System.Collections.Generic.List<VectorSegment> segments, float maxBridgeGapH, float maxBridgeGapV)
        {
            // Repeats passes over all pairs until a pass merges nothing, with at most 10 passes.
            // Absorbed segments are not removed; they stay in the list flagged Merged and are
            // skipped from then on.
            bool changed = true;
            int iter = 10;
            while (changed && iter-- > 0)
            {
                changed = false;
                for (int i = 0; i < segments.Count; i++)
                {
                    var s1 = segments[i];
                    if (s1.Merged) continue;
                    for (int j = i + 1; j < segments.Count; j++)
                    {
                        var s2 = segments[j];
                        if (s2.Merged) continue;

                        // The next two steps fold the angle difference into 0..π/2, so opposite
                        // directions count as parallel. For example, 0.02 and π-0.01 give π-0.03,
                        // which folds to 0.03.
                        float angleDiff = Math.Abs(s1.Angle - s2.Angle);
                        if (angleDiff > MathF.PI) angleDiff = 2f * MathF.PI - angleDiff;
                        if (angleDiff > MathF.PI / 2f) angleDiff = MathF.PI - angleDiff;

                        if (angleDiff > 0.08f) continue; // ~4.5 degrees

                        float dx = s1.P2.X - s1.P1.X;
                        float dy = s1.P2.Y - s1.P1.Y;
                        float len = MathF.Sqrt(dx * dx + dy * dy);
                        // A zero-length s1 has no direction to project onto, so it is never
                        // extended.
                        if (len < 0.0001f) continue;
                        dx /= len;
                        dy /= len;

                        // Lateral offset is measured from s2's endpoints to the infinite line
                        // through s1, and the larger of the two is used. That is why s2 may lie
                        // beyond s1's ends.
                        double perp1 = PerpendicularDist(s2.P1, s1.P1, s1.P2);
                        double perp2 = PerpendicularDist(s2.P2, s1.P1, s1.P2);
                        double colinearDist = Math.Max(perp1, perp2);

                        if (colinearDist > 3.0) continue; // Separated laterally by more than 3 px

                        // Projects all four endpoints onto s1's unit direction, taking s1.P1 as
                        // the origin, which reduces the pair to two intervals on one axis.
                        float proj11 = (s1.P1.X - s1.P1.X) * dx + (s1.P1.Y - s1.P1.Y) * dy;
                        float proj12 = (s1.P2.X - s1.P1.X) * dx + (s1.P2.Y - s1.P1.Y) * dy;
                        float proj21 = (s2.P1.X - s1.P1.X) * dx + (s2.P1.Y - s1.P1.Y) * dy;
                        float proj22 = (s2.P2.X - s1.P1.X) * dx + (s2.P2.Y - s1.P1.Y) * dy;

                        float min1 = Math.Min(proj11, proj12);
                        float max1 = Math.Max(proj11, proj12);
                        float min2 = Math.Min(proj21, proj22);
                        float max2 = Math.Max(proj21, proj22);

                        // A positive gap is empty space between the intervals; a negative one is
                        // overlap. For [0,50] and [58,90] the gap is 58-50=8, so with a tolerance
                        // of 10 they merge into [0,90]. For [0,50] and [30,70] the gap is -20, and
                        // they merge into [0,70].
                        float gap = Math.Max(min1, min2) - Math.Min(max1, max2);
                        
                        // Only s1's orientation picks the tolerance. s2's orientation is covered
                        // solely by the angle test above.
                        float maxGap = s1.IsHorizontal ? maxBridgeGapH : maxBridgeGapV;
                        if (gap <= maxGap)
                        {
                            // spanStart is never above 0 and spanEnd never below s1's length,
                            // because s1's own projections are 0 and its length. A merge can
                            // therefore only grow s1.
                            float spanStart = Math.Min(min1, min2);
                            float spanEnd = Math.Max(max1, max2);
                            var s1p1 = s1.P1;
                            // Both new endpoints lie on s1's own line, so s2's lateral offset (up
                            // to 3 px) is discarded.
                            s1.P1 = new VecPoint(s1p1.X + spanStart * dx, s1p1.Y + spanStart * dy);
                            s1.P2 = new VecPoint(s1p1.X + spanEnd * dx, s1p1.Y + spanEnd * dy);
                            s1.Update();
                            s1.SnapOrthogonal();
                            s2.Merged = true;
                            changed = true;
                            // Leaves the inner loop after one merge. The grown s1 is compared
                            // against the other segments again only in the next pass.
                            break;
                        }
                    }
                }
            }
        }

        internal static void SnapOrthogonalCorners(System.Collections.Generic.List<VectorSegment> segments, float cornerTol)
        {
            // Tests every active horizontal against every active vertical. When an end of the
            // horizontal lies within cornerTol of the vertical's x and inside its padded y-span,
            // that end moves onto the vertical. The matching vertical end then moves to the
            // horizontal's y if it is near enough, which closes the corner exactly.
            var activeSegments = segments.FindAll(s => !s.Merged);
            foreach (var h in activeSegments)
            {
                if (!h.IsHorizontal) continue;
                // The horizontal's y comes from P1 only. minX and maxX are read once per
                // horizontal, so later verticals are compared against its extent before any
                // snapping.
                float y = h.P1.Y;
                float minX = Math.Min(h.P1.X, h.P2.X);
                float maxX = Math.Max(h.P1.X, h.P2.X);

                foreach (var v in activeSegments)
                {
                    if (!v.IsVertical) continue;
                    float x = v.P1.X;
                    float minY = Math.Min(v.P1.Y, v.P2.Y);
                    float maxY = Math.Max(v.P1.Y, v.P2.Y);

                    // Snap left end of h
                    if (Math.Abs(minX - x) <= cornerTol && y >= minY - cornerTol && y <= maxY + cornerTol)
                    {
                        // Moves whichever endpoint has the smaller X. On equal X, P1 is the one
                        // moved.
                        if (h.P1.X <= h.P2.X) h.P1.X = x; else h.P2.X = x;
                        
                        // At most one vertical end is snapped: the top end (smaller Y) is tried
                        // first, then the bottom end.
                        if (Math.Abs(minY - y) <= cornerTol)
                        {
                            if (v.P1.Y <= v.P2.Y) v.P1.Y = y; else v.P2.Y = y;
                        }
                        else if (Math.Abs(maxY - y) <= cornerTol)
                        {
                            if (v.P1.Y >= v.P2.Y) v.P1.Y = y; else v.P2.Y = y;
                        }
                    }

                    // Snap right end of h
                    if (Math.Abs(maxX - x) <= cornerTol && y >= minY - cornerTol && y <= maxY + cornerTol)
                    {
                        if (h.P2.X >= h.P1.X) h.P2.X = x; else h.P1.X = x;

                        if (Math.Abs(minY - y) <= cornerTol)
                        {
                            if (v.P1.Y <= v.P2.Y) v.P1.Y = y; else v.P2.Y = y;
                        }
                        else if (Math.Abs(maxY - y) <= cornerTol)
                        {
                            if (v.P1.Y >= v.P2.Y) v.P1.Y = y; else v.P2.Y = y;
                        }
                    }
                }
            }

            // Endpoints were changed in place above, so Update runs on every active segment
            // afterwards.
            foreach (var seg in activeSegments)
            {
                seg.Update();
            }
        }

        private static System.Collections.Generic.List<VectorSegment> PruneOrphanedTicks(System.Collections.Generic.List<VectorSegment> segments, float minIsolatedLen, float snapDist)
        {
            // Returns a new list in one pass. Segments at least minIsolatedLen long are kept
            // outright; shorter ones are kept only if one of their endpoints lies within snapDist
            // of an endpoint of another segment. Touching another segment's middle does not count,
            // so a short tick that meets a long line mid-span is dropped.
            var res = new System.Collections.Generic.List<VectorSegment>();
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                if (s.Length >= minIsolatedLen)
                {
                    res.Add(s);
                    continue;
                }

                bool connected = false;
                // Every other segment is checked, including ones this same pass is dropping. The
                // Merged flag is not consulted here.
                for (int j = 0; j < segments.Count; j++)
                {
                    if (i == j) continue;
                    var other = segments[j];
                    if (Dist(s.P1, other.P1) <= snapDist || Dist(s.P1, other.P2) <= snapDist ||
                        Dist(s.P2, other.P1) <= snapDist || Dist(s.P2, other.P2) <= snapDist)
                    {
                        connected = true;
                        break;
                    }
                }

                if (connected) res.Add(s);
            }
            return res;
        }

        internal static System.Collections.Generic.List<VectorSegment> SplitAllOrthogonalIntersections(System.Collections.Generic.List<VectorSegment> segments)
        {
            // Works on a copy of the list. Each pass performs at most one split and then starts
            // again from the top, and there are at most 10 passes, so at most 10 splits happen per
            // call.
            var refined = new System.Collections.Generic.List<VectorSegment>(segments);
            bool splitOccurred = true;
            int iter = 10;
            while (splitOccurred && iter-- > 0)
            {
                splitOccurred = false;
                for (int h = 0; h < refined.Count; h++)
                {
                    var hSeg = refined[h];
                    if (!hSeg.IsHorizontal) continue;

                    float hY = hSeg.P1.Y;
                    float minX = Math.Min(hSeg.P1.X, hSeg.P2.X);
                    float maxX = Math.Max(hSeg.P1.X, hSeg.P2.X);

                    for (int v = 0; v < refined.Count; v++)
                    {
                        if (h == v) continue;
                        var vSeg = refined[v];
                        if (!vSeg.IsVertical) continue;

                        float vX = vSeg.P1.X;
                        float minY = Math.Min(vSeg.P1.Y, vSeg.P2.Y);
                        float maxY = Math.Max(vSeg.P1.Y, vSeg.P2.Y);

                        // The vertical's x must lie more than 3 px inside both ends of the
                        // horizontal, and the horizontal's y must lie within the vertical's span
                        // padded by 2.5 px. For example, h from x=0 to 100 at y=50 and v at x=40
                        // from y=50 to 120 pass this test, and h becomes 0–40 and 40–100.
                        if (vX > minX + 3.0f && vX < maxX - 3.0f && hY >= minY - 2.5f && hY <= maxY + 2.5f)
                        {
                            // V crosses H! Split!
                            var leftH = new VectorSegment(new VecPoint(minX, hY), new VecPoint(vX, hY));
                            // The pieces are built fresh from coordinates, so they always run from
                            // smaller to larger x.
                            var rightH = new VectorSegment(new VecPoint(vX, hY), new VecPoint(maxX, hY));

                            // Replaces the segment in place, so index h now holds the left piece
                            // and the other indices shift by one.
                            refined.RemoveAt(h);
                            refined.Insert(h, leftH);
                            refined.Insert(h + 1, rightH);
                            splitOccurred = true;
                            break;
                        }
                        else if (hY > minY + 3.0f && hY < maxY - 3.0f && vX >= minX - 2.5f && vX <= maxX + 2.5f)
                        {
                            // H crosses V! Split V!
                            var topV = new VectorSegment(new VecPoint(vX, minY), new VecPoint(vX, hY));
                            // At a full cross, both tests pass, but the horizontal is split first.
                            // In the next pass, x equals an end of each horizontal piece, so this
                            // branch then splits the vertical.
                            var botV = new VectorSegment(new VecPoint(vX, hY), new VecPoint(vX, maxY));

                            refined.RemoveAt(v);
                            refined.Insert(v, topV);
                            refined.Insert(v + 1, botV);
                            splitOccurred = true;
                            break;
                        }
                    }
                    if (splitOccurred) break;
                }
            }
            return refined;
        }

        private static System.Collections.Generic.List<VectorSegment> PruneDeadEndSpurs(System.Collections.Generic.List<VectorSegment> list, float maxSpurLen, float snapDist)
        {
            // Repeats passes, at most 5, until nothing is removed. A segment with both ends free
            // is always dropped; one with a single free end is dropped only if it is no longer
            // than maxSpurLen. Long dead ends stay.
            var pruned = new System.Collections.Generic.List<VectorSegment>(list);
            bool changed = true;
            int safety = 5;
            while (changed && safety-- > 0)
            {
                changed = false;
                var nextPruned = new System.Collections.Generic.List<VectorSegment>();
                for (int i = 0; i < pruned.Count; i++)
                {
                    var s = pruned[i];
                    bool conn1 = false, conn2 = false;
                    // Connections are counted against the whole list from the previous pass,
                    // including segments this pass drops. So removing a spur exposes the piece
                    // behind it only in the next pass, which is why the loop repeats.
                    for (int j = 0; j < pruned.Count; j++)
                    {
                        if (i == j) continue;
                        var other = pruned[j];
                        if (!conn1 && (Dist(s.P1, other.P1) <= snapDist || Dist(s.P1, other.P2) <= snapDist)) conn1 = true;
                        if (!conn2 && (Dist(s.P2, other.P1) <= snapDist || Dist(s.P2, other.P2) <= snapDist)) conn2 = true;
                        if (conn1 && conn2) break;
                    }

                    // Delete truly floating segments
                    if (!conn1 && !conn2)
                    {
                        changed = true;
                        continue;
                    }

                    // Delete dead-end stubs only if they are shorter than max spur length!
                    if ((!conn1 || !conn2) && s.Length <= maxSpurLen)
                    {
                        changed = true;
                        continue;
                    }

                    nextPruned.Add(s);
                }
                pruned = nextPruned;
            }
            return pruned;
        }

        private static float Dist(VecPoint a, VecPoint b)
        {
            // Plain Euclidean distance between two points.
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        private static byte[,] ZhangSuenThinning(byte[,] binary, int w, int h)
        {
            // Works on a copy and stops only when a full round of both subpasses deletes nothing.
            // The outermost rows and columns are never examined or changed. The arithmetic assumes
            // every cell holds 0 or 1.
            byte[,] thin = (byte[,])binary.Clone();
            bool changing = true;
            while (changing)
            {
                changing = false;
                // Pass 1
                var toDel1 = new System.Collections.Generic.List<System.Drawing.Point>();
                for (int y = 1; y < h - 1; y++)
                {
                    for (int x = 1; x < w - 1; x++)
                    {
                        if (thin[x, y] == 0) continue;
                        // p2..p9 are the eight neighbours clockwise, starting directly above the
                        // pixel (y-1).
                        int p2 = thin[x, y - 1], p3 = thin[x + 1, y - 1], p4 = thin[x + 1, y], p5 = thin[x + 1, y + 1];
                        int p6 = thin[x, y + 1], p7 = thin[x - 1, y + 1], p8 = thin[x - 1, y], p9 = thin[x - 1, y - 1];

                        int neighbors = p2 + p3 + p4 + p5 + p6 + p7 + p8 + p9;
                        // Keeps line ends (one neighbour) and pixels deep inside a region (seven
                        // or more neighbours).
                        if (neighbors >= 2 && neighbors <= 6)
                        {
                            int transitions = 0;
                            // Counts 0→1 steps around the ring p2..p9 and back to p2. Exactly one
                            // step means the foreground neighbours form a single run, so removing
                            // this pixel cannot split a stroke.
                            if (p2 == 0 && p3 == 1) transitions++;
                            if (p3 == 0 && p4 == 1) transitions++;
                            if (p4 == 0 && p5 == 1) transitions++;
                            if (p5 == 0 && p6 == 1) transitions++;
                            if (p6 == 0 && p7 == 1) transitions++;
                            if (p7 == 0 && p8 == 1) transitions++;
                            if (p8 == 0 && p9 == 1) transitions++;
                            if (p9 == 0 && p2 == 1) transitions++;

                            if (transitions == 1)
                            {
                                // The first subpass removes pixels on the east or south edge, or
                                // at the north-west corner, of a stroke.
                                if ((p2 * p4 * p6 == 0) && (p4 * p6 * p8 == 0))
                                {
                                    toDel1.Add(new System.Drawing.Point(x, y));
                                }
                            }
                        }
                    }
                }

                if (toDel1.Count > 0)
                {
                    // Deletions are applied only after the whole scan, so every decision in a
                    // subpass sees the same grid.
                    foreach (var p in toDel1) thin[p.X, p.Y] = 0;
                    changing = true;
                }

                // Pass 2
                var toDel2 = new System.Collections.Generic.List<System.Drawing.Point>();
                for (int y = 1; y < h - 1; y++)
                {
                    for (int x = 1; x < w - 1; x++)
                    {
                        if (thin[x, y] == 0) continue;
                        int p2 = thin[x, y - 1], p3 = thin[x + 1, y - 1], p4 = thin[x + 1, y], p5 = thin[x + 1, y + 1];
                        int p6 = thin[x, y + 1], p7 = thin[x - 1, y + 1], p8 = thin[x - 1, y], p9 = thin[x - 1, y - 1];

                        int neighbors = p2 + p3 + p4 + p5 + p6 + p7 + p8 + p9;
                        if (neighbors >= 2 && neighbors <= 6)
                        {
                            int transitions = 0;
                            if (p2 == 0 && p3 == 1) transitions++;
                            if (p3 == 0 && p4 == 1) transitions++;
                            if (p4 == 0 && p5 == 1) transitions++;
                            if (p5 == 0 && p6 == 1) transitions++;
                            if (p6 == 0 && p7 == 1) transitions++;
                            if (p7 == 0 && p8 == 1) transitions++;
                            if (p8 == 0 && p9 == 1) transitions++;
                            if (p9 == 0 && p2 == 1) transitions++;

                            if (transitions == 1)
                            {
                                // The second subpass uses the mirrored test: pixels on the north
                                // or west edge, or at the south-east corner.
                                if ((p2 * p4 * p8 == 0) && (p2 * p6 * p8 == 0))
                                {
                                    toDel2.Add(new System.Drawing.Point(x, y));
                                }
                            }
                        }
                    }
                }

                if (toDel2.Count > 0)
                {
                    foreach (var p in toDel2) thin[p.X, p.Y] = 0;
                    changing = true;
                }
            }
            return thin;
        }

        private static System.Collections.Generic.List<System.Collections.Generic.List<VecPoint>> ExtractTopologicalPolylines(byte[,] skeleton, int w, int h)
        {
            // Direction table clockwise from (0,-1), matching the neighbour order used in
            // thinning.
            int[] dx8 = { 0, 1, 1, 1, 0, -1, -1, -1 };
            int[] dy8 = { -1, -1, 0, 1, 1, 1, 0, -1 };

            // Degree is the count of 8-neighbours that are set. Border pixels keep degree 0.
            int[,] degree = new int[w, h];
            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    if (skeleton[x, y] == 1)
                    {
                        int nCount = 0;
                        for (int i = 0; i < 8; i++)
                        {
                            if (skeleton[x + dx8[i], y + dy8[i]] == 1) nCount++;
                        }
                        degree[x, y] = nCount;
                    }
                }
            }

            // Marks pixels, not pixel pairs. Once a pixel is visited, no later trace can step onto
            // it. A start pixel is not checked, so an already visited junction can still start new
            // traces.
            bool[,] edgeVisited = new bool[w, h];
            var paths = new System.Collections.Generic.List<System.Collections.Generic.List<VecPoint>>();

            // Trace terminals and junctions first
            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    // The first sweep starts traces from line ends, the second from junctions with
                    // three or more neighbours, and the third from any pixel still unvisited.
                    if (skeleton[x, y] == 1 && degree[x, y] == 1)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            int nx = x + dx8[i], ny = y + dy8[i];
                            if (nx >= 0 && nx < w && ny >= 0 && ny < h && skeleton[nx, ny] == 1 && !edgeVisited[nx, ny])
                            {
                                var poly = TraceStraightThrough(x, y, nx, ny, skeleton, edgeVisited, degree, w, h, dx8, dy8);
                                if (poly.Count > 1) paths.Add(poly);
                            }
                        }
                    }
                }
            }

            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    if (skeleton[x, y] == 1 && degree[x, y] >= 3)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            int nx = x + dx8[i], ny = y + dy8[i];
                            if (nx >= 0 && nx < w && ny >= 0 && ny < h && skeleton[nx, ny] == 1 && !edgeVisited[nx, ny])
                            {
                                var poly = TraceStraightThrough(x, y, nx, ny, skeleton, edgeVisited, degree, w, h, dx8, dy8);
                                if (poly.Count > 1) paths.Add(poly);
                            }
                        }
                    }
                }
            }

            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    // Reaches shapes the first two sweeps never touched, such as a closed ring
                    // where every pixel has degree 2.
                    if (skeleton[x, y] == 1 && !edgeVisited[x, y])
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            int nx = x + dx8[i], ny = y + dy8[i];
                            if (nx >= 0 && nx < w && ny >= 0 && ny < h && skeleton[nx, ny] == 1 && !edgeVisited[nx, ny])
                            {
                                var poly = TraceStraightThrough(x, y, nx, ny, skeleton, edgeVisited, degree, w, h, dx8, dy8);
                                if (poly.Count > 1) paths.Add(poly);
                            }
                        }
                    }
                }
            }
            return paths;
        }

        private static System.Collections.Generic.List<VecPoint> TraceStraightThrough(int startX, int startY, int firstX, int firstY, byte[,] skeleton, bool[,] edgeVisited, int[,] degree, int w, int h, int[] dirX, int[] dirY)
        {
            // Walks from the start pixel through the first pixel, marking pixels in the caller's
            // visited grid as it goes. At each step it chooses the unvisited neighbour whose
            // direction best matches the incoming direction; ties go to the first in table order.
            var path = new System.Collections.Generic.List<VecPoint>();
            path.Add(new VecPoint(startX, startY));
            edgeVisited[startX, startY] = true;

            int currX = firstX, currY = firstY;
            int prevX = startX, prevY = startY;

            while (true)
            {
                edgeVisited[currX, currY] = true;
                path.Add(new VecPoint(currX, currY));

                float inDx = currX - prevX, inDy = currY - prevY;
                float inLen = MathF.Sqrt(inDx * inDx + inDy * inDy);
                if (inLen > 0.0001f)
                {
                    inDx /= inLen;
                    inDy /= inLen;
                }

                int nextX = -1, nextY = -1;
                float bestCos = -2.0f;

                for (int i = 0; i < 8; i++)
                {
                    int nx = currX + dirX[i], ny = currY + dirY[i];
                    if (nx >= 0 && nx < w && ny >= 0 && ny < h && skeleton[nx, ny] == 1 && !edgeVisited[nx, ny])
                    {
                        float outDx = nx - currX, outDy = ny - currY;
                        float outLen = MathF.Sqrt(outDx * outDx + outDy * outDy);
                        if (outLen > 0.0001f)
                        {
                            outDx /= outLen;
                            outDy /= outLen;
                        }

                        // Dot product of the unit incoming and outgoing directions: 1 means
                        // straight on, 0.707 a 45° turn, 0 a right angle.
                        float cos = inDx * outDx + inDy * outDy;
                        if (cos > bestCos)
                        {
                            bestCos = cos;
                            nextX = nx;
                            nextY = ny;
                        }
                    }
                }

                if (nextX == -1) break;

                // Terminate at topological junction corners
                if (degree[currX, currY] != 2 && bestCos <= 0.35f)
                {
                    break;
                }

                prevX = currX;
                prevY = currY;
                currX = nextX;
                currY = nextY;
            }
            return path;
        }

        private static System.Collections.Generic.List<VecPoint> DouglasPeucker(System.Collections.Generic.List<VecPoint> points, double epsilon)
        {
            // Keeps the endpoints and finds the interior point farthest from the straight line
            // between them. If that distance exceeds epsilon, both halves are simplified
            // recursively, sharing that point. For example, (0,0),(5,1),(10,0) with epsilon 2
            // becomes (0,0),(10,0); with epsilon 0.5 all three points stay.
            if (points.Count < 3) return new System.Collections.Generic.List<VecPoint>(points);
            int maxDistIdx = 0;
            double maxDist = 0;
            var start = points[0];
            var end = points[points.Count - 1];

            for (int i = 1; i < points.Count - 1; i++)
            {
                double d = PerpendicularDist(points[i], start, end);
                if (d > maxDist)
                {
                    maxDist = d;
                    maxDistIdx = i;
                }
            }

            if (maxDist > epsilon)
            {
                var prefix = points.GetRange(0, maxDistIdx + 1);
                var suffix = points.GetRange(maxDistIdx, points.Count - maxDistIdx);
                var res1 = DouglasPeucker(prefix, epsilon);
                var res2 = DouglasPeucker(suffix, epsilon);
                
                var merged = new System.Collections.Generic.List<VecPoint>(res1);
                // res2 starts with the shared split point, so the last point of res1 is removed to
                // avoid listing it twice.
                merged.RemoveAt(merged.Count - 1);
                merged.AddRange(res2);
                return merged;
            }
            return new System.Collections.Generic.List<VecPoint> { start, end };
        }

        private static double PerpendicularDist(VecPoint pt, VecPoint lineStart, VecPoint lineEnd)
        {
            // Distance to the infinite line through the two points, not to the segment. For line
            // (0,0)-(10,0) and point (5,3): |0·5 - 10·3 + 0 - 0| / 10 = 3.
            double dx = lineEnd.X - lineStart.X;
            double dy = lineEnd.Y - lineStart.Y;
            double mag = Math.Sqrt(dx * dx + dy * dy);
            // If the two line points coincide there is no direction, so the plain point-to-point
            // distance is returned.
            if (mag < 1e-6)
            {
                double pdx = pt.X - lineStart.X;
                double pdy = pt.Y - lineStart.Y;
                return Math.Sqrt(pdx * pdx + pdy * pdy);
            }
            return Math.Abs(dy * pt.X - dx * pt.Y + lineEnd.X * lineStart.Y - lineEnd.Y * lineStart.X) / mag;
        }

        private async System.Threading.Tasks.Task HandleGetLevels(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The lambda returns a JSON string, and the awaited string is written to the response
            // unchanged. With no active document, an error object is returned instead of a level
            // list.
            string responseString = await RunOnRevitThread(request, (app, doc, json) =>
            {
                if (doc == null) return JsonConvert.SerializeObject(new { status = "error", message = "No hay documento activo." });
                var levelsList = new System.Collections.Generic.List<object>();
                var collector = new Autodesk.Revit.DB.FilteredElementCollector(doc);
                // Levels are sorted by ascending elevation.
                foreach (Autodesk.Revit.DB.Level level in collector.OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .OrderBy(l => l.Elevation))
                {
                    levelsList.Add(new
                    {
                        id = level.Id.Value,
                        name = level.Name,
                        elevationM = Math.Round(level.Elevation * 0.3048, 3) // in metres
                    });
                }

                return JsonConvert.SerializeObject(new
                {
                    status = "success",
                    docTitle = doc.Title,
                    isWorkshared = doc.IsWorkshared,
                    levels = levelsList
                });

            });

            await WriteResponseRaw(response, responseString);
        }

        private async System.Threading.Tasks.Task HandleOrganizeWorksets(HttpListenerRequest request, HttpListenerResponse response)
        {
            string responseString = await RunOnRevitThread(request, (app, doc, json) =>
            {
                // The document is passed straight to ExecuteOrganizeWorksetsSync without its own
                // null check, and its string becomes the response body.
                return ExecuteOrganizeWorksetsSync(doc);
            });

            await WriteResponseRaw(response, responseString);
        }
    }
}
