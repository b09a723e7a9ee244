using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using Postgrest.Attributes;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;

namespace TalkRemind_WPF.Services
{
    public class SupabaseService
    {
        private Supabase.Client _client;
        private string _userId;
        private string _url = "";
        private string _anonKey = "";
        private string _profileName = "";
        private Supabase.Realtime.Interfaces.IRealtimeChannel _memoChannel;
        private string _pinKey;
        private string _inviteCode;
        private bool _isTester;
        private string _testerKey;
        private bool _isAdmin;
        private Supabase.Realtime.Interfaces.IRealtimeChannel _devRequestChannel;
        private Func<Task> _resubMemo;     // registered in SubscribeMemoChangesAsync
        private Func<Task> _resubTimer;    // registered in SubscribeTimerStateChangesAsync
        private Func<Task> _resubDevReq;   // registered in SubscribeDevRequestChangesAsync
        private Func<Task> _resubEvent;    // registered in SubscribeEventChangesAsync
        private LocalSearchCache _searchCache;   // local mirror of memo_messages
        /// <summary>
        /// Used as the name of the project, folder and room created by `EnsureStorageRoomAsync`.
        /// </summary>
        private const string StorageMarker = "__tellator_storage__";
        private Supabase.Realtime.Interfaces.IRealtimeChannel _eventChannel;
        private Supabase.Realtime.Interfaces.IRealtimeChannel _timerChannel;
        // ── 그룹 캐시 ───────────────────────────────────────────
        // LoadEventsAsync가 매 실행마다 group_members를 한 번 더 조회하지 않도록
        // 내 그룹 ID 목록을 잠깐 기억해 둔다.
        private List<string> _myGroupIds;
        /// <summary>
        /// The time of the last successful group fetch. It only matters while `_myGroupIds` is
        /// non-null.
        /// </summary>
        private DateTime _myGroupIdsAt;

        public async Task InitializeAsync(string url, string anonKey)
        {
            _url = url;
            _anonKey = anonKey;
            _client = new Supabase.Client(url, anonKey, new Supabase.SupabaseOptions
            {
                AutoConnectRealtime = true,
                SessionHandler = new SupabaseSessionHandler(),
            });
            await _client.InitializeAsync();
            // Registered after `InitializeAsync`, so the connectivity banner and resubscription
            // follow every later socket state change.
            _client.Realtime?.AddStateChangedHandler(OnRealtimeStateChanged);

            var session = _client.Auth.CurrentSession;
            // A session restored by the session handler counts as logged in without `LoginAsync`,
            // but the profile fields are not loaded here.
            _userId = session?.User?.Id;
        }

        // Realtime ↔ the shared connectivity banner. A reconnected socket has lost its channel
        // subscriptions, so resubscribe once it is open again.
        private void OnRealtimeStateChanged(Supabase.Realtime.Interfaces.IRealtimeClient<Supabase.Realtime.RealtimeSocket, Supabase.Realtime.RealtimeChannel> sender, Supabase.Realtime.Constants.SocketState state)
        {
            switch (state)
            {
                case Supabase.Realtime.Constants.SocketState.Open:
                    ConnectivityService.Instance.SetFromSocket(true);
                    // Fire-and-forget from the socket callback. Every exception is caught inside
                    // `ResubscribeAllAsync`, so none escapes unobserved. This also runs on the
                    // first Open after `InitializeAsync`.
                    _ = ResubscribeAllAsync();
                    break;
                case Supabase.Realtime.Constants.SocketState.Reconnect:
                case Supabase.Realtime.Constants.SocketState.Error:
                    // Reconnect and Error both mark the banner offline. Only Open marks it online
                    // again, and only Open rebuilds channels.
                    ConnectivityService.Instance.SetFromSocket(false);
                    break;
            }
        }

        private async Task ResubscribeAllAsync()
        {
            // Each delegate is read once up front. Each one calls its own Subscribe method, which
            // unsubscribes first and then reassigns its own field while running.
            var memo = _resubMemo;
            var timer = _resubTimer;
            var devReq = _resubDevReq;
            var evt = _resubEvent;
            // Each resubscribe is isolated, so one channel failing does not prevent the others
            // from being rebuilt. Errors are dropped here because the caller does not await.
            if (memo != null) { try { await memo(); } catch { } }
            if (timer != null) { try { await timer(); } catch { } }
            if (devReq != null) { try { await devReq(); } catch { } }
            if (evt != null) { try { await evt(); } catch { } }
        }

        /// <summary>
        /// Keyed on the cached id, not the live session. `HasActiveSession` checks the session
        /// itself.
        /// </summary>
        public bool IsLoggedIn => _userId != null;
        public string UserId => _userId;
        public string UserEmail => _client?.Auth.CurrentUser?.Email;

        // Admin-only accounts whose uploads aren't charged against the
        // per-user limit (ID "uploadadmin", i.e. the address "uploadadmin@tellator.local").
        public bool IsUploadLimitExempt
        {
            get
            {
                // The whole address is compared, ignoring case: "UploadAdmin@tellator.local" matches,
                // while the same local part on another domain and no email both return false.
                return string.Equals(UserEmail, "uploadadmin@tellator.local", StringComparison.OrdinalIgnoreCase);
            }
        }

        public Supabase.Client GetClient() => _client;

        public string AccessToken => _client?.Auth.CurrentSession?.AccessToken;

        public async Task LoadProfileAsync(bool throwOnError = false)
        {
            if (_userId == null) return;
            try
            {
                var profile = await _client.From<ProfileRow>()
                    .Filter("id", Postgrest.Constants.Operator.Equals, _userId)
                    .Single();
                // The same six fields are assigned here and in the retry below. A null profile
                // resets the booleans to false and the name to "".
                _pinKey = profile?.PinKey;
                _inviteCode = profile?.InviteCode;
                _isTester = profile?.IsTester ?? false;
                _testerKey = profile?.TesterKey;
                _isAdmin = profile?.IsAdmin ?? false;
                _profileName = profile?.Name ?? "";
            }
            catch
            {
                // Any failure of the first read leads to one retry: write the profile row from
                // in-memory state, then read it again.
                try
                {
                    await EnsureProfileExistsAsync();
                    var profile = await _client.From<ProfileRow>()
                        .Filter("id", Postgrest.Constants.Operator.Equals, _userId)
                        .Single();
                    _pinKey = profile?.PinKey;
                    _inviteCode = profile?.InviteCode;
                    _isTester = profile?.IsTester ?? false;
                    _testerKey = profile?.TesterKey;
                    _isAdmin = profile?.IsAdmin ?? false;
                    _profileName = profile?.Name ?? "";
                }
                catch
                {
                    // With throwOnError false, a second failure is swallowed, and the fields keep
                    // whatever they held before the call. Right after login or signup those are
                    // the reset defaults.
                    if (throwOnError)
                        throw;
                }
            }
        }

        public bool HasPin()
        {
            return !string.IsNullOrEmpty(_pinKey);
        }

        public string GetPinKey()
        {
            return _pinKey;
        }

        public string GetInviteCode()
        {
            return _inviteCode;
        }

        public bool IsTester => _isTester;
        public string GetTesterKey() => _testerKey;
        public bool IsAdmin => _isAdmin;

        /// <summary>
        /// Upserts the profile row from the currently loaded profile state; the name is derived
        /// from the signed-in email when it isn't known yet.
        /// </summary>
        public async Task EnsureProfileExistsAsync()
        {
            if (_userId == null || _client == null) return;
            // Upserts every profile column from the in-memory fields. Whatever they hold at call
            // time replaces the stored values, including null PIN, invite code and tester key.
            await _client.From<ProfileRow>()
                .Upsert(new ProfileRow
                {
                    Id = _userId,
                    Name = DeriveProfileName(),
                    PinKey = _pinKey,
                    InviteCode = _inviteCode,
                    IsTester = _isTester,
                    TesterKey = _testerKey,
                    IsAdmin = _isAdmin
                });
        }

        public async Task SaveInviteCodeAsync(string code)
        {
            if (_userId == null) return;
            // Makes sure the row exists before the PATCH below. A PATCH filtered on `id=eq.`
            // changes nothing when no row matches.
            await EnsureProfileExistsAsync();
            // With no session, the anon key doubles as the bearer token, so the request goes out
            // unauthenticated as a user.
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var content = new System.Net.Http.StringContent(
                JsonSerializer.Serialize(new { invite_code = code.Trim() }),
                Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/profiles?id=eq.{_userId}", content);
            resp.EnsureSuccessStatusCode();
        }

        public async Task SavePinKeyAsync(string encrypted)
        {
            await EnsureProfileExistsAsync();
            await _client.From<ProfileRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, _userId)
                .Set(x => x.PinKey, encrypted)
                .Update();
            // The cached key changes only after the update returns. A failed update throws first
            // and leaves the old value.
            _pinKey = encrypted;
        }

        public async Task ClearPinKeyAsync()
        {
            await PatchRestAsync($"profiles?id=eq.{_userId}", "{\"pin_key\":null}");
            // Cleared locally only after `EnsureSuccessStatusCode` passes, so `HasPin` keeps
            // reflecting the server on failure.
            _pinKey = null;
        }

        /// <summary>
        /// Sends the JSON as a raw PATCH to the REST path, so a column can be written as an
        /// explicit null, which the generated update builder would not send.
        /// </summary>
        private async Task PatchRestAsync(string pathAndQuery, string json)
        {
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/{pathAndQuery}", content);
            resp.EnsureSuccessStatusCode();
        }

        public async Task<Supabase.Gotrue.Session> LoginAsync(string email, string password)
        {
            // Profile flags from a previous account are dropped before sign-in. If the sign-in
            // throws, no PIN, admin or tester state is left over.
            ResetProfileState();
            var session = await _client.Auth.SignIn(email, password);
            _userId = session?.User?.Id;
            return session;
        }

