/*
 * Gates measurement frames so that only complete, settled frames from both channels, taken after
 * the last settings change, are used. It also turns frame pairs into classified traces and scores
 * how alike two traces are. CtDualFrameGate is shared under a lock: Expect records a sent command,
 * ObserveHeader confirms it from frame headers, Complete counts finished frames for the epoch they
 * started in, and TryTakePair hands out each new pair once. CtAutoTrace classifies a 512-sample
 * pair, CtAutoCompareMath scores two traces, and CtAutoCompareLatch settles on one score per
 * connection.
 */
using System;
using System.Collections.Generic;

namespace PC_Scope {
    internal sealed class CtFrameSettings
    {
        internal readonly byte Voltage, Frequency, Resistor, Probe, VoltageScan, FrequencyScan,
            VoltageMask, FrequencyMask, Packets;
        internal CtFrameSettings(byte voltage, byte frequency, byte resistor, byte probe,
            byte voltageScan, byte frequencyScan, byte voltageMask, byte frequencyMask, byte packets)
        { Voltage = voltage; Frequency = frequency; Resistor = resistor; Probe = probe; VoltageScan = voltageScan; FrequencyScan = frequencyScan; VoltageMask = voltageMask; FrequencyMask = frequencyMask; Packets = packets; }
        internal bool Same(CtFrameSettings other) {
            return other != null && Voltage == other.Voltage && Frequency == other.Frequency
                && Resistor == other.Resistor && Probe == other.Probe && VoltageScan == other.VoltageScan
                && FrequencyScan == other.FrequencyScan && VoltageMask == other.VoltageMask
                && FrequencyMask == other.FrequencyMask && Packets == other.Packets;
        }
        /// <summary>
        /// Maps each measurement command code to the header field it sets. Any other code always
        /// counts as matched.
        /// </summary>
        internal bool Matches(byte command, byte value) {
            switch (command) {
                case 0xFD: return Voltage == value;
                case 0xFC: return Frequency == value;
                case 0xFB: return Resistor == value;
                case 0xFF: return Probe == value;
                case 0xFE: return VoltageScan == value;
                case 0xF4: return FrequencyScan == value;
                case 0xF9: return VoltageMask == value;
                case 0xF5: return FrequencyMask == value;
                default: return true;
            }
        }
        internal static bool ChangesMeasurement(byte command) {
            return command == 0xFD || command == 0xFC || command == 0xFB
                || command == 0xFF || command == 0xFE || command == 0xF4 || command == 0xF9
                || command == 0xF5;
        }
    }
    internal sealed class CtDualFrameGate
    {
        readonly object sync = new object();
        CtFrameSettings settings;
        /// <summary>
        /// Maps a command code to its requested value, for commands that were sent but not yet seen
        /// in a header.
        /// </summary>
        readonly Dictionary<byte, byte> expected = new Dictionary<byte, byte>();
        /// <summary>
        /// Per channel: the frames completed in the current epoch, and how many of them TryTakePair
        /// has already handed out.
        /// </summary>
        readonly long[] frames = new long[2], consumed = new long[2];
        DateTime changedAt;
        readonly DateTime[] completedAt = new DateTime[2];
        /// <summary>
        /// Advances on every invalidation. A frame reported with a different epoch is not counted.
        /// </summary>
        int epoch;
        internal int Epoch { get { lock (sync) return epoch; } }
        /// <summary>
        /// Restarts the settling clock and discards all counted frames. completedAt returns to its
        /// default value.
        /// </summary>
        void Invalidate(DateTime now) { epoch++; changedAt = now; Array.Clear(frames,0,frames.Length); Array.Clear(consumed,0,consumed.Length); Array.Clear(completedAt,0,completedAt.Length); }
        internal void Reset(DateTime now) { lock (sync) { settings=null; expected.Clear(); Invalidate(now);} }
        internal void Expect(byte command, byte value, DateTime now) {
            if (!CtFrameSettings.ChangesMeasurement(command)) return;
            lock (sync) { expected[command]=value; Invalidate(now);} }
        internal void ObserveHeader(CtFrameSettings actual, DateTime now) {
            lock (sync) {
                if (!actual.Same(settings)) { settings=actual; Invalidate(now); }
                if (expected.Count == 0) return;
                foreach (KeyValuePair<byte,byte> request in expected)
                    if (!actual.Matches(request.Key, request.Value)) return;
                // Once every pending request has been seen in a header, the settling time restarts
                // from this confirmation.
                expected.Clear(); Invalidate(now);
            }
        }
        internal void Complete(byte channel, int frameEpoch, DateTime now) {
            lock (sync) {
                // Frames are counted only under a 32-packet header with no command outstanding,
                // and only if frameEpoch still equals the current epoch, so a frame that straddled
                // a change is dropped.
                if (channel > 1 || frameEpoch != epoch || settings == null
                    || settings.Packets != 32 || expected.Count != 0) return;
                frames[channel]++; completedAt[channel]=now;
            }
        }
        /// <summary>
        /// Requires probe setting 1 and 2 frames on each channel. It also requires a settling time
        /// (350 ms at frequency 0, otherwise 200 ms) since the last invalidation, and each
        /// channel's last frame must be no older than 1500 ms.
        /// </summary>
        bool Ready(DateTime now) {
            if (settings == null || settings.Probe != 1 || expected.Count != 0
                || frames[0] < 2 || frames[1] < 2) return false;
            int settling = settings.Frequency == 0 ? 350 : 200;
            return (now-changedAt).TotalMilliseconds >= settling
                && (now-completedAt[0]).TotalMilliseconds <= 1500
                && (now-completedAt[1]).TotalMilliseconds <= 1500;
        }
        internal bool IsReady(DateTime now) { lock (sync) return Ready(now); }
        /// <summary>
        /// Unlike Ready, this tests a single channel and does not require probe 1, but it does
        /// require 32 packets.
        /// </summary>
        internal bool IsChannelReady(byte channel, DateTime now) {
            lock (sync) {
                if (channel > 1 || settings == null || expected.Count != 0
                    || settings.Packets != 32 || frames[channel] < 2) return false;
                int settling = settings.Frequency == 0 ? 350 : 200;
                return (now-changedAt).TotalMilliseconds >= settling
                    && (now-completedAt[channel]).TotalMilliseconds
                    <= 1500;
            }
        }
        internal bool TryTakePair(DateTime now) {
            lock (sync) {
                // Returns true at most once per pair of new frames, because both counts must have
                // grown since the last successful take.
                if (!Ready(now) || frames[0] <= consumed[0] || frames[1] <= consumed[1]) return false;
                consumed[0]=frames[0]; consumed[1]=frames[1]; return true;
            }
        }
    }
    internal static class CtMeasurementMath
    {
        /// <summary>
        /// Judges whether the probe is loaded from the swing of 512 samples in the 0..4095 range; a
        /// null array, a short array or an out-of-range value gives false. Example: a voltage swing
        /// of 3000 with a current swing of 40 gives false, and a voltage swing of 60 with a current
        /// swing of 30 gives true.
        /// </summary>
        internal static bool HasProbeLoad(short[] voltage, short[] current) {
            if (voltage == null || current == null || voltage.Length < 512
                || current.Length < 512) return false;
            int voltageMin=4095, voltageMax=0, currentMin=4095, currentMax=0;
            for (int i = 0; i < 512; i++) {
                int v=voltage[i], c=current[i];
                if (v < 0 || v > 4095 || c < 0 || c > 4095) return false;
                voltageMin=Math.Min(voltageMin,v); voltageMax=Math.Max(voltageMax,v);
                currentMin=Math.Min(currentMin,c); currentMax=Math.Max(currentMax,c);
            }
            int voltageRange=voltageMax-voltageMin, currentRange=currentMax-currentMin;
            if (voltageRange > 2500 && currentRange < 80) return false;
            return currentRange >= 80 || (voltageRange > 50 && currentRange > 25);
        }
        /// <summary>
        /// Returns the smaller magnitude divided by the larger, in 0..1; for example, 3 and -6 give
        /// 0.5. Two near-zero values count as equal (1), and NaN or infinity gives 0.
        /// </summary>
        internal static double NormalizedRatio(double first, double second) {
            if (double.IsNaN(first)||double.IsNaN(second)||double.IsInfinity(first)||double.IsInfinity(second)) return 0;
            first=Math.Abs(first); second=Math.Abs(second);
            double maximum=Math.Max(first,second);
            return maximum<1e-12 ? 1 : Math.Min(first,second)/maximum;
        }
    }
    internal sealed class CtAutoTrace
    {
        internal readonly short[] Voltage, Current;
        internal readonly CtAutoSettings Settings;
        internal readonly CtAutoSample Sample;
        internal readonly DateTime Time;
        internal readonly int Epoch;
        internal readonly bool Loaded, Unclipped;
        internal readonly double Vrms, Irms, Value, Quality;
        internal readonly CtEvidenceKind Kind;
        /// <summary>
        /// Indexed by the settings' frequency ordinal and used as f in the angular frequency 2πf.
        /// </summary>
        internal static readonly double[] Frequencies = new double[] { 10.0, 100.0, 500.0, 2000.0 };
        internal CtAutoTrace(short[] voltage, short[] current, CtAutoSettings settings, double outputResistance, DateTime time, int epoch) {
            // Copies the first 512 samples, so each input needs at least that many, and the trace
            // shares no arrays with the caller.
            Voltage = new short[512];
            Current = new short[512];
            Array.Copy(voltage, Voltage, 512);
            Array.Copy(current, Current, 512);
            Settings = settings; Time = time; Epoch = epoch;
            Sample = CtAutoSample.Analyze(Voltage, Current, settings, outputResistance);
            Loaded = CtMeasurementMath.HasProbeLoad(Voltage, Current);
            Unclipped = !Sample.Clipped;
            double vSum = 0, iSum = 0;
            for (int i = 0; i < 512; i++) {
                // RMS is taken about 2048, the middle of the 0..4095 range. Any sample at either
                // rail also marks the trace as clipped.
                double vd = Voltage[i] - 2048.0, id = Current[i] - 2048.0;
                vSum += vd*vd; iSum += id*id;
                if (Voltage[i] == 0 || Voltage[i] == 4095
                    || Current[i] == 0 || Current[i] == 4095) Unclipped = false;
            }
            Vrms = Math.Sqrt(vSum / 512);
            Irms = Math.Sqrt(iSum / 512);
            Kind = CtEvidenceKind.Unknown;
            if (!Unclipped || Irms < 20) Kind = CtEvidenceKind.Invalid;
            else if (!Loaded) Kind = CtEvidenceKind.Unknown;
            else if (Sample.Vpp < 100 && Sample.Ipp > 2500 && !Sample.Resistive && !Sample.Inductive && !Sample.Capacitive)
                Kind = CtEvidenceKind.Short;
            else if (Sample.Vpp > 20 && Sample.Linear) {
                // The impedance magnitude is scaled by the series resistor plus the output
                // resistance. Phases within 15 degrees read as a resistor, 20 to 92 degrees as an
                // inductor and -20 to -92 degrees as a capacitor; the gaps stay Unknown. Example:
                // impedance 1000 at -90 degrees with Frequencies[1] = 100 gives C = 1/(628.3 ×
                // 1000), about 1.59e-6.
                double impedance = Vrms / Irms * (CtAutoSettings.Resistors[settings.Resistor] + outputResistance);
                double phase = Sample.Phase, omega = 2 * Math.PI * Frequencies[settings.Frequency];
                if (Math.Abs(phase) <= Math.PI / 12 && Sample.Resistance > 0) { Kind = CtEvidenceKind.Resistor; Value = Sample.Resistance; }
                else if (phase >= Math.PI / 9 && phase < 92 * Math.PI / 180) { Kind = CtEvidenceKind.Inductor; Value = impedance * Math.Sin(phase) / omega; }
                else if (phase <= -Math.PI / 9 && phase > -92 * Math.PI / 180) { Kind = CtEvidenceKind.Capacitor; Value = -1 / (omega * impedance * Math.Sin(phase)); }
            }
            if ((Kind == CtEvidenceKind.Capacitor || Kind == CtEvidenceKind.Inductor || Kind == CtEvidenceKind.Resistor)
                && (!Finite(Value) || Value <= 0)) Kind = CtEvidenceKind.Invalid;
            // Ranking value: a short is judged by its current alone, and other kinds by the weaker
            // of the two signals.
            Quality = Kind == CtEvidenceKind.Short ? Irms : Math.Min(Vrms, Irms);
        }
        internal static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        internal bool Known { get { return Kind != CtEvidenceKind.Unknown && Kind != CtEvidenceKind.Invalid; } }
        internal bool HasCoherentWeakSignal {
            // True for a clear linear signal that HasProbeLoad still rejected.
            get { return !Loaded && Unclipped && Sample.Linear && Sample.Vpp > 100 && Sample.Ipp > 25; }
        }
        internal static string Name(CtEvidenceKind kind) {
            switch (kind) {
                case CtEvidenceKind.Resistor: return "R";
                case CtEvidenceKind.Inductor: return "L";
                case CtEvidenceKind.Capacitor: return "C";
                case CtEvidenceKind.Short: return "SC";
                default: return "?";
            }
        }
    }
    internal static class CtAutoCompareMath
    {
        /// <summary>
        /// Compares one axis of two traces by RMS about 2048, where an RMS of 10 or less counts as
        /// no signal; if both are that small, the axis is inactive and scores perfectly. The ratio
        /// and correlation terms fade in between 10 and 20. For example, RMS values of 40 and 20
        /// give weak 1, full 1 and a ratio of 0.5.
        /// </summary>
        static void Axis(short[] a, short[] b, bool ignore, out double similarity, out double ratio, out bool active) {
            similarity = ratio = 1; active = false;
            if (ignore) return;
            double aa = 0, bb = 0, ab = 0;
            for (int i = 0; i < 512; i++) {
                double av = a[i]-2048.0, bv = b[i]-2048.0;
                aa += av*av; bb += bv*bv; ab += av*bv;
            }
            double ar = Math.Sqrt(aa/512), br = Math.Sqrt(bb/512);
            double min = Math.Min(ar,br), max = Math.Max(ar,br);
            if (max <= 10) return;
            active = true;
            double weak=Math.Max(0,Math.Min(1,(min-10)/10));
            double full=Math.Min(1,(max-10)/10);
            double linked=Math.Max(0,min-10)/(max-10);
            ratio=1-full*(1-(linked+weak*(min/max-linked)));
            // Similarity is the correlation coefficient of the centred samples, blended toward 1
            // by weak. It can reach -1 for inverted signals.
            if (weak > 0 && aa > 0 && bb > 0) similarity=1-weak*(1-Math.Max(-1,Math.Min(1,ab/Math.Sqrt(aa*bb))));
        }
        internal static bool Score(CtAutoTrace a, CtAutoTrace b, out double score) {
            score = 0;
            if (a == null || b == null || !a.Settings.Same(b.Settings) || !a.Unclipped || !b.Unclipped) return false;
            double vs, cs, vr, cr; bool va, ca;
            // Two shorts are compared on current only, since a short has a Vpp below 100.
            Axis(a.Voltage,b.Voltage,a.Kind==CtEvidenceKind.Short&&b.Kind==CtEvidenceKind.Short,out vs,out vr,out va);
            Axis(a.Current,b.Current,false,out cs,out cr,out ca);
            // Sums the four shortfalls from 1 and multiplies by 100. This gives 0 for identical
            // traces and up to 600, because each similarity can drop to -1.
            score = Math.Max(0, (4 - vs - cs - vr - cr) * 100);
            return (va || ca) && CtAutoTrace.Finite(score);
        }
    }
    internal sealed class CtAutoCompareLatch
    {
        readonly List<double> scores=new List<double>();
        DateTime openSince=DateTime.MinValue;
        internal bool Latched { get; private set; }
        internal double Score { get; private set; }
        internal string Source { get; private set; }
        internal void Reset() { scores.Clear(); Latched=false; Score=0; Source=null; openSince=DateTime.MinValue; }
        /// <summary>
        /// Returns true only on the call that latches. A disconnection clears pending scores at
        /// once, and after 200 ms without reconnecting it clears the latch too.
        /// </summary>
        internal bool Update(bool connected, bool valid, double score, string source, DateTime now) {
            if (!connected) { scores.Clear(); if (openSince==DateTime.MinValue) openSince=now; if ((now-openSince).TotalMilliseconds>=200) Reset(); return false; }
            openSince=DateTime.MinValue;
            if (Latched) return false;
            if (!valid || !CtAutoTrace.Finite(score)) { scores.Clear(); return false; }
            // A new source discards the scores collected from the previous one.
            if (Source != source) { scores.Clear(); Source=source; }
            scores.Add(score);
            if (source!=null && source.Contains("[scan]")) Score=score;
            else { if (scores.Count < 3) return false; scores.Sort(); Score=scores[1]; }
            Latched=true; return true;
        }
    }
}
