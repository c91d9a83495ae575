/*
 * xUnit tests for ADSCom and Calibration. The ADS tests need a reachable ADS target on port 851
 * that holds the variables they use. Values are checked either by reading back through ADSCom or,
 * for MAIN.BallCoord, through a separate TcAdsClient in ReadPlc. The calibration tests draw marker
 * disks into a 640×480 PNG with Field, or write parameter files, and compare the CalInfo results
 * with expected numbers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HalconDotNet;
using TwinCAT.Ads;
using Xunit;

namespace AuTor_1.Tests
{
    public class JobTests
    {
        // Marker in Spielfeldkoordinaten, die die Prüfung der Feldkalibrierung bestehen
        static readonly Point[] Markers = { new Point(370, 470), new Point(370, 384), new Point(370, 298), new Point(370, 212),
            new Point(808, 467), new Point(808, 381), new Point(808, 295), new Point(808, 209) };

        [Fact]
        public void BuildConnectionCreatesAHandlePerVariable()
        {
            ADSCom ads = new ADSCom();
            Assert.True(ads.BuildConnection());
            // This passes only if all 15 fields hold different values. Two handles that are equal,
            // or left unset, make the count smaller.
            Assert.Equal(15, typeof(ADSCom).GetFields().Select(field => field.GetValue(ads)).Distinct().Count());
        }

        [Fact]
        public void BallPositionIsSentAsTwoIntegers()
        {
            ADSCom ads = Connected();
            Assert.True(ads.WritePointToADS(new PointF(12.4f, -56.6f)));
            // 12.4 becomes 12 and -56.6 becomes -57, so the coordinates are rounded to the nearest
            // integer, not truncated.
            Assert.Equal(new[] { 12, -57 }, ReadPlc("MAIN.BallCoord"));
            // The PointF is boxed through Thread.Start. Join makes the write finish before ReadPlc
            // checks it.
            Thread thread = new Thread(ads.MultiThreadingWritePointToADS);
            thread.Start(new PointF(3, 4));
            thread.Join();
            Assert.Equal(new[] { 3, 4 }, ReadPlc("MAIN.BallCoord"));
        }

        [Fact]
        public void KeeperPositionIsSentRounded()
        {
            ADSCom ads = Connected();
            Assert.True(ads.WriteKeeperPosToADS(123.6f));
            // 123.6 must arrive as 124, again rounded.
            Assert.Equal(124, ads.ReadIntegerFromADS(ads.KeeperPos));
        }

        [Fact]
        public void VariablesAreWrittenAndReadBackAsIntegerBoolAndDouble()
        {
            ADSCom ads = Connected();
            Assert.True(ads.WriteIntegerToADS(-7, ads.MotorSpeed));
            Assert.True(ads.WriteBoolToADS(true, ads.HandDrive));
            Assert.True(ads.WriteDoubleToADS(0.25, ads.MotorOverride));
            Assert.Equal(-7, ads.ReadIntegerFromADS(ads.MotorSpeed));
            Assert.True(ads.ReadBoolFromADS(ads.HandDrive));
            // An exact comparison is valid because 0.25 is exactly representable as a double.
            Assert.Equal(0.25, ads.ReadDoubleFromADS(ads.MotorOverride));
        }

        [Fact]
        public void CloseConnectionDisconnects()
        {
            // After closing, the expected return value is false.
            Assert.False(Connected().CloseConnection());
        }

        [Fact]
        public void FieldCalibrationAndImagePointToField()
        {
            Calibration calibration = new Calibration();
            CalInfo info = calibration.WithoutCalPlate(Field(Markers));
            Assert.True(info.Success);
            Assert.Equal(0.0068, info.Angle, 4);
            Assert.Equal(271.6, info.OffSetX, 1);
            Assert.Equal(96.7, info.OffSetY, 1);
            Assert.Equal(1, info.ResolutionX, 4);
            Assert.Equal(0.9955, info.ResolutionY, 4);
            // der erste Marker liegt im Bild bei (100, 110)
            PointF field = calibration.OwnImagePointsToWorldPlane(info, new PointF(100, 110));
            // A tolerance of ±1 field unit around the first marker (370, 470) is allowed.
            Assert.InRange(field.X, 369, 371);
            Assert.InRange(field.Y, 469, 471);
        }

        [Fact]
        public void FieldCalibrationRefusesMarkersOffTheMeasuredGeometry()
        {
            // This snaps the markers to a perfect rectangle: x becomes 370 or 810, and y becomes
            // 470, 384, 298 or 212 by index mod 4. For example, Markers[5] (808, 381) becomes
            // (810, 384). That geometry must be rejected.
            Point[] rectangle = Markers.Select(p => new Point(p.X < 500 ? 370 : 810, 470 - Array.IndexOf(Markers, p) % 4 * 86)).ToArray();
            Assert.False(new Calibration().WithoutCalPlate(Field(rectangle)).Success);
        }

        [Fact]
        public void CalibrationIsLoadedFromFile()
        {
            // The files go into Resources under the test host's startup path, named as FromFile is
            // asserted to load them.
            string resources = Path.Combine(Application.StartupPath, "Resources");
            Directory.CreateDirectory(resources);
            string camParFile = Path.Combine(resources, "CameraParameter.txt"), poseFile = Path.Combine(resources, "KickerPose.txt");
            // There is one value per line, and the eight values are in the order listed by
            // ReadCamPar. Index 4 (320) is asserted below.
            File.WriteAllLines(camParFile, new[] { "0.008", "0", "8.3e-06", "8.3e-06", "320", "240", "640", "480" });
            File.WriteAllLines(poseFile, new[] { "0.01", "0.02", "0.5", "180", "0", "5", "0" });
            CalInfo info = new Calibration().FromFile();
            // The files are deleted before the asserts, so a failed assertion leaves nothing
            // behind. An exception inside FromFile would skip this cleanup.
            File.Delete(camParFile);
            File.Delete(poseFile);
            Assert.True(info.Success);
            Assert.Equal(320, info.CamParamTuple[4].D);
            Assert.Equal(0.5, info.CalPose[2].D);
        }

        static ADSCom Connected()
        {
            ADSCom ads = new ADSCom();
            // The result of BuildConnection is ignored here, so a missing connection shows up only
            // in the later calls.
            ads.BuildConnection();
            return ads;
        }

        static int[] ReadPlc(string variableName)
        {
            // A second client on port 851, independent of ADSCom, sees what the PLC actually
            // holds.
            TcAdsClient client = new TcAdsClient();
            client.Connect(851);
            // 8 bytes hold the two Int32 values that are read back below.
            AdsStream stream = new AdsStream(8);
            client.Read(client.CreateVariableHandle(variableName), stream);
            BinaryReader reader = new BinaryReader(stream);
            return new[] { reader.ReadInt32(), reader.ReadInt32() };
        }

        // helle Scheiben (Radius 4 Pixel) auf Schwarz; Pixelspalte = x - 270, Pixelzeile = 580 - y
        static HImage Field(Point[] markers)
        {
            // The same temp file is overwritten on each call.
            string file = Path.Combine(Path.GetTempPath(), "AuTor_1_Feld.png");
            using (Bitmap bitmap = new Bitmap(640, 480))
            {
                foreach (Point p in markers)
                    for (int dy = -4; dy <= 4; dy++)
                        for (int dx = -4; dx <= 4; dx++)
                            if (dx * dx + dy * dy <= 16)
                                bitmap.SetPixel(p.X - 270 + dx, 580 - p.Y + dy, Color.White);
                bitmap.Save(file, ImageFormat.Png);
            }
            return new HImage(file);
        }
    }
}
