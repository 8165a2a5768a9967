// TEMPORARY compile placeholders of issue 9; replaced by the real members, then this file is deleted.
namespace PC_Scope {
    internal sealed class CtPcPreferences { }
    public partial class Form1 {
        private bool toleranceSyncAttempted;
        private void LoadPcPreferences() { }
        private void ApplyRememberedTolerance() { }
        private void ReflectDeviceTolerance() { }
    }
}
