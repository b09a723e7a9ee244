/*
 * Persists REST request history and saved requests as one indented JSON file in a folder under the
 * roaming application data directory. Load returns an empty Data when the file is missing or
 * unreadable, or when it deserializes to null. Save creates the folder, overwrites the whole file
 * and swallows any error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TalkRemind_WPF.Services
{
    /// <summary>
    /// REST 검사기의 로컬 저장부(최근 이력·저장 요청) 영속화. %AppData%\Devez 폴더에
    /// 별도 파일로 둔다.
    /// </summary>
    public static class RestStore
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Devez");
        private static readonly string FilePath = Path.Combine(Dir, "rest_requests.json");

        /// <summary>
        /// Both lists start empty, so a JSON file lacking either property still loads with non-null
        /// lists.
        /// </summary>
        public sealed class Data
        {
            public List<Item> History { get; set; } = new();
            public List<Item> Saved   { get; set; } = new();
        }

        /// <summary>요청 스냅샷.</summary>
        public sealed record Item(string Name, string Method, string Url, string Headers, string Body);

        public static Data Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new Data();
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
            }
            catch { return new Data(); }
        }

        public static void Save(Data data)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath,
                    JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* 검사기 영속화는 best-effort — 실패해도 기능 본체 영향 없음 */ }
        }
    }
}
