// Stand-in for the CT22x device (not the real device firmware): link over loopback TCP and curve generation.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ct22xStandIn
{
    /// <summary>Start options of the stand-in device.</summary>
    public sealed class Ct22xOptions
    {
        public int Product = 221;
        public int Firmware = 14;
        public double OutResistance = 10;   // ohms; 0 = uncalibrated device
        public int Hw = 1;
        public uint Serial = 123456;
        public string Probe1 = "R:1k";
        public string Probe2 = "open";
        public int Port = 22352;            // 0 = pick a free port (see Ct22xDevice.Port)
    }

    public sealed class Ct22xDevice
    {
        public const ushort VendorId = 0x0483, ProductId = 0x5750;
        public const int ReportSize = 65, Samples = 512, SampleReports = 32, OpcMeas = 12;
        public static readonly double[] SignalVolts = { 3.125, 6.25, 12.5, 25, 1.25 };
        public static readonly double[] ResistorKOhm = { 10, 1, 0.0481 };
        public static readonly double[] FrequencyHz = { 10, 100, 500, 2000 };

        readonly Ct22xOptions opt;
        readonly object sync = new object();
        TcpListener listener;
        TcpClient link;
        NetworkStream linkStream;
        Thread streamThread;
        volatile bool running;
        Component probe1, probe2;
        bool highVoltage, closeRequest;
        int nextChannel, scanCount, opcFlag;
        ushort[] opcRefI, opcRefV;

        public Ct22xDevice(Ct22xOptions options)
        {
            opt = options ?? new Ct22xOptions();
            probe1 = Component.Parse(opt.Probe1);
            probe2 = Component.Parse(opt.Probe2);
            Port = opt.Port;
        }

        public int Port { get; private set; }
        public int VoltageId { get; private set; }
        public int FrequencyId { get; private set; } = 1;
        public int ResistorId { get; private set; } = 1;
        public int ProbeMode { get; private set; }
        public bool VoltageScan { get; private set; }
        public bool FrequencyScan { get; private set; }
        public int VoltageMask { get; private set; }
        public int FrequencyMask { get; private set; }
        public int Tolerance { get; private set; } = 10;
        public bool HighVoltage { get { lock (sync) return highVoltage; } }
        public int OpcFlag { get { lock (sync) return opcFlag; } }
        public bool IsLinked { get { lock (sync) return link != null; } }
        public bool IsPlugged { get { lock (sync) return listener != null; } }
        public string Probe1 { get { lock (sync) return probe1.Text; } }
        public string Probe2 { get { lock (sync) return probe2.Text; } }
        /// <summary>Number of curves sent so far (header + 32 sample reports each).</summary>
        public int CurvesSent { get; private set; }

        public void Start()
        {
            if (running) return;
            running = true;
            Plug();
            streamThread = new Thread(StreamLoop) { IsBackground = true, Name = "ct22x-stream" };
            streamThread.Start();
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            Unplug();
            streamThread.Join();
        }

        public void SetProbe(int probe, string component)
        {
            if (probe != 1 && probe != 2) throw new ArgumentOutOfRangeException(nameof(probe));
            var c = Component.Parse(component);
            lock (sync) { if (probe == 1) probe1 = c; else probe2 = c; }
        }

        public void SetHighVoltage(bool on) { lock (sync) highVoltage = on; }

        public void RequestClose() { lock (sync) closeRequest = true; }

        /// <summary>Closes the link and stops listening.</summary>
        public void Unplug()
        {
            TcpListener l;
            lock (sync) { l = listener; listener = null; }
            l?.Stop();
            DropLink(null);
        }

        /// <summary>Starts listening again on the same port.</summary>
        public void Plug()
        {
            lock (sync)
            {
                if (listener != null) return;
                var l = new TcpListener(IPAddress.Loopback, Port);
                l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.Start();
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                listener = l;
                new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "ct22x-accept" }.Start();
            }
        }

        void AcceptLoop(TcpListener l)
        {
            try
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    new Thread(() => Serve(c)) { IsBackground = true, Name = "ct22x-conn" }.Start();
                }
            }
            catch (Exception) { } // listener stopped
        }

        void Serve(TcpClient c)
        {
            try
            {
                c.NoDelay = true;
                NetworkStream s = c.GetStream();
                s.Write(new byte[] { VendorId & 0xFF, VendorId >> 8, ProductId & 0xFF, ProductId >> 8 }, 0, 4);
                if (s.ReadByte() != 0x01) return; // presence probe
                TcpClient old;
                lock (sync)
                {
                    if (listener == null) return; // unplugged meanwhile
                    old = link; link = c; linkStream = s;
                }
                old?.Close();
                var rep = new byte[ReportSize];
                while (ReadFull(s, rep)) Apply(rep[1], rep[2]);
            }
            catch (Exception) { }
            finally { DropLink(c); c.Close(); }
        }

        static bool ReadFull(NetworkStream s, byte[] buf)
        {
            for (int got = 0; got < buf.Length;)
            {
                int n = s.Read(buf, got, buf.Length - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        /// <summary>Closes the link if it is <paramref name="only"/> (or any link when null).</summary>
        void DropLink(TcpClient only)
        {
            TcpClient c;
            lock (sync)
            {
                if (link == null || (only != null && link != only)) return;
                c = link; link = null; linkStream = null;
            }
            c.Close();
        }

        void Apply(byte cmd, byte p)
        {
            lock (sync)
            {
                switch (cmd)
                {
                    case 0xFD: if (p <= 4) VoltageId = p; break;
                    case 0xFC: if (p <= 3) FrequencyId = p; break;
                    case 0xFB: if (p <= 2) ResistorId = p; break;
                    case 0xFF:
                        if (p <= 2) { ProbeMode = p; opcFlag = 0; opcRefI = opcRefV = null; nextChannel = 0; }
                        break;
                    case 0xFE: VoltageScan = p != 0; scanCount = 0; break;
                    case 0xF4: FrequencyScan = p != 0; scanCount = 0; break;
                    case 0xF9: VoltageMask = p & 0x1F; break;
                    case 0xF5: FrequencyMask = p & 0x0F; break;
                }
            }
        }

        void StreamLoop()
        {
            var sw = new Stopwatch();
            while (running)
            {
                NetworkStream s;
                lock (sync) s = linkStream;
                if (s == null) { Thread.Sleep(20); continue; }
                sw.Restart();
                byte[][] reports = NextCurve();
                try
                {
                    foreach (var r in reports) s.Write(r, 0, r.Length);
                    CurvesSent++;
                }
                catch (Exception) { lock (sync) if (linkStream == s) { link.Close(); link = null; linkStream = null; } }
                int left = 100 - (int)sw.ElapsedMilliseconds;
                if (left > 0) Thread.Sleep(left);
            }
        }

        /// <summary>Builds the header and 32 sample reports of the next curve and advances the device state.</summary>
        byte[][] NextCurve()
        {
            lock (sync)
            {
                int channel = 0;
                ushort[] ri = null, rv = null;
                if (ProbeMode == 1) { channel = nextChannel; nextChannel ^= 1; }
                else if (ProbeMode == 2 && opcRefI != null && nextChannel == 1)
                {
                    channel = 1; ri = opcRefI; rv = opcRefV; nextChannel = 0;
                }
                if (ri == null) MakeSamples(channel == 0 ? probe1 : probe2, out ri, out rv);

                if (ProbeMode == 2 && channel == 0)
                {
                    if (opcRefI == null)
                    {
                        opcFlag = probe1.IsOpen ? 0 : opcFlag + 1;
                        if (opcFlag == OpcMeas) { opcRefI = ri; opcRefV = rv; }
                    }
                    else if (opcFlag == OpcMeas && probe1.IsOpen) opcFlag = OpcMeas + 1;
                    else if (opcFlag == OpcMeas + 1 && !probe1.IsOpen) opcFlag = OpcMeas + 2;
                    if (opcRefI != null) nextChannel = 1;
                }

                var reports = new byte[1 + SampleReports][];
                reports[0] = Header(channel);
                for (int n = 0; n < SampleReports; n++)
                {
                    var r = reports[n + 1] = new byte[ReportSize];
                    for (int k = 0; k < 16; k++)
                    {
                        int j = n * 16 + k, b = 1 + 4 * k;
                        r[b] = (byte)ri[j]; r[b + 1] = (byte)(ri[j] >> 8);
                        r[b + 2] = (byte)rv[j]; r[b + 3] = (byte)(rv[j] >> 8);
                    }
                }

                if (++scanCount >= 3)
                {
                    scanCount = 0;
                    if (VoltageScan) VoltageId = NextEnabled(VoltageId, 5, VoltageMask);
                    if (FrequencyScan) FrequencyId = NextEnabled(FrequencyId, 4, FrequencyMask);
                }
                return reports;
            }
        }

        static int NextEnabled(int id, int count, int mask)
        {
            for (int step = 1; step <= count; step++)
            {
                int c = (id + step) % count;
                if ((mask & (1 << c)) == 0) return c;
            }
            return id;
        }

        void MakeSamples(Component comp, out ushort[] ri, out ushort[] rv)
        {
            double amp = SignalVolts[VoltageId];
            double rt = ResistorKOhm[ResistorId] * 1000 + opt.OutResistance;
            ri = new ushort[Samples];
            rv = new ushort[Samples];
            for (int i = 0; i < Samples; i++)
            {
                comp.Eval(amp, 2 * Math.PI * i / Samples, FrequencyHz[FrequencyId], rt, out double v, out double a);
                ri[i] = Raw(2048 + a * rt / amp * 2048);
                rv[i] = Raw(2048 + v / amp * 2048);
            }
        }

        static ushort Raw(double x) => (ushort)Math.Max(0, Math.Min(4095, Math.Round(x)));

        byte[] Header(int channel)
        {
            var h = new byte[ReportSize];
            h[1] = 240; h[2] = 255;
            h[3] = (byte)channel;
            h[4] = h[10] = (byte)ProbeMode;
            h[5] = (byte)(VoltageScan ? 1 : 0);
            h[6] = (byte)VoltageId;
            h[7] = (byte)VoltageMask;
            h[8] = (byte)FrequencyId;
            h[9] = (byte)ResistorId;
            h[11] = (byte)Tolerance;
            h[12] = (byte)FrequencyMask;
            h[13] = (byte)(FrequencyScan ? 1 : 0);
            int centi = (int)Math.Round(opt.OutResistance * 100);
            h[47] = (byte)(centi / 100); h[48] = (byte)(centi % 100);
            h[49] = (byte)opt.Hw;
            h[50] = (byte)(highVoltage ? 1 : 0);
            h[51] = (byte)(closeRequest ? 1 : 0);
            closeRequest = false;
            h[54] = (byte)(ProbeMode == 2 ? opcFlag : 0);
            h[55] = OpcMeas;
            h[56] = (byte)opt.Firmware;
            h[57] = 12;
            h[58] = SampleReports;
            h[59] = (byte)opt.Product;
            uint sn = opt.Serial;
            h[60] = (byte)(sn >> 24); h[61] = (byte)(sn >> 16); h[62] = (byte)(sn >> 8); h[63] = (byte)sn;
            int sum = (h[60] + h[61] + h[62] + h[63]) & 0xFF;
            h[64] = (byte)(sum == 0 ? 1 : sum);
            return h;
        }
    }
}
