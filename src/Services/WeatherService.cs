using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 알림 바 날씨 칩. 설정된 지역(격자 nx·ny)의 초단기실황을 기상청 API로 조회해
/// 공유 캐시(WeatherCacheRow)를 거쳐 표시한다 — 같은 지역을 보는 사람이 여럿이어도 기상청 호출 1회.
///
/// 케이던스
///  - 발표(:00)~+40분 뒤 반영되는 실황 → 10분 간격으로 '직전 발표 시각'을 당겨 조회한다.
///    같은 발표라면 첫 조회만 기상청, 이후는 캐시 읽기.
/// </summary>
public partial class WeatherService : ObservableObject
{
    private const string Endpoint = "http://apis.data.go.kr/1360000/VilageFcstInfoService_2.0/getUltraSrtNcst";

    /// <summary>
    /// 초단기예보(getUltraSrtFcst) — 하늘상태(SKY)는 실황에 없어 예보에서 받는다.
    /// 케이던스: 1시간마다 발표(:30), 매시 :45 이후에 당시 발표로 갱신.
    /// </summary>
    private const string FcstEndpoint = "http://apis.data.go.kr/1360000/VilageFcstInfoService_2.0/getUltraSrtFcst";

    /// <summary>
    /// One shared client serves every request. A 15-second timeout throws, and PollNowAsync's catch
    /// keeps the previous values.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// 강수 표시 점검용 강제 비 채움.
    /// </summary>
    private static readonly bool SampleRain = false;

