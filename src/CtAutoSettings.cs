using System;

namespace PC_Scope {
    /// <summary>
    /// One PC Auto range as ordinals: voltage 0-4 in rising volts, frequency 0-3 (the TimeDiv id)
    /// and resistor 0-2 in rising ohms. The tables map the ordinals to the device's ids.
    /// </summary>
    internal sealed class CtAutoSettings
    {
        internal static readonly byte[] VoltageIds = new byte[] { 4, 0, 1, 2, 3 };
        internal static readonly byte[] ResistorIds = new byte[] { 2, 1, 0 };
        internal static readonly double[] Resistors = new double[] { 48.1, 1000.0, 10000.0 };
        internal static readonly CtAutoSettings StartRange = Target(4, 3, 2);
        internal readonly int Voltage, Frequency, Resistor;
        CtAutoSettings(int voltage, int frequency, int resistor) { Voltage = voltage; Frequency = frequency; Resistor = resistor; }
        /// <summary>
        /// The range to request. Resistor 0 excludes voltages 3 and 4 (V3 and V4), so a target on
        /// it uses voltage 2 at most.
        /// </summary>
        internal static CtAutoSettings Target(int voltage, int frequency, int resistor) { return new CtAutoSettings(resistor == 0 ? Math.Min(voltage, 2) : voltage, frequency, resistor); }
        internal bool Same(CtAutoSettings other) {
            return other != null && Voltage == other.Voltage && Frequency == other.Frequency && Resistor == other.Resistor;
        }
        /// <summary>
        /// The ordinals of the device's CH1VoltDiv, TimeDiv and SelRes ids, or null outside the table.
        /// </summary>
        internal static CtAutoSettings FromDevice(byte voltageId, byte frequencyId, byte resistorId) {
            int voltage = Array.IndexOf(VoltageIds, voltageId), resistor = Array.IndexOf(ResistorIds, resistorId);
            if (voltage < 0 || resistor < 0 || frequencyId > 3) return null;
            return new CtAutoSettings(voltage, frequencyId, resistor);
        }
    }
}
