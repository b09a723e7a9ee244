/*
 * Reads issues from an issue tracker's JSON REST API. Callers call Configure with a base address
 * and key first; every request made through Build then targets that base and carries that key.
 * Lookup methods send a GET, return null for the not-found or access-denied statuses they check,
 * and throw through EnsureSuccessStatusCode for other failures. They pull fields out of the JSON
 * with tolerant helpers that return empty strings or zero for missing values. GetIssueDetailAsync
 * first fills three id-to-name caches so journal changes can show names instead of raw ids, and
 * Configure clears those caches. The ping, connection test, current-user and byte-download methods
 * catch errors and return false, 0 or null instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalkRemind_WPF.Services
{
    /// <summary>
    /// Holds one HttpClient plus mutable connection settings and caches, so each instance talks to
    /// whichever server it was last configured for.
    /// </summary>
    public class RedmineApiClient
    {
        /// <summary>
        /// Both the address and the key must be non-blank; only PingAsync and GetCurrentUserIdAsync
        /// check this before sending.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_baseUrl) && !string.IsNullOrWhiteSpace(_apiKey);

        /// <summary>
        /// A single client is reused for every call, and the 15-second timeout applies to each
        /// request, including attachment downloads.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = System.TimeSpan.FromSeconds(15) };
        private string _baseUrl = "";
        private string _apiKey = "";

        /// <summary>
        /// Null means not loaded yet, while an empty dictionary means loading was attempted and
        /// failed; EnsureEnumsAsync tests only the status cache.
        /// </summary>
        private Dictionary<int, string>? _statusCache;
        private Dictionary<int, string>? _priorityCache;
        private Dictionary<int, string>? _trackerCache;

        public void Configure(string baseUrl, string apiKey)
        {
            _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
            _apiKey = (apiKey ?? "").Trim();
            // Cached names belong to the previous server, so they are dropped and reloaded on the
            // next detail request.
            _statusCache = _priorityCache = _trackerCache = null;
        }

        /// <summary>
        /// Browser links use the configured base address, like the API calls.
        /// </summary>
        public string IssueUrl(int id) => $"{_baseUrl}/issues/{id}";

        /// <summary>
        /// pathWithQuery is concatenated to the base as-is, so it must begin with '/' and already
        /// be URL-escaped.
        /// </summary>
        private HttpRequestMessage Build(string pathWithQuery)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + pathWithQuery);
            req.Headers.Add("X-Redmine-API-Key", _apiKey);
            req.Headers.Add("Accept", "application/json");
            return req;
        }

        public async Task<RedmineIssueData?> GetIssueAsync(int id)
        {
            // Asking for children and relations in the same call avoids separate lookups for
            // linked ids.
            using var resp = await _http.SendAsync(Build($"/issues/{id}.json?include=children,relations"));
            // Not-found and unauthorized/forbidden all collapse to null, so callers cannot tell a
            // missing issue from a bad key; any other error status throws on the next check.
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                return null;
            resp.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A body without an "issue" root is treated like a missing issue.
            if (!doc.RootElement.TryGetProperty("issue", out var issue)) return null;

            string title = issue.TryGetProperty("subject", out var s) ? s.GetString() ?? "" : "";
            string status = issue.TryGetProperty("status", out var st) && st.TryGetProperty("name", out var stn) ? stn.GetString() ?? "" : "";
            string project = issue.TryGetProperty("project", out var pr) && pr.TryGetProperty("name", out var prn) ? prn.GetString() ?? "" : "";

            var children = new List<int>();
            // Only ids are kept for children; entries without an id are skipped.
            if (issue.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
                foreach (var c in ch.EnumerateArray())
                    if (c.TryGetProperty("id", out var cid)) children.Add(cid.GetInt32());

            var relations = new List<int>();
            if (issue.TryGetProperty("relations", out var rel) && rel.ValueKind == JsonValueKind.Array)
                foreach (var r in rel.EnumerateArray())
                {
                    // Relations name both ends, so the end that is not this issue is kept: viewing
                    // 10 with issue_id 10 and issue_to_id 25 yields 25, and issue_id 7 with
                    // issue_to_id 10 yields 7.
                    int from = r.TryGetProperty("issue_id", out var fi) ? fi.GetInt32() : 0;
                    int to = r.TryGetProperty("issue_to_id", out var ti) ? ti.GetInt32() : 0;
                    int other = from == id ? to : from;
                    // A missing end reads as 0 and is dropped; duplicates are kept here, unlike in
                    // GetIssueDetailAsync.
                    if (other != 0) relations.Add(other);
                }

            return new RedmineIssueData(id, title, status, project, children, relations);
        }

        public async Task<bool> PingAsync()
        {
            // Without settings no request is sent.
            if (!IsConfigured) return false;
            try
            {
                // Fetching the current user is a cheap request that succeeds only when the key is
                // accepted.
                using var resp = await _http.SendAsync(Build("/users/current.json"));
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks candidate settings without storing them, normalising them the same way Configure
        /// does, so a form can test values before saving.
        /// </summary>
        public async Task<bool> TestConnectionAsync(string baseUrl, string apiKey)
        {
            string b = (baseUrl ?? "").Trim().TrimEnd('/');
            string k = (apiKey ?? "").Trim();
            if (string.IsNullOrEmpty(b) || string.IsNullOrEmpty(k)) return false;
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, b + "/users/current.json");
                req.Headers.Add("X-Redmine-API-Key", k);
                req.Headers.Add("Accept", "application/json");
                using var resp = await _http.SendAsync(req);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<List<RedmineSearchResult>> SearchAsync(string keyword)
        {
            // The keyword is escaped for the query string, and status_id=* asks for issues in any
            // status, open or closed.
            string k = System.Uri.EscapeDataString(keyword.Trim());
            // At most 20 matches come back, the most recently updated first.
            using var resp = await _http.SendAsync(Build($"/issues.json?subject=~{k}&status_id=*&limit=20&sort=updated_on:desc"));
            resp.EnsureSuccessStatusCode();
            var result = new List<RedmineSearchResult>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("issues", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                {
                    // Entries without an id are left out of the results.
                    int id = item.TryGetProperty("id", out var idP) ? idP.GetInt32() : 0;
                    string subject = item.TryGetProperty("subject", out var sP) ? sP.GetString() ?? "" : "";
                    if (id != 0) result.Add(new RedmineSearchResult(id, subject));
                }
            return result;
        }

        public async Task<List<RedmineIssueListItem>> ListIssuesAsync(string keyword)
        {
            string k = (keyword ?? "").Trim();
            string path;
            // The trimmed keyword picks the query: empty lists the 100 latest issues, a whole
            // number such as " 42 " looks up issue 42 by id, and anything else such as "42a"
            // becomes a subject search.
            if (string.IsNullOrEmpty(k))
                path = "/issues.json?status_id=*&limit=100&sort=updated_on:desc";
            else if (int.TryParse(k, out int n))
                path = $"/issues.json?issue_id={n}&status_id=*&limit=100";
            else
                path = "/issues.json?subject=~" + System.Uri.EscapeDataString(k) + "&status_id=*&limit=100&sort=updated_on:desc";

            using var resp = await _http.SendAsync(Build(path));
            resp.EnsureSuccessStatusCode();
            var list = new List<RedmineIssueListItem>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("issues", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                {
                    int id = item.TryGetProperty("id", out var idP) ? idP.GetInt32() : 0;
                    // Entries missing an id are skipped instead of producing a row with id 0.
                    if (id == 0) continue;
                    list.Add(new RedmineIssueListItem(
                        id,
                        GetStr(item, "subject"),
                        GetNested(item, "status"),
                        GetNested(item, "project"),
                        GetNested(item, "tracker"),
                        GetNested(item, "author"),
                        FormatDateShort(GetStr(item, "updated_on"))));
                }
            return list;
        }

        public async Task<List<RedmineLinkedIssue>> GetLinkedIssuesAsync(List<int> ids)
        {
            // Nothing to look up means no request is sent.
            if (ids == null || ids.Count == 0) return new List<RedmineLinkedIssue>();
            var result = new List<RedmineLinkedIssue>();
            // Duplicates are removed and ids are sent in groups of 100 to match limit=100, so 250
            // ids become three requests of 100, 100 and 50. Results follow the server's order, and
            // ids the server does not return are simply absent.
            var distinct = ids.Distinct().ToList();
            foreach (var chunk in distinct.Chunk(100))
            {
                string csv = string.Join(",", chunk);
                using var resp = await _http.SendAsync(Build($"/issues.json?issue_id={csv}&status_id=*&limit=100"));
                resp.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("issues", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var item in arr.EnumerateArray())
                    {
                        int iid = item.TryGetProperty("id", out var idP) ? idP.GetInt32() : 0;
                        if (iid == 0) continue;
                        // A non-numeric or missing done_ratio reads as 0; assignee needs an object
                        // with a numeric id, otherwise 0.
                        int donePct = item.TryGetProperty("done_ratio", out var dp) && dp.ValueKind == JsonValueKind.Number ? dp.GetInt32() : 0;
                        int assignedTo = 0;
                        if (item.TryGetProperty("assigned_to", out var at) && at.ValueKind == JsonValueKind.Object && at.TryGetProperty("id", out var ar) && ar.ValueKind == JsonValueKind.Number)
                            assignedTo = ar.GetInt32();
                        result.Add(new RedmineLinkedIssue(
                            iid,
                            GetStr(item, "subject"),
                            GetNested(item, "status"),
                            donePct,
                            assignedTo));
                    }
            }
            return result;
        }

        public async Task<RedmineIssueDetail?> GetIssueDetailAsync(int id)
        {
            // The enum caches must be filled before journals are parsed, because ResolveAttrValue
            // maps status, priority and tracker ids through them.
            await EnsureEnumsAsync();

            // Journals and attachments are requested too, so one call supplies the whole detail
            // view.
            using var resp = await _http.SendAsync(Build($"/issues/{id}.json?include=children,relations,journals,attachments"));
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden || resp.StatusCode == HttpStatusCode.NotFound)
                return null;
            resp.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("issue", out var issue)) return null;

            var children = new List<RedmineLinkedIssue>();
            if (issue.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
                foreach (var c in ch.EnumerateArray())
                    if (c.TryGetProperty("id", out var cid))
                        children.Add(new RedmineLinkedIssue(cid.GetInt32(), GetStr(c, "subject"), "", 0, 0));

            var relations = new List<int>();
            if (issue.TryGetProperty("relations", out var rel) && rel.ValueKind == JsonValueKind.Array)
                foreach (var r in rel.EnumerateArray())
                {
                    int from = r.TryGetProperty("issue_id", out var fi) ? fi.GetInt32() : 0;
                    int to = r.TryGetProperty("issue_to_id", out var ti) ? ti.GetInt32() : 0;
                    int other = from == id ? to : from;
                    // Unlike GetIssueAsync, repeated related ids are added only once.
                    if (other != 0 && !relations.Contains(other)) relations.Add(other);
                }

            // 0 stands for no parent.
            int parentId = issue.TryGetProperty("parent", out var pro) && pro.TryGetProperty("id", out var pid) ? pid.GetInt32() : 0;

            // The map lets journal entries find an attachment by id; a repeated id overwrites the
            // map entry while the list keeps both.
            var attachMap = new Dictionary<int, RedmineAttachment>();
            var attachments = new List<RedmineAttachment>();
            if (issue.TryGetProperty("attachments", out var attArr) && attArr.ValueKind == JsonValueKind.Array)
                foreach (var a in attArr.EnumerateArray())
                {
                    int aid = a.TryGetProperty("id", out var aidP) ? aidP.GetInt32() : 0;
                    if (aid == 0) continue;
                    var att = new RedmineAttachment(aid, GetStr(a, "filename"), GetStr(a, "content_type"), GetStr(a, "content_url"));
                    attachMap[aid] = att;
                    attachments.Add(att);
                }

            var comments = new List<RedmineJournal>();
            if (issue.TryGetProperty("journals", out var jArr) && jArr.ValueKind == JsonValueKind.Array)
                foreach (var j in jArr.EnumerateArray())
                {
                    string notes = GetStr(j, "notes");
                    var details = ParseJournalDetails(j, attachMap);
                    // Journals with blank notes and no recognised change are dropped, such as an
                    // entry that only changed an attribute GetAttrLabel does not list.
                    if (string.IsNullOrWhiteSpace(notes) && details.Count == 0) continue;
                    comments.Add(new RedmineJournal(
                        GetNested(j, "user"),
                        FormatDate(GetStr(j, "created_on")),
                        notes,
                        details));
                }

            return new RedmineIssueDetail(
                id,
                GetStr(issue, "subject"),
                GetStr(issue, "description"),
                GetNested(issue, "project"),
                GetNested(issue, "tracker"),
                GetNested(issue, "status"),
                GetNested(issue, "priority"),
                GetNested(issue, "author"),
                GetNested(issue, "assigned_to"),
                GetNested(issue, "fixed_version"),
                GetEstimated(issue),
                GetStr(issue, "start_date"),
                GetStr(issue, "due_date"),
                issue.TryGetProperty("done_ratio", out var dr) && dr.ValueKind == JsonValueKind.Number ? dr.GetInt32() : 0,
                FormatDate(GetStr(issue, "created_on")),
                FormatDate(GetStr(issue, "updated_on")),
                children,
                relations,
                parentId,
                comments,
                attachments);
        }

        /// <summary>
        /// Only "attachment" and "attr" details produce rows; other property kinds are ignored.
        /// attachMap must come from the same issue's attachments.
        /// </summary>
        private List<RedmineJournalDetail> ParseJournalDetails(JsonElement j, Dictionary<int, RedmineAttachment> attachMap)
        {
            var details = new List<RedmineJournalDetail>();
            if (!j.TryGetProperty("details", out var darr) || darr.ValueKind != JsonValueKind.Array)
                return details;

            foreach (var d in darr.EnumerateArray())
            {
                string property = GetStr(d, "property");
                string name = GetStr(d, "name");
                string? oldV = d.TryGetProperty("old_value", out var ov) && ov.ValueKind != JsonValueKind.Null ? ov.GetString() : null;
                string? newV = d.TryGetProperty("new_value", out var nv) && nv.ValueKind != JsonValueKind.Null ? nv.GetString() : null;

                if (property == "attachment")
                {
                    // For attachment details the name holds the attachment id; a non-numeric name
                    // leaves aid at 0.
                    int.TryParse(name, out int aid);
                    string? fileName = newV ?? oldV;
                    string? urlValue = null;
                    bool isImg = false;
                    // Current attachment data wins when the id is known. Otherwise the image flag
                    // is guessed from the extension and a download address is built: aid 5 with "a
                    // b.png" gives {base}/attachments/download/5/a%20b.png with IsImage true.
                    if (aid > 0 && attachMap.TryGetValue(aid, out var att))
                    {
                        fileName = att.FileName;
                        urlValue = att.ContentUrl;
                        isImg = att.ContentType.StartsWith("image/", System.StringComparison.OrdinalIgnoreCase);
                    }
                    else if (!string.IsNullOrEmpty(fileName))
                    {
                        string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
                        isImg = ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp" || ext == ".webp";
                        if (aid > 0 && !string.IsNullOrEmpty(_baseUrl))
                            urlValue = $"{_baseUrl}/attachments/download/{aid}/{System.Uri.EscapeDataString(fileName)}";
                    }
                    // Only a new value with no old one counts as an addition; every other
                    // combination is labelled as a deletion.
                    bool isAdd = newV != null && oldV == null;
                    details.Add(new RedmineJournalDetail(
                        isAdd ? "첨부 파일 추가" : "첨부 파일 삭제",
                        null,
                        fileName,
                        IsAttachment: true,
                        AttachmentName: fileName,
                        AttachmentUrl: urlValue,
                        IsImage: isImg));
                }
                else if (property == "attr")
                {
                    // Attributes without a label are not shown at all.
                    string? label = GetAttrLabel(name);
                    if (label == null) continue;
                    string oldDisplay = ResolveAttrValue(name, oldV);
                    string newDisplay = ResolveAttrValue(name, newV);
                    // Empty display values become null so the row can show an absent old or new
                    // value.
                    details.Add(new RedmineJournalDetail(label, oldDisplay.Length > 0 ? oldDisplay : null, newDisplay.Length > 0 ? newDisplay : null, false, null, null, false));
                }
            }
            return details;
        }

        private async Task EnsureEnumsAsync()
        {
            // A non-null status cache means loading already ran, even if it partly failed.
            if (_statusCache != null) return;
            try
            {
                _statusCache = await FetchEnumDictAsync("/issue_statuses.json", "issue_statuses");
                _priorityCache = await FetchEnumDictAsync("/enumerations/issue_priorities.json", "issue_priorities");
                _trackerCache = await FetchEnumDictAsync("/trackers.json", "trackers");
            }
            catch
            {
                _statusCache ??= new Dictionary<int, string>();
                _priorityCache ??= new Dictionary<int, string>();
                _trackerCache ??= new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Builds an id-to-name map from the array under rootKey; items lacking id or name are
        /// skipped, and a repeated id keeps the last name.
        /// </summary>
        private async Task<Dictionary<int, string>> FetchEnumDictAsync(string path, string rootKey)
        {
            using var resp = await _http.SendAsync(Build(path));
            resp.EnsureSuccessStatusCode();
            var result = new Dictionary<int, string>();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty(rootKey, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                    if (item.TryGetProperty("id", out var idP) && item.TryGetProperty("name", out var nP))
                        result[idP.GetInt32()] = nP.GetString() ?? "";
            return result;
        }

        private string ResolveAttrValue(string name, string? rawValue)
        {
            // Null or empty values display as empty, which the caller turns into null.
            if (rawValue == null || rawValue == "") return "";
            // Known ids display as names, for example "3" with {3:"New"} gives "New"; unknown ids,
            // non-numeric values or empty caches fall back to the raw value.
            if (name == "status_id" && int.TryParse(rawValue, out int sid)) return _statusCache?.GetValueOrDefault(sid) ?? rawValue;
            if (name == "priority_id" && int.TryParse(rawValue, out int pid)) return _priorityCache?.GetValueOrDefault(pid) ?? rawValue;
            if (name == "tracker_id" && int.TryParse(rawValue, out int tid)) return _trackerCache?.GetValueOrDefault(tid) ?? rawValue;
            // A done_ratio of "50" displays as "50%".
            if (name == "done_ratio") return rawValue + "%";
            // Only "1" counts as private; any other value gets the public label.
            if (name == "is_private") return rawValue == "1" ? "비공개" : "공개";
            return rawValue;
        }

        /// <summary>
        /// Maps attribute names to display labels; null means the change is not shown.
        /// </summary>
        private static string? GetAttrLabel(string name) => name switch
        {
            "status_id" => "상태",
            "assigned_to_id" => "담당자",
            "done_ratio" => "진행률",
            "due_date" => "완료기한",
            "start_date" => "시작일",
            "subject" => "제목",
            "tracker_id" => "추적대상",
            "priority_id" => "우선순위",
            "fixed_version_id" => "목표버전",
            "estimated_hours" => "예상시간",
            "description" => "설명",
            _ => null
        };

        /// <summary>
        /// Returns 0 when unconfigured, on any error status or exception, or when the body lacks a
        /// numeric user id.
        /// </summary>
        public async Task<int> GetCurrentUserIdAsync()
        {
            if (!IsConfigured) return 0;
            try
            {
                using var resp = await _http.SendAsync(Build("/users/current.json"));
                if (!resp.IsSuccessStatusCode) return 0;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (!doc.RootElement.TryGetProperty("user", out var u)) return 0;
                return u.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The URL is used as given rather than joined to the base address, and the stored key
        /// header is still added. Any exception or error status yields null.
        /// </summary>
        public async Task<byte[]?> FetchBytesAsync(string absoluteUrl)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, absoluteUrl);
                req.Headers.Add("X-Redmine-API-Key", _apiKey);
                using var resp = await _http.SendAsync(req);
                return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only JSON strings are read; numbers, nulls, objects and missing properties all give "".
        /// </summary>
        private static string GetStr(JsonElement e, string prop) =>
            e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        /// <summary>
        /// Reads the name of a nested object, so {"status":{"id":1,"name":"New"}} gives "New"; a
        /// missing or non-object value gives "".
        /// </summary>
        private static string GetNested(JsonElement e, string prop) =>
            e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Object && v.TryGetProperty("name", out var n)
                ? n.GetString() ?? "" : "";

        private static string GetEstimated(JsonElement e)
        {
            if (!e.TryGetProperty("estimated_hours", out var v) || v.ValueKind != JsonValueKind.Number) return "";
            // The 0.## format drops trailing zeros, so 3 shows as "3", 2.5 as "2.5" and 1.234 as
            // "1.23", using the current culture's separator.
            return $"{v.GetDouble():0.##} 시간";
        }

        private static string FormatDate(string iso)
        {
            // Unparseable input, including "", is returned unchanged; parsed values are shown in
            // local time to the minute.
            if (!System.DateTime.TryParse(iso, out var dt)) return iso;
            return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        private static string FormatDateShort(string iso)
        {
            // Same parsing as FormatDate, but only the date is kept.
            if (!System.DateTime.TryParse(iso, out var dt)) return iso;
            return dt.ToLocalTime().ToString("yyyy-MM-dd");
        }
    }
}
