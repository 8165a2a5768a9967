using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PC_Scope
{
    /// <summary>
    /// Reads the vendor's update feeds and release histories for the CT220S and CT221L.
    /// A feed is a text file with the lines "version=1.23" and "url=..." (other lines are
    /// ignored). A history is a text file whose entries each start with a line made of a prefix
    /// and a version, such as "PC_CT22X_V1.23" or "CT221L_V1.15", newest first.
    /// </summary>
    internal static class Ct22xUpdates
    {
        internal const string VendorSite = "https://www.vendor.example/";

        /// <summary>
        /// Downloads a text file. When the UpdateServer setting is present, an address on the
        /// vendor's site is read from that server instead, at the same path.
        /// </summary>
        internal static string ReadText(string url)
        {
            string server = ConfigurationManager.AppSettings["UpdateServer"];
            if (!string.IsNullOrEmpty(server) && url.StartsWith(VendorSite, StringComparison.Ordinal))
                url = server + url.Substring(VendorSite.Length);
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(url);
        }

        internal static Ct22xUpdateSnapshot Fetch(byte product, Func<string, string> read)
        {
            // Only the CT220S and CT221L have a firmware feed.
            string firmwareFeed = product == 220 || product == 221 ? VendorSite + "download/update/firmware_" + Model(product).ToLowerInvariant() + ".txt" : null;
            return new Ct22xUpdateSnapshot
            {
                Pc = ReadFeed(VendorSite + "download/update/pc_ct22x.txt", read),
                Firmware = firmwareFeed == null ? null : ReadFeed(firmwareFeed, read)
            };
        }

        private static Ct22xUpdateRelease ReadFeed(string url, Func<string, string> read)
        {
            string text;
            // A feed that cannot be read counts as no offer.
            try { text = read(url); }
            catch (Exception) { return null; }
            if (text == null) return null;
            Version version = null;
            string download = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("version=", StringComparison.Ordinal)) version = ParseVersion(line.Substring(8));
                else if (line.StartsWith("url=", StringComparison.Ordinal)) download = line.Substring(4).Trim();
            }
            return version == null ? null : new Ct22xUpdateRelease { Version = version, DownloadUrl = download };
        }

        /// <summary>
        /// Finds the first "major.minor" number in the text. The point may be any other
        /// separator, such as the "," that replaces it in label19 under some cultures. Returns
        /// null when there is none.
        /// </summary>
        internal static Version ParseVersion(string text)
        {
            if (text == null) return null;
            Match match = Regex.Match(text, "([0-9]+)[^0-9\\s]+([0-9]+)");
            int major, minor;
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out major) || !int.TryParse(match.Groups[2].Value, out minor)) return null;
            return new Version(major, minor);
        }

        /// <summary>
        /// Shows a version as the program does, with a two-digit minor part: 1.7 is "1.07".
        /// </summary>
        internal static string Format(Version v)
        {
            return v == null ? "unknown" : v.Major + "." + v.Minor.ToString("00");
        }

        internal static string Model(byte product)
        {
            return product == 220 ? "CT220S" : product == 221 ? "CT221L" : "CT22x";
        }

        internal static string FirmwareHistoryUrl(byte product)
        {
            if (product != 220 && product != 221) return null;
            return VendorSite + "download/manuals/History_firmware_" + Model(product).ToLowerInvariant() + ".txt";
        }

        /// <summary>
        /// Reads a release history. The heading of the installed entry is marked "(installed)"
        /// and that of the available one "(available)".
        /// </summary>
        internal static Ct22xReleaseHistory ReadReleaseHistory(string url, string prefix, Version installed, Ct22xUpdateRelease available, Func<string, string> read)
        {
            string text;
            try { text = read(url); }
            catch (Exception) { return new Ct22xReleaseHistory { Text = "The release history could not be loaded. Please try again later." }; }
            bool hasInstalled = false;
            List<string> lines = new List<string>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    Version entry = ParseVersion(line.Substring(prefix.Length));
                    if (entry != null && entry == installed)
                    {
                        hasInstalled = true;
                        line += "  (installed)";
                    }
                    else if (entry != null && available != null && entry == available.Version) line += "  (available)";
                }
                lines.Add(line);
            }
            return new Ct22xReleaseHistory { Text = string.Join("\r\n", lines), HasInstalledEntry = hasInstalled };
        }

        /// <summary>
        /// The same as ReadReleaseHistory, for the firmware history, giving only its text.
        /// </summary>
        internal static string ReadHistory(string url, string prefix, Version installed, Ct22xUpdateRelease available, Func<string, string> read)
        {
            if (url == null) return "There is no firmware history for this product.";
            return ReadReleaseHistory(url, prefix, installed, available, read).Text;
        }
    }
}
