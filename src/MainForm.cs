/*
 * Builds a Windows Forms window for calibrating the camera, converting a ball pixel position to
 * field coordinates, sending ball and keeper positions, and reading or writing a chosen variable
 * through ADSCom. All controls sit in one FlowLayoutPanel, filled row by row through AddRow. Every
 * button runs its work through JobButton, which turns any exception into an error box. The last
 * calibration result is kept in MyCalInfo and reused by the ball button. The connection is opened
 * on Load and closed on FormClosing.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using HalconDotNet;

namespace AuTor_1
{
    public class MainForm : Form
    {
        /// <summary>
        /// ADSCom's public fields are read by reflection both to fill VarBox and, in
        /// SelectedHandle, to get the handle to use.
        /// </summary>
        ADSCom MyADSCom = new ADSCom();
        Calibration MyCalibration = new Calibration();
        /// <summary>
        /// Each calibration button replaces this. The ball button converts with whatever is stored,
        /// including this initial instance if no calibration ran.
        /// </summary>
        CalInfo MyCalInfo = new CalInfo();

        FlowLayoutPanel MyPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        Label StatusLabel = new Label { AutoSize = true };
        /// <summary>
        /// These texts are parsed only on click, with the current culture. Malformed or empty input
        /// throws, and JobButton reports it.
        /// </summary>
        TextBox BallXBox = new TextBox(), BallYBox = new TextBox(), KeeperBox = new TextBox(), ValueBox = new TextBox();
        ComboBox VarBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// The item order is the contract with Schreiben and Lesen: index 0 is Integer, 1 is Bool,
        /// and anything else is Double.
        /// </summary>
        ComboBox TypeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "Integer", "Bool", "Double" } };

        public MainForm()
        {
            Text = "AuTor_1";
            ClientSize = new Size(640, 180);
            Controls.Add(MyPanel);
            // die fünfzehn Handles von ADSCom (Init ... GoalCounter2)
            VarBox.Items.AddRange(typeof(ADSCom).GetFields().Select(field => field.Name).ToArray());
            // Preselecting the first entries means VarBox.Text and the type index are never empty
            // when a button is clicked.
            VarBox.SelectedIndex = TypeBox.SelectedIndex = 0;

            AddRow(StatusLabel);
            AddRow(JobButton("Kalibrierung mit Kalibrierplatte...", () =>
            {
                // Multiselect is on because WithCalPlate takes an array of images. A cancelled
                // dialog returns an empty array, so MyCalInfo stays unchanged.
                string[] files = ChooseImages(true);
                if (files.Length == 0) return;
                MyCalInfo = MyCalibration.WithCalPlate(files.Select(file => new HImage(file)).ToArray());
                StatusLabel.Text = "Kalibrierung mit Kalibrierplatte " + (MyCalInfo.Success ? "erfolgreich" : "fehlgeschlagen");
            }), JobButton("Kalibrierung am Spielfeld...", () =>
            {
                string[] files = ChooseImages(false);
                if (files.Length == 0) return;
                // With multiselect off, files holds exactly one path here.
                MyCalInfo = MyCalibration.WithoutCalPlate(new HImage(files[0]));
                StatusLabel.Text = MyCalInfo.Success
                    ? string.Format("Angle: {0:F4}, OffSetX: {1:F2}, OffSetY: {2:F2}, ResolutionX: {3:F4}, ResolutionY: {4:F4}",
                        MyCalInfo.Angle, MyCalInfo.OffSetX, MyCalInfo.OffSetY, MyCalInfo.ResolutionX, MyCalInfo.ResolutionY)
                    : "Kalibrierung am Spielfeld fehlgeschlagen";
            }), JobButton("Kalibrierung aus Datei laden", () =>
            {
                MyCalInfo = MyCalibration.FromFile();
                StatusLabel.Text = "Kalibrierung aus Datei " + (MyCalInfo.Success ? "geladen" : "nicht geladen");
            }));
            AddRow(new Label { Text = "Ball X / Y (Pixel):", AutoSize = true }, BallXBox, BallYBox, JobButton("Ballposition senden", () =>
            {
                // The conversion does not check MyCalInfo.Success, so a failed calibration still
                // yields a point.
                PointF CoordCM = MyCalibration.OwnImagePointsToWorldPlane(MyCalInfo, new PointF(float.Parse(BallXBox.Text), float.Parse(BallYBox.Text)));
                // The status changes only when the write returns true. A false result leaves the
                // old text without notice.
                if (MyADSCom.WritePointToADS(CoordCM))
                    StatusLabel.Text = string.Format("Ballposition gesendet: X = {0:F1}, Y = {1:F1}", CoordCM.X, CoordCM.Y);
            }));
            AddRow(new Label { Text = "Torwart:", AutoSize = true }, KeeperBox, JobButton("Torwartposition senden", () =>
            {
                if (MyADSCom.WriteKeeperPosToADS(float.Parse(KeeperBox.Text)))
                    StatusLabel.Text = "Torwartposition gesendet";
            }));
            AddRow(VarBox, TypeBox, ValueBox, JobButton("Schreiben", () =>
            {
                int VarHandle = SelectedHandle();
                // For Bool, bool.Parse accepts only "true" or "false", in any letter case.
                bool successful = TypeBox.SelectedIndex == 0 ? MyADSCom.WriteIntegerToADS(int.Parse(ValueBox.Text), VarHandle)
                    : TypeBox.SelectedIndex == 1 ? MyADSCom.WriteBoolToADS(bool.Parse(ValueBox.Text), VarHandle)
                    : MyADSCom.WriteDoubleToADS(double.Parse(ValueBox.Text), VarHandle);
                if (successful) StatusLabel.Text = VarBox.Text + " geschrieben";
            }), JobButton("Lesen", () =>
            {
                int VarHandle = SelectedHandle();
                // The value read is shown as text in ValueBox, so it can be edited and written
                // back with the same type.
                ValueBox.Text = TypeBox.SelectedIndex == 0 ? MyADSCom.ReadIntegerFromADS(VarHandle).ToString()
                    : TypeBox.SelectedIndex == 1 ? MyADSCom.ReadBoolFromADS(VarHandle).ToString()
                    : MyADSCom.ReadDoubleFromADS(VarHandle).ToString();
            }));

            Load += (sender, e) => StatusLabel.Text = MyADSCom.BuildConnection() ? "SPS verbunden" : "SPS nicht verbunden";
            // The return value of CloseConnection is ignored.
            FormClosing += (sender, e) => MyADSCom.CloseConnection();
        }

        int SelectedHandle()
        {
            // A field whose value is not a boxed int makes this cast throw. JobButton catches that
            // exception.
            return (int)typeof(ADSCom).GetField(VarBox.Text).GetValue(MyADSCom);
        }

        void AddRow(params Control[] row)
        {
            MyPanel.Controls.AddRange(row);
            // The flow break on the last control starts the next AddRow on a new line. An empty
            // row would throw in Last().
            MyPanel.SetFlowBreak(row.Last(), true);
        }

        Button JobButton(string text, Action job)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, e) =>
            {
                // Parse, file and connection exceptions end here as a message box, so the window
                // keeps running.
                try { job(); }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            return button;
        }

        string[] ChooseImages(bool multiselect)
        {
            OpenFileDialog MyOpenFileDialog = new OpenFileDialog { Title = "Bitte wählen Sie ein Bild", Filter = "Bilder (*.png;*.bmp)|*.png;*.bmp", Multiselect = multiselect };
            // On Cancel, an empty array is returned, which is what the callers test for.
            return MyOpenFileDialog.ShowDialog() == DialogResult.OK ? MyOpenFileDialog.FileNames : new string[0];
        }
    }
}
