// TEMPORARY compile placeholders of issue 8; replaced by the real members, then this file is deleted.
using System;
using System.Threading.Tasks;
namespace PC_Scope {
    public partial class Form1 {
        private bool updateChecking;
        private Ct22xReleaseNotesForm updateNotesWindow;
        private Task updateNotificationTask;
        private void StartAutomaticUpdateCheck() { }
        private void NotifyExistingUpdateCheck(string serial, string model, string pc, string firmware, bool automatic) { }
        private void ApplyUpdateSnapshot(Ct22xUpdateSnapshot snapshot, Version pc, Version firmware) { }
        private void ShowUpdateReleaseNotes() { }
    }
}
