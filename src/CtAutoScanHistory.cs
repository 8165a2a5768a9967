using System;

namespace PC_Scope {
    /// <summary>
    /// Probe 2's evidence from the ranges the PC Auto search visits. A known trace from a settled
    /// frame counts as confirmed. The one of best quality is kept, and holds for 5 s after it was
    /// seen.
    /// </summary>
    internal sealed class CtAutoScanHistory
    {
        CtAutoTrace best;
        internal void Reset() { best = null; }
        internal void ObserveB(CtAutoTrace b) {
            if (b.Known && (!HasB(b.Time) || b.Quality >= best.Quality)) best = b;
        }
        internal bool HasB(DateTime now) { return best != null && (now - best.Time).TotalSeconds <= 5; }
        /// <summary>
        /// Scores probe 1's known trace against the kept probe-2 evidence: 100 for another kind,
        /// otherwise the value difference in percent of the larger value. The source holds
        /// "[scan]", so CtAutoCompareLatch takes the score at once.
        /// </summary>
        internal bool Fallback(CtAutoTrace a, CtAutoTrace b, DateTime now, out double score, out string source) {
            score = 0; source = null;
            if (!a.Known || !HasB(now)) return false;
            score = a.Kind != best.Kind ? 100 : 100 * (1 - CtMeasurementMath.NormalizedRatio(a.Value, best.Value));
            source = CtAutoTrace.Name(a.Kind) + " / " + CtAutoTrace.Name(best.Kind) + " [scan]";
            return true;
        }
    }
}