    private static string? _serviceKey;
    private readonly DispatcherTimer _timer = new();
    private string _regionSido = "";
    private bool _polling;
    private string _lastId = "";
    private int _nx, _ny;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BarVisibility))]
    private bool _isEnabled;
    [ObservableProperty] private string _regionName = "";
    [ObservableProperty] private string _tempText = "";
    [ObservableProperty] private string _condition = "";
    [ObservableProperty] private string _humidityText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RainVisibility))]
    private string _rainText = "";
    [ObservableProperty] private string _tooltip = "";

    /// <summary>
    /// 알림바 아이콘 — 현재 상태(비/눈/흐림/맑음)에 맞는 선 아이콘 지오메트리.
    /// </summary>
    [ObservableProperty] private Geometry? _iconGeometry;

    /// <summary>날씨 표시 가능 여부. false(꺼짐·미설정·조회 전)면 칩 전체를 숨긴다.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BarVisibility))]
    private bool _hasData;

    public Visibility BarVisibility => IsEnabled && HasData ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RainVisibility => string.IsNullOrEmpty(RainText) ? Visibility.Collapsed : Visibility.Visible;

    private static SupabaseService? Supa => (Application.Current as App)?.Supabase;

    public WeatherService()
    {
        _timer.Interval = TimeSpan.FromMinutes(10);
        // PollNowAsync catches its own failures, so no exception escapes this async tick handler.
        _timer.Tick += async (_, _) => await PollNowAsync();
    }

    /// <summary>설정값(켜짐·지역·격자)을 불러온다. API 키는 appsettings.json에서 따로 읽는다.</summary>
    public void LoadFromSettings()
    {
        IsEnabled = SettingsService.LoadWeatherEnabled();
        _regionSido = SettingsService.LoadWeatherRegionSido();
        RegionName = SettingsService.LoadWeatherRegionName();
        _nx = SettingsService.LoadWeatherNx();
        _ny = SettingsService.LoadWeatherNy();
    }

    /// <summary>설정 변경 → 재구성(켜짐/지역 변경/풀기). 지역을 풀면 칩을 숨긴다.</summary>
    public async Task RestartAsync()
    {
        LoadFromSettings();
        _timer.Stop();
        // Clearing this makes the first poll after a settings change go past the same-slot check,
        // even when the grid and slot are unchanged.
        _lastId = "";
        if (!IsConfigured)
        {
            // HasData false collapses the whole chip through BarVisibility. The remaining fields
            // stay hidden with it.
            HasData = false;
            TempText = RainText = Tooltip = HumidityText = "";
            return;
        }
        _timer.Start();
        await PollNowAsync(); // 설정 저장 직후엔 즉시 갱신 — 10분 대기하지 않는다.
    }

    /// <summary>앱 시작 시 1회 — 설정돼 있으면 폴링 시작.</summary>
    public async Task StartIfConfiguredAsync()
    {
        if (!IsConfigured) return;
        _timer.Start();
        await PollNowAsync();
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// Polling needs the feature on, a service key, and both grid coordinates above zero.
    /// </summary>
    private bool IsConfigured => IsEnabled && !string.IsNullOrEmpty(ServiceKey) && _nx > 0 && _ny > 0;

    public async Task PollNowAsync()
    {
        // Stops a timer tick and RestartAsync from fetching at the same time while one poll is
        // still awaiting the network.
        if (_polling || !IsConfigured) return;
        _polling = true;
        try
        {
            var (baseDate, baseTime) = BaseDateTime(DateTime.Now);
            // The key combines grid and issue slot, so everyone on the same grid in the same slot
            // shares one cache row.
            var id = $"{_nx}_{_ny}_{baseDate}_{baseTime}";

            // 같은 발표 슬롯 → DB도 기상청도 다시 안 본다.
            if (id == _lastId && HasData) return;

            var supa = Supa;
            WeatherCacheRow? row = null;
            // Supabase 조회가 실패해도 기상청 직접 조회로 넘어간다.
            if (supa is not null)
            {
                // Any cache failure counts as a miss and falls through to the weather service.
                try { row = await supa.GetWeatherCacheAsync(id); } catch { }
            }
            if (row is null)
            {
                var values = await FetchFromKmaAsync(baseDate, baseTime);
                // Returning here leaves _lastId unchanged, so the next tick retries the same slot.
                // The chip keeps its previous values.
                if (values is null) return;
                var t1h = TryNum(values, "T1H");
                if (t1h is null) return;
                // 하늘상태(SKY)는 실황에 없어 예보(슬롯1)에서 따로 받는다 — 실패해도 실황은 표시.
                var sky = await FetchSkyAsync(DateTime.Now);
                // Humidity is rounded to a whole percent, so 67.6 becomes 68. Missing rain and PTY
                // are stored as 0, while a missing SKY stays null.
                row = new WeatherCacheRow
                {
                    Id = id, Nx = _nx, Ny = _ny, BaseDate = baseDate, BaseTime = baseTime,
                    T1h = t1h, Reh = TryNum(values, "REH") is { } rh ? (int)Math.Round(rh) : null,
                    Rn1 = TryNum(values, "RN1") ?? 0, Pty = (int)(TryNum(values, "PTY") ?? 0), Sky = sky,
                };
                if (supa is not null)
                {
                    // The row is shown even if the upsert fails. The next poll in this slot is
                    // then served from _lastId rather than the cache.
                    try { await supa.UpsertWeatherCacheAsync(row); } catch { /* DB 저장 실패해도 표시는 한다 */ }
                }
            }
            // Set only after a row was obtained, so the same-slot check never skips a slot that
            // failed.
            _lastId = id;
            ApplyRow(row);
        }
        catch { /* 네트워크·파싱 실패 — 이전 값을 그대로 둔다 */ }
        finally { _polling = false; }
    }

    private void ApplyRow(WeatherCacheRow row)
    {
        // "0.#" keeps at most one decimal, so 12.34 shows as "12.3" and 5 shows as "5". A null
        // temperature from a cached row shows as 0.
        var temp = (row.T1h ?? 0).ToString("0.#", CultureInfo.InvariantCulture);
        var hum = row.Reh?.ToString() ?? "-";
        var rn1 = row.Rn1 ?? 0;
        var pty = row.Pty ?? 0;
        var sky = row.Sky ?? 0;

        // Only when SampleRain is set. It forces rain at 3.5mm under overcast sky so the rain chip
        // and icon can be checked.
        if (SampleRain) { pty = 1; rn1 = 3.5; sky = 4; }

        // 실황의 PTY(강수상태)와 예보의 SKY(하늘상태)로 한 단어 상태.
        var cond = ConditionText(pty, sky);

        // 강수 칩: 강수 중이면 강수량, 강수량이 0이면 '강수'만.
        var rainPart = pty > 0 ? (rn1 > 0 ? rn1.ToString("0.#", CultureInfo.InvariantCulture) + "mm" : "강수") : "";

        void Apply()
        {
            TempText = temp + "°";
            Condition = cond;
            RainText = rainPart;
            var regionFull = string.IsNullOrEmpty(_regionSido) ? RegionName : _regionSido + " " + RegionName;
            Tooltip = $"{regionFull} · {cond}\n기온 {temp}° · 습도 {hum}%" + (pty > 0 ? $" · 강수 {rn1.ToString("0.#", CultureInfo.InvariantCulture)}mm" : "");
            IconGeometry = ResolveIcon(pty, sky);
            HasData = true;
        }
        // The bound properties must change on the UI thread. Invoke blocks until they are applied.
        if (Application.Current?.Dispatcher.CheckAccess() == false)
            Application.Current.Dispatcher.Invoke(Apply);
        else Apply();
    }

    // ---- 기상청 API (클라이언트 직접 호출) ----

    private async Task<System.Collections.Generic.Dictionary<string, string>?> FetchFromKmaAsync(string baseDate, string baseTime)
    {
        // serviceKey는 EscapeDataString으로 특수문자 대응. nx/ny는 격자 좌표 정수.
        var url = $"{Endpoint}?serviceKey={Uri.EscapeDataString(ServiceKey!)}&numOfRows=10&pageNo=1&dataType=JSON" +
                  $"&base_date={baseDate}&base_time={baseTime}&nx={_nx}&ny={_ny}";
        // A non-success HTTP status throws here, and the caller's catch handles it.
        var json = await _http.GetStringAsync(url);
        return ParseItems(json);
    }

    /// <summary>
    /// ultraSrtNcst의 base_date/base_time 산출 — 정시 발표, +40분 이후 반영(그 전엔 직전 시각).
    /// </summary>
    private static (string baseDate, string baseTime) BaseDateTime(DateTime now)
    {
        // The nowcast for the hour on the hour is only available from :40. Before that the
        // previous hour is used. For example, 14:25 gives 1300 and 14:40 gives 1400. AddHours
        // rolls the date too, so 00:10 gives the previous day at 2300.
        var basis = now.Minute < 40 ? now.AddHours(-1) : now;
        return (basis.ToString("yyyyMMdd"), basis.ToString("HH") + "00");
    }

    /// <summary>응답 JSON → category→obsrValue 사전. 결과코드 이상·파싱 실패 시 null.</summary>
    private static System.Collections.Generic.Dictionary<string, string>? ParseItems(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("response", out var resp)) return null;
            if (!resp.TryGetProperty("header", out var header)) return null;
            // Only an explicit resultCode other than "00" is rejected. A header with no resultCode
            // still passes.
            if (header.TryGetProperty("resultCode", out var rc) && rc.GetString() != "00") return null;
            if (!resp.TryGetProperty("body", out var body)) return null;
            if (!body.TryGetProperty("items", out var items)) return null;
            if (!items.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Array) return null;

            var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in item.EnumerateArray())
            {
                var cat = el.TryGetProperty("category", out var c) ? c.GetString() : null;
                var val = el.TryGetProperty("obsrValue", out var v) ? v.GetString() : null;
                // If a category repeats, the later item overwrites the earlier one. Matching is
                // case-insensitive.
                if (!string.IsNullOrEmpty(cat) && val is not null) map[cat] = val;
            }
            return map;
        }
        catch { return null; }
    }

    private static double? TryNum(System.Collections.Generic.Dictionary<string, string> map, string key)
        => map.TryGetValue(key, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>PTY(강수형태 코드) + SKY(하늘상태 코드) → 표시 단어.</summary>
    private static string ConditionText(int pty, int sky) => pty switch
    {
        1 or 5 => "비",
        2 or 6 => "비/눈",
        3 or 7 => "눈",
        _ => sky switch { 3 => "구름많음", 4 => "흐림", _ => "맑음" },
    };

    /// <summary>
    /// PTY·SKY 코드 → 선 아이콘(Geometry) — App.xaml의 IconCloudRain/Snow/Sun/Cloud/CloudSun.
    /// 리소스가 없으면 null.
    /// </summary>
    private static Geometry? ResolveIcon(int pty, int sky)
    {
        var key = pty switch
        {
            1 or 2 or 5 or 6 => "IconCloudRain",                            // 비/비·눈/빗방울/빗방울눈날림
            3 or 7 => "IconCloudSnow",                                      // 눈/눈날림
            _ => sky switch { 3 => "IconCloudSun", 4 => "IconCloud", _ => "IconSun" },
        };
        // Returns null when App.xaml has no matching resource.
        return Application.Current?.TryFindResource(key) as Geometry;
    }

    /// <summary>
    /// 하늘상태(SKY)를 초단기예보에서 받는다 — 가장 이른 예보 시각(슬롯1)의 값. 실패하면 null.
    /// </summary>
    private async Task<int?> FetchSkyAsync(DateTime now)
    {
        try
        {
            var (baseDate, baseTime) = FcstBaseDateTime(now);
            // 한 페이지(60행) 안에 격자 1곳의 10 카테고리 × 6시간이 다 담긴다 — 페이지 불필요.
            var url = $"{FcstEndpoint}?serviceKey={Uri.EscapeDataString(ServiceKey!)}&numOfRows=60&pageNo=1&dataType=JSON" +
                      $"&base_date={baseDate}&base_time={baseTime}&nx={_nx}&ny={_ny}";
            var json = await _http.GetStringAsync(url);
            return ParseFcstSky(json);
        }
        catch { return null; }
    }

    /// <summary>초단기예보 base_date/base_time — 매시 :30 발표, :45 이후면 당시 발표, 그 전엔 직전 발표.</summary>
    private static (string baseDate, string baseTime) FcstBaseDateTime(DateTime now)
    {
        // The forecast is issued at :30 and read from :45. For example, 14:44 gives 1330 and 14:50
        // gives 1430. As with the nowcast, 00:20 falls back to the previous day at 2330.
        var basis = now.Minute < 45 ? now.AddHours(-1) : now;
        return (basis.ToString("yyyyMMdd"), basis.ToString("HH") + "30");
    }

    /// <summary>
    /// 초단기예보 JSON → 슬롯(1)의 SKY 예보값 — 가장 이른 예보 시각 채택. 결과코드 이상·파싱 실패 시 null.
    /// </summary>
    private static int? ParseFcstSky(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("response", out var resp)) return null;
            // Unlike the nowcast parser, a missing header is accepted here as well.
            if (resp.TryGetProperty("header", out var header) && header.TryGetProperty("resultCode", out var rc)
                && rc.GetString() != "00") return null;
            if (!resp.TryGetProperty("body", out var body)) return null;
            if (!body.TryGetProperty("items", out var items)) return null;
            if (!items.TryGetProperty("item", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;

            string? bestTime = null;
            int? bestVal = null;
            foreach (var el in arr.EnumerateArray())
            {
                if (!(el.TryGetProperty("category", out var c) && c.GetString() == "SKY")) continue;

                var fcstDate = el.TryGetProperty("fcstDate", out var fd) ? fd.GetString() : null;
                var fcstTime = el.TryGetProperty("fcstTime", out var ft) ? ft.GetString() : null;
                var fcstValue = el.TryGetProperty("fcstValue", out var fv) ? fv.GetString() : null;
                // Items whose value is missing or not an integer are skipped, so they can never be
                // chosen as the earliest slot.
                if (fcstValue is null || !int.TryParse(fcstValue, out var v)) continue;

                // fcstDate+fcstTime("yyyyMMddHHmm") 사전순 — 자정을 넘겨도 가장 이른 슬롯(1) 채택.
                var slot = fcstDate + fcstTime;
                // Ordinal comparison of "yyyyMMddHHmm" strings matches time order, so the earliest
                // slot wins even across midnight. For example, 202401010000 sorts before
                // 202401010100.
                if (bestTime is null || string.CompareOrdinal(slot, bestTime) < 0) { bestTime = slot; bestVal = v; }
            }
            return bestVal;
        }
        catch { return null; }
    }

    /// <summary>
    /// appsettings.json의 Weather:ServiceKey. 한 번 읽어 캐시하고, 없거나 비어 있으면 null.
    /// </summary>
    private static string? ServiceKey
    {
        get
        {
            // An empty string means the file was already read and had no key. The file is
            // therefore read once, and callers only ever see null or a non-empty key.
            if (_serviceKey is not null) return _serviceKey.Length == 0 ? null : _serviceKey;
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                _serviceKey = doc.RootElement.TryGetProperty("Weather", out var w)
                              && w.TryGetProperty("ServiceKey", out var k) ? k.GetString() ?? "" : "";
            }
            catch { _serviceKey = ""; }
            return _serviceKey.Length == 0 ? null : _serviceKey;
        }
    }
}
