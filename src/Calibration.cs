/*
 * Computes a camera or playing-field calibration in one of three ways and returns it in one shared
 * CalInfo object. WithCalPlate asks for a camera parameter file and a plate description, finds the
 * plate marks in every image and runs a HALCON camera calibration. It then shifts the last pose
 * and writes pose and camera parameters into Resources, where FromFile reads them back.
 * WithoutCalPlate finds eight bright round marks in one image and derives an angle, two scale
 * factors and offsets, which OwnImagePointsToWorldPlane applies to pixel points. Failures show a
 * message box and set Success to false.
 */
using System;
using System.Windows.Forms;
using HalconDotNet;
using System.Drawing;
using System.ComponentModel;

namespace AuTor_1
{
    internal class Calibration
    {
        /// <summary>
        /// Every calibration method returns this one CalInfo object, so all callers hold the same
        /// instance and each later call overwrites its fields.
        /// </summary>
        CalInfo myCalInfo = new CalInfo();

        //Verschiedene Tupel
        HTuple Cal_X, Cal_Y, Cal_Z;
        HTuple startCamParam;
        HTuple RCoord, CCoord;
        HTuple Errors;
        HTuple CamParamTuple;
        HTuple HomMatTuple;
        HTuple NRCoord,NCCoord;

        //Verschiedene Objekte
        HRegion CalTabRegion;
        HPose StartPose,FinalPose;
        HPose[] NStartPose, NFinalPose;
        HHomMat3D MyHomMat3D;

        string CamParFile, CalTabDescrFile;
        bool Continue;
        
