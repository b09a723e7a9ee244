/*
 * Runs local OCR on PNG images using detection, classification and recognition ONNX models plus a
 * label dictionary. EnsureModelAsync must finish before ExtractText can be used: it downloads any
 * missing file into a per-user folder, then builds one shared engine under a lock. ExtractText
 * decodes the image, enlarges small ones by an integer factor and runs detection with fixed
 * options.
 */
using System.IO;
using System.Net.Http;
using Microsoft.ML.OnnxRuntime;
using RapidOcrNet;
using SkiaSharp;

namespace TalkRemind_WPF.Services;

// OCR 모델(det/cls/rec + 라벨 사전)은 첫 실행에 1회 다운로드 → %LOCALAPPDATA%\Devez\Models\v5\
public class OcrService
{
    private const string ReleaseBase =
        "https://github.com/MeltaBex/Devez-models/releases/download/v3.0/";
    private const string DetFile = "ch_PP-OCRv5_mobile_det.onnx";
    private const string ClsFile = "ch_ppocr_mobile_v2.0_cls_infer.onnx";
    private const string RecFile = "korean_PP-OCRv5_rec_mobile.onnx";
    private const string DictFile = "ppocrv5_korean_dict.txt";

    private readonly object _lock = new();

    private RapidOcr? _ocr;

    // 긴 변이 SmallSide px 미만인 작은 이미지를 정수배(2~3배)로 키워 인식률을 높임
    private const int SmallSide = 480;
    /// <summary>
    /// Target length for the longer side: the upscale factor is UpTarget divided by that side,
    /// rounded, then clamped to 2..3.
    /// </summary>
    private const int UpTarget = 820;

    // ImgResize 2048, UnClipRatio 2 외에는 기본값 유지
    private static RapidOcrOptions BuildOcrOptions()
    {
        var def = RapidOcrOptions.Default;
        return new RapidOcrOptions
        {
            Padding = def.Padding,
            ImgResize = 2048,
            LimitSideLen = def.LimitSideLen,
            MaxSideLen = def.MaxSideLen,
            MinSideLen = def.MinSideLen,
            WidthHeightRatio = def.WidthHeightRatio,
            MinHeight = def.MinHeight,
            TextScore = def.TextScore,
            ClsThresh = def.ClsThresh,
            ClsPreserveAspectRatio = def.ClsPreserveAspectRatio,
            BoxScoreThresh = def.BoxScoreThresh,
            BoxThresh = def.BoxThresh,
            UnClipRatio = 2.0f,
            DoAngle = def.DoAngle,
            MostAngle = def.MostAngle,
            ReturnWordBox = def.ReturnWordBox,
            ReturnSingleCharBox = def.ReturnSingleCharBox,
        };
    }

    private static readonly RapidOcrOptions _ocrOptions = BuildOcrOptions();

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private string ModelDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Devez", "Models", "v5");

    public bool IsModelReady => _ocr != null;

    /// 모델 준비(없으면 v3.0 다운로드 후 세션 초기화). progress는 UI 표시용(백그라운드 스레드에서 보고)
    public async Task EnsureModelAsync(IProgress<string>? progress = null)
    {
        if (_ocr != null) return;

        await Task.Run(() =>
        {
            // Checked again because two callers can both pass the first check before either one
            // finishes loading.
            if (_ocr != null) return;

            var dir = ModelDir;
            Directory.CreateDirectory(dir);

            var detPath = Path.Combine(dir, DetFile);
            var clsPath = Path.Combine(dir, ClsFile);
            var recPath = Path.Combine(dir, RecFile);
            var dictPath = Path.Combine(dir, DictFile);

            // Files are fetched one at a time in this order. A failure throws out of Task.Run and
            // leaves _ocr null, so a later call retries only the files that are still missing.
            DownloadIfMissing(detPath, "감지 모델", progress);
            DownloadIfMissing(clsPath, "분류 모델", progress);
            DownloadIfMissing(recPath, "인식 모델", progress);
            DownloadIfMissing(dictPath, "사전", progress);

            progress?.Report("모델 로드 중…");
            lock (_lock)
            {
                // Only one thread builds the engine; a second waiter finds _ocr already set and
                // keeps the first instance.
                if (_ocr != null) return;

                var ocr = new RapidOcr();
                using var sess = RapidOcr.GetDefaultSessionOptions(0);
                ocr.InitModels(detPath, clsPath, recPath, dictPath, sess);
                // _ocr is assigned only after InitModels returns, so IsModelReady never sees a
                // half-initialized engine.
                _ocr = ocr;
            }
        });
    }

