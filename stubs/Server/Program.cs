// Stand-in for the hosted backend (REST /rest/v1, RPC, /auth/v1, realtime websocket) over local PostgreSQL.
// Binds to 127.0.0.1 only. Port: --port / "Port" setting / PORT env (default 54321).
// Connection string: --pg / "ConnectionStrings:Backend" setting / STANDIN_PG env. Schema: --schema / "Schema" setting.
using Microsoft.AspNetCore.Builder;

namespace StandIn;

public static class StandInServer
{
    public static async Task Main(string[] args)
    {
        var cfg = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddEnvironmentVariables().AddCommandLine(args).Build();
        var conn = cfg["pg"] ?? cfg["ConnectionStrings:Backend"] ?? cfg["STANDIN_PG"]
            ?? throw new InvalidOperationException("PostgreSQL connection string missing (--pg)");
        var port = int.Parse(cfg["port"] ?? "54321");
        var schema = cfg["schema"];
        var app = await StartAsync(conn, port, schema, args);
        Console.WriteLine($"Stand-in backend on http://127.0.0.1:{port}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts the server in-process; loads the schema file first when a path is given.</summary>
    public static async Task<WebApplication> StartAsync(string connString, int port, string? schemaPath, string[]? args = null)
    {
        Backend.ConnectionString = connString;
        await Backend.SetUpAsync(string.IsNullOrEmpty(schemaPath) ? null : File.ReadAllText(schemaPath));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.WebHost.ConfigureKestrel(k => { k.Limits.MaxRequestLineSize = 1 << 20; k.Limits.MaxRequestHeadersTotalSize = 1 << 20; k.Limits.MaxRequestBufferSize = 1 << 21; });
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        Backend.Map(app);
        ObjectStoreRoutes.Map(app);
        AiProxyRoutes.Map(app);
        TrackerRoutes.Map(app);
        await app.StartAsync();
        _ = Backend.ListenAsync(app.Lifetime.ApplicationStopping);
        return app;
    }
}
