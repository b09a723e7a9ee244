namespace TalkRemind_WPF.Services;

/// <summary>
/// 검색 캐시 동기화 서비스 — 업데이트 시각 피드와 툼스톤(삭제) 피드를 워터마크 기준으로 증분 반영.
/// </summary>
public sealed class SearchCacheSyncService
{
    /// <summary>
    /// Watermarks are ISO strings compared ordinally. This ordering holds only while every
    /// timestamp uses the same format.
    /// </summary>
    private const string Epoch = "1970-01-01T00:00:00Z";
    private const int BatchLimit = 500;

    private readonly SupabaseService _supabase;
    private readonly LocalSearchCache _cache;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SearchCacheSyncService(SupabaseService supabase, LocalSearchCache cache)
    {
        _supabase = supabase;
        _cache = cache;
    }

    /// <summary>
    /// 델타 동기화 — 업데이트 시각 피드 + 툼스톤 피드를 워터마크부터 페이지 단위로 읽는다.
    /// 최초 실행(워터마크 없음)은 1970 에포크부터 전체를 읽는다.
    /// </summary>
    public async Task SyncAsync()
    {
        string? uid = _supabase.UserId;
        if (uid == null) return;            // 미로그인 = 대상 없음
        // A zero timeout means a concurrent caller returns at once instead of queuing behind the
        // running sync.
        if (!await _gate.WaitAsync(0)) return; // 이미 동기화 중이면 건너뜀
        try
        {
            // Updates are applied before tombstones.
            await PullUpdatesAsync(uid);
            await PullTombstonesAsync(uid);
        }
        catch
        {
            // 조용히 실패 — 워터마크는 피드를 끝까지 읽은 뒤에만 저장되므로
            // 다음 호출이 같은 구간을 재시도함
        }
        finally
        {
            _gate.Release();
        }
    }

    // 캐시 행 upsert + 가장 늦은 updated_at 기준으로 워터마크 전진.
    private async Task PullUpdatesAsync(string uid)
    {
        // Each watermark is keyed per user, so accounts never share sync progress.
        string key = "memo_updated_watermark:" + uid;
        string? wm = _cache.GetState(key);
        if (string.IsNullOrEmpty(wm)) wm = Epoch;
        string maxSeen = wm;
        // wm stays fixed while offset pages through a single query; the watermark moves only after
        // the loop.
        int offset = 0;
        while (true)
        {
            System.Collections.Generic.List<MemoMessageRow> batch =
                await _supabase.LoadMemosUpdatedSinceAsync(wm, BatchLimit, offset);
            if (batch.Count == 0) break;

            _cache.Upsert(batch.Select(r => new CachedMemo(
                r.Id, r.UserId, r.ThreadRoomId, r.Content, r.CreatedAt,
                r.UpdatedAt ?? r.CreatedAt ?? Epoch, r.HasAttachment, r.TagIds, r.Checked)));

            string batchMax = batch.Max(r => r.UpdatedAt ?? r.CreatedAt ?? Epoch)!;
            if (string.CompareOrdinal(batchMax, maxSeen) > 0) maxSeen = batchMax;

            // A page shorter than BatchLimit is the last one.
            if (batch.Count < BatchLimit) break;
            offset += batch.Count;
        }

        // State is written only when the watermark actually advanced.
        if (maxSeen != wm)
            _cache.SetState(key, maxSeen);
    }

    private async Task PullTombstonesAsync(string uid)
    {
        string key = "tombstone_watermark:" + uid;
        string? wm = _cache.GetState(key);
        if (string.IsNullOrEmpty(wm)) wm = Epoch;
        string maxSeen = wm;
        int offset = 0;
        while (true)
        {
            System.Collections.Generic.List<DeletedMemoRow> batch =
                await _supabase.LoadTombstonesSinceAsync(wm, BatchLimit, offset);
            if (batch.Count == 0) break;

            _cache.Delete(batch.Select(r => r.Id));

            // Tombstones without deleted_at count as Epoch, so they never advance the watermark.
            string bm = batch.Max(r => r.DeletedAt ?? Epoch)!;
            if (string.CompareOrdinal(bm, maxSeen) > 0) maxSeen = bm;

            if (batch.Count < BatchLimit) break;
            offset += batch.Count;
        }

        if (maxSeen != wm)
            _cache.SetState(key, maxSeen);
    }
}
