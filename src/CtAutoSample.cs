using System;

namespace PC_Scope {
    /// <summary>
    /// What one curve shows. Samples are raw counts, 0 to 4095 centred at 2048, one period of 512.
    /// Vpp and Ipp are swings in counts. Phase is the impedance angle of the fundamental, voltage
    /// against current: positive for an inductor, negative for a capacitor. Resistance is V/I in
    /// ohms through the series resistor plus the output resistance.
    /// </summary>
    internal sealed class CtAutoSample
    {
        internal double Vpp, Ipp, Phase, Resistance;
        internal bool Clipped, Open, Short, Diode, Zener, Resistive, Capacitive, Inductive, HasCapacitiveSignal, GoodCurve, Linear;
        /// <summary>
        /// Swing, samples at a rail and the fundamental's sine and cosine parts of one axis. The
        /// axis is linear when the fundamental holds 95% of its AC power, or when it carries
        /// almost none (RMS under 2 counts).
        /// </summary>
        static void Axis(short[] x, out double pp, out int rails, out double sin, out double cos, out bool linear) {
            int min = 4095, max = 0; double sum = 0, squares = 0; rails = 0; sin = cos = 0;
            for (int k = 0; k < 512; k++) {
                double d = x[k] - 2048.0, angle = 2 * Math.PI * k / 512;
                min = Math.Min(min, x[k]); max = Math.Max(max, x[k]);
                if (x[k] <= 0 || x[k] >= 4095) rails++;
                sum += d; squares += d * d; sin += d * Math.Sin(angle); cos += d * Math.Cos(angle);
            }
            pp = max - min; sin /= 256; cos /= 256;
            double ac = squares / 512 - (sum / 512) * (sum / 512);
            linear = ac < 4 || (sin * sin + cos * cos) / 2 >= 0.95 * ac;
        }
        internal static CtAutoSample Analyze(short[] voltage, short[] current, CtAutoSettings settings, double outputResistance) {
            CtAutoSample s = new CtAutoSample();
            int vRails, iRails; double vs, vc, isin, icos; bool vLinear, iLinear;
            Axis(voltage, out s.Vpp, out vRails, out vs, out vc, out vLinear);
            Axis(current, out s.Ipp, out iRails, out isin, out icos, out iLinear);
            // A single sample at a rail is a peak that just touches it; more than 3 is a flat top.
            s.Clipped = vRails > 3 || iRails > 3;
            s.Linear = vLinear && iLinear;
            s.Phase = Math.Atan2(vc, vs) - Math.Atan2(icos, isin);
            if (s.Phase > Math.PI) s.Phase -= 2 * Math.PI; else if (s.Phase <= -Math.PI) s.Phase += 2 * Math.PI;
            s.Resistance = Math.Sqrt(vs * vs + vc * vc) / Math.Sqrt(isin * isin + icos * icos) * (CtAutoSettings.Resistors[settings.Resistor] + outputResistance);
            // The no-load rule of CtMeasurementMath.HasProbeLoad, and the short of CtAutoTrace.
            s.Open = s.Ipp < 80 && s.Vpp > 2500;
            s.Short = s.Vpp < 100 && s.Ipp > 2500;
            // The phase bands of CtAutoTrace: resistor within ±15°, inductor 20° to 92°, capacitor
            // -20° to -92°. A phase is read only from a linear curve with over 20 counts per axis.
            bool measured = s.Linear && s.Vpp > 20 && s.Ipp > 20;
            s.Resistive = measured && Math.Abs(s.Phase) <= Math.PI / 12;
            s.Inductive = measured && s.Phase >= Math.PI / 9 && s.Phase < 92 * Math.PI / 180;
            s.HasCapacitiveSignal = measured && s.Phase <= -Math.PI / 9 && s.Phase > -92 * Math.PI / 180;
            // Under 80 counts of current the probe reads as unloaded, so the phase alone is no
            // capacitor yet.
            s.Capacitive = s.HasCapacitiveSignal && s.Ipp >= 80;
            // The window CtAutoMode scales into.
            s.GoodCurve = !s.Clipped && s.Ipp >= 160 && s.Ipp <= 2800 && s.Vpp >= 650 && s.Vpp <= 3300;
            // Current more than 25 counts above 2048 is side 0, below is side 1, the rest side 2
            // (no current). A side clamps when it has 8 samples or more and its voltage spread is
            // under a quarter of the spread without current: a diode clamps one side, a zener
            // both.
            int[] count = new int[3], vMin = new int[] { 4095, 4095, 4095 }, vMax = new int[3];
            for (int k = 0; k < 512; k++) {
                int side = current[k] - 2048 > 25 ? 0 : 2048 - current[k] > 25 ? 1 : 2;
                count[side]++; vMin[side] = Math.Min(vMin[side], voltage[k]); vMax[side] = Math.Max(vMax[side], voltage[k]);
            }
            bool[] clamps = new bool[2];
            for (int side = 0; side < 2; side++)
                clamps[side] = count[side] >= 8 && count[2] >= 8 && (vMax[side] - vMin[side]) * 4 < vMax[2] - vMin[2];
            s.Diode = !s.Linear && (clamps[0] || clamps[1]);
            s.Zener = s.Diode && clamps[0] && clamps[1];
            return s;
        }
    }
}
