namespace System;

/// <summary>
/// The date part of a DateTime. .NET Framework has no DateOnly, so this holds only what the
/// launcher calls.
/// </summary>
public readonly struct DateOnly
{
    private readonly DateTime _date;

    private DateOnly(DateTime date)
    {
        _date = date.Date;
    }

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public string ToString(string format) => _date.ToString(format);
}
