/*
 * Picks instrument settings from each analysed sample, first to find a range that shows the
 * connected part clearly and then to hold that range. Evaluate is called once per sample with the
 * current settings and returns either a target to move to or null to stay, and the fields carry
 * state between calls. The order of checks sets the priority: a held range limit, zener stepping,
 * an existing lock, then diode, small capacitor, open, inductor, resistor and short handling, and
 * last a stepwise voltage/resistor search. Status holds a text for the current phase.
 */
using System;

namespace PC_Scope {
    internal sealed class CtAutoMode
    {
        /// <summary>
        /// stable, changed, openConfirm and searchDivider count consecutive calls. steps counts
        /// settings changes since the last reset, and the search gives up once it reaches 24.
        /// </summary>
        int stable, changed, shortMode, diodeMode, bestZenerVoltage, searchDivider, steps, lockedKind, openConfirm;
        bool open, inductive, limit;
        double limitVpp, limitIpp;
        internal bool Enabled { get; private set; }
        internal bool Locked { get; private set; }
        internal string Status { get; private set; }
        internal void Start() { Enabled = true; ResetSearch(); }
        internal void Stop() { Enabled = false; Locked = false; Status = "Off"; }
        internal void ResetSearch()
        {
            Locked = false; stable = changed = shortMode = diodeMode = bestZenerVoltage = searchDivider = steps = lockedKind = openConfirm = 0;
            // bestZenerVoltage is set to 2 after the chained zeroing, so it starts at the lowest
            // voltage the diode path uses.
            open = inductive = limit = false; bestZenerVoltage = 2; Status = "Auto scaling";
        }
        /// <summary>
        /// Returns null when the settings are already at the target, so callers read null as "no
        /// change". Each real change restarts the stable count.
        /// </summary>
        CtAutoSettings Apply(CtAutoSettings current, int v, int f, int r)
        {
            CtAutoSettings target = CtAutoSettings.Target(v, f, r);
            if (current.Same(target)) return null;
            stable = 0; steps++; return target;
        }
        CtAutoSettings Lock(CtAutoSettings current, int v, int f, int r, string status)
        {
            CtAutoSettings result = Apply(current, v, f, r);
            Locked = true; changed = 0; Status = status; return result;
        }
        /// <summary>
        /// Freezes the search at the current readings. Evaluate leaves this state only after 3
        /// consecutive samples move Vpp or Ipp by more than max(100, 20%) of these stored values.
        /// </summary>
        void HoldLimit(CtAutoSample sample)
        {
            limit = true; Locked = false; changed = 0; limitVpp = sample.Vpp; limitIpp = sample.Ipp; Status = "Range limit";
        }
        internal CtAutoSettings Evaluate(CtAutoSample sample, CtAutoSettings current)
        {
            if (!Enabled) return null;
            if (!sample.Open) openConfirm = 0;
            bool shortCapacitive = sample.HasCapacitiveSignal && sample.Vpp > 2700 && sample.Ipp < 650 && current.Frequency < 3;
            if (limit) {
                // Example: a stored Vpp of 2000 gives a threshold of 400, and a stored Vpp of 300
                // gives 100.
                bool changedRange = Math.Abs(sample.Vpp - limitVpp) > Math.Max(100, limitVpp * .2) || Math.Abs(sample.Ipp - limitIpp) > Math.Max(100, limitIpp * .2);
                changed = changedRange ? changed + 1 : 0; if (changed < 3) return null; ResetSearch();
            }
            // Zener stepping: each further zener sample records its voltage and steps one voltage
            // lower. The first non-zener sample, or a zener sample at voltage 2, locks at the last
            // recorded voltage.
            if (diodeMode == 4) {
                if (sample.Zener) { bestZenerVoltage = current.Voltage; if (current.Voltage > 2) return Apply(current, current.Voltage - 1, 1, 2); }
                diodeMode = 3; return Lock(current, bestZenerVoltage, 1, 2, "Zener locked");
            }
            if (Locked) {
                // When this holds and the lock is kept, evaluation continues below instead of
                // returning, so the later branches can still adjust a plain resistor lock.
                bool probeUnconnected = lockedKind == 2 && !open && shortMode == 0 && !inductive && diodeMode == 0;
                bool keepLocked = (open && current.Same(CtAutoSettings.StartRange) && sample.Open)
                    || (probeUnconnected && sample.Resistive && current.Frequency == 1)
                    || (shortMode == 3 && sample.Short && !sample.Capacitive && !sample.Inductive && !sample.Resistive)
                    || (shortMode == 1 && sample.Capacitive && !sample.Short)
                    || (inductive && sample.Inductive) || (diodeMode == 2 && sample.Diode && !sample.Zener)
                    || (diodeMode == 3 && sample.Zener)
                    || (!open && shortMode == 0 && !inductive && diodeMode == 0 && sample.GoodCurve && !sample.Diode && !sample.Open && !sample.Short
                        && ((lockedKind == 1 && sample.Capacitive)
                            || (lockedKind == 3 && !sample.Capacitive && !sample.Inductive && !sample.Resistive)));
                if (shortCapacitive) keepLocked = false;
                // A lock is dropped only after 3 consecutive disagreeing samples, and one agreeing
                // sample resets the count. A small-capacitor reading always counts as disagreeing.
                changed = keepLocked ? 0 : changed + 1;
                if (keepLocked && !probeUnconnected) return null;
                if (!keepLocked && changed < 3) return null;
                if (!keepLocked) ResetSearch();
            }
            if (sample.Diode) {
                inductive = open = false;
                shortMode = 0;
                Status = "Checking diode";
                // A diode is first moved to resistor 2, frequency 1 and a voltage of at least 2,
                // and detection repeats there before anything locks.
                if (current.Resistor != 2 || current.Frequency != 1 || current.Voltage < 2) { diodeMode = 1; return Apply(current, Math.Max(2, current.Voltage), 1, 2); }
                if (sample.Zener) {
                    bestZenerVoltage = current.Voltage;
                    if (current.Voltage > 2) {
                        diodeMode = 4; Status = "Checking zener";
                        return Apply(current, current.Voltage - 1, 1, 2);
                    }
                    diodeMode = 3;
                    return Lock(current, 2, 1, 2, "Zener locked");
                }
                diodeMode = 2; return Lock(current, 2, 1, 2, "Diode locked");
            }
            if (shortCapacitive) {
                Locked = false;
                inductive = open = false; shortMode = diodeMode = 0;
                Status = "Checking small capacitor";
                return Apply(current, current.Voltage, 3, 2);
            }
            if (sample.Open) {
                Locked = false;
                inductive = open = false;
                diodeMode = 0; shortMode = 0;
                Status = "Checking open circuit";
                // An open circuit is confirmed only at StartRange. Any other range jumps there
                // first, and then 3 consecutive open samples lock it. A non-open sample resets the
                // count at the top of Evaluate.
                if (!current.Same(CtAutoSettings.StartRange)) { openConfirm = 0; return Apply(current, CtAutoSettings.StartRange.Voltage, CtAutoSettings.StartRange.Frequency, CtAutoSettings.StartRange.Resistor); }
                if (++openConfirm < 3) return null;
                open = true; openConfirm = 0;
                return Lock(current, CtAutoSettings.StartRange.Voltage, CtAutoSettings.StartRange.Frequency, CtAutoSettings.StartRange.Resistor, "Open circuit");
            }
            if (sample.Inductive) {
                shortMode = diodeMode = 0; open = false; inductive = true;
                // Locks on the resistor nearest the coil's impedance, so a large coil does not read
                // as open through 48.1 Ohm.
                int coil = 0;
                for (int i = 1; i < 3; i++) if (Math.Abs(sample.Resistance - CtAutoSettings.Resistors[i]) < Math.Abs(sample.Resistance - CtAutoSettings.Resistors[coil])) coil = i;
                return Lock(current, 2, 3, coil, "Inductor locked");
            }
            // Resistive samples are ignored during the short sequence, except once the frequency
            // has reached 3.
            if (sample.Resistive && (shortMode == 0 || current.Frequency == 3)) {
                if (open || inductive || shortMode != 0 || diodeMode != 0) { stable = 0; Locked = false; }
                inductive = open = false; shortMode = diodeMode = 0;
                int target = 0;
                // Picks the index of Resistors nearest the measured resistance, then moves at most
                // one step per call. For example, going from 0 toward 2 sends 1 first.
                for (int i = 1; i < 3; i++) if (Math.Abs(sample.Resistance - CtAutoSettings.Resistors[i]) < Math.Abs(sample.Resistance - CtAutoSettings.Resistors[target])) target = i;
                if (target != current.Resistor) { Locked = false; Status = "Optimizing resistor"; return Apply(current, current.Voltage, current.Frequency, current.Resistor + Math.Sign(target - current.Resistor)); }
                if (current.Frequency != 1) { Locked = false; Status = "Setting resistor to 100Hz"; return Apply(current, current.Voltage, 1, current.Resistor); }
                if (Locked && lockedKind == 2) { Status = "Resistor locked"; return null; }
                Status = "Optimizing resistor";
                // Locks after 3 settled resistive samples at frequency 1 with the chosen resistor.
                if (++stable >= 3) { Locked = true; lockedKind = 2; changed = 0; Status = "Resistor locked"; }
                return null;
            }
            // The short sequence first steps the resistor down to 0. In mode 1 it steps the
            // frequency down to 0 and locks as a capacitor if the sample looks capacitive. On the
            // 4th sample at frequency 0 without that, mode 2 steps the frequency up to 3, and then
            // mode 3 locks as a short.
            if (!Locked && (sample.Short || shortMode != 0)) {
                inductive = open = false; diodeMode = 0;
                if (current.Resistor > 0) return Apply(current, current.Voltage, current.Frequency, current.Resistor - 1);
                if (shortMode == 0) { Status = "Checking capacitor"; shortMode = 1; stable = 0; }
                if (shortMode == 1) {
                    if (current.Frequency > 0) return Apply(current, current.Voltage, current.Frequency - 1, 0);
                    if (sample.Capacitive) return Lock(current, 2, 0, 0, "Capacitor locked");
                    if (++stable < 4) return null;
                    shortMode = 2; Status = "Checking inductor";
                }
                if (current.Frequency < 3) return Apply(current, current.Voltage, current.Frequency + 1, 0);
                shortMode = 3; return Lock(current, 2, 0, 0, "Short circuit");
            }
            shortMode = diodeMode = 0; inductive = open = false;
            if (sample.GoodCurve) {
                // Three good curves in a row lock and record the kind (1 capacitive, 2 resistive,
                // 3 other). The locked check uses this kind to decide whether later samples still
                // fit.
                Status = "Auto scaling"; if (++stable >= 3) { Locked = true; lockedKind = sample.Capacitive ? 1 : sample.Resistive ? 2 : 3; Status = sample.Capacitive ? "Capacitor locked" : sample.Resistive ? "Resistor locked" : "Auto scale locked"; } return null;
            }
            Locked = false; stable = 0;
            // The search acts only on every second bad sample, and it gives up into HoldLimit
            // after 24 changes.
            Status = "Auto scaling"; if (++searchDivider < 2) return null; searchDivider = 0;
            if (steps >= 24) { HoldLimit(sample); return null; }
            int v = current.Voltage, r = current.Resistor;
            // Priority: clipping or Ipp above 2800 raises the resistor index, or else lowers the
            // voltage. Ipp below 160 lowers the resistor, or else raises the voltage up to 4. Vpp
            // below 650 raises the voltage, or else the resistor. Vpp above 3300 lowers the
            // voltage, or else raises the resistor.
            if (sample.Clipped || sample.Ipp > 2800) { if (r < 2) r++; else if (v > 0) v--; }
            else if (sample.Ipp < 160) { if (r > 0) r--; else if (v < 4) v++; }
            else if (sample.Vpp < 650) { if (v < 4) v++; else if (r < 2) r++; }
            else if (sample.Vpp > 3300) { if (v > 0) v--; else if (r < 2) r++; }
            CtAutoSettings result = Apply(current, v, current.Frequency, r);
            // If no step applies, including when none of the conditions matched, the settings stay
            // unchanged and the limit is held.
            if (result == null) HoldLimit(sample);
            return result;
        }
    }
}
