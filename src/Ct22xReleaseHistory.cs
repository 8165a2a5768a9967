namespace PC_Scope
{
    /// <summary>
    /// A release history as shown in What's New, and whether it has an entry for the installed
    /// version.
    /// </summary>
    internal sealed class Ct22xReleaseHistory
    {
        internal string Text;
        internal bool HasInstalledEntry;
    }
}
