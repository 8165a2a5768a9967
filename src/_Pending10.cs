// TEMPORARY compile placeholders of issue 10; replaced by the real members, then this file is deleted.
namespace PC_Scope {
    public class Form2 : System.Windows.Forms.Form { internal void add_tested_marker(string x, string y, string result) { } }
    public partial class Form1 {
        private DatabaseCurveFrame databaseCurveFrame;
        private void pdf_report_process(int index) { }
        private void CaptureDatabaseCurveFrame() { }
        private void UpdateDatabaseCurveEditButton() { }
        private void LayoutDatabasePanel() { }
    }
}
