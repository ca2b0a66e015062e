/*
 * Reads the EULA text from an installer payload zip, where each Revit year keeps its own copy at
 * payload/<year>/eula.txt, and requires that all the copies checked are identical. GetDisplayText
 * compares every year found in the archive. ResolveAccepted compares only the selected years and
 * returns the shared text with its SHA-256 hash. Both parse the archive afresh through
 * ReadEulaTextsByYear, and no state is kept between calls. A missing or mismatched text throws
 * rather than giving a partial result.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PelbeDex.Revit.Contracts;

public static class RevitPayloadEula
{
    private const string PayloadPrefix = "payload/";
    private const string EulaFileName = "eula.txt";

    public static string GetDisplayText(byte[] payloadArchiveBytes)
    {
        Dictionary<string, string> byYear = ReadEulaTextsByYear(payloadArchiveBytes);
        if (byYear.Count == 0)
        {
            throw new FileNotFoundException("Installer payload does not contain any payload/<year>/eula.txt entry.");
        }

        // The comparison is ordinal, so texts that differ only in line endings or whitespace count
        // as different and cause the throw.
        List<string> texts = byYear.Values.Distinct(StringComparer.Ordinal).ToList();
        if (texts.Count != 1)
        {
            throw new InvalidOperationException("Installer payload contains different eula.txt contents across Revit years. Use one shared EULA text so installer acceptance matches the runtime EULA hash.");
        }

        return texts[0];
    }

    public static Acceptance ResolveAccepted(byte[] payloadArchiveBytes, IEnumerable<string> selectedYears)
    {
        if (selectedYears == null)
        {
            throw new ArgumentNullException(nameof(selectedYears));
        }

        // Selected years are trimmed, blank ones are dropped and duplicates are merged, so ["
        // 2024", "2024", ""] becomes ["2024"].
        List<string> years = selectedYears
            .Where(year => !string.IsNullOrWhiteSpace(year))
            .Select(year => year.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (years.Count == 0)
        {
            throw new ArgumentException("At least one Revit year must be selected.", nameof(selectedYears));
        }

        Dictionary<string, string> byYear = ReadEulaTextsByYear(payloadArchiveBytes);
        var selectedTexts = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (string year in years)
        {
            // A year whose eula.txt was empty or whitespace is never added to byYear, so it is
            // reported here as missing.
            if (!byYear.TryGetValue(year, out string? text))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.InvariantCulture, "Installer payload for Revit {0} does not contain {1}.", year, EulaFileName));
            }

            selectedTexts[year] = text;
        }

        // Only the selected years are compared, so a different text under a year that was not
        // selected does not fail this check.
        List<string> distinctTexts = selectedTexts.Values.Distinct(StringComparer.Ordinal).ToList();
        if (distinctTexts.Count != 1)
        {
            throw new InvalidOperationException("Selected Revit payloads contain different eula.txt contents. A single EULA acceptance hash would make some Revit versions ask for EULA again.");
        }

        string eulaText = distinctTexts[0];
        // The hash is taken over the decoded text, so a byte order mark removed by the reader does
        // not affect it.
        return new Acceptance(eulaText, ComputeSha256Hex(eulaText));
    }

    private static Dictionary<string, string> ReadEulaTextsByYear(byte[] payloadArchiveBytes)
    {
        if (payloadArchiveBytes == null)
        {
            throw new ArgumentNullException(nameof(payloadArchiveBytes));
        }

        using var stream = new MemoryStream(payloadArchiveBytes, writable: false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Backslash separators are turned into slashes so that entries written with Windows
            // paths still match.
            string normalized = entry.FullName.Replace('\\', '/');
            if (!(normalized.StartsWith(PayloadPrefix, StringComparison.Ordinal) && normalized.EndsWith("/" + EulaFileName, StringComparison.Ordinal)))
            {
                continue;
            }

            // Zero-length entries are skipped without opening them.
            if (entry.Length == 0)
            {
                continue;
            }

            string[] parts = normalized.Split('/');
            // Only paths with exactly three segments are accepted: payload/2024/eula.txt gives key
            // "2024", while payload/2024/docs/eula.txt is skipped.
            bool isPayloadYearEula = parts.Length == 3 &&
                                     string.Equals(parts[0], "payload", StringComparison.Ordinal) &&
                                     string.Equals(parts[2], EulaFileName, StringComparison.Ordinal);
            if (!isPayloadYearEula)
            {
                continue;
            }

            using Stream source = entry.Open();
            using var reader = new StreamReader(source, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            string text = reader.ReadToEnd();
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // If two entries normalize to the same path, the later one overwrites the earlier one.
            result[parts[1]] = text;
        }

        return result;
    }

    /// <summary>
    /// Produces lowercase two-digit hex for each byte of the SHA-256 of the UTF-8 bytes, which is
    /// 64 characters.
    /// </summary>
    private static string ComputeSha256Hex(string value)
    {
        using SHA256 sha256 = SHA256.Create();
        byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
        var sb = new StringBuilder(hashBytes.Length * 2);
        foreach (byte @byte in hashBytes)
        {
            sb.Append(@byte.ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Holds the accepted EULA text together with its hex hash.
    /// </summary>
    public sealed record Acceptance(string Text, string Hash);
}
