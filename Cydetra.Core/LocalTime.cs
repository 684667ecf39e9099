using System.Globalization;

namespace Cydetra.Core;

/// <summary>
/// Protocol texts carry local wall-clock time with no offset, and UTC texts end in 'Z'; both use
/// invariant culture so the device locale never changes digits or separators.
/// </summary>
public static class LocalTime {
    /// <summary>Формат в тексте протокола: время "как на часах" без смещения.</summary>
    public const string Format = "yyyy-MM-ddTHH:mm:ss";
    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Throws FormatException on any text not exactly in Format, including fractional seconds or a
    /// trailing 'Z'.
    /// </summary>
    public static DateTime Parse(string s) =>
        DateTime.ParseExact(s, Format, CultureInfo.InvariantCulture, DateTimeStyles.None);

    public static bool TryParse(string s, out DateTime value) =>
        DateTime.TryParseExact(s, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    public static string ToText(DateTime d) => d.ToString(Format, CultureInfo.InvariantCulture);
    public static string? ToText(DateTime? d) => d.HasValue ? ToText(d.Value) : null;
    public static string DateText(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>Отбрасывает доли секунды: тексты протокола хранят целые секунды,
    /// поэтому сравнивать с ними надо секундно-округлённые значения.</summary>
    public static DateTime TruncateToSecond(DateTime d) =>
        new(d.Ticks - d.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);

    // === UTC (ответы протокола: все времена ответа — в UTC) ===

    /// <summary>UTC → protocol text "YYYY-MM-DDThh:mm:ssZ".</summary>
    public static string UtcText(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is taken as UTC, and one with an offset is converted, so
    /// "2024-01-01T10:00:00+03:00" yields 07:00 UTC.
    /// </summary>
    public static bool TryParseUtc(string s, out DateTime utc) {
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto)) {
            utc = dto.UtcDateTime;
            return true;
        }
        // On failure utc is default (year 1) and must not be used.
        utc = default;
        return false;
    }
}
