namespace LightDownloader.Core.Util;

/// <summary>Short human text for sizes, speeds and durations, as the list and windows show them.</summary>
public static class Formatting
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>1536 → "1.5 KB"; whole bytes and kilobytes have no decimals, larger units one or two.</summary>
    public static string Bytes(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        var format = unit <= 1 ? "0" : unit == 2 ? "0.0" : "0.00";
        return value.ToString(format) + " " + Units[unit];
    }

    /// <summary>Bytes per second → "820 KB/s".</summary>
    public static string Speed(double bytesPerSec) => Bytes((long)bytesPerSec) + "/s";

    /// <summary>"45s", "3m 05s", "2h 07m".</summary>
    public static string Duration(TimeSpan t)
    {
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds:00}s";
        return $"{Math.Max(0, t.Seconds)}s";
    }
}
