using System;

namespace PC_Scope {
    /// <summary>
    /// The steps of PC Auto's one-probe comparison, numbered as the device's OPC flag: under 12
    /// capturing, 12 reference ready, 13 probe lifted and waiting for the test component, 14
    /// comparing.
    /// </summary>
    internal sealed class CtOpcAutoCapture
    {
        DateTime liftedAt = DateTime.MinValue;
        internal bool HasReference { get; private set; }
        internal int Flag { get; private set; }
        internal void Reset() { HasReference = false; Flag = 0; liftedAt = DateTime.MinValue; }
        internal CtOpcAutoEvent Update(bool ready, bool unclipped, bool loaded, DateTime now) {
            if (!HasReference) {
                // Flag counts the settled, loaded, unclipped curves in a row. The twelfth becomes
                // the reference.
                Flag = ready && unclipped && loaded ? Flag + 1 : 0;
                if (Flag < 12) return CtOpcAutoEvent.None;
                HasReference = true; return CtOpcAutoEvent.Capture;
            }
            // The probe counts as lifted after 200 ms without a load.
            if (loaded) liftedAt = DateTime.MinValue; else if (liftedAt == DateTime.MinValue) liftedAt = now;
            bool lifted = !loaded && (now - liftedAt).TotalMilliseconds >= 200;
            if (Flag == 12 && lifted) Flag = 13;
            else if (Flag == 13 && loaded) Flag = 14;
            // Lifting the test component ends the comparison, and the next component touched
            // becomes the next reference.
            else if (Flag == 14 && lifted) { Reset(); return CtOpcAutoEvent.Cleared; }
            return CtOpcAutoEvent.None;
        }
    }
}