    // 3회 재시도 + 2xx/길이확인 후 원자적 이름 변경(.tmp→최종). 일시적 GitHub 503/네트워크 드롭 대응
    private void DownloadIfMissing(string path, string label, IProgress<string>? progress)
    {
        // A present, non-empty file counts as complete, because downloads reach this path only
        // through the final rename.
        if (File.Exists(path) && new FileInfo(path).Length > 0) return;

        var fileName = Path.GetFileName(path);
        var url = ReleaseBase + fileName;
        // Data goes to a .tmp sibling first, so an interrupted download never leaves a partial
        // file under the final name.
        var tmp = path + ".tmp";
        Exception? lastEx = null;

        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                progress?.Report(attempt == 1 ? $"{label} 다운로드 중…" : $"{label} 다시 시도 중… ({attempt}/3)");

                // Blocking is acceptable here because the caller is already on a pool thread
                // inside Task.Run; headers-read mode streams the body instead of buffering it.
                using var resp = _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                resp.EnsureSuccessStatusCode();

                var total = resp.Content.Headers.ContentLength ?? -1L;
                long downloaded = 0;

                using var src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dst.Write(buffer, 0, read);
                        downloaded += read;

                        // A percentage is reported only when Content-Length was sent; for example,
                        // 40,960 of 81,920 bytes reports 50%.
                        if (total > 0 && progress != null)
                            progress.Report($"{label} 다운로드… {downloaded * 100.0 / total:F0}%");
                    }
                    dst.Flush();
                }

                // Rejects a truncated body when the length is known, and any body under 1 KiB
                // regardless of headers.
                if (total > 0 && downloaded != total)
                    throw new IOException($"다운로드 크기 불일치 (받음 {downloaded} / 기대 {total})");
                if (downloaded < 1024)
                    throw new IOException($"다운로드 응답이 비정상적으로 작음 ({downloaded} bytes)");

                File.Move(tmp, path, true);
                return;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* 무시 */ }
                // Backoff grows linearly: 800 ms after the first failure, 1,600 ms after the
                // second, and no wait after the third.
                if (attempt < 3) System.Threading.Thread.Sleep(800 * attempt);
            }
        }

        throw new IOException($"{label} 다운로드 실패 (3회 시도): " + lastEx?.Message, lastEx);
    }

    /// 모델 로드됨 이후 PNG를 OCR. 텍스트만 반환
    public string ExtractText(byte[] pngBytes)
    {
        var ocr = _ocr ?? throw new InvalidOperationException("모델이 로드되지 않았습니다.");

        using var src = SKBitmap.Decode(pngBytes);
        if (src == null) throw new InvalidOperationException("이미지를 디코딩할 수 없습니다.");

        var bitmap = src;
        // Preprocess returns null when no scaling is needed, so finally disposes only a newly made
        // bitmap; src is released by its using.
        var scaled = Preprocess(src);
        if (scaled != null) bitmap = scaled;
        try
        {
            var result = ocr.Detect(bitmap, _ocrOptions);
            // StrRes is preferred. The block texts joined one per line are the fallback, and an
            // empty string means nothing was recognized.
            if (!string.IsNullOrWhiteSpace(result.StrRes))
                return result.StrRes.Trim();

            if (result.TextBlocks != null && result.TextBlocks.Length > 0)
                return string.Join("\n", result.TextBlocks.Select(b => b.Text)).Trim();

            return "";
        }
        finally
        {
            scaled?.Dispose();
        }
    }

    private static SKBitmap? Preprocess(SKBitmap src)
    {
        var small = Math.Max(src.Width, src.Height);
        // Only images whose longer side is under 480 px are enlarged; zero-size images are left as
        // they are.
        if (small <= 0 || small >= SmallSide) return null;

        // For example, a 300x200 image gives 820/300 ≈ 2.73, rounded to 3, so 900x600; a 400 px
        // side gives 2.05, rounded to 2.
        var factor = Math.Clamp((int)Math.Round(UpTarget / (double)small), 2, 3);
        var info = new SKImageInfo(src.Width * factor, src.Height * factor, src.ColorType, src.AlphaType);
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
        return src.Resize(info, sampling);
    }
}
