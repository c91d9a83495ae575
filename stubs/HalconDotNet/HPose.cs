// Ersatz für MVTecs HalconDotNet: Posen, Transformationen und Projektion; die Kamerakalibrierung
// selbst ist ein einfacher Platzhalter (siehe CameraCalibration).
using System;
using System.Linq;

namespace HalconDotNet
{
    // [tx ty tz (Meter), alpha beta gamma (Grad), 0]; R = Rx(alpha) * Ry(beta) * Rz(gamma), p_cam = R * p + t
    public class HPose : HTuple
    {
        public HPose() { }
        internal HPose(params double[] values) : base(values) { }

        public HHomMat3D PoseToHomMat3d()
        {
            double[] p = Ds;
            // The type code in the seventh element is not read, so every pose is taken as Rx·Ry·Rz
            // followed by the translation, whereas HALCON also honors the other pose types.
            return new HHomMat3D(1, 0, 0, p[0], 0, 1, 0, p[1], 0, 0, 1, p[2])
                .HomMat3dRotateLocal(p[3] * Math.PI / 180, "x")
                .HomMat3dRotateLocal(p[4] * Math.PI / 180, "y")
                .HomMat3dRotateLocal(p[5] * Math.PI / 180, "z");
        }

        /// <summary>
        /// The file holds the tuple one value per line, as WriteTuple writes it, not in HALCON's
        /// own pose file layout.
        /// </summary>
        public void WritePose(string fileName) { WriteTuple(fileName); }

        public void ReadPose(string fileName) { V = ReadTuple(fileName).V; }

        // Platzhalter ohne Optimierung: gibt die Startwerte zurück und als Fehler die Wurzel der mittleren
        // quadratischen Abweichung (Pixel) der gefundenen Marken von den mit jeder Pose projizierten
        public static HTuple CameraCalibration(HTuple x, HTuple y, HTuple z, HTuple rows, HTuple cols, HTuple startCamParam,
            HPose[] startPoses, HTuple estimateParams, out HPose[] finalPoses, out HTuple errors)
        {
            double[] foundRows = rows.Ds, foundCols = cols.Ds;
            double sum = 0;
            for (int i = 0; i < startPoses.Length; i++)
            {
                HTuple camX, camY, camZ, row, col;
                HOperatorSet.AffineTransPoint3d(startPoses[i].PoseToHomMat3d(), x, y, z, out camX, out camY, out camZ);
                HOperatorSet.Project3dPoint(camX, camY, camZ, startCamParam, out row, out col);
                double[] r = row.Ds, c = col.Ds;
                for (int j = 0; j < r.Length; j++)
                    sum += Math.Pow(r[j] - foundRows[i * r.Length + j], 2) + Math.Pow(c[j] - foundCols[i * r.Length + j], 2);
            }
            errors = Math.Sqrt(sum / foundRows.Length);
            finalPoses = startPoses.Select(pose => new HPose(pose.Ds)).ToArray();
            return new HTuple(startCamParam);
        }
    }

    // [R | t], 3 x 4, zeilenweise
    public class HHomMat3D : HTuple
    {
        internal HHomMat3D(params double[] values) : base(values) { }

        // this * b ("Local": die neue Transformation wird rechts multipliziert)
        HHomMat3D Multiply(params double[] b)
        {
            double[] a = Ds, m = new double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    m[r * 4 + c] = a[r * 4] * b[c] + a[r * 4 + 1] * b[4 + c] + a[r * 4 + 2] * b[8 + c] + (c == 3 ? a[r * 4 + 3] : 0);
            return new HHomMat3D(m);
        }

        public HHomMat3D HomMat3dRotateLocal(double phi, string axis)
        {
            // Only "x", "y" or "z" work: any other axis gives -1 from IndexOf, and the array index
            // then throws, whereas HALCON also accepts an axis given as a vector.
            int k = "xyz".IndexOf(axis), i = (k + 1) % 3, j = (k + 2) % 3;
            double[] b = new double[12];
            b[k * 5] = 1;
            b[i * 5] = b[j * 5] = Math.Cos(phi);
            b[i * 4 + j] = -Math.Sin(phi);
            b[j * 4 + i] = Math.Sin(phi);
            return Multiply(b);
        }

        public HHomMat3D HomMat3dTranslateLocal(double tx, double ty, double tz)
        {
            return Multiply(1, 0, 0, tx, 0, 1, 0, ty, 0, 0, 1, tz);
        }

        public HPose HomMat3dToPose()
        {
            double[] m = Ds;
            double toDegree = 180 / Math.PI;
            return new HPose(m[3], m[7], m[11], Math.Atan2(-m[6], m[10]) * toDegree, Math.Asin(m[2]) * toDegree, Math.Atan2(-m[1], m[0]) * toDegree, 0);
        }
    }

    public static class HOperatorSet
    {
        public static void AffineTransPoint3d(HTuple homMat3D, HTuple px, HTuple py, HTuple pz, out HTuple qx, out HTuple qy, out HTuple qz)
        {
            double[] m = homMat3D.Ds, x = px.Ds, y = py.Ds, z = pz.Ds;
            Func<int, HTuple> transform = r => new HTuple(x.Select((value, i) => m[r * 4] * value + m[r * 4 + 1] * y[i] + m[r * 4 + 2] * z[i] + m[r * 4 + 3]));
            qx = transform(0);
            qy = transform(1);
            qz = transform(2);
        }

        // Lochkamera; Kappa (Verzeichnung) bleibt unberücksichtigt
        public static void Project3dPoint(HTuple x, HTuple y, HTuple z, HTuple cameraParam, out HTuple row, out HTuple column)
        {
            double[] cam = cameraParam.Ds, px = x.Ds, py = y.Ds, pz = z.Ds;
            row = new HTuple(py.Select((value, i) => cam[5] + cam[0] * value / (pz[i] * cam[3])));
            column = new HTuple(px.Select((value, i) => cam[4] + cam[0] * value / (pz[i] * cam[2])));
        }

        // Ohne HALCON-Fenster gibt es nichts zu zeichnen: diese drei tun nichts.
        public static void DispArrow(HTuple windowHandle, HTuple row1, HTuple column1, HTuple row2, HTuple column2, HTuple size) { }

        public static void SetTposition(HTuple windowHandle, HTuple row, HTuple column) { }

        public static void WriteString(HTuple windowHandle, HTuple stringVal) { }
    }
}
