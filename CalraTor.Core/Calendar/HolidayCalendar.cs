namespace CalraTor.Core.Calendar;

/// <summary>The days, besides weekends, on which no business is done.</summary>
public interface IHolidayCalendar
{
    bool IsHoliday(DateOnly date);
}

public sealed record PublicHoliday(DateOnly Date, string Name);

/// <summary>A state's public holidays, as a fixed table.</summary>
public sealed class HolidayCalendar(string state, IEnumerable<PublicHoliday> holidays) : IHolidayCalendar
{
    private readonly Dictionary<DateOnly, PublicHoliday> _byDate = holidays.ToDictionary(h => h.Date);

    public string State { get; } = state;

    public bool IsHoliday(DateOnly date) => _byDate.ContainsKey(date);
}

public static class BusinessDays
{
    private static bool IsBusinessDay(DateOnly date, IHolidayCalendar calendar) =>
        date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !calendar.IsHoliday(date);

    /// <summary>
    /// The nth business day from <paramref name="start"/>, counting the start day itself when it is
    /// one: from Tuesday 1 April 2025, the 10th is Monday 14 April 2025.
    /// </summary>
    public static DateOnly NthBusinessDayFrom(DateOnly start, int n, IHolidayCalendar calendar)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(n);
        ArgumentNullException.ThrowIfNull(calendar);
        var day = start;
        for (var counted = IsBusinessDay(day, calendar) ? 1 : 0; counted < n; )
        {
            day = day.AddDays(1);
            if (IsBusinessDay(day, calendar)) counted++;
        }
        return day;
    }
}
