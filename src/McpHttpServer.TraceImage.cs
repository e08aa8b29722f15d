/*
 * Converts a Hough line (rho, theta) into a segment clipped to a w-by-h image, and answers a
 * trace-image HTTP request by running ExecuteTraceImageSync through RunOnRevitThread and writing
 * the JSON string it returns.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        private static (double x1, double y1, double x2, double y2) HoughToSegment(double rho, double theta, int w, int h)
        {
            // The line is x·cos(theta) + y·sin(theta) = rho; each border intersection solves this
            // for the coordinate that is not fixed.
            double a = Math.Cos(theta);
            double b = Math.Sin(theta);
            var points = new System.Collections.Generic.List<(double x, double y)>(4);
            void TryAdd(double x, double y)
            {
                // The half-pixel tolerance keeps hits just outside the image, then clamps them
                // into [0, w-1] and [0, h-1].
                if (x >= -0.5 && x < w - 0.5 && y >= -0.5 && y < h - 0.5)
                    points.Add((Math.Max(0, Math.Min(w - 1, x)), Math.Max(0, Math.Min(h - 1, y))));
            }
            // Borders the line runs parallel to are skipped, which avoids dividing by near zero;
            // e.g. theta=0, rho=5, w=h=10 gives (5,0) and (5,9).
            if (Math.Abs(a) > 1e-6)
            {
                TryAdd((rho - 0 * b) / a, 0);
                TryAdd((rho - (h - 1) * b) / a, h - 1);
            }
            if (Math.Abs(b) > 1e-6)
            {
                TryAdd(0, (rho - 0 * a) / b);
                TryAdd(w - 1, (rho - (w - 1) * a) / b);
            }
            // Fewer than two hits means the line misses the image, reported as all zeros.
            if (points.Count < 2) return (0, 0, 0, 0);
            // A line through a corner can add the same point twice, so the farthest pair is taken
            // as the endpoints.
            double maxD = -1; int i0 = 0, i1 = 1;
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                {
                    double d = (points[i].x - points[j].x) * (points[i].x - points[j].x) +
                               (points[i].y - points[j].y) * (points[i].y - points[j].y);
                    if (d > maxD) { maxD = d; i0 = i; i1 = j; }
                }
            return (points[i0].x, points[i0].y, points[i1].x, points[i1].y);
        }

        private async Task HandleTraceImage(
            HttpListenerRequest request,
            HttpListenerResponse response)
        {
            // RunOnRevitThread supplies app, doc and payload, and the JSON result is awaited
            // before the response is written.
            string json = await RunOnRevitThread(request, (app, doc, payload) =>
            {
                return ExecuteTraceImageSync(app, doc, payload);
            });

            await WriteResponseRaw(response, json);
        }
    }
}