        /// <summary>
        /// Expects a non-empty image array; the stored pose belongs to the last image. Cancelling
        /// either file dialog skips the rest and leaves the CalInfo fields unchanged.
        /// </summary>
        public CalInfo WithCalPlate(HImage[] CalImageArr)
        {
            try
            {
                Continue = true;
                OpenFileDialog MyOpenFileDialog = new OpenFileDialog();
                MyOpenFileDialog.Title = "Bitte wählen Sie ein Camera Parameter-File";
                MyOpenFileDialog.InitialDirectory = Application.StartupPath + @"\Resources";
                MyOpenFileDialog.Filter = "Camera Parameter-Files (*.dat)|*.dat";

                if (MyOpenFileDialog.ShowDialog() == DialogResult.OK)
                {
                    CamParFile = MyOpenFileDialog.FileName;
                    startCamParam = HMisc.ReadCamPar(CamParFile);
                    // The description-file dialog is prepared only after the first dialog
                    // succeeds. When the first is cancelled, Continue is false and the && below
                    // keeps the second dialog from being shown.
                    MyOpenFileDialog = new OpenFileDialog();
                    MyOpenFileDialog.Title = "Wählen Sie ein CalTab Description-File";
                    MyOpenFileDialog.InitialDirectory = Application.StartupPath + @"\Resources";
                    MyOpenFileDialog.Filter = "CalTab Description-Files (*.descr)|*.descr";
                }
                else
                    Continue = false;


                if (Continue && MyOpenFileDialog.ShowDialog() == DialogResult.OK)
                {
                    CalTabDescrFile = MyOpenFileDialog.FileName;

                    NRCoord = new HTuple();
                    NCCoord = new HTuple();
                    NStartPose = new HPose[CalImageArr.Length];

                    // Each image yields its mark rows, mark columns and a start pose. The marks of
                    // all images are concatenated into NRCoord and NCCoord so one camera parameter
                    // set is fitted over every view, with one start pose per image.
                    for (int i = 0; i < CalImageArr.Length; i++)
                    {
                        CalTabRegion = CalImageArr[i].FindCaltab(CalTabDescrFile, 3, 140, 7);
                        // Cal_X, Cal_Y, Cal_Z enthalten im Grunde die immer gleichen Punkte der Kalibrierplatte
                        HMisc.CaltabPoints(CalTabDescrFile, out Cal_X, out Cal_Y, out Cal_Z);
                        RCoord = CalImageArr[i].FindMarksAndPose(CalTabRegion, CalTabDescrFile, startCamParam, 128, 10, 18, 0.9, 10.0, 30.0, out CCoord, out StartPose);

                        NRCoord = NRCoord.TupleConcat(RCoord);
                        NCCoord = NCCoord.TupleConcat(CCoord);
                        NStartPose[i] = StartPose;
                    }

                    CamParamTuple = HPose.CameraCalibration(Cal_X, Cal_Y, Cal_Z,
                                                                NRCoord, NCCoord, startCamParam,
                                                                NStartPose, "all", out NFinalPose,
                                                                out Errors);

                    // Anpassung der Pose, da Kalibierplatte eine andere Lage im Feld hat, als Tabletennaps
                    MyHomMat3D = NFinalPose[CalImageArr.Length - 1].PoseToHomMat3d();
                    // The final pose becomes a matrix so it can be rotated by pi about its own x
                    // axis and moved by fixed local x and y offsets, then turned back into a pose.
                    MyHomMat3D = MyHomMat3D.HomMat3dRotateLocal(Math.PI, "x");
                    MyHomMat3D = MyHomMat3D.HomMat3dTranslateLocal(-0.283, -0.302, 0);
                    NFinalPose[CalImageArr.Length - 1] = MyHomMat3D.HomMat3dToPose();
                    HomMatTuple = MyHomMat3D; //Konvertiert von HHomMat3d auf HTuple (jeweils Varianten für double und float 
                }
                else
                    Continue = false;

                if (Continue)
                {
                    // These are the two files FromFile reads, so this calibration can be reused
                    // later without the plate.
                    NFinalPose[CalImageArr.Length - 1].WritePose(Application.StartupPath + @"\Resources\KickerPose.txt");
                    CamParamTuple.WriteTuple(Application.StartupPath + @"\Resources\CameraParameter.txt");
                    myCalInfo.CamParamTuple = CamParamTuple;
                    myCalInfo.CalPose = NFinalPose[CalImageArr.Length - 1];
                    myCalInfo.Success = true;
                }
            }
            catch
            {
                // Any HALCON or file error lands here, including a plate that is not found in one
                // of the images.
                MessageBox.Show("Die Kalibrierplatte wurde nicht gefunden oder nicht richtig erkannt, versuchen Sie es nocheinmal.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                myCalInfo.Success = false;
            }
            
            return myCalInfo;
        }

        /// <summary>
        /// Needs at least eight regions that pass the threshold and shape filter, and uses the
        /// first eight that AreaCenter returns. Success depends on the two offset estimates
        /// agreeing.
        /// </summary>
        public CalInfo WithoutCalPlate(HImage CalImage)
        {
            try
            {
                HRegion MyDynRegion,MyConnectedRegions,MyFilteredRegions;
                // A region is kept only if its circularity is between 0.8 and 1 and its inner
                // radius between 3 and 5, both conditions joined by "and".
                HTuple features = HTuple.TupleGenConst(2, "string");
                HTuple min = HTuple.TupleGenConst(2, "double");
                HTuple max = HTuple.TupleGenConst(2, "double");
                HTuple CoordRows, CoordCols;
                features[0] = "circularity";
                min[0] = 0.8;
                max[0] = 1;
                features[1] = "inner_radius";
                min[1] = 3;
                max[1] = 5;

                // Punkte finden und sortieren
                //Isoliert die hellsten Pixel
                MyDynRegion = CalImage.Threshold(205, 255);
                //Zusammenhängende Gebiete identifizieren
                MyConnectedRegions = MyDynRegion.Connection();
                //Wählt alle Punkte aus
                MyFilteredRegions = MyConnectedRegions.SelectShape(features, "and", min, max);
                //"als Array" abfragen
                MyFilteredRegions.AreaCenter(out CoordRows, out CoordCols);

                //Variablen deklarieren
                double D_x, D_y, phi, Width_Field, Height_Field, Width_Stone, Height_Stone, OffSetX, OffSetY;
                PointF Coord_Kicker, Coord_Table;

                PointF[] Coord = new PointF[8];
                double[] DistArr = new double[8];
                double Dist;
                PointF Coord_Temp = new PointF();
                PointF Coord_PX_Start = new PointF(0, 0);

                // X comes from the column and Y from the row, and the distance from pixel (0,0) is
                // the sort key. Array.Sort then reorders Coord by these keys, so Coord[0] is the
                // mark nearest the origin and Coord[7] the farthest.
                for (int i = 0; i < 8; i++)
                {
                    //Punktkoordinaten werden in Array gespeichert
                    Coord_Temp.X = Convert.ToSingle(CoordCols[i].D);
                    Coord_Temp.Y = Convert.ToSingle(CoordRows[i].D);
                    Dist = GetEuclidianDistance(Coord_PX_Start, Coord_Temp);
                    Coord[i] = Coord_Temp;
                    DistArr[i] = Dist;
                }
                //Punkte anhand der Entfernung vom Nullpunkt sortieren
                Array.Sort(DistArr, Coord);

                //Koordinatenursprung von Links-Unten nach Links-Oben verschieben
                for (int i = 0; i < 8; i++) Coord[i].Y = 480 - Coord[i].Y;

                //Winkel und Auflösungen durch Berechnung aus Pixelkoordinaten ermitteln
                phi = 0;
                D_x = 0;
                D_y = 0;
                // Pairs Coord[3-j] with Coord[7-j] (3-7, 2-6, 1-5, 0-4) for the angle and D_x, and
                // pairs 0-3 and 4-7 for D_y. Each angle is the negated arctangent of the pair's
                // slope. Each scale is pixel distance divided by 440 or 258, so a 3-7 distance of
                // 880 adds 2 to D_x before averaging.
                for (int j = 0; j < 4; j++)
                {
                    phi = phi - Math.Atan((Coord[7 - j].Y - Coord[3 - j].Y) / (Coord[7 - j].X - Coord[3 - j].X));
                    D_x = D_x + GetEuclidianDistance(Coord[3 - j], Coord[7 - j]) / 440;
                    if (j < 2) D_y = D_y + GetEuclidianDistance(Coord[j * 4], Coord[3 + j * 4]) / 258;
                }
                phi = phi / 4;                              //Mittelwert der vier Winkelberechnungen
                D_x = D_x / 4;                              //Mittelwert der vier Auflösungsberechnungen (x-Richtung)
                D_y = D_y / 2;                              //Mittelwert der zwei Auflösungsberechnungen (y-Richtung)

                //Koordinaten der Punkte Oben-Links und Unten-Rechts auf der Y = 0 Achse im Spielfeldkoordinatensystem ermitteln
                Coord_Kicker = new PointF(0, 0);
                Coord_Table = new PointF(0, 0);
                // Coord[0] and Coord[7] are rotated by phi and divided by the scales. X is divided
                // by D_y and Y by D_x, the same pairing later stored as ResolutionX and
                // ResolutionY.
                Coord_Kicker.X = Convert.ToSingle((Coord[0].X * Math.Cos(phi) - Coord[0].Y * Math.Sin(phi)) / D_y);
                Coord_Kicker.Y = Convert.ToSingle((Coord[0].X * Math.Sin(phi) + Coord[0].Y * Math.Cos(phi)) / D_x);
                Coord_Table.X = Convert.ToSingle((Coord[7].X * Math.Cos(phi) - Coord[7].Y * Math.Sin(phi)) / D_y);
                Coord_Table.Y = Convert.ToSingle((Coord[7].X * Math.Sin(phi) + Coord[7].Y * Math.Cos(phi)) / D_x);

                // Auf dieser Basis den Versatz in X- und Y-Richtung vom Nullpunkt aus berechnen
                Width_Field = 370 - Coord_Kicker.X;
                Width_Stone = 808 - Coord_Table.X;
                Height_Field = 470 - Coord_Kicker.Y;
                Height_Stone = 209 - Coord_Table.Y;

                // Accepted only if the two estimates differ by less than 2 on each axis. For
                // example, 100.5 and 101.7 give OffSetX 101.1, while 100 and 103 fail with no
                // message.
                if (Math.Abs(Width_Field - Width_Stone) < 2 && Math.Abs(Height_Field - Height_Stone) < 2)
                {
                    OffSetX = (Width_Field + Width_Stone) / 2;
                    OffSetY = (Height_Field + Height_Stone) / 2;
                    myCalInfo.Angle = phi;
                    myCalInfo.OffSetX = OffSetX;
                    myCalInfo.OffSetY = OffSetY;
                    myCalInfo.ResolutionX = D_y;
                    myCalInfo.ResolutionY = D_x;
                    // The camera fields are set to null, so this result carries only the planar
                    // parameters.
                    myCalInfo.CalPose = null;
                    myCalInfo.CamParamTuple = null;
                    myCalInfo.Success = true;
                }
                else
                    myCalInfo.Success = false;
            }
            catch
            {
                MessageBox.Show("Kalibrierung am Spielfeld fehlgeschlagen. Stellen Sie sicher, dass das Spielfeld frei ist!", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                myCalInfo.Success = false;
            }
            return myCalInfo;
        }

        /// <summary>
        /// Straight-line distance, so (0,0) to (3,4) gives 5.
        /// </summary>
        public double GetEuclidianDistance(PointF a, PointF b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        /// <summary>
        /// Reads the camera parameters and pose that WithCalPlate writes. A missing or unreadable
        /// file sets Success to false, and the planar fields are left unchanged.
        /// </summary>
        public CalInfo FromFile()
        {
            // Kalibrierdaten aus Datei holen
            try
            {
                FinalPose = new HPose();
                CamParamTuple = HTuple.ReadTuple(Application.StartupPath + @"\Resources\CameraParameter.txt");
                FinalPose.ReadPose(Application.StartupPath + @"\Resources\KickerPose.txt");
                myCalInfo.CamParamTuple = CamParamTuple;
                myCalInfo.CalPose = FinalPose;
                myCalInfo.Success = true;
            }
            catch
            {
                MessageBox.Show("Fehler beim Einlesen der Dateien", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                myCalInfo.Success = false;
            }
            return myCalInfo;
        }

        /// <summary>
        /// Draws an axis cross. The origin and three axis tips, 0.05 along x, y and z, are
        /// transformed by the given matrix and projected with the camera parameters. Each axis is
        /// then drawn as an arrow from the projected origin and labelled at its tip.
        /// </summary>
        private void disp_coordinate_system_3d(HTuple hv_WindowHandle, HTuple hv_CamPar, HTuple hv_HomMat_WCS_to_CCS)
        {
            // Local control variables 
            HTuple hv_CoordAxesLength = new HTuple(), hv_Start_X = new HTuple();
            HTuple hv_Start_Y = new HTuple(), hv_Start_Z = new HTuple();
            HTuple hv_End_X = new HTuple(), hv_End_Y = new HTuple(), hv_End_Z = new HTuple();
            HTuple hv_Start_X_image = new HTuple(), hv_Start_Y_image = new HTuple();
            HTuple hv_End_X_image = new HTuple(), hv_End_Y_image = new HTuple();
            HTuple hv_HomMat_WCS_to_CCS_COPY_INP_TMP = new HTuple(hv_HomMat_WCS_to_CCS);

            hv_CoordAxesLength = 0.05;
            hv_Start_X = new HTuple();
            hv_Start_X[0] = 0;
            hv_Start_X = hv_Start_X.TupleConcat(hv_CoordAxesLength);
            hv_Start_X = hv_Start_X.TupleConcat(0);
            hv_Start_X = hv_Start_X.TupleConcat(0);
            hv_Start_Y = new HTuple();
            hv_Start_Y[0] = 0;
            hv_Start_Y[1] = 0;
            hv_Start_Y = hv_Start_Y.TupleConcat(hv_CoordAxesLength);
            hv_Start_Y = hv_Start_Y.TupleConcat(0);
            hv_Start_Z = new HTuple();
            hv_Start_Z[0] = 0;
            hv_Start_Z[1] = 0;
            hv_Start_Z[2] = 0;
            hv_Start_Z = hv_Start_Z.TupleConcat(hv_CoordAxesLength);

            // Element 0 of each tuple is the origin and elements 1 to 3 are the x, y and z tips,
            // which is why every arrow starts at element 0.
            HOperatorSet.AffineTransPoint3d(hv_HomMat_WCS_to_CCS_COPY_INP_TMP, hv_Start_X, hv_Start_Y, hv_Start_Z, out hv_End_X, out hv_End_Y, out hv_End_Z);

            HOperatorSet.Project3dPoint(hv_End_X, hv_End_Y, hv_End_Z, hv_CamPar, out hv_Start_X_image, out hv_Start_Y_image);
            HOperatorSet.DispArrow(hv_WindowHandle, hv_Start_X_image.TupleSelect(0), hv_Start_Y_image.TupleSelect(0), hv_Start_X_image.TupleSelect(1), hv_Start_Y_image.TupleSelect(1), 1);
            HOperatorSet.DispArrow(hv_WindowHandle, hv_Start_X_image.TupleSelect(0), hv_Start_Y_image.TupleSelect(0), hv_Start_X_image.TupleSelect(2), hv_Start_Y_image.TupleSelect(2), 1);
            HOperatorSet.DispArrow(hv_WindowHandle, hv_Start_X_image.TupleSelect(0), hv_Start_Y_image.TupleSelect(0), hv_Start_X_image.TupleSelect(3), hv_Start_Y_image.TupleSelect(3), 1);
            HOperatorSet.SetTposition(hv_WindowHandle, hv_Start_X_image.TupleSelect(1), hv_Start_Y_image.TupleSelect(1));
            HOperatorSet.WriteString(hv_WindowHandle, "x");
            HOperatorSet.SetTposition(hv_WindowHandle, hv_Start_X_image.TupleSelect(2), hv_Start_Y_image.TupleSelect(2));
            HOperatorSet.WriteString(hv_WindowHandle, "y");
            HOperatorSet.SetTposition(hv_WindowHandle, hv_Start_X_image.TupleSelect(3), hv_Start_Y_image.TupleSelect(3));
            HOperatorSet.WriteString(hv_WindowHandle, "z");

            return;
        }

        /// <summary>
        /// Flips Y against 480, rotates by Angle, divides each axis by its resolution and adds the
        /// offset, the same steps WithoutCalPlate used. Mark Coord[0] therefore maps to roughly
        /// (370, 470). CoordPX is a struct passed by value, so the flip does not change the
        /// caller's point.
        /// </summary>
        public PointF OwnImagePointsToWorldPlane(CalInfo OwnCalInfo, PointF CoordPX)
        {
            PointF CoordCM = new PointF(0, 0);

            CoordPX.Y = 480 - CoordPX.Y; //Neue Y-Achse steht auf den Kopf
            CoordCM.X = Convert.ToSingle(OwnCalInfo.OffSetX + (CoordPX.X * Math.Cos(OwnCalInfo.Angle) - CoordPX.Y * Math.Sin(OwnCalInfo.Angle)) / OwnCalInfo.ResolutionX);
            CoordCM.Y = Convert.ToSingle(OwnCalInfo.OffSetY + (CoordPX.X * Math.Sin(OwnCalInfo.Angle) + CoordPX.Y * Math.Cos(OwnCalInfo.Angle)) / OwnCalInfo.ResolutionY);

            return CoordCM;
        }
    }

    /// <summary>
    /// Holds either kind of result: CamParamTuple and CalPose from WithCalPlate or FromFile, or
    /// angle, offsets and resolutions from WithoutCalPlate. Success reflects the last method that
    /// set it.
    /// </summary>
    public class CalInfo
    {
        public HTuple CamParamTuple;
        public HPose CalPose;
        public bool Success;

        public double Angle;
        public double OffSetX;
        public double OffSetY;
        public double ResolutionX;
        public double ResolutionY;
    }
}
