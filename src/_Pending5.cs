// TEMPORARY compile placeholders of issue 5; replaced by the real members, then this file is deleted.
using System;
namespace PC_Scope {
    public partial class Form1 {
        private bool ComparisonEnabled { get { return checkBoxCompare.Checked; } }
        private void calculate_RLC(int channel) { }
        private double compare_signals(int kind) { return 0; }
        private void show_values() { }
        private void onaySesi() { }
        private void hataSesi() { }
        private void HideComparisonFeedback() { }
        private string GetSeparator() { return "."; }
        private void disable_cursor() { }
    }
}
