// Ersatz für MVTecs HalconDotNet (nicht erhältlich, braucht HALCONs native Laufzeit):
// nur die Teile, die Calibration aufruft. Ein Tupel hält Zahlen (double) und Strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace HalconDotNet
{
    public class HTuple
    {
        internal List<object> V = new List<object>();

        public HTuple() { }
        public HTuple(HTuple tuple) { V.AddRange(tuple.V); }
        internal HTuple(IEnumerable<double> values) { V.AddRange(values.Cast<object>()); }

        public static implicit operator HTuple(double value) { return new HTuple { V = { value } }; }
        public static implicit operator HTuple(string value) { return new HTuple { V = { value } }; }

        // Setzen an der Stelle Length hängt an; Lesen hinter dem Ende wirft
        public HTuple this[int index]
        {
            get { return new HTuple { V = { V[index] } }; }
            set { if (index == V.Count) V.Add(value.V[0]); else V[index] = value.V[0]; }
        }

        public double D { get { return (double)V[0]; } }
        internal double[] Ds { get { return V.Cast<double>().ToArray(); } }

        public HTuple TupleConcat(HTuple tuple)
        {
            HTuple result = new HTuple(this);
            result.V.AddRange(tuple.V);
            return result;
        }

        public HTuple TupleSelect(HTuple index) { return this[(int)index.D]; }

        public static HTuple TupleGenConst(HTuple length, HTuple constVal)
        {
            return new HTuple { V = Enumerable.Repeat(constVal.V[0], (int)length.D).ToList() };
        }

        // Textdatei, ein Wert je Zeile
        public static HTuple ReadTuple(string fileName)
        {
            HTuple tuple = new HTuple();
            double number;
            foreach (string line in File.ReadAllLines(HMisc.FilePath(fileName)))
                tuple.V.Add(double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : line);
            return tuple;
        }

        public void WriteTuple(string fileName)
        {
            File.WriteAllLines(HMisc.FilePath(fileName), V.Select(v => v is double ? ((double)v).ToString("R", CultureInfo.InvariantCulture) : (string)v));
        }
    }

    public static class HMisc
    {
        // [Focus, Kappa, Sx, Sy, Cx, Cy, ImageWidth, ImageHeight]
        public static HTuple ReadCamPar(string camParFile)
        {
            return new HTuple(NumberLines(camParFile).SelectMany(line => line));
        }

        // Marken der Platte: x y (Meter), z = 0
        public static void CaltabPoints(string calPlateDescr, out HTuple x, out HTuple y, out HTuple z)
        {
            List<double[]> marks = NumberLines(calPlateDescr);
            x = new HTuple(marks.Select(mark => mark[0]));
            y = new HTuple(marks.Select(mark => mark[1]));
            z = new HTuple(marks.Select(mark => 0.0));
        }

        // Zeilen, die mit einer Zahl beginnen; alle anderen (etwa '#'-Kommentare) werden übersprungen
        static List<double[]> NumberLines(string fileName)
        {
            List<double[]> lines = new List<double[]>();
            double number;
            foreach (string line in File.ReadAllLines(FilePath(fileName)))
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    lines.Add(words.Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray());
            }
            return lines;
        }

        // Windows-Pfade des Programms ('\') auf diesem System öffnen
        internal static string FilePath(string fileName)
        {
            return fileName.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
