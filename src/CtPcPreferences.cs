/*
 * Persists four user settings as key=value lines: Load starts from the defaults and overwrites
 * each recognized key, while Save always writes the three flags and writes the tolerance only when
 * one is set.
 */
using System;
using System.Globalization;
using System.IO;

namespace PC_Scope {
    /// <summary>
    /// The remembered comparison, audio, tolerance and automatic update preferences, kept as
    /// key=value lines. A missing or damaged file gives the defaults; Tolerance is null until the
    /// user has set one.
    /// </summary>
    internal sealed class CtPcPreferences
    {
        internal bool Compare = true, Audio = true, AutoUpdate = true;
        internal decimal? Tolerance;

        internal static CtPcPreferences Load(string path) {
            CtPcPreferences preferences = new CtPcPreferences();
            try {
                foreach (string line in File.ReadAllLines(path)) {
                    // Splitting at the first '=' only keeps any later '=' inside the value; lines
                    // without '=' and unknown keys are skipped, and a repeated key keeps its last
                    // value.
                    string[] pair = line.Split(new[] { '=' }, 2);
                    if (pair.Length != 2) continue;
                    string value = pair[1].Trim();
                    switch (pair[0].Trim()) {
                        case "compare": preferences.Compare = bool.Parse(value); break;
                        case "audio": preferences.Audio = bool.Parse(value); break;
                        case "autoUpdate": preferences.AutoUpdate = bool.Parse(value); break;
                        case "tolerance": preferences.Tolerance = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is OverflowException) {
                // One bad value or read error discards every key read so far and returns all
                // defaults, never a partial mix.
                return new CtPcPreferences();
            }
            return preferences;
        }

        internal void Save(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string text = "compare=" + Compare + "\r\naudio=" + Audio + "\r\nautoUpdate=" + AutoUpdate + "\r\n";
            // The invariant culture keeps '.' as the decimal point, matching the parse in Load on
            // any locale.
            if (Tolerance.HasValue) text += "tolerance=" + Tolerance.Value.ToString(CultureInfo.InvariantCulture) + "\r\n";
            File.WriteAllText(path, text);
        }
    }
}
