namespace PC_Scope
{
    /// <summary>
    /// What the two update feeds offered at one check. Each is null when its feed could not be
    /// read or held no valid version.
    /// </summary>
    internal sealed class Ct22xUpdateSnapshot
    {
        internal Ct22xUpdateRelease Pc;
        internal Ct22xUpdateRelease Firmware;
    }
}
