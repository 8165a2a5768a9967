// TEMPORARY compile placeholders of issues 6 and 7; replaced by the real members, then this file is deleted.
using System;
namespace PC_Scope {
    internal sealed class CtAutoSample { internal static CtAutoSample Analyze(short[] v, short[] c, CtAutoSettings s, double r) { throw new NotImplementedException(); }
        internal double Vpp, Ipp, Phase, Resistance; internal bool Clipped, Open, Short, Diode, Zener, Resistive, Capacitive, Inductive, HasCapacitiveSignal, GoodCurve, Linear; }
    internal enum CtOpcAutoEvent { None, Capture, Cleared }
    internal sealed class CtOpcAutoCapture { internal bool HasReference; internal int Flag; internal CtOpcAutoEvent Update(bool ready, bool unclipped, bool loaded, DateTime now) { return CtOpcAutoEvent.None; } }
    internal sealed class CtAutoScanHistory { internal bool HasB(DateTime now) { return false; }
        internal bool Fallback(CtAutoTrace a, CtAutoTrace b, DateTime now, out double score, out string source) { score = 0; source = null; return false; } }
    public partial class Form1 {
        private int pcAutoBProbeStage, pcAutoWeakBFrames;
        private DateTime pcAutoBProbeAt, pcAutoWeakBAbsentAt, pcAutoModeSentAt;
        private CtAutoSettings pcAutoBRestoreRange, pcAutoReferenceRange;
        private bool pcAutoBProbeDone, pcAutoWeakBProbed, pcAutoModePending, pcAutoWasLocked;
        private CtAutoTrace pcAutoOpcReference;
        private byte pcAutoProbeMode;
        private bool PcAutoOwnsOpcReference { get { return false; } }
        private bool PcAutoOwnsComparison { get { return false; } }
        private byte ActualProbeMode { get { return 0; } }
        private byte PcAutoPhysicalMode { get { return 0; } }
        private bool AutoPhysicalModeReady() { return true; }
        private void ResetAutoEvidence(bool opc) { }
        private void ObserveAutoEvidence(byte channel) { }
        private bool FreshPair(DateTime now) { return false; }
        private bool WaitForInitialB() { return false; }
        private void BeginAutoComparison() { }
        private void EndAutoComparison(bool restoreOpc, bool restoreOpcReference) { }
        private void SetAutoProbeDisplay() { }
    }
}
