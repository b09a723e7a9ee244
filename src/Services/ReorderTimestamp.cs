using System;
using System.Collections.Generic;

namespace TalkRemind_WPF.Services
{
/// <summary>
/// 순서변경 타임스탬프 보간 유틸의 테스트 가능한 정체.
///
/// 배경: Supabase timestamptz 는 <b>마이크로초(μs)</b> 해상도(10⁻⁷초 단위는 사라짐).
/// "아이템 사이 평균값" 보간을 DB에 쓰기 전에 μs 격자에 내리지 않으면, 다음 렌더에서
/// ORDER BY end_time 이 INSERT 순서에 의존하며 순서가 어긋난다.
/// </summary>
internal static class ReorderTimestamp
{
    /// <summary>DB timestamptz 유효 단위(μs). 모든 연산은 이 격자 안에서.</summary>
    public const long MicroTicks = 10L;

    /// <summary>한쪽 경계만 있을 때 반대쪽에서 벌리는 간격(1초).</summary>
    private static readonly TimeSpan EdgeGap = TimeSpan.FromSeconds(1);

    /// <summary>
    /// 마무리 일괄 쓰기(μs 단계 보장) 간격. 벌어진 카드들은 이 값으로 등간격 배치된다.
    /// </summary>
    public static readonly TimeSpan RenormalizeStep = TimeSpan.FromSeconds(1);

    /// <summary>Ticks를 μs 격자(10 Ticks)로 내림. DB 저장 시 이후 변환에서 깨지지 않게.</summary>
    public static DateTime FloorToMicro(DateTime t) =>
        new DateTime(t.Ticks - (t.Ticks % MicroTicks), DateTimeKind.Utc);

    /// <summary>
    /// (lo, hi) 사이의 깨끗한 삽입점.
    ///  - 한쪽만 null: 반대쪽 ± <see cref="EdgeGap"/>(1초).
    ///  - 둘 다 null: 현재 UTC 시각.
    ///  - 둘 다 유효: 중간점을 μs로 내림하고, 격차가 μs 두 칸(20 Ticks) 미만이거나
    ///    내림으로 경계와 겹치면 null.
    /// </summary>
    public static DateTime? Between(DateTime? lo, DateTime? hi)
    {
        if (lo is null && hi is null)
            return FloorToMicro(DateTime.UtcNow);
        // Edge results are floored to µs as well. The result is always marked Utc, and ticks are
        // never converted.
        if (lo is null)
            return FloorToMicro(hi!.Value - EdgeGap);
        if (hi is null)
            return FloorToMicro(lo.Value + EdgeGap);

        long a = lo.Value.Ticks, b = hi.Value.Ticks;
        // A gap under 20 ticks (2 µs) has no interior µs value, so null tells the caller to
        // renormalize. For example, 100 and 115 give null, while 100 and 130 give mid 115, floored
        // to 110.
        if (b - a < 2 * MicroTicks) return null;

        long mid = a + (b - a) / 2;
        mid -= mid % MicroTicks;            // μs로 내림(어긋난 입력에도 DB 변환으로 안 깨짐)
        if (mid <= a || mid >= b) return null;
        return new DateTime(mid, DateTimeKind.Utc);
    }

    /// <summary>
    /// 벌어진 간격을 좁히는 마무리: baseT에서 <see cref="RenormalizeStep"/>(1초) 등간격
    /// count장. 각 값은 μs 격자 안전 단계를 보장한다. UTC 값을 반환.
    /// </summary>
    public static List<DateTime> Renormalized(DateTime baseT, int count)
    {
        // With count 0 the result is an empty list; a negative count throws in the List
        // constructor. Item j is base + j seconds.
        DateTime b = FloorToMicro(baseT);
        List<DateTime> list = new List<DateTime>(count);
        for (int j = 0; j < count; j++)
            list.Add(b + TimeSpan.FromTicks(RenormalizeStep.Ticks * j));
        return list;
    }
}
}
