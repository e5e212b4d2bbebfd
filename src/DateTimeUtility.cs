using System;

namespace CysaRio;

/// <summary>
/// Oscar timestamps count milliseconds from 1970-01-01 00:00 on the clock of the time given (UTC
/// for UTC times, the recorder's clock for recorder times), so a DateTime's ticks are taken as
/// they are.
/// </summary>
public static class DateTimeUtility
{
    static readonly long EpochTicks = new DateTime(1970, 1, 1).Ticks;

    public static ulong DateTimeToOscarTimestamp(DateTime time)
    {
        return (ulong)((time.Ticks - EpochTicks) / TimeSpan.TicksPerMillisecond);
    }

    public static DateTime OscarTimestampToDateTime(long timestamp)
    {
        return new DateTime(EpochTicks + timestamp * TimeSpan.TicksPerMillisecond);
    }
}