        /// <summary>
        /// 관리자 체크 등 고위험 작업 전 비밀번호 재확인용. 현재 계정의
        /// 이메일/비밀번호가 맞는지 확인함.
        /// </summary>
        public async Task<bool> VerifyPasswordAsync(string password)
        {
            var email = UserEmail;
            if (string.IsNullOrEmpty(email)) return false;
            try
            {
                // Re-authenticates the current email with the given password. A wrong password
                // throws inside `SignIn` and comes back as false. A successful check goes through
                // a full sign-in.
                var session = await _client.Auth.SignIn(email, password);
                return session != null;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> ValidateInviteCodeAsync(string code)
        {
            var resp = await _client.From<InviteCodeRow>()
                .Filter("code", Postgrest.Constants.Operator.Equals, code.Trim())
                .Filter("is_active", Postgrest.Constants.Operator.Equals, "true")
                .Get();
            return resp.Models.Count > 0;
        }

        public async Task<bool> ValidateTesterKeyAsync(string code)
        {
            var resp = await _client.From<TesterKeyRow>()
                .Filter("code", Postgrest.Constants.Operator.Equals, code.Trim())
                .Filter("is_active", Postgrest.Constants.Operator.Equals, "true")
                .Get();
            return resp.Models.Count > 0;
        }

        public async Task RegisterTesterAsync(string code)
        {
            if (_userId == null) return;
            await EnsureProfileExistsAsync();
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var content = new System.Net.Http.StringContent(
                JsonSerializer.Serialize(new { is_tester = true, tester_key = code.Trim() }),
                Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/profiles?id=eq.{_userId}", content);
            resp.EnsureSuccessStatusCode();
            // The local state changes only after the PATCH succeeds, and the stored key is the
            // trimmed code that was sent.
            _isTester = true;
            _testerKey = code.Trim();
        }

        public async Task UnregisterTesterAsync()
        {
            if (_userId == null) return;
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var content = new System.Net.Http.StringContent(
                "{\"is_tester\":false,\"tester_key\":null}",
                Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/profiles?id=eq.{_userId}", content);
            resp.EnsureSuccessStatusCode();
            _isTester = false;
            _testerKey = null;
        }

        public async Task<Supabase.Gotrue.Session> SignupAsync(string email, string password)
        {
            ResetProfileState();
            var session = await _client.Auth.SignUp(email, password);
            _userId = session?.User?.Id;
            return session;
        }

        // ── Admin ──────────────────────────────────────────────────────
        public async Task<List<ProfileRow>> GetAllProfilesAsync()
        {
            // No user filter: this returns every profile row the current session is allowed to
            // read, sorted by name.
            var resp = await _client.From<ProfileRow>().Order("name", Postgrest.Constants.Ordering.Ascending).Get();
            return resp.Models;
        }

        public async Task LogoutAsync() {
            // Channels are dropped and their resubscribe delegates nulled before sign-out, so a
            // later socket Open does not re-create channels for the old account.
            await UnsubscribeMemoChangesAsync();
            await UnsubscribeTimerStateChangesAsync();
            await UnsubscribeDevRequestChangesAsync();
            await UnsubscribeEventChangesAsync();
            await _client.Auth.SignOut();
            _userId = null;
            // The cached group ids belong to the signed-out user. Clearing them stops the next
            // account from reusing them for up to 60 seconds.
            InvalidateGroupCache();
            ResetProfileState();
        }

        public bool HasActiveSession() => _client?.Auth.CurrentSession != null;

        public async Task<List<Project>> LoadProjectsAsync()
        {
            var response = await _client.From<ProjectRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models.Select(MapProject).ToList();
        }

        public async Task<Project> AddProjectAsync(string name)
        {
            var row = new ProjectRow { Name = name, UserId = _userId };
            var response = await _client.From<ProjectRow>().Insert(row);
            return MapProject(response.Models[0]);
        }

        public async Task RenameProjectAsync(string id, string name) =>
            await _client.From<ProjectRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Name, name)
                .Update();

        public async Task ChangeProjectIconAsync(string id, string icon) =>
            await _client.From<ProjectRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Icon, icon)
                .Update();

        public async Task ChangeProjectColorAsync(string id, string color) =>
            await _client.From<ProjectRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Color, color)
                .Update();

        /// <summary>
        /// Soft delete only. Folders and rooms under the project keep their own deleted_at.
        /// </summary>
        public async Task DeleteProjectAsync(string id) =>
            await _client.From<ProjectRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.DeletedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        public async Task SetProjectArchivedAsync(string id, bool archived)
        {
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // A blank archived_at is sent as an explicit JSON null. The stamp is UTC round-trip
            // text, and `{{`/`}}` escape the literal braces in the interpolated string.
            var content = new System.Net.Http.StringContent(
                archived ? $"{{\"archived_at\":\"{DateTime.UtcNow:o}\"}}" : "{\"archived_at\":null}",
                Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/projects?id=eq.{id}", content);
            resp.EnsureSuccessStatusCode();
        }

        public async Task SetProjectLockedAsync(string id, bool locked)
        {
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Same null-or-UTC-stamp pattern as archiving, applied to locked_at.
            var content = new System.Net.Http.StringContent(
                locked ? $"{{\"locked_at\":\"{DateTime.UtcNow:o}\"}}" : "{\"locked_at\":null}",
                Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/projects?id=eq.{id}", content);
            resp.EnsureSuccessStatusCode();
        }

        public async Task<List<Folder>> LoadFoldersAsync()
        {
            var response = await _client.From<FolderRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models.Select(MapFolder).ToList();
        }

        public async Task<Folder> AddFolderAsync(string projectId, string name)
        {
            var row = new FolderRow { Name = name, UserId = _userId, ProjectId = projectId };
            var response = await _client.From<FolderRow>().Insert(row);
            return MapFolder(response.Models[0]);
        }

        public async Task RenameFolderAsync(string id, string name) =>
            await _client.From<FolderRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Name, name)
                .Update();

        public async Task ChangeFolderIconAsync(string id, string? icon)
        {
            // Must explicitly send null to clear — the generated update skips null fields otherwise.
            if (icon == null)
            {
                var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
                using var http = new System.Net.Http.HttpClient();
                http.DefaultRequestHeaders.Add("apikey", _anonKey);
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var content = new System.Net.Http.StringContent(
                    "{\"icon\":null}",
                    Encoding.UTF8, "application/json");
                var resp = await http.PatchAsync($"{_url}/rest/v1/folders?id=eq.{id}", content);
                resp.EnsureSuccessStatusCode();
                return;
            }
            // Unlike the colour setter, an empty string is stored as "". Only null clears the
            // icon.
            await _client.From<FolderRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Icon, icon)
                .Update();
        }

        public async Task ChangeFolderColorAsync(string id, string? color)
        {
            // Empty and null colours both clear the column.
            var effective = string.IsNullOrEmpty(color) ? null : color;
            if (effective == null)
            {
                var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
                using var http = new System.Net.Http.HttpClient();
                http.DefaultRequestHeaders.Add("apikey", _anonKey);
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var content = new System.Net.Http.StringContent(
                    "{\"color\":null}",
                    Encoding.UTF8, "application/json");
                var resp = await http.PatchAsync($"{_url}/rest/v1/folders?id=eq.{id}", content);
                resp.EnsureSuccessStatusCode();
                return;
            }
            await _client.From<FolderRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Color, effective)
                .Update();
        }

        public async Task DeleteFolderAsync(string id) =>
            await _client.From<FolderRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.DeletedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        public async Task<List<ThreadRoom>> LoadThreadRoomsAsync()
        {
            // The quick-notes room is excluded here and reached only through
            // `GetOrCreateQuickNotesRoomAsync`.
            var response = await _client.From<ThreadRoomRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Filter("is_quick_notes", Postgrest.Constants.Operator.Equals, "false")
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models.Select(MapThreadRoom).ToList();
        }

        public async Task<ThreadRoom> GetOrCreateQuickNotesRoomAsync()
        {
            // Limit(1) picks one quick-notes room even if several exist. A new one is inserted
            // only when none is found.
            var existing = await _client.From<ThreadRoomRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Filter("is_quick_notes", Postgrest.Constants.Operator.Equals, "true")
                .Limit(1)
                .Get();
            if (existing.Models.Count > 0)
                return MapThreadRoom(existing.Models[0]);
            var row = new ThreadRoomRow { Title = "빠른 채팅 기록", UserId = _userId, IsQuickNotes = true };
            var response = await _client.From<ThreadRoomRow>().Insert(row);
            return MapThreadRoom(response.Models[0]);
        }

        public async Task<bool> HasQuickNotesMessagesAsync()
        {
            var rooms = await _client.From<ThreadRoomRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Filter("is_quick_notes", Postgrest.Constants.Operator.Equals, "true")
                .Limit(1)
                .Get();
            if (rooms.Models.Count == 0) return false;
            // Any message counts, checked or not, including "--" rows.
            var msgs = await _client.From<MemoMessageRow>()
                .Filter("thread_room_id", Postgrest.Constants.Operator.Equals, rooms.Models[0].Id)
                .Limit(1)
                .Get();
            return msgs.Models.Count > 0;
        }

        public async Task<ThreadRoom> AddThreadRoomAsync(string projectId, string folderId, string title)
        {
            var row = new ThreadRoomRow
            {
                Title = title,
                UserId = _userId,
                ProjectId = projectId,
                FolderId = folderId,
            };
            var response = await _client.From<ThreadRoomRow>().Insert(row);
            return MapThreadRoom(response.Models[0]);
        }

        public async Task RenameThreadRoomAsync(string id, string title) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Title, title)
                .Update();

