// Stand-in for the backend's C# client library (auth part): sign-up, password sign-in and sign-out against
// {url}/auth/v1, and the current session, kept through the app's session-persistence handler.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;

namespace Supabase.Gotrue.Interfaces
{
    public interface IGotrueSessionPersistence<TSession>
    {
        void SaveSession(TSession session);
        void DestroySession();
        TSession? LoadSession();
    }
}

namespace Supabase.Gotrue.Exceptions
{
    /// <summary>An auth request the server refused; Message is the response body.</summary>
    public class GotrueException(string message) : Exception(message);
}

namespace Supabase.Gotrue
{
    public class User
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }

    public class Session
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("token_type")] public string? TokenType { get; set; }
        [JsonPropertyName("expires_in")] public long ExpiresIn { get; set; }
        [JsonPropertyName("user")] public User? User { get; set; }
    }

    public class GotrueClient
    {
        private readonly string _url, _key;
        private readonly HttpClient _http;
        private readonly IGotrueSessionPersistence<Session>? _persistence;

        internal GotrueClient(string url, string key, HttpClient http, IGotrueSessionPersistence<Session>? persistence)
        {
            _url = url.TrimEnd('/') + "/auth/v1";
            _key = key;
            _http = http;
            _persistence = persistence;
        }

        /// <summary>Raised after the session (and so the access token) changed.</summary>
        internal event Action? SessionChanged;

        public Session? CurrentSession { get; private set; }
        public User? CurrentUser => CurrentSession?.User;

        private async Task<(int Status, string Body)> SendAsync(string path, object? body, string? bearer = null, HttpMethod? method = null)
        {
            using var req = new HttpRequestMessage(method ?? HttpMethod.Post, _url + path);
            req.Headers.Add("apikey", _key);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? _key);
            if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }

        private async Task<Session?> StartSessionAsync(string path, string email, string password)
        {
            var (status, body) = await SendAsync(path, new { email, password });
            if (status is < 200 or > 299) throw new GotrueException(body);
            var session = JsonSerializer.Deserialize<Session>(body);
            if (string.IsNullOrEmpty(session?.AccessToken)) return null;
            SetSession(session);
            return session;
        }

        public Task<Session?> SignUp(string email, string password) => StartSessionAsync("/signup", email, password);

        public Task<Session?> SignIn(string email, string password) => StartSessionAsync("/token?grant_type=password", email, password);

        /// <summary>Ends the session on the server (best effort) and forgets it locally.</summary>
        public async Task SignOut()
        {
            var token = CurrentSession?.AccessToken;
            if (token != null)
                try { await SendAsync("/logout", null, token); } catch (Exception) { } // signed out locally either way
            CurrentSession = null;
            _persistence?.DestroySession();
            SessionChanged?.Invoke();
        }

        /// <summary>
        /// The real client also refreshes the access token before it expires, whereas this stub
        /// stores the refresh token but never sends it, so a session ends once the server stops
        /// accepting its access token.
        /// </summary>
        private void SetSession(Session session)
        {
            CurrentSession = session;
            _persistence?.SaveSession(session);
            SessionChanged?.Invoke();
        }

        /// <summary>Restores the persisted session; one the server no longer accepts is dropped.</summary>
        internal async Task LoadSessionAsync()
        {
            var session = _persistence?.LoadSession();
            if (string.IsNullOrEmpty(session?.AccessToken)) return;
            try
            {
                var (status, _) = await SendAsync("/user", null, session.AccessToken, HttpMethod.Get);
                if (status is 401 or 403) { _persistence?.DestroySession(); return; }
            }
            catch (Exception) { } // offline: keep the session, the server checks it later
            CurrentSession = session;
            SessionChanged?.Invoke();
        }
    }
}
