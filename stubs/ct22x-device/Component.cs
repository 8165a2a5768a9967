// Stand-in for the CT22x device (not the real device firmware): component models on a probe.
using System;
using System.Globalization;
using System.Numerics;

namespace Ct22xStandIn
{
    /// <summary>A component on a probe: open | short | R:ohms | C:farads | L:henries | D | Z:volts.</summary>
    public sealed class Component
    {
        const double DiodeDrop = 0.65;   // forward drop, volts
        const double DiodeSlope = 1.0;   // dynamic resistance once conducting, ohms

        public char Kind { get; }        // 'O','S','R','C','L','D','Z'
        public double Value { get; }
        public string Text { get; }

        Component(char kind, double value, string text) { Kind = kind; Value = value; Text = text; }

        public bool IsOpen => Kind == 'O';

        public override string ToString() => Text;

        public static Component Parse(string text)
        {
            string s = (text ?? "").Trim();
            string lower = s.ToLowerInvariant();
            if (lower == "open") return new Component('O', 0, "open");
            if (lower == "short") return new Component('S', 0, "short");
            if (lower == "d") return new Component('D', 0, "D");
            int colon = s.IndexOf(':');
            if (colon != 1) throw new FormatException("bad component '" + text + "'");
            char kind = char.ToUpperInvariant(s[0]);
            if ("RCLZ".IndexOf(kind) < 0) throw new FormatException("bad component '" + text + "'");
            double value = ParseSi(s.Substring(2));
            if (!(value > 0)) throw new FormatException("component value must be > 0: '" + text + "'");
            return new Component(kind, value, kind + ":" + s.Substring(2));
        }

        /// <summary>Number with optional SI suffix p n u m k M G (case matters for m/M).</summary>
        public static double ParseSi(string s)
        {
            s = s.Trim();
            double mult = 1;
            if (s.Length > 0)
            {
                switch (s[s.Length - 1])
                {
                    case 'p': mult = 1e-12; break;
                    case 'n': mult = 1e-9; break;
                    case 'u': case 'µ': mult = 1e-6; break;
                    case 'm': mult = 1e-3; break;
                    case 'k': case 'K': mult = 1e3; break;
                    case 'M': mult = 1e6; break;
                    case 'G': mult = 1e9; break;
                }
                if (mult != 1) s = s.Substring(0, s.Length - 1);
            }
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) * mult;
        }

        /// <summary>
        /// Voltage across and current through the component at angle theta of a sine source
        /// of amplitude amp (volts) behind rt ohms, at frequency hz (steady state).
        /// </summary>
        public void Eval(double amp, double theta, double hz, double rt, out double volts, out double amps)
        {
            double src = amp * Math.Sin(theta);
            switch (Kind)
            {
                case 'O': volts = src; amps = 0; return;
                case 'S': volts = 0; amps = src / rt; return;
                case 'R': amps = src / (rt + Value); volts = amps * Value; return;
                case 'C':
                case 'L':
                    double w = 2 * Math.PI * hz;
                    double x = Kind == 'C' ? -1 / (w * Value) : w * Value;
                    Complex i = amp / new Complex(rt, x);
                    Complex v = i * new Complex(0, x);
                    amps = i.Magnitude * Math.Sin(theta + i.Phase);
                    volts = v.Magnitude * Math.Sin(theta + v.Phase);
                    return;
                default: // 'D' or 'Z'
                    if (src > DiodeDrop)
                    {
                        amps = (src - DiodeDrop) / (rt + DiodeSlope);
                        volts = DiodeDrop + amps * DiodeSlope;
                    }
                    else if (Kind == 'Z' && src < -Value)
                    {
                        amps = (src + Value) / (rt + DiodeSlope);
                        volts = -Value + amps * DiodeSlope;
                    }
                    else { volts = src; amps = 0; }
                    return;
            }
        }
    }
}
