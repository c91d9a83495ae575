// Ersatz für MVTecs HalconDotNet: Grauwertbild und Regionen mit den Operatoren, die Calibration aufruft.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace HalconDotNet
{
    public class HImage
    {
        readonly byte[,] gray; // [Zeile, Spalte]

        /// <summary>
        /// A color file becomes a single gray channel by averaging R, G and B, whereas HALCON reads
        /// a color file as a three-channel image.
        /// </summary>
        public HImage(string fileName)
        {
            using (Bitmap bitmap = new Bitmap(HMisc.FilePath(fileName)))
            {
                gray = new byte[bitmap.Height, bitmap.Width];
                for (int r = 0; r < bitmap.Height; r++)
                    for (int c = 0; c < bitmap.Width; c++)
                    {
                        Color pixel = bitmap.GetPixel(c, r);
                        gray[r, c] = (byte)((pixel.R + pixel.G + pixel.B) / 3);
                    }
            }
        }

        public HRegion Threshold(double minGray, double maxGray)
        {
            return Threshold(minGray, maxGray, new Rectangle(0, 0, gray.GetLength(1), gray.GetLength(0)));
        }

        HRegion Threshold(double minGray, double maxGray, Rectangle box)
        {
            List<Point> region = new List<Point>();
            for (int r = box.Top; r < box.Bottom; r++)
                for (int c = box.Left; c < box.Right; c++)
                    if (gray[r, c] >= minGray && gray[r, c] <= maxGray)
                        region.Add(new Point(c, r));
            return new HRegion(region);
        }

        // Die Platte: das größte zusammenhängende Gebiet ab markThresh
        public HRegion FindCaltab(string calPlateDescr, double sizeGauss, double markThresh, double minDiamMarks)
        {
            // calPlateDescr, sizeGauss and minDiamMarks are ignored here, whereas HALCON's
            // find_caltab uses the description and first smooths the image with a Gaussian filter
            // of size sizeGauss.
            return new HRegion(Threshold(markThresh, 255).Connection().Regions.OrderBy(region => region.Count).Last());
        }

        // Marken: Gebiete dunkler als startThresh im umschließenden Rechteck der Platte, höchstens maxDiamMarks
        // breit und hoch, in der Ordnung der Beschreibung (Reihen von oben nach unten, jede von links nach rechts).
        // Startpose: Platte parallel zur Bildebene.
        public HTuple FindMarksAndPose(HRegion calPlateRegion, string calPlateDescr, HTuple startCamParam, double startThresh,
            double deltaThresh, double minThresh, double alpha, double minContLength, double maxDiamMarks, out HTuple cCoord, out HPose startPose)
        {
            HTuple x, y, z;
            HMisc.CaltabPoints(calPlateDescr, out x, out y, out z);
            double[] px = x.Ds, py = y.Ds, cam = startCamParam.Ds;
            // deltaThresh, minThresh, alpha and minContLength are ignored: there is one pass at
            // startThresh, and mark centers are pixel averages. HALCON instead retries lower
            // thresholds in steps of deltaThresh down to minThresh and fits mark contours using
            // alpha and minContLength.
            List<PointF> marks = Threshold(0, startThresh - 1, HRegion.Bounds(calPlateRegion.Regions[0])).Connection().Regions
                .Where(region => { Rectangle bounds = HRegion.Bounds(region); return bounds.Width <= maxDiamMarks && bounds.Height <= maxDiamMarks; })
                .Select(HRegion.Center).ToList();
            if (marks.Count != px.Length)
                throw new Exception(marks.Count + " von " + px.Length + " Marken gefunden");
            int perRow = py.Count(value => value == py[0]), last = perRow - 1;
            marks = marks.OrderBy(mark => mark.Y).Select((mark, i) => new { mark, i })
                .OrderBy(m => m.i / perRow).ThenBy(m => m.mark.X).Select(m => m.mark).ToList();

            double s = HRegion.Distance(new PointF((float)px[0], (float)py[0]), new PointF((float)px[last], (float)py[last])) / HRegion.Distance(marks[0], marks[last]);
            double tz = cam[0] * s / cam[2];
            double gamma = Math.Atan2(marks[last].Y - marks[0].Y, marks[last].X - marks[0].X) - Math.Atan2(py[last] - py[0], px[last] - px[0]);
            double tx = marks.Select((mark, i) => (mark.X - cam[4]) * cam[2] * tz / cam[0] - (Math.Cos(gamma) * px[i] - Math.Sin(gamma) * py[i])).Average();
            double ty = marks.Select((mark, i) => (mark.Y - cam[5]) * cam[3] * tz / cam[0] - (Math.Sin(gamma) * px[i] + Math.Cos(gamma) * py[i])).Average();
            startPose = new HPose(tx, ty, tz, 0, 0, gamma * 180 / Math.PI, 0);
            cCoord = new HTuple(marks.Select(mark => (double)mark.X));
            return new HTuple(marks.Select(mark => (double)mark.Y));
        }
    }

    public class HRegion
    {
        internal readonly List<List<Point>> Regions;

        internal HRegion(params List<Point>[] regions) { Regions = regions.ToList(); }

        // Zusammenhangskomponenten, 8er-Nachbarschaft
        public HRegion Connection()
        {
            List<List<Point>> parts = new List<List<Point>>();
            foreach (List<Point> region in Regions)
            {
                HashSet<Point> left = new HashSet<Point>(region);
                foreach (Point start in region)
                    if (left.Remove(start))
                    {
                        List<Point> part = new List<Point> { start };
                        for (int i = 0; i < part.Count; i++)
                            for (int dr = -1; dr <= 1; dr++)
                                for (int dc = -1; dc <= 1; dc++)
                                {
                                    Point next = new Point(part[i].X + dc, part[i].Y + dr);
                                    if (left.Remove(next)) part.Add(next);
                                }
                        parts.Add(part);
                    }
            }
            return new HRegion(parts.ToArray());
        }

        // behält die Gebiete, deren Merkmale alle in [min, max] liegen
        public HRegion SelectShape(HTuple features, string operation, HTuple min, HTuple max)
        {
            // The operation argument is ignored and every feature must lie in its range, as with
            // "and" in HALCON, which also accepts "or".
            return new HRegion(Regions.Where(region => Enumerable.Range(0, features.V.Count).All(i =>
            {
                double value = Feature(region, (string)features.V[i]);
                return value >= min[i].D && value <= max[i].D;
            })).ToArray());
        }

        public HTuple AreaCenter(out HTuple row, out HTuple column)
        {
            row = new HTuple(Regions.Select(region => (double)Center(region).Y));
            column = new HTuple(Regions.Select(region => (double)Center(region).X));
            return new HTuple(Regions.Select(region => (double)region.Count));
        }

        static double Feature(List<Point> region, string feature)
        {
            if (feature == "circularity")
            {
                PointF center = Center(region);
                return Math.Min(1, region.Count / (Math.PI * Math.Pow(region.Max(p => Distance(p, center)), 2)));
            }
            // Only circularity and inner_radius are known here; any other feature throws, while
            // HALCON's select_shape accepts many more.
            if (feature != "inner_radius")
                throw new ArgumentException("Unbekanntes Merkmal: " + feature);
            // größter Kreis um ein Pixel der Region, der kein Pixel außerhalb enthält
            Rectangle box = Bounds(region);
            box.Inflate(1, 1);
            HashSet<Point> inside = new HashSet<Point>(region);
            List<Point> outside = Enumerable.Range(box.Top, box.Height)
                .SelectMany(r => Enumerable.Range(box.Left, box.Width).Select(c => new Point(c, r)))
                .Where(p => !inside.Contains(p)).ToList();
            return region.Max(p => outside.Min(q => Distance(p, q)));
        }

        internal static PointF Center(List<Point> region)
        {
            return new PointF((float)region.Average(p => p.X), (float)region.Average(p => p.Y));
        }

        internal static Rectangle Bounds(List<Point> region)
        {
            return Rectangle.FromLTRB(region.Min(p => p.X), region.Min(p => p.Y), region.Max(p => p.X) + 1, region.Max(p => p.Y) + 1);
        }

        internal static double Distance(PointF a, PointF b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }
    }
}
