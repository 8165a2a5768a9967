// TEMPORARY compile placeholders of issue 3; replaced by the real members, then this file is deleted.
using System;
namespace PC_Scope {
    public partial class Form1 {
        private volatile bool measurementClosing;
        private volatile bool hasDeviceHeader, hasLiveFrame;
        private int assemblingEpoch, pcAutoHeaderSequence, updateConnectionGeneration;
        private bool compareLivePair, displayedConnection, dualWasReady;
        private bool UsbConnectOngoing;
        private bool IsDesignEnvironment { get { return false; } }
        private void UpdateDeviceConnectionDisplay() { }
        private void reset_warning() { }
    }
    internal static class MessageBoxHelper { internal static void PrepToCenterMessageBoxOnForm(System.Windows.Forms.Form form) { } }
}
