// Stand-in for the backend's C# client library (entry point): one client holding auth, the REST query
// builder and the realtime socket for a backend URL and its anon key.
using Postgrest;
using Postgrest.Models;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;
using Supabase.Realtime;
using Supabase.Realtime.Interfaces;

namespace Supabase
{
    public class SupabaseOptions
    {
        public bool AutoConnectRealtime { get; set; }
        public IGotrueSessionPersistence<Session>? SessionHandler { get; set; }
    }

    public class Client
    {
        private static readonly HttpClient Http = new();
        private readonly SupabaseOptions _options;
        private readonly RestConnection _rest;
        private readonly RealtimeClient _realtime;

        public Client(string supabaseUrl, string supabaseKey, SupabaseOptions? options = null)
        {
            _options = options ?? new SupabaseOptions();
            Auth = new GotrueClient(supabaseUrl, supabaseKey, Http, _options.SessionHandler);
            _rest = new RestConnection(supabaseUrl, supabaseKey, () => Auth.CurrentSession?.AccessToken, Http);
            _realtime = new RealtimeClient(supabaseUrl, supabaseKey, () => Auth.CurrentSession?.AccessToken);
            Auth.SessionChanged += _realtime.Reauthenticate;
        }

        public GotrueClient Auth { get; }
        public IRealtimeClient<RealtimeSocket, RealtimeChannel> Realtime => _realtime;

        /// <summary>Restores the persisted session, then (with AutoConnectRealtime) opens the realtime socket.</summary>
        public async Task<Client> InitializeAsync()
        {
            await Auth.LoadSessionAsync();
            if (_options.AutoConnectRealtime) await _realtime.ConnectAsync();
            return this;
        }

        public Table<T> From<T>() where T : BaseModel, new() => new(_rest);
    }
}
