using System;

namespace PC_Scope
{
    /// <summary>
    /// One version offered by an update feed, with the address it is downloaded from.
    /// </summary>
    internal sealed class Ct22xUpdateRelease
    {
        internal Version Version;
        internal string DownloadUrl;
    }
}
