/*
 * Removes the background from a WPF bitmap using an ONNX segmentation model. The model is
 * downloaded over HTTP on first use and cached under the local application data folder.
 * EnsureModelAsync must complete before RemoveBg, which otherwise throws. RemoveBg copies the
 * image to BGRA bytes and resamples it into a 1024×1024 normalized RGB tensor. It then runs the
 * session, turns the first output into a 0–255 mask, scales the mask back to the source size and
 * writes it into the alpha channel of a new frozen bitmap.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using TalkRemind_WPF;

namespace TalkRemind_WPF.Services
{
public class RemoveBgService
{
    private const string ModelUrl = "https://models.example/devez-models/v1.0/birefnet-lite.onnx";
    private const string ModelFileName = "birefnet-lite.onnx";
    /// <summary>
    /// Side length of the square input tensor and output mask; the tensor shape, both resize scales
    /// and all mask indexing depend on it, so it must match the model's input size.
    /// </summary>
    private const int ModelSize = 1024;

    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Null until EnsureModelAsync loads the model; IsModelReady and RemoveBg both test it.
    /// </summary>
    private InferenceSession? _session;

    private readonly object _lock = new();

    /// <summary>
    /// The folder part is created on demand in EnsureModelAsync before any download.
    /// </summary>
    private string ModelPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Devez", "Models", ModelFileName);

    /// <summary>
    /// 모델 파일 없으면 다운로드 후 InferenceSession 생성. 이미 로드됐으면 즉시 반환.
    /// <paramref name="progress"/>: 0–100 (%). 다운로드 없이 로드만 하면 null.
    /// </summary>
    public async Task EnsureModelAsync(IProgress<double>? progress = null)
    {
        // 이미 로드된 경우 빠른 반환
        if (_session is not null) return;

        // The work runs on a pool thread because DownloadModel blocks on its HTTP calls and sleeps
        // between retries.
        await Task.Run(() =>
        {
            // Double-checked locking
            if (_session is not null) return;

            string path = ModelPath;
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // A zero-length file counts as missing and is fetched again; any non-empty file is
            // loaded as it is.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                DownloadModel(path, progress);

            // The null check is repeated under the lock because two callers can both pass the
            // earlier checks; only the first to enter creates the session.
            lock (_lock)
            {
                if (_session is null)
                {
                    byte[] modelBytes = File.ReadAllBytes(path);
                    _session = new InferenceSession(modelBytes);
                }
            }
        });
    }

    /// <summary>
    /// 모델이 로드되어 RemoveBg()를 즉시 실행할 수 있는지 여부.
    /// </summary>
    public bool IsModelReady => _session is not null;

    // ─── 다운로드 ────────────────────────────────────────────────────

    /// <summary>
    /// 모델 다운로드 (재시도 포함 3회). 찢어진/불완전 다운로드를 방지하려고:
    ///   · 임시 파일(.tmp)에 받은 뒤 성공하면 원본 경로로 원자적 이동
    ///   · 1 KB 미만은 실패 처리
    ///     (Content-Length가 있으면 일치 검증도 수행)
    /// HttpCompletionOption.ResponseHeadersRead로 스트리밍 수신 (전체를 메모리에 올리지 않음).
    /// </summary>
    private static void DownloadModel(string path, IProgress<double>? progress)
    {
        // Data goes to a sibling temporary file so a broken transfer never overwrites the file at
        // path.
        var tmpPath = path + ".tmp";
        Exception? last = null;
        // Any exception in an attempt, including a bad status or a failed size check, moves on to
        // the next attempt, up to three in all.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var response = _http
                    .GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead)
                    .GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();

                // Null when the server sends no length; progress is then reported only once, as
                // 100 after the loop.
                long? total = response.Content.Headers.ContentLength;
                using var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();

                long written = 0;
                using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, bytesRead);
                        written += bytesRead;
                        if (total.HasValue && total.Value > 0)
                            progress?.Report((double)written / total.Value * 100.0);
                    }
                    fs.Flush();
                }

                // 무결성 검증 — Content-Length 가 있으면 일치, 그리고 최소 1 KB 체크
                if (total.HasValue && total.Value > 0 && written != total.Value)
                    throw new IOException($"다운로드 크기 불일치 (받음 {written} / 기대 {total.Value})");
                // Example: a 500-byte response with no Content-Length passes the length check
                // above but fails here.
                if (written < 1024)
                    throw new IOException($"다운로드 응답이 비정상적으로 작음 ({written} bytes)");

                progress?.Report(100);

                // 성공 — 원본 경로로 원자적 이동
                File.Move(tmpPath, path, overwrite: true);
                return;
            }
            catch (Exception ex)
            {
                // Kept so the final exception carries the last failure's message and inner
                // exception.
                last = ex;
                // 실패한 임시 파일 제거
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                // No wait follows the third failure, which falls through to the throw below.
                if (attempt < 3)
                    Thread.Sleep(800 * attempt);  // 0.8s, 1.6s
            }
        }
        throw new IOException($"배경 제거 모델 다운로드 실패 (3회 시도): {last?.Message}", last);
    }

    // ─── 추론 ────────────────────────────────────────────────────────

    // 전처리: Bgra32 픽셀 → 1024x1024 RGB float tensor
    // 후처리: sigmoid → 원본 해상도로 bilinear 업스케일 → 원본 픽셀에 알파로 합성
    public BitmapSource RemoveBg(BitmapSource image)
    {
        if (_session is null)
            throw new InvalidOperationException("Model not loaded. Call EnsureModelAsync first.");

        int srcW = image.PixelWidth;
        int srcH = image.PixelHeight;

        // Bgra32로 변환 + CPU 메모리에 복사
        var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        // Rows are packed at exactly four bytes per pixel, which CompositeMask relies on when it
        // walks the buffer in steps of four.
        int stride = srcW * 4;
        byte[] imgBgra = new byte[stride * srcH];
        converted.CopyPixels(imgBgra, stride, 0);

        // 전처리: 1024x1024 bilinear resize + ImageNet 정규화 → NCHW float tensor
        var inputName = _session.InputNames[0];
        // Batch of one, channels in R, G, B order, ModelSize rows by ModelSize columns.
        var inputTensor = new DenseTensor<float>(new[] { 1, 3, ModelSize, ModelSize });
        ResizeAndNormalizeBgra(imgBgra, srcW, srcH, inputTensor);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
        };

        // Only the first input name and the first output are used; the output is read at index [0,
        // 0, y, x].
        using var results = _session.Run(inputs);
        var outputTensor = results[0].AsTensor<float>();

        // 후처리: sigmoid → 1024 mask
        byte[] smallMask = PostProcessMask(outputTensor);

        // 원본 해상도로 bilinear 업스케일 + BGRA 합성
        return CompositeMask(imgBgra, srcW, srcH, smallMask);
    }

    // 원본 BGRA → 1024x1024 RGB float tensor (bilinear + ImageNet 정규화, RGB 순서)
    private static void ResizeAndNormalizeBgra(
        byte[] bgra, int srcW, int srcH, DenseTensor<float> tensor)
    {
        // Source pixels per model pixel; for example, a 2048-pixel-wide image gives 2 and a
        // 512-pixel-wide one gives 0.5.
        float scaleX = (float)srcW / ModelSize;
        float scaleY = (float)srcH / ModelSize;

        const int ModelPixels = ModelSize * ModelSize;
        var rArr = new float[ModelPixels];
        var gArr = new float[ModelPixels];
        var bArr = new float[ModelPixels];
        float maxVal = 0f;

        for (int y = 0; y < ModelSize; y++)
        {
            // Maps the model pixel centre back to source coordinates; with scale 2, y = 0 gives
            // 0.5, so source rows 0 and 1 each get weight 0.5.
            float srcY = (y + 0.5f) * scaleY - 0.5f;
            int y0 = (int)Math.Floor(srcY);
            int y1 = y0 + 1;
            float wy = srcY - y0;
            // Clamping after wy is taken keeps edges in range. For example, srcY = -0.25 gives y0
            // = -1 and y1 = 0 with wy = 0.75, and both rows clamp to 0, so the weights still sum
            // to 1.
            y0 = Math.Clamp(y0, 0, srcH - 1);
            y1 = Math.Clamp(y1, 0, srcH - 1);

            for (int x = 0; x < ModelSize; x++)
            {
                float srcX = (x + 0.5f) * scaleX - 0.5f;
                int x0 = (int)Math.Floor(srcX);
                int x1 = x0 + 1;
                float wx = srcX - x0;
                x0 = Math.Clamp(x0, 0, srcW - 1);
                x1 = Math.Clamp(x1, 0, srcW - 1);

                float w00 = (1f - wx) * (1f - wy);
                float w10 = wx * (1f - wy);
                float w01 = (1f - wx) * wy;
                float w11 = wx * wy;

                int i00 = (y0 * srcW + x0) * 4;
                int i10 = (y0 * srcW + x1) * 4;
                int i01 = (y1 * srcW + x0) * 4;
                int i11 = (y1 * srcW + x1) * 4;

                int pxIdx = y * ModelSize + x;
                // BGRA → RGB
                rArr[pxIdx] = w00 * bgra[i00 + 2] + w10 * bgra[i10 + 2] + w01 * bgra[i01 + 2] + w11 * bgra[i11 + 2];
                gArr[pxIdx] = w00 * bgra[i00 + 1] + w10 * bgra[i10 + 1] + w01 * bgra[i01 + 1] + w11 * bgra[i11 + 1];
                bArr[pxIdx] = w00 * bgra[i00]     + w10 * bgra[i10]     + w01 * bgra[i01]     + w11 * bgra[i11];

                float pixMax = Math.Max(rArr[pxIdx], Math.Max(gArr[pxIdx], bArr[pxIdx]));
                if (pixMax > maxVal) maxVal = pixMax;
            }
        }

        // Values are divided by the largest interpolated channel value rather than by 255, so the
        // brightest channel becomes 1.0; the 1e-6 floor avoids dividing by zero on an all-black
        // image.
        float scale = Math.Max(maxVal, 1e-6f);
        for (int i = 0; i < rArr.Length; i++)
        {
            // The flat index i splits into row i / ModelSize and column i % ModelSize; each
            // channel is then shifted and scaled by its own fixed constants.
            tensor[0, 0, i / ModelSize, i % ModelSize] = (rArr[i] / scale - 0.485f) / 0.229f;
            tensor[0, 1, i / ModelSize, i % ModelSize] = (gArr[i] / scale - 0.456f) / 0.224f;
            tensor[0, 2, i / ModelSize, i % ModelSize] = (bArr[i] / scale - 0.406f) / 0.225f;
        }
    }

    // sigmoid 후 min-max 정규화 → byte[] (0~255)
    private static byte[] PostProcessMask(Tensor<float> output)
    {
        int n = ModelSize * ModelSize;
        var raw = new float[n];
        float minV = float.MaxValue, maxV = float.MinValue;

        for (int y = 0; y < ModelSize; y++)
        {
            for (int x = 0; x < ModelSize; x++)
            {
                float sig = 1f / (1f + (float)Math.Exp(-output[0, 0, y, x]));
                int i = y * ModelSize + x;
                raw[i] = sig;
                if (sig < minV) minV = sig;
                if (sig > maxV) maxV = sig;
            }
        }

        // Stretches the sigmoid values so the lowest maps to 0 and the highest to 255; with min
        // 0.2 and max 0.6, a value of 0.4 normalizes to 0.5 and truncates to byte 127.
        float range = maxV - minV;
        var masked = new byte[n];
        for (int i = 0; i < n; i++)
        {
            // When all values are nearly equal, the whole mask becomes 0, meaning fully
            // transparent, instead of dividing by a tiny range.
            float norm = range > 1e-6f ? (raw[i] - minV) / range : 0f;
            masked[i] = (byte)(norm * 255f);
        }
        return masked;
    }

    // 1024 small mask → 원본 해상도 bilinear 업스케일 → 원본 BGRA에 alpha 덧입힘
    private static BitmapSource CompositeMask(byte[] imgPixels, int w, int h, byte[] smallMask)
    {
        var alpha = new byte[w * h];
        // Model pixels per output pixel, the inverse of the scale used when shrinking the input.
        float scaleX = (float)ModelSize / w;
        float scaleY = (float)ModelSize / h;

        for (int y = 0; y < h; y++)
        {
            float srcY = (y + 0.5f) * scaleY - 0.5f;
            int y0 = (int)Math.Floor(srcY);
            int y1 = y0 + 1;
            float wy = srcY - y0;
            y0 = Math.Clamp(y0, 0, ModelSize - 1);
            y1 = Math.Clamp(y1, 0, ModelSize - 1);

            for (int x = 0; x < w; x++)
            {
                float srcX = (x + 0.5f) * scaleX - 0.5f;
                int x0 = (int)Math.Floor(srcX);
                int x1 = x0 + 1;
                float wx = srcX - x0;
                x0 = Math.Clamp(x0, 0, ModelSize - 1);
                x1 = Math.Clamp(x1, 0, ModelSize - 1);

                float interpolated =
                    (1f - wx) * (1f - wy) * smallMask[y0 * ModelSize + x0] +
                    wx * (1f - wy) * smallMask[y0 * ModelSize + x1] +
                    (1f - wx) * wy * smallMask[y1 * ModelSize + x0] +
                    wx * wy * smallMask[y1 * ModelSize + x1];

                // The four weights sum to 1, so the result stays within 0–255; the clamp only
                // guards float rounding before the byte cast.
                alpha[y * w + x] = (byte)Math.Clamp(interpolated, 0f, 255f);
            }
        }

        int outStride = w * 4;
        var output = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
        var outPixels = new byte[outStride * h];

        // Colour bytes are copied unchanged and the original alpha is replaced by the mask; Bgra32
        // is not premultiplied, so colours need no scaling.
        for (int i = 0; i < imgPixels.Length; i += 4)
        {
            outPixels[i + 0] = imgPixels[i + 0];
            outPixels[i + 1] = imgPixels[i + 1];
            outPixels[i + 2] = imgPixels[i + 2];
            outPixels[i + 3] = alpha[i / 4];
        }

        output.WritePixels(new Int32Rect(0, 0, w, h), outPixels, outStride, 0);
        // Freezing makes the returned bitmap usable from threads other than the one that created
        // it.
        output.Freeze();
        return output;
    }
}
} // namespace TalkRemind_WPF.Services
