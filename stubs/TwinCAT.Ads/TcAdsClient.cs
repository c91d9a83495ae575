// Ersatz für Beckhoffs TwinCAT.Ads (über NuGet nicht erhältlich): nur was ADSCom aufruft.
// Die SPS selbst ist ein einfacher Platzhalter: ein Speicher der Variablen nach Namen,
// der jeden Client überdauert, wie eine SPS es tut.
using System;
using System.Collections.Generic;
using System.IO;

namespace TwinCAT.Ads
{
    public class AdsStream : MemoryStream
    {
        public AdsStream(int length) : base(new byte[length], 0, length, true, true) { }
    }

    public class TcAdsClient : IDisposable
    {
        static readonly Dictionary<string, byte[]> Plc = new Dictionary<string, byte[]>();
        static int lastHandle;
        readonly Dictionary<int, string> handles = new Dictionary<int, string>();
        bool connected, disposed;

        public void Connect(int port)
        {
            Check(false);
            connected = true;
        }

        /// <summary>
        /// Any name gets a handle. The real client throws AdsErrorException for a name the PLC does
        /// not know, but here such a name simply reads as zeros.
        /// </summary>
        public int CreateVariableHandle(string variableName)
        {
            Check(true);
            lock (Plc)
            {
                handles[++lastHandle] = variableName;
                return lastHandle;
            }
        }

        public void DeleteVariableHandle(int handle)
        {
            Name(handle);
            lock (Plc) handles.Remove(handle);
        }

        public void Write(int handle, AdsStream stream)
        {
            lock (Plc)
            {
                string name = Name(handle);
                Plc[name] = stream.ToArray();
                Console.WriteLine("ADS: {0} = {1}", name, BitConverter.ToString(Plc[name]));
            }
        }

        public void Read(int handle, AdsStream stream)
        {
            byte[] buffer = stream.GetBuffer(), data;
            Array.Clear(buffer, 0, buffer.Length);
            lock (Plc)
                if (Plc.TryGetValue(Name(handle), out data))
                    Array.Copy(data, buffer, Math.Min(data.Length, buffer.Length));
            stream.Position = 0;
        }

        public void Dispose()
        {
            disposed = true;
        }

        string Name(int handle)
        {
            Check(true);
            string name;
            if (!handles.TryGetValue(handle, out name))
                throw new ArgumentException("Ungültiges ADS-Handle: " + handle);
            return name;
        }

        void Check(bool needsConnection)
        {
            if (disposed) throw new ObjectDisposedException("TcAdsClient");
            if (needsConnection && !connected) throw new InvalidOperationException("Keine ADS-Verbindung (Connect fehlt)");
        }
    }
}
