/*
 * Sends free text to a configured proxy endpoint and maps its JSON reply to a ScheduleParseResult.
 * Configure must run first: it stores the base URL and a token callback in static fields that
 * every call shares. ParseAsync then posts the trimmed text with a bearer token fetched fresh from
 * that callback. Missing setup, a missing token, connection failure, an error status and a
 * malformed or incomplete reply are all reported as ScheduleParseException with a user-facing
 * message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TalkRemind_WPF.Services
{
    public static class ScheduleParseService
    {
        /// <summary>
        /// One client is shared by all calls; its 30-second timeout surfaces at the send step.
        /// </summary>
        private static readonly HttpClient _http = new()
        {
            Timeout = TimeSpan.FromSeconds(30),
        };

        private static string _proxyUrl = "";
        private static Func<string>? _tokenProvider;

        public static void Configure(string proxyUrl, Func<string> tokenProvider)
        {
            // Trailing slashes are removed so that appending "/parse-schedule" never yields a
            // double slash; for example, ".../api/" becomes ".../api".
            _proxyUrl = proxyUrl.TrimEnd('/');
            _tokenProvider = tokenProvider;
        }

        public static async Task<ScheduleParseResult> ParseAsync(string text, CancellationToken ct = default)
        {
            // Blank input and an unconfigured URL throw the same exception, so a caller cannot
            // tell them apart by type.
            if (string.IsNullOrWhiteSpace(_proxyUrl) || string.IsNullOrWhiteSpace(text))
                throw new ScheduleParseException("서비스가 초기화되지 않았습니다.");

            // The token is read on every call, so a refreshed token is used without calling
            // Configure again.
            string? jwt = _tokenProvider?.Invoke();
            if (string.IsNullOrWhiteSpace(jwt))
                throw new ScheduleParseException("인증 토큰이 없습니다.");

            using HttpRequestMessage req = new(HttpMethod.Post, _proxyUrl + "/parse-schedule");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { text = text.Trim() }),
                Encoding.UTF8,
                "application/json");

            HttpResponseMessage resp;
            try
            {
                // Every exception from the send is wrapped, including cancellation through ct and
                // the client timeout, so callers see ScheduleParseException instead of
                // OperationCanceledException.
                resp = await _http.SendAsync(req, ct);
            }
            catch (Exception ex)
            {
                throw new ScheduleParseException($"서버 연결 실패: {ex.Message}");
            }

            if (!resp.IsSuccessStatusCode)
            {
                // If the body is JSON with a string "error" property, that text replaces the
                // default message; a non-JSON body or a non-string value falls into the empty
                // catch and keeps the default.
                string errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                string errMsg = "일정 파싱에 실패했습니다.";
                try
                {
                    using JsonDocument errDoc = JsonDocument.Parse(errBody);
                    if (errDoc.RootElement.TryGetProperty("error", out JsonElement e))
                        errMsg = e.GetString() ?? errMsg;
                }
                catch { }
                throw new ScheduleParseException(errMsg);
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                JsonElement root = doc.RootElement;

                string title = root.TryGetProperty("title", out JsonElement te) ? (te.GetString() ?? "") : "";
                string date = root.TryGetProperty("date", out JsonElement de) ? (de.GetString() ?? "") : "";
                string? time = root.TryGetProperty("time", out JsonElement tm) ? tm.GetString() : null;
                // A has_time, duration_minutes or repeat value of the wrong JSON type throws here
                // and is reported as a response-parsing error; duration defaults to 60 minutes
                // when absent.
                bool hasTime = root.TryGetProperty("has_time", out JsonElement ht) && ht.GetBoolean();
                int duration = root.TryGetProperty("duration_minutes", out JsonElement dur) ? dur.GetInt32() : 60;
                string confidence = root.TryGetProperty("confidence", out JsonElement ce) ? (ce.GetString() ?? "medium") : "medium";

                string[]? dates = null;
                if (root.TryGetProperty("dates", out JsonElement datesEl) && datesEl.ValueKind == JsonValueKind.Array)
                {
                    // Null and blank entries are dropped, and an array with none left becomes
                    // null, so callers need only a null check.
                    dates = datesEl.EnumerateArray()
                        .Select(x => x.GetString())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .ToArray()!;
                    if (dates!.Length == 0) dates = null;
                }

                ScheduleRepeatInfo? repeat = null;
                if (root.TryGetProperty("repeat", out JsonElement repEl) && repEl.ValueKind == JsonValueKind.Object)
                {
                    string rType = repEl.TryGetProperty("type", out JsonElement rt) ? (rt.GetString() ?? "") : "";
                    int[]? rDays = null;
                    if (repEl.TryGetProperty("days", out JsonElement rDaysEl) && rDaysEl.ValueKind == JsonValueKind.Array)
                        rDays = rDaysEl.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                    int? rDom = repEl.TryGetProperty("day_of_month", out JsonElement rDom2) ? rDom2.GetInt32() : (int?)null;
                    repeat = new ScheduleRepeatInfo(rType, rDays, rDom);
                }

                // This check runs after the optional fields are read, and its exception passes
                // through the ScheduleParseException clause unchanged rather than being rewrapped.
                if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(date))
                    throw new ScheduleParseException("일정 정보를 추출할 수 없습니다.");

                return new ScheduleParseResult(title, date, dates, time, hasTime, duration, repeat, confidence);
            }
            catch (ScheduleParseException) { throw; }
            catch (Exception ex)
            {
                throw new ScheduleParseException($"응답 파싱 오류: {ex.Message}");
            }
        }
    }
}
