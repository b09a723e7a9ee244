/*
 * Immutable record of one country's public holiday on a given date.
 */
namespace TalkRemind_WPF.Models;

public sealed record PublicHoliday(
    string Id,
    string CountryCode,
    DateTime Date,
    string Name,
    bool IsSubstitute   // 대체공휴일 여부
);
