using System;
using System.Collections.Generic;

namespace PC_Scope {
    /// <summary>
    /// Probe 2's evidence from the ranges the PC Auto search visits: the last known trace from a
    /// settled frame on each range. It holds while probe 2 was seen present (known, or a coherent
    /// weak signal) within the last 5 s.
    /// </summary>
    internal sealed class CtAutoScanHistory
    {
        readonly List<CtAutoTrace> traces = new List<CtAutoTrace>();
        CtAutoTrace last;
        DateTime presentAt;
        internal void Reset() { traces.Clear(); last = null; }
        static bool Present(CtAutoTrace b) { return b.Known || b.HasCoherentWeakSignal; }
        internal void ObserveB(CtAutoTrace b) {
            // Probe 2 gone from the range it was just seen on has been lifted, so all it showed goes.
            if (last != null && last.Settings.Same(b.Settings) && Present(last) && !Present(b)) traces.Clear();
            traces.RemoveAll(t => t.Settings.Same(b.Settings));
            if (b.Known) traces.Add(b);
            if (Present(b)) presentAt = b.Time;
            last = b;
        }
        internal bool HasB(DateTime now) { return traces.Count > 0 && (now - presentAt).TotalSeconds <= 5; }
        /// <summary>
        /// Scores probe 1's known trace against the best-quality probe-2 evidence from another
        /// range: 100 for another kind, otherwise the value difference in percent of the larger
        /// value. The source holds "[scan]", so CtAutoCompareLatch takes the score at once.
        /// </summary>
        internal bool Fallback(CtAutoTrace a, CtAutoTrace b, DateTime now, out double score, out string source) {
            score = 0; source = null;
            CtAutoTrace best = null;
            if (HasB(now))
                foreach (CtAutoTrace t in traces)
                    if (!t.Settings.Same(a.Settings) && (best == null || t.Quality > best.Quality)) best = t;
            if (!a.Known || best == null) return false;
            score = a.Kind != best.Kind ? 100 : 100 * (1 - CtMeasurementMath.NormalizedRatio(a.Value, best.Value));
            source = CtAutoTrace.Name(a.Kind) + " / " + CtAutoTrace.Name(best.Kind) + " [scan]";
            return true;
        }
    }
}