        public async Task DeleteThreadRoomAsync(string id) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.DeletedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        public async Task SetThreadRoomPinnedAsync(string id, bool pinned) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Pinned, pinned)
                .Update();

        public async Task SetThreadRoomFavoriteAsync(string id, bool favorite) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Favorite, favorite)
                .Update();

        public async Task TouchThreadRoomAsync(string id) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.UpdatedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        public async Task<Dictionary<string, int>> LoadUncheckedCountsAsync()
        {
            // Only thread_room_id is fetched. Every other field on the returned models is left at
            // its default.
            var response = await _client.From<MemoMessageRow>()
                .Select("thread_room_id")
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("checked", Postgrest.Constants.Operator.Equals, "false")
                .Not("content", Postgrest.Constants.Operator.Equals, "--")
                .Get();
            // Rooms with no unchecked rows, other than "--" rows, are absent from the dictionary
            // rather than mapped to 0.
            return response.Models
                .GroupBy(m => m.ThreadRoomId)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        public async Task<Dictionary<string, int>> LoadUncheckedTagCountsAsync()
        {
            var response = await _client.From<MemoMessageRow>()
                .Select("tag_id,tag_ids")
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("checked", Postgrest.Constants.Operator.Equals, "false")
                .Not("content", Postgrest.Constants.Operator.Equals, "--")
                .Get();
            var counts = new Dictionary<string, int>();
            foreach (var m in response.Models)
            {
                // 다중 태그가 있으면 그 전체, 없으면 기존 단일 tag_id를 본다(마이그레이션 전 행 호환).
                IEnumerable<string> ids;
                // tag_ids wins over tag_id when it has any non-blank text. " a, b,,c " splits to
                // a, b, c. A memo with tags a and b adds one to each, and "a,a" adds two to a.
                if (!string.IsNullOrWhiteSpace(m.TagIds))
                    ids = m.TagIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                else if (!string.IsNullOrWhiteSpace(m.TagId))
                    ids = new[] { m.TagId };
                else
                    continue;
                // `GetValueOrDefault` starts an unseen tag at 0, so the first hit stores 1.
                foreach (var tagId in ids)
                    counts[tagId] = counts.GetValueOrDefault(tagId) + 1;
            }
            return counts;
        }

        public async Task<List<MemoMessageRow>> LoadMemoRowsAsync(string threadRoomId)
        {
            var res = await _client.From<MemoMessageRow>()
                .Filter("thread_room_id", Postgrest.Constants.Operator.Equals, threadRoomId)
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();

            // Rows without created_at are stamped once with the current time so they sort and
            // display consistently from now on.
            var untimestamped = res.Models.Where(m => string.IsNullOrEmpty(m.CreatedAt)).ToList();
            // Every row stamped in one call gets the same value, so those rows tie on created_at
            // afterwards.
            if (untimestamped.Count > 0)
            {
                var stamp = DateTime.UtcNow.ToString("o");
                foreach (var row in untimestamped)
                {
                    try
                    {
                        await _client.From<MemoMessageRow>()
                            .Filter("id", Postgrest.Constants.Operator.Equals, row.Id)
                            .Set(x => x.CreatedAt, stamp)
                            .Update();
                        // The in-memory row is updated only after the server accepts the stamp. A
                        // failed stamp is dropped and retried on the next load, because the row is
                        // still blank.
                        row.CreatedAt = stamp;
                    }
                    catch { }
                }
            }
            return res.Models;
        }

        public async Task<List<MemoMessageRow>> LoadMemoRowsPagedAsync(string threadRoomId, string? beforeCreatedAt, int limit)
        {
            var q = _client.From<MemoMessageRow>()
                .Filter("thread_room_id", Postgrest.Constants.Operator.Equals, threadRoomId);
            // The bound is strict, and every row sharing the beforeCreatedAt timestamp is appended
            // below, so rows already shown come back again and have to be deduplicated by id.
            // Null created_at never satisfies the comparison, so such rows appear only on the
            // first, unbounded page.
            if (!string.IsNullOrEmpty(beforeCreatedAt))
                q = q.Filter("created_at", Postgrest.Constants.Operator.LessThan, beforeCreatedAt);
            var res = await q
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get();
            // Descending plus Limit takes the newest `limit` rows before the cursor. The
            // reverse restores oldest-first within the page.
            var all = res.Models;
            all.Reverse(); // back to ascending (oldest first) within the page
            if (!string.IsNullOrEmpty(beforeCreatedAt))
            {
                var ties = await _client.From<MemoMessageRow>()
                    .Filter("thread_room_id", Postgrest.Constants.Operator.Equals, threadRoomId)
                    .Filter("created_at", Postgrest.Constants.Operator.Equals, beforeCreatedAt)
                    .Get();
                all.AddRange(ties.Models);
            }
            var untimestamped = all.Where(m => string.IsNullOrEmpty(m.CreatedAt)).ToList();
            if (untimestamped.Count > 0)
            {
                var stamp = DateTime.UtcNow.ToString("o");
                foreach (var row in untimestamped)
                {
                    try
                    {
                        await _client.From<MemoMessageRow>()
                            .Filter("id", Postgrest.Constants.Operator.Equals, row.Id)
                            .Set(x => x.CreatedAt, stamp)
                            .Update();
                        row.CreatedAt = stamp;
                    }
                    catch { }
                }
            }
            return all;
        }

        public async Task<List<MemoMessageRow>> LoadMemoRowsForRoomsAsync(List<string> roomIds)
        {
            // An empty id list returns at once, without an `In` query.
            if (roomIds.Count == 0) return new List<MemoMessageRow>();
            // Only the listed columns are selected. Every other field of the returned rows stays
            // at its default.
            var res = await _client.From<MemoMessageRow>()
                .Select("id,thread_room_id,content,checked,sort_order,created_at,has_attachment,tag_id,tag_ids")
                .Filter("thread_room_id", Postgrest.Constants.Operator.In, roomIds.Cast<object>().ToList())
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return res.Models;
        }

        public async Task<List<MemoMessageRow>> SearchMessagesAsync(string keyword, int limit = 20)
        {
            if (_userId == null) return new List<MemoMessageRow>();
            // The keyword goes into a LIKE pattern unescaped, so '%' and '_' inside it act as
            // wildcards. LIKE matching is case-sensitive.
            var resp = await _client.From<MemoMessageRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("content", Postgrest.Constants.Operator.Like, $"%{keyword}%")
                .Limit(limit)
                .Get();
            return resp.Models;
        }

        public async Task<List<MemoMessageRow>> LoadMemosUpdatedSinceAsync(string watermark, int limit = 500, int offset = 0)
        {
            if (_userId == null) return new List<MemoMessageRow>();
            // The lower bound is strict, so rows whose updated_at equals the watermark are not
            // returned again.
            var resp = await _client.From<MemoMessageRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                // Strictly newer than the watermark.
                .Filter("updated_at", Postgrest.Constants.Operator.GreaterThan, watermark)
                // Deterministic order, with an `id` tiebreak for equal updated_at.
                .Order("updated_at", Postgrest.Constants.Ordering.Ascending)
                .Order("id", Postgrest.Constants.Ordering.Ascending)
                .Range(offset, offset + limit - 1)
                .Get();
            // `Range` is inclusive at both ends. With limit 500, offset 0 reads rows 0–499 and
            // offset 500 reads 500–999. The id tiebreak keeps the order fixed between pages.
            return resp.Models;
        }

        public async Task<List<DeletedMemoRow>> LoadTombstonesSinceAsync(string watermark, int limit = 500, int offset = 0)
        {
            if (_userId == null) return new List<DeletedMemoRow>();
            // Follows the same watermark and paging rules as `LoadMemosUpdatedSinceAsync`, applied
            // to deleted_at.
            var resp = await _client.From<DeletedMemoRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.GreaterThan, watermark)
                // Same ordering as LoadMemosUpdatedSinceAsync, with the `id` tiebreak.
                .Order("deleted_at", Postgrest.Constants.Ordering.Ascending)
                .Order("id", Postgrest.Constants.Ordering.Ascending)
                .Range(offset, offset + limit - 1)
                .Get();
            return resp.Models;
        }

        public async Task SetThreadRoomUpdatedAtAsync(string id, DateTime updatedAt) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.UpdatedAt, updatedAt.ToString("o"))
                .Update();

        public async Task SetThreadRoomCreatedAtAsync(string id, DateTime createdAt) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.CreatedAt, createdAt.ToString("o"))
                .Update();

        public async Task SetProjectCreatedAtAsync(string id, DateTime createdAt) =>
            await _client.From<ProjectRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.CreatedAt, createdAt.ToString("o"))
                .Update();

        public async Task SetFolderCreatedAtAsync(string id, DateTime createdAt) =>
            await _client.From<FolderRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.CreatedAt, createdAt.ToString("o"))
                .Update();

        public async Task MoveFolderToProjectAsync(string folderId, string projectId, DateTime createdAt)
        {
            // The folder's project and created_at are changed in one update.
            await _client.From<FolderRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, folderId)
                .Set(x => x.ProjectId, projectId)
                .Set(x => x.CreatedAt, createdAt.ToString("o"))
                .Update();
            // Rooms store their own project_id, so rooms in the folder are re-pointed in a second,
            // separate request. A failure here leaves the folder already moved.
            await _client.From<ThreadRoomRow>()
                .Filter("folder_id", Postgrest.Constants.Operator.Equals, folderId)
                .Set(x => x.ProjectId, projectId)
                .Update();
        }

        public async Task MoveThreadRoomToFolderAsync(string roomId, string projectId, string folderId, DateTime createdAt) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, roomId)
                .Set(x => x.ProjectId, projectId)
                .Set(x => x.FolderId, folderId)
                .Set(x => x.CreatedAt, createdAt.ToString("o"))
                .Update();

        public async Task<MemoMessageRow?> LoadLatestMemoAsync(string threadRoomId)
        {
            var response = await _client.From<MemoMessageRow>()
                .Filter("thread_room_id", Postgrest.Constants.Operator.Equals, threadRoomId)
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();
            return response.Models.FirstOrDefault();
        }

        public async Task<MemoMessageRow?> LoadLatestUncheckedMemoAsync(string threadRoomId)
        {
            var response = await _client.From<MemoMessageRow>()
                .Filter("thread_room_id", Postgrest.Constants.Operator.Equals, threadRoomId)
                .Filter("checked", Postgrest.Constants.Operator.Equals, "false")
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();
            return response.Models.FirstOrDefault();
        }

        // Optional local-search mirror. Null = disabled.
        public void AttachSearchCache(LocalSearchCache cache) => _searchCache = cache;

        private void MirrorUpsert(MemoMessageRow r)
        {
            try
            {
                // updated_at falls back to created_at and then to the epoch, so the cache never
                // receives a null timestamp. Cache errors are swallowed.
                _searchCache?.Upsert(new[]
                {
                    new CachedMemo(
                        r.Id, r.UserId, r.ThreadRoomId, r.Content,
                        r.CreatedAt, r.UpdatedAt ?? r.CreatedAt ?? "1970-01-01T00:00:00Z",
                        r.HasAttachment, null, false)
                });
            }
            catch { /* best effort — the cloud row is the source of truth */ }
        }

        private void MirrorDelete(string id)
        {
            try { _searchCache?.Delete(new[] { id }); } catch { }
        }

        public async Task<MemoMessageRow> AddMemoAsync(string threadRoomId, string encryptedContent, bool @checked = false, bool hasAttachment = false, long attachmentBytes = 0, string? tagIds = null, string? parentId = null)
        {
            var row = new MemoMessageRow
            {
                ThreadRoomId = threadRoomId,
                Content = encryptedContent,
                Checked = @checked,
                HasAttachment = hasAttachment,
                AttachmentBytes = attachmentBytes,
                UserId = _userId,
                // tag_id는 호환용으로 첫 태그를 미러한다(태그 삭제 시 SET NULL + 예전 클라이언트 호환).
                TagId = FirstTagId(tagIds),
                TagIds = tagIds,
                ParentId = parentId,
            };
            var response = await _client.From<MemoMessageRow>().Insert(row);
            var inserted = response.Models[0];
            // Mirrored only after the insert returns. A failed insert throws before the cache is
            // touched.
            MirrorUpsert(inserted); // seed the local search cache with the authoritative row
            return inserted;
        }

        private static string? FirstTagId(string? tagIds)
        {
            if (string.IsNullOrWhiteSpace(tagIds)) return null;
            // Returns the first non-blank id after trimming. " x , y" gives "x". Blank input, or
            // only commas, gives null.
            return tagIds!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        }

        /// <summary>Calls the get_user_storage_bytes RPC for the signed-in user.</summary>
        public async Task<long> GetMyStorageBytesAsync()
        {
            if (_userId == null) return 0;
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var body = JsonSerializer.Serialize(new { p_user_id = _userId });
            var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_user_storage_bytes",
                new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json"));
            // A non-success status and an unparsable body both return 0, the same value as an
            // empty account. A bare number body such as "1048576\n" is trimmed and parsed.
            if (!resp.IsSuccessStatusCode) return 0;
            var text = await resp.Content.ReadAsStringAsync();
            return long.TryParse(text.Trim(), out var v) ? v : 0;
        }

        public async Task<AdminStats?> GetAdminStatsAsync()
        {
            // The check uses `_isAdmin` from the last profile load. Null means either not an admin
            // or a failed call.
            if (_userId == null || !_isAdmin) return null;
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_admin_stats",
                new System.Net.Http.StringContent("{}", Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;
            var text = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AdminStats>(text);
        }

        public async Task<AdminGrowthStats?> GetAdminGrowthStatsAsync()
        {
            if (_userId == null || !_isAdmin) return null;
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_admin_growth_stats",
                new System.Net.Http.StringContent("{}", Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;
            var text = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AdminGrowthStats>(text);
        }

        public async Task<List<ActiveUser>?> GetAdminActiveUsersAsync()
        {
            if (_userId == null || !_isAdmin) return null;
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var resp = await http.PostAsync($"{_url}/rest/v1/rpc/get_admin_active_users",
                new System.Net.Http.StringContent("{}", Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;
            var text = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<ActiveUser>>(text);
        }

        public async Task UpdateMemoContentAsync(string id, string encryptedContent, bool resetAttachmentBytes = false)
        {
            var query = _client.From<MemoMessageRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Content, encryptedContent);
            // Only when requested is the byte count zeroed together with the content. Otherwise
            // the stored count is left as is.
            if (resetAttachmentBytes)
                query = query.Set(x => x.AttachmentBytes, 0L);
            await query.Update();
        }

        public async Task SetMemoCheckedAsync(string id, bool @checked) =>
            await _client.From<MemoMessageRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Checked, @checked)
                .Update();

        public async Task UpdateMemoTagsAsync(string id, string? tagIds)
        {
            // 다중 태그는 tag_ids 열로, 호환용 tag_id는 첫 태그로 둔다. NULL을 명시적으로 보내려면
            // ChangeFolderIconAsync처럼 RAW PATCH로 보낸다(일반 update request builder는 null 필드를 건너뜀).
            var first = FirstTagId(tagIds);
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // System.Text.Json writes null members by default, so a null tagIds clears both tag_id
            // and tag_ids. updated_at is stamped here, the column `LoadMemosUpdatedSinceAsync`
            // pages on.
            var body = JsonSerializer.Serialize(new { tag_id = first, tag_ids = tagIds, updated_at = DateTime.UtcNow.ToString("o") });
            var content = new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/memo_messages?id=eq.{id}", content);
            resp.EnsureSuccessStatusCode();
        }

        public async Task UpdateMemoCreatedAtAsync(string id, string isoCreatedAt) =>
            await _client.From<MemoMessageRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.CreatedAt, isoCreatedAt)
                .Update();

        public async Task DeleteMemoAsync(string id)
        {
            await _client.From<MemoMessageRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();
            // The cache entry is removed only after the server delete succeeds.
            MirrorDelete(id);
        }

        public async Task<string> EnsureStorageRoomAsync()
        {
            // Once a storage room id is saved locally, this makes no requests.
            var existing = SettingsService.Current.StorageRoomId;
            if (!string.IsNullOrEmpty(existing)) return existing;
            // Create this user's own hidden storage container
            // (not shared or public — uploads belong exactly to the uploader).
            var proj = await AddProjectAsync(StorageMarker);
            // The project, folder and room are created in that order because each needs its
            // parent's id. If a step throws, the earlier rows stay in the cloud, no ids are saved,
            // and the next call starts a new set.
            var folder = await AddFolderAsync(proj.Id, StorageMarker);
            var room = await AddThreadRoomAsync(proj.Id, folder.Id, StorageMarker);
            // The ids are saved locally before the cloud settings sync, so a failed sync below
            // still leaves this device pointing at the new room.
            SettingsService.SaveStorageIds(proj.Id, folder.Id, room.Id);
            // Cloud settings sync is best-effort. A failure here does not undo the created room.
            try { await SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); } catch { }
            return room.Id;
        }

        /// <summary>Every message with an attachment, scoped to the signed-in user, newest
        /// first.</summary>
        public async Task<List<MemoMessageRow>> LoadAttachmentMessagesAsync(int limit = 100)
        {
            var resp = await _client.From<MemoMessageRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("has_attachment", Postgrest.Constants.Operator.Equals, "true")
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get();
            return resp.Models;
        }

        public async Task<DevRequestRow> AddDevRequestAsync(string content)
        {
            // Falls back from the profile name to the email, and to "" when neither is set.
            var name = !string.IsNullOrWhiteSpace(_profileName) ? _profileName : UserEmail ?? "";
            var row = new DevRequestRow { UserId = _userId, UserName = name, Content = content };
            // With Minimal, the server sends no row back. The returned object is the local one, so
            // server-filled columns such as the id stay unset.
            await _client.From<DevRequestRow>().Insert(row, new Postgrest.QueryOptions { Returning = Postgrest.QueryOptions.ReturnType.Minimal });
            return row;
        }

        public async Task<List<DevRequestRow>> LoadDevRequestsAsync()
        {
            // No user filter: every non-deleted request the session can read is returned, oldest
            // first.
            var resp = await _client.From<DevRequestRow>()
                .Filter("is_deleted", Postgrest.Constants.Operator.Equals, "false")
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return resp.Models;
        }

        public async Task SetDevRequestCheckedAsync(string id, bool @checked) =>
            await _client.From<DevRequestRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Checked, @checked)
                .Update();

        public async Task SoftDeleteDevRequestAsync(string id) =>
            await _client.From<DevRequestRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.IsDeleted, true)
                .Update();

        public async Task SubscribeDevRequestChangesAsync(Action<DevRequestRow> onInsert)
        {
            await UnsubscribeDevRequestChangesAsync();
            if (_client?.Realtime == null) return;
            // Set after the unsubscribe above clears it. Reordering these two lines would leave no
            // resubscribe delegate.
            _resubDevReq = () => SubscribeDevRequestChangesAsync(onInsert);
            try
            {
                // All change types are registered, but only the INSERT handler is attached, so
                // updates and deletes reach no callback.
                _devRequestChannel = _client.Realtime.Channel("realtime:public:dev_requests");
                var filter = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                    "public", "dev_requests",
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All,
                    null);
                _devRequestChannel.Register(filter);
                _devRequestChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
                    (_, e) =>
                    {
                        var row = e.Model<DevRequestRow>();
                        if (row != null) onInsert(row);
                    });
                await _devRequestChannel.Subscribe();
            }
            catch
            {
                _devRequestChannel = null;
            }
        }

        public Task UnsubscribeDevRequestChangesAsync()
        {
            _resubDevReq = null;
            // With no channel there is nothing to close, but the resubscribe delegate above is
            // cleared either way.
            if (_devRequestChannel == null) return Task.CompletedTask;
            var ch = _devRequestChannel;
            // The field is cleared before `Unsubscribe` runs, so it is null even if `Unsubscribe`
            // throws. `Unsubscribe` is not awaited and its outcome is not observed.
            _devRequestChannel = null;
            try { ch.Unsubscribe(); } catch { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Realtime notification for schedule changes (refetch-on-notify). No server-side filter:
        /// group membership decides which rows are visible, and the callers debounce the refetch.
        /// INSERT and UPDATE both dispatch to the same callback; DELETE isn't subscribed —
        /// soft-delete arrives as an UPDATE with deleted_at set. Changes written by this user are
        /// skipped.
        /// </summary>
        public async Task SubscribeEventChangesAsync(Action onChanged)
        {
            await UnsubscribeEventChangesAsync();
            // Unlike the memo and dev-request channels, this one needs a signed-in user, because
            // own-change filtering compares against `_userId`.
            if (_client?.Realtime == null || _userId == null) return;
            // Assigned after `UnsubscribeEventChangesAsync`, which nulls it, and before the try. A
            // failed subscribe is therefore still retried on the next socket Open.
            _resubEvent = () => SubscribeEventChangesAsync(onChanged);
            try
            {
                // Registered with no row filter, so every visible change to events reaches the
                // handlers below.
                _eventChannel = _client.Realtime.Channel("realtime:public:events");
                var filter = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                    "public", "events",
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All,
                    null);
                _eventChannel.Register(filter);
                _eventChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
                    (_, e) =>
                    {
                        // INSERT and UPDATE run the same argument-less callback. Nothing
                        // identifies the row, so the listener refetches instead of patching.
                        if (!IsOwnEventChange(e.Model<EventRow>())) onChanged();
                    });
                _eventChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
                    (_, e) =>
                    {
                        if (!IsOwnEventChange(e.Model<EventRow>())) onChanged();
                    });
                await _eventChannel.Subscribe();
            }
            catch { _eventChannel = null; }
        }

        /// <summary>
        /// A change counts as the user's own only when updated_by is non-null and equals the
        /// current user id. A null row or a null updated_by falls through and fires the callback.
        /// Writes that do not set updated_by, such as `SetEventNotifyAsync` and `DeleteEventAsync`,
        /// keep the id of the previous writer.
        /// </summary>
        private bool IsOwnEventChange(EventRow? row) =>
            row?.UpdatedBy != null && row.UpdatedBy == _userId;

        public Task UnsubscribeEventChangesAsync()
        {
            _resubEvent = null;
            if (_eventChannel == null) return Task.CompletedTask;
            var ch = _eventChannel;
            _eventChannel = null;
            try { ch.Unsubscribe(); } catch { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Relay timer state. Called once per run/pause/reset/end/stop (not every tick — a remote
        /// device extrapolates between these snapshots from EndEpoch/RemainingSeconds).
        /// </summary>
        public async Task UpsertTimerStateAsync(double totalSeconds, long? endEpoch, double remainingSeconds, bool paused, bool done, string? deviceId)
        {
            if (_userId == null || _client == null) return;
            var row = new TimerStateRow
            {
                UserId = _userId,
                TotalSeconds = totalSeconds,
                EndEpoch = endEpoch,
                RemainingSeconds = remainingSeconds,
                Paused = paused,
                Done = done,
                DeviceId = deviceId,
                UpdatedAt = DateTime.UtcNow
            };
            // Each call writes the full snapshot with a fresh UTC updated_at.
            await _client.From<TimerStateRow>().Upsert(row);
        }

        public async Task<TimerStateRow?> FetchTimerStateAsync()
        {
            if (_userId == null || _client == null) return null;
            try
            {
                var resp = await _client.From<TimerStateRow>()
                    .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                    .Get();
                // An error and an absent row both return null.
                return resp.Models.FirstOrDefault();
            }
            catch { return null; }
        }

        public async Task SubscribeTimerStateChangesAsync(Action<TimerStateRow> onChange)
        {
            await UnsubscribeTimerStateChangesAsync();
            if (_client?.Realtime == null || _userId == null) return;
            // Set before the try, so a throw during subscribe is retried after the next reconnect.
            _resubTimer = () => SubscribeTimerStateChangesAsync(onChange);
            try
            {
                // The topic has no user suffix. Per-user scoping comes from the `user_id=eq.`
                // filter registered below.
                _timerChannel = _client.Realtime.Channel("realtime:public:timer_states");
                // Filtered to this user only. INSERTs included since the first-ever run for a user is
                // an insert, not an update. Deletes aren't relayed as a state change.
                var filter = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                    "public", "timer_states",
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All,
                    $"user_id=eq.{_userId}");
                _timerChannel.Register(filter);
                _timerChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
                    (_, e) =>
                    {
                        var row = e.Model<TimerStateRow>();
                        if (row != null) onChange(row);
                    });
                _timerChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
                    (_, e) =>
                    {
                        var row = e.Model<TimerStateRow>();
                        if (row != null) onChange(row);
                    });
                await _timerChannel.Subscribe();
            }
            catch
            {
                _timerChannel = null;
            }
        }

        public Task UnsubscribeTimerStateChangesAsync()
        {
            _resubTimer = null;
            if (_timerChannel == null) return Task.CompletedTask;
            var ch = _timerChannel;
            _timerChannel = null;
            try { ch.Unsubscribe(); } catch { }
            return Task.CompletedTask;
        }

        public async Task SubscribeMemoChangesAsync(string threadRoomId, Action<MemoMessageRow> onInsert, Action<MemoMessageRow> onUpdate, Action<string> onDelete)
        {
            await UnsubscribeMemoChangesAsync(); // don't stack duplicate channels across room switches
            if (_client?.Realtime == null) return;
            // Remember how to resubscribe to this room after the socket reconnects.
            _resubMemo = () => SubscribeMemoChangesAsync(threadRoomId, onInsert, onUpdate, onDelete);
            try
            {
                // The room id is part of the topic, so each room gets its own channel name. Only
                // one room's channel is kept at a time.
                _memoChannel = _client.Realtime.Channel("realtime:public:memo_messages:" + threadRoomId);
                var filter = new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                    "public", "memo_messages",
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All,
                    "thread_room_id=eq." + threadRoomId);
                _memoChannel.Register(filter);
                _memoChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
                    (_, e) =>
                    {
                        var row = e.Model<MemoMessageRow>();
                        if (row != null) onInsert(row);
                    });
                _memoChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
                    (_, e) =>
                    {
                        var row = e.Model<MemoMessageRow>();
                        if (row != null) onUpdate(row);
                    });
                _memoChannel.AddPostgresChangeHandler(
                    Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Deletes,
                    (_, e) =>
                    {
                        // A DELETE carries only the old record, so the id is taken from
                        // `OldModel`. Events without an id are ignored.
                        var old = e.OldModel<MemoMessageRow>();
                        if (old?.Id != null) onDelete(old.Id);
                    });
                await _memoChannel.Subscribe();
            }
            catch
            {
                _memoChannel = null;
            }
        }

        public Task UnsubscribeMemoChangesAsync()
        {
            _resubMemo = null;
            if (_memoChannel == null) return Task.CompletedTask;
            var ch = _memoChannel;
            _memoChannel = null;
            try { ch.Unsubscribe(); } catch { }
            return Task.CompletedTask;
        }

        // ── Trash ──────────────────────────────────────────────────
        public async Task<List<TrashItem>> LoadTrashAsync()
        {
            // The three soft-deleted sets are fetched at the same time, and `WhenAll` surfaces the
            // first failure.
            var uid = _userId!;
            var rpTask = _client.From<ProjectRow>().Filter("user_id", Postgrest.Constants.Operator.Equals, uid).Not("deleted_at", Postgrest.Constants.Operator.Is, "null").Get();
            var rfTask = _client.From<FolderRow>().Filter("user_id", Postgrest.Constants.Operator.Equals, uid).Not("deleted_at", Postgrest.Constants.Operator.Is, "null").Get();
            var rtTask = _client.From<ThreadRoomRow>().Filter("user_id", Postgrest.Constants.Operator.Equals, uid).Not("deleted_at", Postgrest.Constants.Operator.Is, "null").Get();
            await Task.WhenAll(rpTask, rfTask, rtTask);
            var rp = await rpTask; var rf = await rfTask; var rt = await rtTask;

            var items = new List<TrashItem>();
            items.AddRange(rp.Models.Select(r => new TrashItem { Type = "project", Id = r.Id, Name = r.Name, DeletedAt = r.DeletedAt ?? "", Icon = r.Icon, Color = r.Color }));
            items.AddRange(rf.Models.Select(r => new TrashItem { Type = "folder", Id = r.Id, Name = r.Name, DeletedAt = r.DeletedAt ?? "", ProjectId = r.ProjectId, Icon = r.Icon, Color = r.Color }));
            items.AddRange(rt.Models.Select(r => new TrashItem { Type = "thread", Id = r.Id, Name = r.Title, DeletedAt = r.DeletedAt ?? "", ProjectId = r.ProjectId, FolderId = r.FolderId }));
            // Sorts by the raw deleted_at text. Round-trip UTC strings of the same format sort in
            // time order. A missing value becomes "" and sorts last.
            return items.OrderByDescending(i => i.DeletedAt).ToList();
        }

        private async Task PatchNullDeletedAtAsync(string table, string id)
        {
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Restoring needs an explicit null, so a raw PATCH is used instead of the generated
            // update.
            var content = new System.Net.Http.StringContent("{\"deleted_at\":null}", Encoding.UTF8, "application/json");
            var resp = await http.PatchAsync($"{_url}/rest/v1/{table}?id=eq.{id}", content);
            resp.EnsureSuccessStatusCode();
        }

        public Task RestoreProjectAsync(string id) => PatchNullDeletedAtAsync("projects", id);
        public Task RestoreFolderAsync(string id) => PatchNullDeletedAtAsync("folders", id);
        public Task RestoreThreadRoomAsync(string id) => PatchNullDeletedAtAsync("thread_rooms", id);

        // ── URL Shortcuts ──────────────────────────────────────────
        public async Task<List<UrlShortcut>> LoadUrlShortcutsAsync()
        {
            var response = await _client.From<UrlShortcutRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models.Select(r => new UrlShortcut { Id = r.Id, Name = r.Name, Url = r.Url }).ToList();
        }

        public async Task<UrlShortcut> AddUrlShortcutAsync(string name, string url)
        {
            var row = new UrlShortcutRow { UserId = _userId, Name = name, Url = url };
            var response = await _client.From<UrlShortcutRow>().Insert(row);
            var r = response.Models[0];
            return new UrlShortcut { Id = r.Id, Name = r.Name, Url = r.Url };
        }

        public async Task UpdateUrlShortcutAsync(string id, string name, string url) =>
            await _client.From<UrlShortcutRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Name, name)
                .Set(x => x.Url, url)
                .Update();

        public async Task DeleteUrlShortcutAsync(string id) =>
            await _client.From<UrlShortcutRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.DeletedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        // ── Events (DevEZ-compatible schedule) ────────────────────────
        // start_at/end_at are stored as UTC — convert explicitly (AdjustToUniversal | AssumeUniversal
        // parses both a "Z"-suffixed string and an offset-less one as UTC, then ToLocalTime for local
        // display) rather than DateTime.Parse's local assumption for a suffix-less string, which would
        // shift every event by the local UTC offset.
        private static Event MapEvent(EventRow r)
        {
            var start = ParseUtcDateTime(r.StartAt);
            // A blank end_at makes the event end when it starts, a zero-length event.
            var end = string.IsNullOrWhiteSpace(r.EndAt) ? start : ParseUtcDateTime(r.EndAt);
            // `NotifyOnStart` is forced on when none of the three trigger flags is set. For
            // example, all three false maps to NotifyOnStart = true, NotifyDaily = false,
            // NotifyOnEnd = false. `Notify` is copied unchanged, so this also applies to rows
            // saved with notify off.
            return new Event
            {
                Id = r.Id,
                ProjectId = r.ProjectId ?? "",
                GroupId = r.GroupId ?? "",
                UpdatedBy = r.UpdatedBy ?? "",
                Title = r.Title,
                Content = r.Content,
                StartAt = start.ToLocalTime(),
                EndAt = end.ToLocalTime(),
                Notify = r.Notify,
                NotifyOnStart = r.NotifyOnStart || (!r.NotifyDaily && !r.NotifyOnEnd),
                NotifyDaily = r.NotifyDaily,
                NotifyOnEnd = r.NotifyOnEnd,
                RepeatType = r.RepeatType,
                RepeatDays = r.RepeatDays,
                RepeatDayOfMonth = r.RepeatDayOfMonth
            };
        }

        private static DateTime ParseUtcDateTime(string text)
        {
            // With AssumeUniversal and AdjustToUniversal, both "Z" text and text without an offset
            // come back as Kind Utc, and an explicit offset is converted. For example,
            // "09:00+09:00" becomes 00:00 UTC. The bool result is not checked, so null or
            // unparsable text yields `DateTime.MinValue`.
            DateTime.TryParse(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed);
            return parsed;
        }

        public async Task<List<Event>> LoadEventsAsync()
        {
            if (_userId == null) return new List<Event>();
            var response = await _client.From<EventRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Get();
            var list = response.Models.Select(MapEvent).ToList();
            await AppendGroupEventsAsync(list, notifiableOnly: false);
            return list;
        }

        /// <summary>
        /// 그룹 일정을 모아 list에 덧붙임(중복 id는 건너뜀). 삭제된 일정은 제외.
        /// </summary>
        private async Task AppendGroupEventsAsync(List<Event> list, bool notifiableOnly)
        {
            var ids = await GetMyGroupIdsAsync();
            if (ids.Count == 0) return;
            try
            {
                var builder = _client.From<EventRow>()
                    .Filter("group_id", Postgrest.Constants.Operator.In, ids.Cast<object>().ToList())
                    .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null");
                if (notifiableOnly)
                    builder = builder.Filter("notify", Postgrest.Constants.Operator.Equals, true);
                var response = await builder.Get();
                // The caller's own events are already in the list, so a group event with the same
                // id is skipped and the own copy wins.
                var seen = list.Select(e => e.Id).ToHashSet();
                // Group rows are appended after the own rows, so the list is not sorted by time.
                list.AddRange(response.Models.Where(r => !seen.Contains(r.Id)).Select(MapEvent));
            }
            catch { /* 그룹 조회 실패로 본인 일정까지 날리지 않도록 */ }
        }

        // Country filter, ordered by date; rows with an unparsable date are skipped.
        public async Task<List<PublicHoliday>> LoadPublicHolidaysAsync(string countryCode = "KR")
        {
            var response = await _client.From<PublicHolidayRow>()
                .Filter("country_code", Postgrest.Constants.Operator.Equals, countryCode)
                .Order("holiday_date", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models.Select(row =>
            {
                // Only exact "yyyy-MM-dd" text parses. Rows in any other form map to null and are
                // dropped below.
                if (!DateTime.TryParseExact(row.HolidayDate, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                    return null;
                return new PublicHoliday(row.Id, row.CountryCode, parsed, row.Name, row.IsSubstitute);
            }).Where(h => h != null).Cast<PublicHoliday>().ToList();
        }

        public async Task<List<Event>> LoadNotifiableEventsAsync()
        {
            if (_userId == null) return new List<Event>();
            var response = await _client.From<EventRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Filter("notify", Postgrest.Constants.Operator.Equals, true)
                .Get();
            var list = response.Models.Select(MapEvent).ToList();
            // 그룹 일정도 알림 대상에 포함.
            await AppendGroupEventsAsync(list, notifiableOnly: true);
            return list;
        }

        /// <summary>
        /// startAt/endAt are local wall-clock DateTimes; stored UTC.
        /// projectId "" => the synthetic 공용일정 project (null column).
        /// </summary>
        public async Task<Event> AddEventAsync(string projectId, string title, string content, DateTime startAtLocal, DateTime endAtLocal, bool notify = true, bool notifyOnStart = true, bool notifyDaily = false, bool notifyOnEnd = false, string? repeatType = null, int repeatDays = 0, int repeatDayOfMonth = 1, string? groupId = null)
        {
            // client-generated UUID
            var row = new EventRow
            {
                Id = Guid.NewGuid().ToString(),
                UserId = _userId,
                ProjectId = string.IsNullOrEmpty(projectId) ? null : projectId,
                Title = title,
                Content = content,
                StartAt = startAtLocal.ToUniversalTime().ToString("o"),
                EndAt = endAtLocal.ToUniversalTime().ToString("o"),
                Notify = notify,
                NotifyOnStart = notify ? notifyOnStart : false,
                NotifyDaily = notify ? notifyDaily : false,
                NotifyOnEnd = notify ? notifyOnEnd : false,
                RepeatType = repeatType,
                RepeatDays = repeatDays,
                RepeatDayOfMonth = repeatDayOfMonth,
                GroupId = string.IsNullOrEmpty(groupId) ? null : groupId,
                UpdatedBy = _userId,
            };
            // The insert returns the stored row, so the mapped result carries the server's values.
            // With notify false, all three trigger flags are stored false, and `MapEvent` then
            // reports NotifyOnStart as true.
            var response = await _client.From<EventRow>().Insert(row);
            return MapEvent(response.Models[0]);
        }

        public async Task UpdateEventAsync(string id, string title, string content, DateTime startAtLocal, DateTime endAtLocal, string projectId, bool notify = true, bool notifyOnStart = true, bool notifyDaily = false, bool notifyOnEnd = false, string? repeatType = null, int repeatDays = 0, int repeatDayOfMonth = 1, string? groupId = null)
        {
            // Fetch-then-update.
            var row = await _client.From<EventRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Single();
            // The update does nothing when no row is found. The caller gets no error and cannot
            // tell.
            if (row == null) return;
            row.Title = title;
            row.Content = content;
            // `ToUniversalTime` treats Local and Unspecified values as local and leaves Utc values
            // unchanged. At UTC+9, 09:00 local is stored as 00:00Z. `MapEvent` reverses this with
            // `ToLocalTime`.
            row.StartAt = startAtLocal.ToUniversalTime().ToString("o");
            row.EndAt = endAtLocal.ToUniversalTime().ToString("o");
            row.ProjectId = string.IsNullOrEmpty(projectId) ? null : projectId;
            // With notify off, all three trigger flags are written false whatever the arguments
            // say.
            row.Notify = notify;
            row.NotifyOnStart = notify ? notifyOnStart : false;
            row.NotifyDaily = notify ? notifyDaily : false;
            row.NotifyOnEnd = notify ? notifyOnEnd : false;
            row.RepeatType = repeatType;
            row.RepeatDays = repeatDays;
            row.RepeatDayOfMonth = repeatDayOfMonth;
            // Sharing can be enabled after creation, so this has to be writable too — and
            // updated_by follows whoever is writing now, not whoever created it.
            row.GroupId = string.IsNullOrEmpty(groupId) ? null : groupId;
            // `IsOwnEventChange` compares this column with the current user. Writing it here is
            // what makes the realtime echo of this update get skipped on this client.
            row.UpdatedBy = _userId;
            // updated_at is stamped explicitly on this path as a UTC round-trip string.
            row.UpdatedAt = DateTime.UtcNow.ToString("o");
            // Sends the whole fetched row back. Every column not assigned above goes out with the
            // value read moments earlier, so a change made between the read and this write is
            // replaced.
            await _client.From<EventRow>().Update(row);
        }

        public async Task SetEventNotifyAsync(string id, bool notify) =>
            await _client.From<EventRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Notify, notify)
                .Set(x => x.UpdatedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        /// <summary>
        /// Soft-delete only — a plain UPDATE setting deleted_at (never a SQL DELETE).
        /// </summary>
        public async Task DeleteEventAsync(string id) =>
            await _client.From<EventRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.DeletedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        // ── Groups ────────────────────────────────────────────────────────────

        public void InvalidateGroupCache()
        {
            _myGroupIds = null;
        }

        /// <summary>내가 현재 멤버(탈퇴하지 않은)인 그룹 ID 목록. 60초 동안 캐시한다.</summary>
        private async Task<List<string>> GetMyGroupIdsAsync()
        {
            if (_userId == null) return new List<string>();
            // Cache hit only while the list is non-null and under 60 seconds old.
            // `InvalidateGroupCache` nulls the list but leaves the timestamp, so the null check
            // alone forces a refetch.
            if (_myGroupIds != null && (DateTime.UtcNow - _myGroupIdsAt).TotalSeconds < 60)
                return _myGroupIds;
            try
            {
                var resp = await _client.From<GroupMemberRow>()
                    .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                    .Filter("left_at", Postgrest.Constants.Operator.Is, "null")
                    .Get();
                // Several membership rows for the same group collapse to one id, so the `In`
                // filters built from this list carry no duplicates.
                _myGroupIds = resp.Models.Select(m => m.GroupId).Distinct().ToList();
                // The timestamp is only set on a successful fetch. A failed fetch does not extend
                // the life of the old list.
                _myGroupIdsAt = DateTime.UtcNow;
                return _myGroupIds;
            }
            catch
            {
                // If the fetch fails, the last good list is reused even when it is older than 60
                // seconds. With no earlier list the result is empty, and callers then treat the
                // user as having no groups.
                return _myGroupIds ?? new List<string>();
            }
        }

        private async Task<(bool Ok, string Body)> CallRpcAsync(string fn, object? args = null)
        {
            var token = _client.Auth.CurrentSession?.AccessToken ?? _anonKey;
            using var http = new System.Net.Http.HttpClient();
            http.DefaultRequestHeaders.Add("apikey", _anonKey);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // `Serialize<object>` writes the runtime type's members, so anonymous argument objects
            // keep names such as `p_group_id` exactly as spelled. Null arguments send "{}".
            var body = args == null ? "{}" : JsonSerializer.Serialize<object>(args);
            var resp = await http.PostAsync($"{_url}/rest/v1/rpc/{fn}",
                new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json"));
            // The body is read on both success and error, and `ExtractRpcError` parses the error
            // case.
            var text = await resp.Content.ReadAsStringAsync();
            return (resp.IsSuccessStatusCode, text);
        }

        private static string ExtractRpcError(string body)
        {
            try
            {
                // Non-JSON bodies, a missing "message" property, and a non-string "message" (whose
                // `GetString` throws) all fall through to "", which callers map to their generic
                // error text.
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("message", out var message))
                    return message.GetString() ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// 내가 현재 멤버(탈퇴하지 않은)인 그룹들 중 해체되지 않은 것을 돌려준다.
        /// </summary>
        public async Task<List<Group>> LoadMyGroupsAsync()
        {
            if (_userId == null) return new List<Group>();
            var ids = await GetMyGroupIdsAsync();
            if (ids.Count == 0) return new List<Group>();
            var resp = await _client.From<GroupRow>()
                .Filter("id", Postgrest.Constants.Operator.In, ids.Cast<object>().ToList())
                .Filter("deleted_at", Postgrest.Constants.Operator.Is, "null")
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            // IsOwner is worked out on the client from owner_id, not returned by the server.
            return resp.Models.Select(r => new Group
            {
                Id = r.Id,
                OwnerId = r.OwnerId,
                Name = r.Name,
                Color = r.Color,
                JoinCode = r.JoinCode ?? "",
                IsOwner = r.OwnerId == _userId,
            }).ToList();
        }

        /// <summary>Caller becomes the group's owner — <em>two</em> separate inserts: the <c>groups</c> row, then
        /// its one owner membership row in <c>group_members</c>.</summary>
        public async Task<Group?> CreateGroupAsync(string name, string color)
        {
            if (_userId == null) return null;
            var row = new GroupRow
            {
                Id = Guid.NewGuid().ToString(),
                OwnerId = _userId,
                Name = name.Trim(),
                Color = color,
            };
            // The id is generated on the client. JoinCode is not sent, so the code comes from the
            // inserted row the server returns.
            var created = await _client.From<GroupRow>().Insert(row);
            var createdGroup = created.Models.FirstOrDefault();
            if (createdGroup == null) return null;
            // The membership row is a second request. If it fails, the group row already exists,
            // but since `GetMyGroupIdsAsync` reads group_members, the group does not appear in
            // this user's list.
            await _client.From<GroupMemberRow>().Insert(new GroupMemberRow
            {
                GroupId = createdGroup.Id,
                UserId = _userId,
                Role = "owner",
            });
            // The cache is invalidated only after both inserts, so the next load sees the new
            // membership.
            InvalidateGroupCache();
            return new Group
            {
                Id = createdGroup.Id,
                OwnerId = createdGroup.OwnerId,
                Name = createdGroup.Name,
                Color = createdGroup.Color,
                JoinCode = createdGroup.JoinCode ?? "",
                IsOwner = true,
            };
        }

        public async Task RenameGroupAsync(string groupId, string name) =>
            await _client.From<GroupRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, groupId)
                .Set(x => x.Name, name.Trim())
                .Update();

        /// <summary>Soft-deletes the group (groups.deleted_at).</summary>
        public async Task DisbandGroupAsync(string groupId)
        {
            await _client.From<GroupRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, groupId)
                .Set(x => x.DeletedAt, DateTime.UtcNow.ToString("o"))
                .Update();
            InvalidateGroupCache();
        }

        /// <summary>
        /// Self-leave — marks <c>left_at</c> on the caller's <em>own</em> <c>group_members</c> row rather
        /// than deleting it.
        /// </summary>
        public async Task LeaveGroupAsync(string groupId)
        {
            if (_userId == null) return;
            await _client.From<GroupMemberRow>()
                .Filter("group_id", Postgrest.Constants.Operator.Equals, groupId)
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Set(x => x.LeftAt, DateTime.UtcNow.ToString("o"))
                .Update();
            InvalidateGroupCache();
        }

        /// <summary>
        /// Who's in the group, via the <c>list_group_members</c> RPC.
        /// </summary>
        public async Task<List<GroupMember>> LoadGroupMembersAsync(string groupId)
        {
            var (ok, body) = await CallRpcAsync("list_group_members", new { p_group_id = groupId });
            if (!ok) return new List<GroupMember>();
            // A body of "null" deserializes to null and becomes an empty list. A non-success
            // status also gives an empty list, with no error.
            var rows = JsonSerializer.Deserialize<List<GroupMemberInfo>>(body) ?? new List<GroupMemberInfo>();
            return rows.Select(r => new GroupMember
            {
                UserId = r.UserId,
                UserName = r.UserName,
                Role = r.Role,
            }).ToList();
        }

        /// <summary>
        /// 방장이 멤버를 내보낸다(<c>remove_group_member</c> RPC).
        /// </summary>
        public async Task<(bool Ok, string? Error)> RemoveGroupMemberAsync(string groupId, string userId)
        {
            var (ok, body) = await CallRpcAsync("remove_group_member", new { p_group_id = groupId, p_user_id = userId });
            if (ok) return (true, null);
            // Unknown or empty error codes fall to the generic message.
            var err = ExtractRpcError(body) switch
            {
                "NOT_OWNER" => "방장만 내보낼 수 있습니다.",
                "CANNOT_REMOVE_SELF" => "본인은 내보낼 수 없습니다.",
                _ => "내보내지 못했습니다.",
            };
            return (false, err);
        }

        /// <summary>
        /// 그룹 안에서 보일 내 표시 이름을 설정. 빈 문자열(null/공백)은 비우기와 같은 뜻.
        /// </summary>
        public async Task SetMyGroupDisplayNameAsync(string groupId, string displayName)
        {
            if (_userId == null) return;
            var trimmed = displayName?.Trim();
            var query = _client.From<GroupMemberRow>()
                .Filter("group_id", Postgrest.Constants.Operator.Equals, groupId)
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId);
            // Null, empty or whitespace input stores a null display name instead of "".
            if (string.IsNullOrEmpty(trimmed))
            {
                await PatchRestAsync($"group_members?group_id=eq.{groupId}&user_id=eq.{_userId}", "{\"display_name\":null}");
            }
            else
            {
                await query.Set(x => x.DisplayName, trimmed).Update();
            }
        }

        /// <summary>
        /// 그룹 방장 권한을 다른 멤버에게 넘긴다(<c>transfer_group_ownership</c> RPC).
        /// </summary>
        public async Task<(bool Ok, string? Error)> TransferGroupOwnershipAsync(string groupId, string newOwnerId)
        {
            var (ok, body) = await CallRpcAsync("transfer_group_ownership", new { p_group_id = groupId, p_new_owner = newOwnerId });
            if (ok) { InvalidateGroupCache(); return (true, null); }
            var err = ExtractRpcError(body) switch
            {
                "NOT_OWNER" => "방장만 넘길 수 있습니다.",
                "ALREADY_OWNER" => "이미 방장입니다.",
                "NOT_A_MEMBER" => "그룹에 없는 사용자입니다.",
                _ => "방장을 넘기지 못했습니다.",
            };
            return (false, err);
        }

        /// <summary>
        /// Joins the group whose join code matches (<c>join_group_by_code</c> RPC). Returns
        /// (groupName, null) on success, (null, errorMessage) on failure.
        /// </summary>
        public async Task<(string? GroupName, string? Error)> JoinGroupByCodeAsync(string code, string? displayName = null)
        {
            // Both values are trimmed. A null display name stays null in the JSON.
            var (ok, body) = await CallRpcAsync("join_group_by_code", new { p_code = code.Trim(), p_display_name = displayName?.Trim() });
            if (ok)
            {
                InvalidateGroupCache();
                var rows = JsonSerializer.Deserialize<List<GroupJoinResult>>(body) ?? new List<GroupJoinResult>();
                // Success with no result row still returns "" instead of null, so callers detect
                // success by a null Error.
                return (rows.FirstOrDefault()?.GroupName ?? "", null);
            }
            var err = ExtractRpcError(body) switch
            {
                "INVALID_CODE" => "그런 참여 코드가 없습니다.",
                "ALREADY_MEMBER" => "이미 참여 중인 그룹입니다.",
                _ => "참여에 실패했습니다.",
            };
            return (null, err);
        }

        /// <summary>Owner-only RPC (<c>regenerate_group_join_code</c>) — returns the new
        /// code, or (null, error) if the caller isn't the owner.</summary>
        public async Task<(string? Code, string? Error)> RegenerateJoinCodeAsync(string groupId)
        {
            var (ok, body) = await CallRpcAsync("regenerate_group_join_code", new { p_group_id = groupId });
            // The RPC returns a JSON string, and the surrounding quotes are stripped, so
            // "\"X7Q2\"" becomes X7Q2.
            if (ok) return (body.Trim().Trim('"'), null);
            var err = ExtractRpcError(body) == "NOT_OWNER" ? "방장만 코드를 새로 발급할 수 있습니다." : "코드를 새로 발급하지 못했습니다.";
            return (null, err);
        }

        // ── Trash permanent delete ─────────────────────────────

        public async Task PermanentDeleteProjectAsync(string id) =>
            await _client.From<ProjectRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();

        public async Task PermanentDeleteFolderAsync(string id) =>
            await _client.From<FolderRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();

        public async Task PermanentDeleteThreadRoomAsync(string id) =>
            await _client.From<ThreadRoomRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();

        // ── weather_cache ───────────────────────────────────────

        /// <summary>id = "lat,lon" cell key. Nullable — returns null if nothing is cached.</summary>
        public async Task<WeatherCacheRow?> GetWeatherCacheAsync(string id)
        {
            if (_client == null) return null;
            var resp = await _client.From<WeatherCacheRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Get();
            return resp.Models.FirstOrDefault();
        }

        public async Task UpsertWeatherCacheAsync(WeatherCacheRow row)
        {
            if (_client == null) return;
            await _client.From<WeatherCacheRow>().Upsert(row);
        }

        // ── color_history ──────────────────────────────────────

        public async Task<List<ColorEntry>> LoadColorHistoryAsync()
        {
            if (_userId == null) return new List<ColorEntry>();
            // Newest first, capped at 10, the same cap `AddColorAsync` trims to.
            var resp = await _client.From<ColorHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Limit(10)
                .Get();
            return resp.Models.Select(m => new ColorEntry { Hex = m.Hex, Name = m.Name }).ToList();
        }

        public async Task AddColorAsync(string hex, string? name = null)
        {
            if (_userId == null) return;
            // 같은 색은 지우고 새로 넣어 맨 위로 올린다.
            await _client.From<ColorHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("hex", Postgrest.Constants.Operator.Equals, hex)
                .Delete();
            // The delete just before this insert removes any earlier row with the same hex, so a
            // colour appears at most once and the re-added one becomes the newest.
            await _client.From<ColorHistoryRow>().Insert(new ColorHistoryRow
            {
                UserId = _userId,
                Hex = hex,
                Name = name,
            });
            // Re-reads only the ids, newest first, after the insert so that the trim counts the
            // row just added.
            var all = await _client.From<ColorHistoryRow>()
                .Select("id")
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Get();
            // Keeps only the 10 newest rows, the same number `LoadColorHistoryAsync` reads. With
            // 11 rows after the insert, only the oldest is deleted.
            foreach (var del in all.Models.Skip(10))
            {
                await _client.From<ColorHistoryRow>()
                    .Filter("id", Postgrest.Constants.Operator.Equals, del.Id)
                    .Delete();
            }
        }

        public async Task RenameColorAsync(string hex, string name)
        {
            if (_userId == null) return;
            await _client.From<ColorHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("hex", Postgrest.Constants.Operator.Equals, hex)
                .Set(x => x.Name, name)
                .Update();
        }

        /// <summary>설정 > 팔레트의 16진수 코드 편집. 새 코드가 이미 있으면 그것을 지우고 옮긴다.</summary>
        public async Task ChangeColorAsync(string oldHex, string newHex)
        {
            if (_userId == null) return;
            // The row that already holds newHex is deleted before oldHex is renamed. Doing it in
            // this order leaves at most one row per hex.
            await _client.From<ColorHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("hex", Postgrest.Constants.Operator.Equals, newHex)
                .Delete();
            await _client.From<ColorHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("hex", Postgrest.Constants.Operator.Equals, oldHex)
                .Set(x => x.Hex, newHex)
                .Update();
        }

        /// <summary>설정 > 팔레트의 × — 목록에서 완전히 뺀다.</summary>
        public async Task DeleteColorAsync(string hex)
        {
            if (_userId == null) return;
            await _client.From<ColorHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("hex", Postgrest.Constants.Operator.Equals, hex)
                .Delete();
        }

        /// <summary>설정 > 팔레트의 "팔레트 비우기".</summary>
        public async Task ClearColorsAsync()
        {
            if (_userId == null) return;
            await _client.From<ColorHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Delete();
        }

        /// <summary>hexesTopFirst의 앞쪽 = 목록의 위쪽(= 가장 최근). 각 항목의
        /// created_at을 1초씩 뒤로 밀어 주어진 순서가 그대로 보이게 한다.</summary>
        public async Task ReorderColorsAsync(IReadOnlyList<string> hexesTopFirst)
        {
            if (_userId == null) return;
            // Read once, so every step counts down from the same instant. Reading the clock per
            // row could let two rows drift onto the same second and tie.
            var baseTime = DateTime.UtcNow;
            for (int i = 0; i < hexesTopFirst.Count; i++)
            {
                // Gives row i a timestamp i seconds before a shared base, so the first hex is the
                // newest. With a base of 12:00:05, three hexes get 12:00:05, 12:00:04 and
                // 12:00:03, and `LoadColorHistoryAsync`'s descending order shows them in the given
                // order. The explicit "+00:00" offset and invariant culture keep the text a UTC
                // timestamp whatever the machine locale is.
                var stamp = baseTime.AddSeconds(-i).ToString("yyyy-MM-ddTHH:mm:ss.ffffff+00:00", System.Globalization.CultureInfo.InvariantCulture);
                await _client.From<ColorHistoryRow>()
                    .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                    .Filter("hex", Postgrest.Constants.Operator.Equals, hexesTopFirst[i])
                    .Set(x => x.CreatedAt, stamp)
                    .Update();
            }
        }

        // ── clipboard_history ──────────────────────────────────

        public async Task<List<ClipboardHistoryItem>> LoadClipboardHistoryAsync()
        {
            if (_userId == null) return new List<ClipboardHistoryItem>();
            var resp = await _client.From<ClipboardHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("copied_at", Postgrest.Constants.Ordering.Descending)
                .Limit(50)
                .Get();
            return resp.Models.Select(m => new ClipboardHistoryItem
            {
                Text = m.Text,
                CopiedAt = ParseClipboardTime(m.CopiedAt),
            }).ToList();
        }

        public async Task AddClipboardAsync(string text, DateTime copiedAt)
        {
            // Identical text is deleted before the new row is inserted, so each text appears once
            // and its copied_at becomes the new time.
            if (_userId == null) return;
            // 같은 내용을 한 번 더 복사하면 기존 행을 삭제하고 새로 추가한다 (update-or-insert 대신).
            await _client.From<ClipboardHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("text", Postgrest.Constants.Operator.Equals, text)
                .Delete();
            // Stored as a UTC round-trip string. `ParseClipboardTime` reads it back as UTC and
            // shows it in local time. A Local or Unspecified copiedAt is first shifted by the
            // local offset.
            await _client.From<ClipboardHistoryRow>().Insert(new ClipboardHistoryRow
            {
                UserId = _userId,
                Text = text,
                CopiedAt = copiedAt.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            });
            // 50개를 넘으면 오래된 것(복사 시간 기준)을 지운다.
            var all = await _client.From<ClipboardHistoryRow>()
                .Select("id")
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("copied_at", Postgrest.Constants.Ordering.Descending)
                .Get();
            // Trims to the 50 newest by copied_at, matching the limit in
            // `LoadClipboardHistoryAsync`. The order uses the caller-supplied copiedAt, not insert
            // time, so a new entry older than the 50 newest is trimmed right after it is inserted.
            foreach (var del in all.Models.Skip(50))
            {
                await _client.From<ClipboardHistoryRow>()
                    .Filter("id", Postgrest.Constants.Operator.Equals, del.Id)
                    .Delete();
            }
        }

        public async Task DeleteClipboardAsync(string text)
        {
            if (_userId == null) return;
            await _client.From<ClipboardHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("text", Postgrest.Constants.Operator.Equals, text)
                .Delete();
        }

        public async Task ClearClipboardAsync()
        {
            if (_userId == null) return;
            await _client.From<ClipboardHistoryRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Delete();
        }

        // ── snippets ──────────────────────────────────────────

        public async Task<List<SnippetItem>> LoadSnippetsAsync()
        {
            if (_userId == null) return new List<SnippetItem>();
            // sort_order decides first. created_at ascending breaks ties, so older items come
            // first within the same order.
            var resp = await _client.From<SnippetRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("sort_order", Postgrest.Constants.Ordering.Ascending)
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return resp.Models.Select(m => new SnippetItem
            {
                Id = m.Id,
                Shortcut = m.Shortcut,
                Content = m.Content,
                SortOrder = m.SortOrder,
                CreatedAt = ParseClipboardTime(m.CreatedAt),
            }).ToList();
        }

        public async Task<string?> AddSnippetAsync(string shortcut, string content, int sortOrder)
        {
            if (_userId == null) return null;
            var response = await _client.From<SnippetRow>().Insert(new SnippetRow
            {
                UserId = _userId,
                Shortcut = shortcut,
                Content = content,
                SortOrder = sortOrder,
            });
            return response.Models.Count > 0 ? response.Models[0].Id : null;
        }

        public async Task UpdateSnippetSortOrderAsync(string id, int sortOrder)
        {
            if (_userId == null) return;
            await _client.From<SnippetRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.SortOrder, sortOrder)
                .Update();
        }

        public async Task UpdateSnippetAsync(string id, string shortcut, string content)
        {
            if (_userId == null) return;
            await _client.From<SnippetRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Shortcut, shortcut)
                .Set(x => x.Content, content)
                .Update();
        }

        public async Task DeleteSnippetAsync(string id)
        {
            if (_userId == null) return;
            await _client.From<SnippetRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();
        }

        // ── rest_requests ──────────────────────────────────────

        public async Task<List<RestRequestRow>> LoadRestRequestsAsync()
        {
            if (_userId == null) return new List<RestRequestRow>();
            // Ties on sort_order put the newest request first, the reverse of snippets and tags.
            var resp = await _client.From<RestRequestRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("sort_order", Postgrest.Constants.Ordering.Ascending)
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Get();
            return resp.Models;
        }

        public async Task<string?> AddRestRequestAsync(string name, string method, string url, string headers, string body)
        {
            if (_userId == null) return null;
            var response = await _client.From<RestRequestRow>().Insert(new RestRequestRow
            {
                UserId = _userId,
                Name = name,
                Method = method,
                Url = url,
                Headers = headers,
                Body = body,
            });
            return response.Models.Count > 0 ? response.Models[0].Id : null;
        }

        public async Task UpdateRestRequestAsync(string id, string name, string method, string url, string headers, string body)
        {
            if (_userId == null) return;
            await _client.From<RestRequestRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Name, name)
                .Set(x => x.Method, method)
                .Set(x => x.Url, url)
                .Set(x => x.Headers, headers)
                .Set(x => x.Body, body)
                .Update();
        }

        public async Task DeleteRestRequestAsync(string id)
        {
            if (_userId == null) return;
            await _client.From<RestRequestRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();
        }

        public async Task UpdateRestRequestSortOrderAsync(string id, int sortOrder)
        {
            if (_userId == null) return;
            await _client.From<RestRequestRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.SortOrder, sortOrder)
                .Update();
        }

        // ── tags ──────────────────────────────────────────

        public async Task<List<TagItem>> LoadTagsAsync()
        {
            if (_userId == null) return new List<TagItem>();
            var resp = await _client.From<TagRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("sort_order", Postgrest.Constants.Ordering.Ascending)
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return resp.Models.Select(m => new TagItem
            {
                Id = m.Id,
                Name = m.Name,
                Color = m.Color,
                SortOrder = m.SortOrder,
            }).ToList();
        }

        public async Task<string?> AddTagAsync(string name, string color, int sortOrder)
        {
            if (_userId == null) return null;
            var response = await _client.From<TagRow>().Insert(new TagRow
            {
                UserId = _userId,
                Name = name,
                Color = color,
                SortOrder = sortOrder,
            });
            return response.Models.Count > 0 ? response.Models[0].Id : null;
        }

        public async Task UpdateTagAsync(string id, string name, string color)
        {
            if (_userId == null) return;
            await _client.From<TagRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Name, name)
                .Set(x => x.Color, color)
                .Update();
        }

        public async Task UpdateTagSortOrderAsync(string id, int sortOrder)
        {
            if (_userId == null) return;
            await _client.From<TagRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.SortOrder, sortOrder)
                .Update();
        }

        public async Task DeleteTagAsync(string id)
        {
            if (_userId == null) return;
            await _client.From<TagRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();
        }

        // ── timers ──────────────────────────────────────────

        public async Task<List<TimerCard>> LoadTimersAsync()
        {
            if (_userId == null) return new List<TimerCard>();
            var resp = await _client.From<TimerRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Order("sort_order", Postgrest.Constants.Ordering.Ascending)
                .Get();
            // Every loaded card starts fresh: a countdown from its full total, a stopwatch from zero.
            return resp.Models.Select(m => new TimerCard
            {
                Id = m.Id,
                Name = m.Name,
                TotalSeconds = m.TotalSeconds,
                RemainingSeconds = m.IsStopwatch ? 0 : m.TotalSeconds,
                IsStopwatch = m.IsStopwatch,
            }).ToList();
        }

        public async Task UpsertTimerAsync(TimerCard card, int sortOrder)
        {
            if (_userId == null) return;
            // The card's own Id is the key, so re-saving a card updates its row. Remaining time is
            // not stored, so a reload starts every card fresh.
            await _client.From<TimerRow>().Upsert(new TimerRow
            {
                Id = card.Id,
                UserId = _userId,
                Name = card.Name,
                TotalSeconds = card.TotalSeconds,
                IsStopwatch = card.IsStopwatch,
                SortOrder = sortOrder,
            });
        }

        public async Task DeleteTimerAsync(string id)
        {
            if (_userId == null) return;
            await _client.From<TimerRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Delete();
        }

        private static DateTime ParseClipboardTime(string? iso)
        {
            // 서버 값은 UTC로 명시적으로 파싱(AdjustToUniversal | AssumeUniversal)한 뒤 로컬 시간으로 보여준다.
            // 파싱에 실패하면 현재 시각.
            if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed))
                return DateTime.Now;
            return parsed.ToLocalTime();
        }

        // ── user_settings ──────────────────────────────────

        public async Task<UserSettingsRow?> LoadUserSettingsAsync()
        {
            if (_userId == null) return null;
            try
            {
                // Any exception returns null, the same result as having no settings row.
                var resp = await _client.From<UserSettingsRow>()
                    .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                    .Single();
                return resp;
            }
            catch
            {
                return null;
            }
        }

        public async Task SaveUserSettingsAsync(UserSettingsRow settings)
        {
            if (_userId == null) return;
            // The row is always stamped with the current user before the upsert, whatever UserId
            // the caller set.
            settings.UserId = _userId;
            // Never blocks the UI: cloud sync of settings is best-effort.
            try { await _client.From<UserSettingsRow>().Upsert(settings); } catch { }
        }

        private static Project MapProject(ProjectRow r) => new()
        {
            Id = r.Id,
            Name = r.Name,
            Icon = r.Icon,
            Color = r.Color,
            CreatedAt = r.CreatedAt ?? "",
            DeletedAt = r.DeletedAt,
            ArchivedAt = r.ArchivedAt,
            LockedAt = r.LockedAt
        };

        private static Folder MapFolder(FolderRow r) => new()
        {
            Id = r.Id,
            ProjectId = r.ProjectId,
            Name = r.Name,
            Icon = r.Icon,
            Color = r.Color,
            CreatedAt = r.CreatedAt ?? "",
            DeletedAt = r.DeletedAt
        };

        /// <summary>
        /// Null project and folder ids become "", so callers compare against "" rather than null.
        /// </summary>
        private static ThreadRoom MapThreadRoom(ThreadRoomRow r) => new()
        {
            Id = r.Id,
            ProjectId = r.ProjectId ?? "",
            FolderId = r.FolderId ?? "",
            Title = r.Title,
            Pinned = r.Pinned,
            Favorite = r.Favorite,
            IsQuickNotes = r.IsQuickNotes,
            CreatedAt = r.CreatedAt ?? "",
            UpdatedAt = r.UpdatedAt ?? "",
            DeletedAt = r.DeletedAt
        };

        // ── 메모장 공유 (memo_share_codes) ─────────────────

        public async Task<string> UpsertMemoShareCodeAsync(string roomId, string content, string? title)
        {
            // Expired codes are cleared first. Cleanup errors are swallowed, so sharing still
            // proceeds.
            await CleanupExpiredShareCodesAsync();
            // Round-trip UTC text, compared on the server against the "O" text of now in the load
            // and cleanup queries.
            var expiresAt = DateTime.UtcNow.AddDays(7).ToString("O");
            try
            {
                var existing = await _client.From<MemoShareCodeRow>()
                    .Filter("room_id", Postgrest.Constants.Operator.Equals, roomId)
                    // Codes are readable by everyone (import by code), so only my own code for the room is reused.
                    .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                    .Select("code,room_id,content,title,expires_at")
                    .Get();
                // A room that already has a code keeps it. Only content, title and expiry change,
                // and the expiry moves to 7 days from now.
                if (existing.Models.Count > 0)
                {
                    var row = existing.Models[0];
                    row.Content = content;
                    row.Title = title;
                    row.ExpiresAt = expiresAt;
                    // `Update` sends the whole row read above with the new content, title and
                    // expiry.
                    await _client.From<MemoShareCodeRow>().Update(row);
                    return row.Code;
                }
                else
                {
                    // The new code is returned only after the insert succeeds. Any exception in
                    // this method returns "" instead of throwing.
                    var code = GenerateShareCode();
                    var row = new MemoShareCodeRow
                    {
                        Code = code,
                        RoomId = roomId,
                        Content = content,
                        Title = title,
                        ExpiresAt = expiresAt,
                    };
                    await _client.From<MemoShareCodeRow>().Insert(row);
                    return code;
                }
            }
            catch { return ""; }
        }

        /// <summary>코드로 메모장 조회. 만료되지 않은 코드만.</summary>
        public async Task<MemoShareCodeRow?> LoadMemoShareCodeAsync(string code)
        {
            try
            {
                var now = DateTime.UtcNow.ToString("O");
                // The comparison is strict: a code whose expiry equals now is not returned.
                var resp = await _client.From<MemoShareCodeRow>()
                    .Filter("code", Postgrest.Constants.Operator.Equals, code)
                    .Filter("expires_at", Postgrest.Constants.Operator.GreaterThan, now)
                    .Get();
                return resp.Models.Count > 0 ? resp.Models[0] : null;
            }
            catch { return null; }
        }

        private async Task CleanupExpiredShareCodesAsync()
        {
            try
            {
                await _client.From<MemoShareCodeRow>()
                    .Filter("expires_at", Postgrest.Constants.Operator.LessThan, DateTime.UtcNow.ToString("O"))
                    .Delete();
            }
            catch { }
        }

        /// <summary>
        /// Builds an 8-character share code from a 32-symbol alphabet that leaves out I, O, 0 and
        /// 1. That gives 32^8 = 2^40, about 1.1 trillion, possible codes.
        /// </summary>
        private static string GenerateShareCode()
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var bytes = new byte[8];
            // The bytes come from the cryptographic generator, not `Random`, so one code cannot be
            // predicted from another.
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            var sb = new System.Text.StringBuilder(8);
            // 256 is an exact multiple of 32, so `b % 32` maps exactly 8 byte values to each
            // symbol and every symbol is equally likely. For example, byte 200 gives 200 % 32 = 8,
            // which is 'J'. An alphabet whose length does not divide 256 would make some symbols
            // more frequent.
            foreach (var b in bytes)
                sb.Append(chars[b % chars.Length]);
            return sb.ToString();
        }

        // ── 메모장 (notepad_content) ───────────────────────

        public async Task<string?> LoadNotepadContentAsync(string roomId)
        {
            try
            {
                var resp = await _client.From<NotepadContentRow>()
                    .Filter("room_id", Postgrest.Constants.Operator.Equals, roomId)
                    .Get();
                return resp.Models.Count > 0 ? resp.Models[0].Content : null;
            }
            catch { return null; }
        }

        public async Task SaveNotepadContentAsync(string roomId, string contentJson)
        {
            var row = new NotepadContentRow { RoomId = roomId, Content = contentJson };
            // Errors reach the caller, so a failed save can be shown.
            await _client.From<NotepadContentRow>().Upsert(row);
        }

        // ── sticky_notes ───────────────────────

        public async Task<List<StickyNoteRow>> LoadStickyNotesAsync()
        {
            var response = await _client.From<StickyNoteRow>()
                .Filter("user_id", Postgrest.Constants.Operator.Equals, _userId)
                .Filter("is_deleted", Postgrest.Constants.Operator.Equals, "false")
                .Order("sort_order", Postgrest.Constants.Ordering.Ascending)
                .Order("created_at", Postgrest.Constants.Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Makes sure the profile row exists first (sticky_notes.user_id references profiles), then
        /// inserts a new note with empty content.
        /// </summary>
        public async Task<StickyNoteRow> AddStickyNoteAsync(string title = "")
        {
            await EnsureProfileExistsAsync();
            var row = new StickyNoteRow { UserId = _userId, Title = title, Content = "" };
            var response = await _client.From<StickyNoteRow>().Insert(row);
            return response.Models[0];
        }

        /// <summary>
        /// The loaded profile name, or else the local part of the signed-in email (the whole email
        /// when it has no local part), or "" when there is no email.
        /// </summary>
        private string DeriveProfileName()
        {
            // A loaded name always wins, even over a different email.
            if (!string.IsNullOrWhiteSpace(_profileName)) return _profileName;
            var email = _client?.Auth.CurrentUser?.Email;
            if (string.IsNullOrWhiteSpace(email)) return "";
            var at = email.IndexOf('@');
            // Takes the text before the first '@'. When '@' is missing or first, the whole email
            // is used, so "@host" stays "@host".
            return at > 0 ? email.Substring(0, at) : email;
        }

        private void ResetProfileState()
        {
            _pinKey = null;
            _inviteCode = null;
            _isTester = false;
            _testerKey = null;
            _isAdmin = false;
            _profileName = "";
        }

        public async Task UpdateStickyNoteContentAsync(string id, string content) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Content, content)
                .Set(x => x.UpdatedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        public async Task UpdateStickyNoteTitleAsync(string id, string title) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.Title, title)
                .Set(x => x.UpdatedAt, DateTime.UtcNow.ToString("o"))
                .Update();

        public async Task UpdateStickyNoteFloatAsync(string id, bool isFloating) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.IsFloating, isFloating)
                .Update();

        public async Task UpdateStickyNoteBoundsAsync(string id, double x, double y, double w, double h) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(r => r.FloatX, x)
                .Set(r => r.FloatY, y)
                .Set(r => r.FloatWidth, w)
                .Set(r => r.FloatHeight, h)
                .Update();

        public async Task UpdateStickyNoteSortOrderAsync(string id, int sortOrder) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.SortOrder, sortOrder)
                .Update();

        public async Task UpdateStickyNoteFontSizeAsync(string id, double fontSize) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.FontSize, fontSize)
                .Update();

        public async Task UpdateStickyNoteBgColorAsync(string id, string bgColor) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.BgColor, bgColor)
                .Update();

        public async Task SoftDeleteStickyNoteAsync(string id) =>
            await _client.From<StickyNoteRow>()
                .Filter("id", Postgrest.Constants.Operator.Equals, id)
                .Set(x => x.IsDeleted, true)
                .Update();
    }
}
