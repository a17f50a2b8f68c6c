using System.Globalization;

namespace WelteTra.Agent.Core.Policies;

/// <summary>
/// A recurring exclusion window in the device's local time, e.g.
/// "Ngày trong tuần 08:00 → 17:00". Crossing midnight is supported
/// (Start &gt; End); in that case the window lives entirely on its start day.
/// </summary>
public sealed record TimeWindow(
    IReadOnlyList<DayOfWeek> Days,
    TimeOnly Start,
    TimeOnly End)
{
    /// <summary>
    /// Start is inclusive and End exclusive, so a 08:00–17:00 window contains 08:00 but not 17:00.
    /// </summary>
    public bool Contains(DateTime localTime)
    {
        var time = TimeOnly.FromDateTime(localTime);

        // Equal Start and End takes this branch and never matches, so such a window is empty
        // rather than all day.
        if (Start <= End)
            return AppliesTo(localTime.DayOfWeek)
                && time >= Start && time < End;

        // Spans midnight: late-night portion belongs to the start day,
        // the small hours portion belongs to the previous day.
        if (time >= Start)
            return AppliesTo(localTime.DayOfWeek);
        // For a Friday 22:00–06:00 window, Saturday 03:00 matches because the previous day,
        // Friday, is checked.
        if (time < End)
            return AppliesTo(localTime.AddDays(-1).DayOfWeek);
        return false;
    }

    /// <summary>
    /// An empty day list means every day of the week.
    /// </summary>
    private bool AppliesTo(DayOfWeek day) =>
        Days.Count == 0 || Days.Contains(day);

    /// <summary>Human readable, for locked-page messages and logs.</summary>
    public string Describe()
    {
        return $"{DescribeDays()}, {Start.ToString("HH:mm", CultureInfo.InvariantCulture)}–{End.ToString("HH:mm", CultureInfo.InvariantCulture)}";
    }

    private static readonly DayOfWeek[] Weekdays =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
            DayOfWeek.Thursday, DayOfWeek.Friday];

    private string DescribeDays()
    {
        var set = Days.ToHashSet();
        // Duplicate days are collapsed by the set, so a list naming all seven days, with repeats,
        // still reads as every day.
        if (set.Count == 0 || set.Count == 7)
            return "Hằng ngày";
        if (set.SetEquals(Weekdays))
            return "Thứ 2 – Thứ 6";
        if (set.SetEquals(new[] { DayOfWeek.Saturday, DayOfWeek.Sunday }))
            return "Thứ 7, Chủ nhật";

        // Sunday sorts last and is labelled separately, so Monday through Saturday become T2
        // through T7.
        return string.Join(", ", set
            .OrderBy(d => d == DayOfWeek.Sunday ? 7 : (int)d)
            .Select(d => d == DayOfWeek.Sunday ? "CN" : $"T{(int)d + 1}"));
    }
}
