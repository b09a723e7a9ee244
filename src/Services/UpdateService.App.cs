using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;

namespace TalkRemind_WPF.Services;

// 앱 쪽: 설치 파일을 받아 실행한 뒤 앱을 끝낸다.
public static partial class UpdateService
{
    /// <summary>
    /// 설치 파일을 임시 폴더에 받아(진행률 0–1 보고) 실행하고, 세션을 저장하며 앱을 종료한다.
    /// 설치 프로그램이 끝나면 새 버전을 다시 띄운다. 실패하면 예외를 그대로 올린다(호출자가 브라우저 다운로드를 제안).
    /// </summary>
    public static async Task DownloadAndRelaunchAsync(UpdateInfo info, IProgress<double> progress)
    {
        var name = string.IsNullOrWhiteSpace(info.FileName) ? $"Devez-{info.Version}-setup.exe" : info.FileName;
        var path = Path.Combine(Path.GetTempPath(), name);

        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        using (var res = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            res.EnsureSuccessStatusCode();
            long? total = res.Content.Headers.ContentLength;
            await using var src = await res.Content.ReadAsStreamAsync();
            await using var dst = File.Create(path);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0) progress.Report((double)done / total.Value);
            }
        }
        progress.Report(1);

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Application.Current.MainWindow is Views.MainWindow mw) mw.RequestExit();
            Application.Current.Shutdown();
        });
    }
}
