namespace TalkRemind_WPF.Models;

/// <summary>
/// One calendar fetch: events (with group/project display data filled in) and public holidays,
/// loaded together and applied to the view model at once.
/// </summary>
public sealed record CalendarSnapshot(List<Event> Events, List<PublicHoliday> Holidays);
