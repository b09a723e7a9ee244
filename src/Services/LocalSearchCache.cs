/*
 * Keeps a local SQLite copy of memo rows, with content still encrypted, plus a key/value table for
 * sync state. The constructor opens one connection and creates the tables and the per-user index
 * if they are missing. Every later read or write holds _lock around that connection, and writes go
 * through Batch, so each call runs as one transaction. Upsert, Delete and SetChecked apply
 * changes, GetState and SetState keep the state values, and All returns one user's rows.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace TalkRemind_WPF.Services;

/// <summary>One memo row as mirrored locally; Content stays encrypted.</summary>
public sealed record CachedMemo(
    string Id, string UserId, string ThreadRoomId, string Content, string CreatedAt, string UpdatedAt,
    bool HasAttachment, string? TagIds, bool Checked);

/// <summary>
/// 로컬 검색 캐시 — memo_messages의 사본과 동기화 워터마크를 SQLite 파일
/// (AppData\Tellator\search_cache.db)에 둔다. 한 연결을 잠금으로 나눠 쓴다.
/// </summary>
public sealed class LocalSearchCache
{
    /// <summary>
    /// One connection is shared by all methods, and a SQLite connection cannot run commands from
    /// several threads at once; this is why every access takes the lock.
    /// </summary>
    private readonly SqliteConnection _db;
    private readonly object _lock = new();

    public LocalSearchCache(string? path = null)
    {
        // With no path given, the file goes under the roaming application data folder; the folder
        // is created first because SQLite does not create directories.
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "search_cache.db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _db.Open();
        // The schema statements are idempotent, so opening an existing file keeps its data.
        Exec("""
            create table if not exists memos (
              id text primary key, user_id text not null, thread_room_id text not null, content text not null,
              created_at text not null, updated_at text not null, has_attachment integer not null,
              tag_ids text, checked integer not null);
            create index if not exists memos_user on memos (user_id);
            create table if not exists state (key text primary key, value text not null);
            """);
    }

    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Runs one statement per item in a single transaction.</summary>
    private void Batch<T>(IEnumerable<T> items, string sql, Action<SqliteParameterCollection, T> bind)
    {
        // The lock covers the whole transaction. If bind or a statement throws, Commit is never
        // reached, and disposing the transaction rolls back every row of the call. An empty
        // sequence commits an empty transaction.
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();
            foreach (var item in items)
            {
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                bind(cmd.Parameters, item);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Inserting an existing id overwrites every column, so the latest copy wins. Null strings
    /// become "" to satisfy the not-null columns, while a null TagIds is stored as SQL NULL.
    /// </summary>
    public void Upsert(IEnumerable<CachedMemo> rows) => Batch(rows, """
        insert into memos (id, user_id, thread_room_id, content, created_at, updated_at, has_attachment, tag_ids, checked)
        values ($id, $user, $room, $content, $created, $updated, $att, $tags, $checked)
        on conflict (id) do update set user_id = excluded.user_id, thread_room_id = excluded.thread_room_id,
          content = excluded.content, created_at = excluded.created_at, updated_at = excluded.updated_at,
          has_attachment = excluded.has_attachment, tag_ids = excluded.tag_ids, checked = excluded.checked
        """, (p, r) =>
    {
        p.AddWithValue("$id", r.Id);
        p.AddWithValue("$user", r.UserId ?? "");
        p.AddWithValue("$room", r.ThreadRoomId ?? "");
        p.AddWithValue("$content", r.Content ?? "");
        p.AddWithValue("$created", r.CreatedAt ?? "");
        p.AddWithValue("$updated", r.UpdatedAt ?? "");
        // The booleans go into integer columns and are read back with GetBoolean in All.
        p.AddWithValue("$att", r.HasAttachment);
        p.AddWithValue("$tags", (object?)r.TagIds ?? DBNull.Value);
        p.AddWithValue("$checked", r.Checked);
    });

    /// <summary>
    /// Ids that are not present are ignored; each id runs its own delete inside the one
    /// transaction.
    /// </summary>
    public void Delete(IEnumerable<string> ids) =>
        Batch(ids, "delete from memos where id = $id", (p, id) => p.AddWithValue("$id", id));

    /// <summary>
    /// Only the checked flag changes, and every listed id gets the same value.
    /// </summary>
    public void SetChecked(IEnumerable<string> ids, bool isChecked) =>
        Batch(ids, "update memos set checked = $checked where id = $id", (p, id) =>
        {
            p.AddWithValue("$id", id);
            p.AddWithValue("$checked", isChecked);
        });

    public string? GetState(string key)
    {
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "select value from state where key = $key";
            cmd.Parameters.AddWithValue("$key", key);
            // A missing key gives null, because ExecuteScalar returns null when no row matches.
            return cmd.ExecuteScalar() as string;
        }
    }

    /// <summary>
    /// A one-element array routes this through Batch, so it shares the lock and transaction path;
    /// an existing key is overwritten.
    /// </summary>
    public void SetState(string key, string value) =>
        Batch(new[] { (key, value) }, "insert into state (key, value) values ($key, $value) on conflict (key) do update set value = excluded.value",
            (p, kv) =>
            {
                p.AddWithValue("$key", kv.key);
                p.AddWithValue("$value", kv.value);
            });

    /// <summary>Every cached memo of the user.</summary>
    public IReadOnlyList<CachedMemo> All(string userId)
    {
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
                select id, user_id, thread_room_id, content, created_at, updated_at, has_attachment, tag_ids, checked
                from memos where user_id = $user
                """;
            // The user_id filter is served by the memos_user index.
            cmd.Parameters.AddWithValue("$user", userId);
            using var r = cmd.ExecuteReader();
            var list = new List<CachedMemo>();
            // Columns are read by position, so their order must match the select list; a NULL
            // tag_ids maps to null.
            while (r.Read())
                list.Add(new CachedMemo(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                    r.GetString(5), r.GetBoolean(6), r.IsDBNull(7) ? null : r.GetString(7), r.GetBoolean(8)));
            return list;
        }
    }
}
