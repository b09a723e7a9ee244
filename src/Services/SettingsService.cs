/*
 * Keeps one in-memory LocalSettings object per signed-in account, read lazily from a JSON file in
 * the roaming AppData folder and written back through Save after almost every setter. Save either
 * writes at once through SaveLocal or, inside a BeginBatchSave/EndBatchSave pair, defers one write
 * until the outermost pair closes. ApplyRow merges a row from the database into the cache: shared
 * values come from the row, and values that belong to this machine are copied back from the
 * previous cache. ToDbRow builds the row to upload from a snapshot that leaves out machine-only
 * data. A few values that live outside the JSON file (remembered e-mail, auto-login credentials,
 * PIN lockout) are read and written directly under one current-user registry key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

/// <summary>설정을 PC(AppData\Tellator\settings*.json)에 저장하고, 공유할 설정만 DB와 동기화하는 저장소.</summary>
public static class SettingsService
{
    /// <summary>
    /// Registry key under the current user hive; MigrateFromRegistry reads old settings from it,
    /// and the e-mail, auto-login and PIN methods still read and write it directly.
    /// </summary>
    private const string RegPath = @"Software\Tellator";
    /// <summary>
    /// Guards only the temp-file write and rename in SaveLocal, so two threads saving at once
    /// cannot interleave their file writes.
    /// </summary>
    private static readonly object _saveLock = new();
    /// <summary>
    /// Lazily filled cache behind Current; null means the next Current access reads the file again
    /// through LoadLocal, which is how SwitchUser forces a reload.
    /// </summary>
    private static LocalSettings? _current;
    /// <summary>
    /// Nesting depth of BeginBatchSave calls; while it is above zero Save only sets _savePending
    /// instead of writing.
    /// </summary>
    private static int _saveSuspendDepth;
    /// <summary>
    /// Set when Save was asked for during a batch, so that EndBatchSave knows to write once when
    /// the depth returns to zero.
    /// </summary>
    private static bool _savePending;

    /// <summary>
    /// Raised by SaveBrowserRoomLastUrl with the room id and the new URL, only after a changed
    /// value has been saved.
    /// </summary>
    public static event Action<string, string>? BrowserRoomLastUrlChanged;

    /// <summary>
    /// Account id that selects the settings file; null selects the shared settings.json.
    /// </summary>
    private static string? _userId;

    /// <summary>로그인된 계정별 설정 파일. 미로그인이면 기존처럼 settings.json.</summary>
    private static string SettingsFilePath => _userId == null
        ? Path.Combine(AppDataDir, "settings.json")
        : Path.Combine(AppDataDir, $"settings_{_userId}.json");

    /// <summary>
    /// Folder for all settings files and for the theme.txt file that MigrateFromRegistry and
    /// ApplyRow read and write.
    /// </summary>
    private static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator");

    /// <summary>설정 소유 계정을 전환한다. 바뀌면 in-memory 캐시를 비우고(다음 Current 참조 때 그 계정 파일에서 새로 읽음),
    /// settings.json만 있고 계정 전용 파일이 없으면 1회 복사한다. 같은 계정으로 다시 호출되면 아무 일도 일어나지 않는다.</summary>
    public static void SwitchUser(string? userId)
    {
        // Comparing before assigning keeps a repeat call with the same id from dropping the cache,
        // so unsaved in-memory changes survive it.
        if (_userId == userId) return;
        // The id must be stored before MigrateSettingsIfNeeded runs, because that method takes its
        // target path from SettingsFilePath, which reads _userId.
        _userId = userId;
        // Dropping the cache makes the next Current access call LoadLocal, which now reads the new
        // account's file.
        _current = null;
        // 계정 전용 파일이 아직 없을 수 있으니 settings.json→settings_{userId}.json 1회 복사 마이그레이션.
        // (userId가 null이면 경로가 settings.json 그대로라 복사할 게 없다.)
        if (userId != null) MigrateSettingsIfNeeded();
    }

    /// <summary>
    /// Gives an account its first settings file by copying the shared settings.json, so the account
    /// starts from this PC's earlier settings and not from defaults.
    /// </summary>
    private static void MigrateSettingsIfNeeded()
    {
        var targetFile = SettingsFilePath; // _userId 설정된 상태 기준
        // An existing account file is never overwritten, so the copy happens at most once per
        // account.
        if (File.Exists(targetFile)) return;
        var sourceFile = Path.Combine(AppDataDir, "settings.json");
        // With no shared file either, nothing is copied and LoadLocal later falls back to the
        // registry migration.
        if (!File.Exists(sourceFile)) return;
        // A failed copy is ignored; LoadLocal will then find no account file and build one from
        // the registry and defaults.
        try { File.Copy(sourceFile, targetFile); } catch { /* 마이그레이션 실패해도 새 파일로 진행 */ }
    }

    /// <summary>
    /// First access calls LoadLocal and caches the result; every getter and setter below goes
    /// through this property, so any of them can trigger the initial file read.
    /// </summary>
    public static LocalSettings Current => _current ??= LoadLocal();

    /// <summary>
    /// Calls nest; for example Begin, Begin, three setters, End, End writes the file only once, at
    /// the second End.
    /// </summary>
    public static void BeginBatchSave() => _saveSuspendDepth++;
    public static void EndBatchSave()
    {
        // An End without a matching Begin leaves the depth at zero and does not go negative.
        if (_saveSuspendDepth > 0) _saveSuspendDepth--;
        // The write happens only when the outermost batch closes and at least one Save was
        // deferred; an empty batch writes nothing.
        if (_saveSuspendDepth == 0 && _savePending)
        {
            // Cleared before writing so that a Save raised while this write runs is not lost or
            // doubled.
            _savePending = false;
            // When the cache is null at this point, a default LocalSettings object is written.
            SaveLocal(_current ?? new LocalSettings());
        }
    }

    /// <summary>일괄 저장 중이면 저장을 미루고, 아니면 바로 파일에 쓴다.</summary>
    private static void Save()
    {
        // Inside a batch nothing is written yet; the request is recorded and EndBatchSave performs
        // it.
        if (_saveSuspendDepth > 0)
        {
            _savePending = true;
            return;
        }
        // Outside a batch every call rewrites the whole settings file from the cached object.
        SaveLocal(_current ?? new LocalSettings());
    }

    // ── 로컬 JSON ──────────────────────────────────
    private static LocalSettings LoadLocal()
    {
        // The path depends on _userId, so the file read here is the current account's file or the
        // shared one.
        var file = SettingsFilePath;
        if (File.Exists(file))
        {
            // Any read or parse failure falls to the catch below, which keeps a .bak copy and
            // continues with the registry migration.
            try
            {
                // A JSON body of null yields null here and, without any backup, also ends in the
                // registry migration below.
                var s = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(file));
                // The steps inside upgrade older file contents in place before the object is
                // cached: a LargeFont of true with FontScale 0 becomes FontScale 1, and rooms that
                // have a working folder but no machine entry are assigned to this machine.
                if (s != null)
                {
                    // 마이그레이션: 기존 LargeFont bool → FontScale int
                    if (s.LargeFont && s.FontScale == 0)
                        s.FontScale = 1;
                    // 마이그레이션: 기존 Claude코드 채팅방에 머신 정보가 없으면 현재 머신으로 기록한다.
                    foreach (var roomId in s.ClaudeCodeRoomDirs.Keys)
                        s.ClaudeCodeRoomMachines.TryAdd(roomId, Environment.MachineName);
                    // TryAdd leaves existing machine entries alone, so only rooms with no recorded
                    // machine are claimed by this PC.
                    foreach (var roomId in s.OpenCodeRoomDirs.Keys)
                        s.OpenCodeRoomMachines.TryAdd(roomId, Environment.MachineName);
                    // FontScale is capped at 1; for example a stored 2 loads as 1, and negative
                    // values are left as they are.
                    if (s.FontScale > 1) s.FontScale = 1;
                    // Redmine API 키가 평문으로 저장되어 있으면 DPAPI로 1회 보호 후 재저장한다
                    // (마이그레이션: 암호화 도입 전에 저장된 설정 호환).
                    if (!string.IsNullOrEmpty(s.RedmineApiKey) && !s.RedmineApiKey.StartsWith("dpapi:", StringComparison.Ordinal))
                    {
                        // If protection fails, ProtectSecret returns the plain text, and the
                        // StartsWith check above will try again on the next load.
                        s.RedmineApiKey = ProtectSecret(s.RedmineApiKey);
                        // The protected key is written back at once so the plain value no longer
                        // stays in the file.
                        SaveLocal(s);
                    }
                    // Only this successful path returns without writing the file, apart from the
                    // key re-save above.
                    return s;
                }
            }
            catch
            {
                // Keeps a copy of the unreadable file before it is replaced below.
                try { File.Copy(file, file + ".bak", overwrite: true); } catch { }
            }
        }
        // 로컬에 파일 없음 → 레지스트리에서 이전 설정 마이그레이션
        var migrated = MigrateFromRegistry();
        // Writing the migrated object at once replaces a missing or unreadable file, so later
        // loads read JSON and do not go back to the registry.
        SaveLocal(migrated);
        return migrated;
    }

    /// <summary>
    /// Builds settings from the older registry values and theme.txt; any value that is missing, or
    /// is not stored as a DWORD, takes the default given after the null-coalescing operator.
    /// </summary>
    private static LocalSettings MigrateFromRegistry()
    {
        var s = new LocalSettings();
        // Any registry error is swallowed, and the object keeps whatever values were read before
        // it plus constructor defaults for the rest.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            // A missing key skips all registry values, so only theme.txt below can change the
            // defaults.
            if (key != null)
            {
                // Defaults differ by value: SendOnEnter, ShowUnreadBadge and CloseToTray default
                // to on and are off only when stored as 0, while the others default to off and are
                // on only when stored as exactly 1.
                s.SendOnEnter = (key.GetValue("SendOnEnter") as int? ?? 1) != 0;
                s.ShowUnreadBadge = (key.GetValue("ShowUnreadBadge") as int? ?? 1) != 0;
                s.DoubleClickToCheck = (key.GetValue("DoubleClickToCheck") as int? ?? 0) == 1;
                s.DashSeparator = (key.GetValue("DashSeparator") as int? ?? 0) == 1;
                s.CloseToTray = (key.GetValue("CloseToTray") as int? ?? 1) != 0;
                s.AutoLockEnabled = (key.GetValue("AutoLockEnabled") as int? ?? 0) == 1;
                // Only the listed minute counts are accepted; for example a stored 15 or a missing
                // value both give 5.
                var lockVal = key.GetValue("AutoLockMinutes") as int?;
                s.AutoLockMinutes = lockVal is 1 or 5 or 10 or 30 or 60 ? lockVal.Value : 5;
                s.Use12Hour = (key.GetValue("Use12Hour") as int? ?? 0) == 1;
                s.ChatLeftAlign = (key.GetValue("ChatLeftAlign") as int? ?? 0) == 1;
                s.HideMessageTime = (key.GetValue("HideMessageTime") as int? ?? 0) == 1;
                s.EventNotificationEnabled = (key.GetValue("EventNotificationEnabled") as int? ?? 0) == 1;
                var leadVal = key.GetValue("EventNotificationLeadMinutes") as int?;
                // The lead time accepts 0, 5, 10, 30 or 60; anything else, or no value, gives 0.
                s.EventNotificationLeadMinutes = leadVal is 0 or 5 or 10 or 30 or 60 ? leadVal.Value : 0;
                s.CalendarOpen = (key.GetValue("CalendarOpen") as int? ?? 0) == 1;
                s.CalendarListMode = (key.GetValue("CalendarListMode") as int? ?? 0) == 1;
                // The period preset is copied without a range check.
                s.CalendarPeriodPreset = key.GetValue("CalendarPeriodPreset") as int? ?? 0;
            }
        }
        catch { }

        // Same theme.txt path that ApplyRow writes after each database apply, so the theme
        // survives for this migration too.
        var legacyThemePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "theme.txt");
        try
        {
            // Surrounding whitespace and line breaks are removed before the text is used as the
            // theme.
            if (File.Exists(legacyThemePath))
                s.Theme = File.ReadAllText(legacyThemePath).Trim();
        }
        catch { }

        return s;
    }

    /// <summary>
    /// Writes the whole object as JSON; it does not check the batch depth, so callers that should
    /// respect batching go through Save.
    /// </summary>
    private static void SaveLocal(LocalSettings s)
    {
        // 여러 스레드(백그라운드 폴링 + UI)가 동시에 저장해도 파일이 섞여 깨지지 않도록 직렬화한다.
        // 같은 디렉터리의 임시 파일에 쓴 뒤 원자적으로 교체해, 읽는 쪽이 중간에 부분 파일을 보지 않게 한다.
        lock (_saveLock)
        {
            try
            {
                // The path is read inside the lock, so a concurrent SwitchUser can change which
                // file this write targets.
                var file = SettingsFilePath;
                // Creates the AppData folder on first use; nothing happens when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The temp file sits next to the target so the rename below stays in the same
                // directory.
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(s));
                // The overwriting move replaces the old file in one step, so a reader sees the old
                // or the new content, not a half-written file.
                File.Move(tmp, file, overwrite: true);
            }
            catch { }
        }
    }

    /// <summary>Redmine API 키를 현재 사용자 범위 DPAPI로 보호한다(설정 파일·백업에서 평문 유출 방지). "dpapi:" 접두로 보호된 값임을 표시한다.
    /// 보호에 실패하면 평문 그대로 저장한다.</summary>
    private static string ProtectSecret(string plain)
    {
        // Empty input stays empty with no prefix, so UnprotectSecret returns it as empty too.
        if (string.IsNullOrEmpty(plain)) return "";
        try
        {
            // CurrentUser scope ties the protected bytes to the current Windows user, so only that
            // user profile can unprotect them.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            // Base64 keeps the binary ciphertext storable as a JSON string after the prefix.
            return "dpapi:" + Convert.ToBase64String(bytes);
        }
        catch { return plain; }
    }

    /// <summary>ProtectSecret가 만든 "dpapi:" 값을 복호한다. 접두가 없는 값(레거시)은 그대로, 복호 실패는 빈 문자열을 돌려준다.</summary>
    private static string UnprotectSecret(string? stored)
    {
        // Null and empty both read as an empty key.
        if (string.IsNullOrEmpty(stored)) return "";
        // Values without the prefix are older plain-text values and are returned unchanged.
        if (!stored.StartsWith("dpapi:", StringComparison.Ordinal)) return stored;
        try
        {
            // The range operator drops the prefix before Base64 decoding.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored["dpapi:".Length..]), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }

    /// <summary>검색 패널 좌우 분할(제목·JWT·Base64 목록 ↔ 변환 파서) 폭</summary>
    public static void SaveParserJwtSplit(double leftWidth)
    {
        // Stored as given, with no clamping, and written through Save.
        Current.ParserJwtSplitWidth = leftWidth;
        Save();
    }

    /// <summary>채팅 입력칸 최소 높이 로드</summary>
    public static double LoadChatInputMinHeight() => Current.ChatInputMinHeight;

    /// <summary>채팅 입력칸 최소 높이 저장</summary>
    public static void SaveChatInputMinHeight(double minHeight)
    {
        // Stored without a range check.
        Current.ChatInputMinHeight = minHeight;
        Save();
    }

    /// <summary>Signed URL 로컬 캐시 저장 (메시지 ID별)</summary>
    public static void SaveSignedFileUrl(string messageId, string signedUrl)
    {
        // Overwrites any earlier URL for the same message id.
        Current.SignedFileUrls[messageId] = signedUrl;
        Save();
    }

    /// <summary>저장소 채팅방 식별 정보 저장</summary>
    public static void SaveStorageIds(string? projectId, string? folderId, string? roomId)
    {
        // All three ids are set before one Save, so the file never holds a mix of old and new ids.
        Current.StorageProjectId = projectId;
        Current.StorageFolderId = folderId;
        Current.StorageRoomId = roomId;
        Save();
    }

    /// <summary>파일 위치 저장 (메시지 ID별)</summary>
    public static void SaveStoragePosition(string messageId, double x, double y)
    {
        // Stored as a two-element array with x first and y second.
        Current.StoragePositions[messageId] = new[] { x, y };
        Save();
    }

    /// <summary>파일 위치 제거</summary>
    public static void RemoveStoragePosition(string messageId)
    {
        // Save runs even when no entry existed.
        Current.StoragePositions.Remove(messageId);
        Save();
    }

    /// <summary>
    /// Creates and registers an empty state on first use, so each StickyNote save method updates
    /// the cached entry and never a detached object.
    /// </summary>
    private static LocalSettings.StickyNoteLocalState GetOrCreateStickyNoteState(string noteId)
    {
        if (!Current.StickyNoteStates.TryGetValue(noteId, out var state))
        {
            state = new LocalSettings.StickyNoteLocalState();
            Current.StickyNoteStates[noteId] = state;
        }

        // The returned object is the one stored in the dictionary, so changing it changes Current
        // directly.
        return state;
    }

    public static LocalSettings.StickyNoteLocalState? LoadStickyNoteState(string noteId)
    {
        // A note with no stored state returns null, and no entry is created.
        if (!Current.StickyNoteStates.TryGetValue(noteId, out var state))
            return null;

        // Returns a copy, so a caller changing it does not alter the cached state until it calls
        // one of the save methods.
        return new LocalSettings.StickyNoteLocalState
        {
            IsFloating = state.IsFloating,
            X = state.X,
            Y = state.Y,
            Width = state.Width,
            Height = state.Height,
            FontSize = state.FontSize
        };
    }

    public static void SaveStickyNoteFloating(string noteId, bool isFloating)
    {
        // Setting the flag may create the state entry with its other fields at their defaults.
        GetOrCreateStickyNoteState(noteId).IsFloating = isFloating;
        Save();
    }

    public static void SaveStickyNoteBounds(string noteId, double x, double y, double width, double height)
    {
        // All four bounds go into the same state object before one Save.
        var state = GetOrCreateStickyNoteState(noteId);
        state.X = x;
        state.Y = y;
        state.Width = width;
        state.Height = height;
        Save();
    }

    public static void SaveStickyNoteFontSize(string noteId, double fontSize)
    {
        // Stored without clamping.
        GetOrCreateStickyNoteState(noteId).FontSize = fontSize;
        Save();
    }

    public static void RemoveStickyNoteState(string noteId)
    {
        // Save runs only when an entry was actually removed.
        if (Current.StickyNoteStates.Remove(noteId))
            Save();
    }

    /// <summary>Signed URL 조회</summary>
    public static string? LoadSignedFileUrl(string messageId)
        => Current.SignedFileUrls.TryGetValue(messageId, out var url) ? url : null;

    /// <summary>Signed URL 제거</summary>
    public static void RemoveSignedFileUrl(string messageId)
    {
        // Save runs only when a URL was actually removed.
        if (Current.SignedFileUrls.Remove(messageId))
            Save();
    }

    /// <summary>
    /// These one-line pairs read a field from Current and set it followed by Save; only setters
    /// that clamp or normalize get their own comment below.
    /// </summary>
    public static bool LoadClipboardWatcherEnabled() => Current.ClipboardWatcherEnabled;
    public static void SaveClipboardWatcherEnabled(bool v) { Current.ClipboardWatcherEnabled = v; Save(); }

    public static bool LoadClipboardSyncEnabled() => Current.ClipboardSyncEnabled;
    public static void SaveClipboardSyncEnabled(bool v) { Current.ClipboardSyncEnabled = v; Save(); }

    public static bool LoadColorSyncEnabled() => Current.ColorSyncEnabled;
    public static void SaveColorSyncEnabled(bool v) { Current.ColorSyncEnabled = v; Save(); }

    public static void SaveColorPickerHideWindow(bool v) { Current.ColorPickerHideWindow = v; Save(); }

    public static List<string> LoadMarkdownEditorDirectories() => Current.MarkdownEditorDirectories;
    /// <summary>
    /// The list instance passed in is stored as is, and the load method returns the cached list
    /// itself.
    /// </summary>
    public static void SaveMarkdownEditorDirectories(List<string> v) { Current.MarkdownEditorDirectories = v; Save(); }

    public static string LoadMarkdownEditorDirectory() => Current.MarkdownEditorDirectory;
    public static void SaveMarkdownEditorDirectory(string v) { Current.MarkdownEditorDirectory = v; Save(); }

    public static List<string> LoadMarkdownEditorPinnedDirectories() => Current.MarkdownEditorPinnedDirectories;
    public static void SaveMarkdownEditorPinnedDirectories(List<string> v) { Current.MarkdownEditorPinnedDirectories = v; Save(); }

    public static Dictionary<string, string> LoadMarkdownEditorAliases() => Current.MarkdownEditorAliases;
    /// <summary>
    /// The dictionary instance is stored as is, so later changes by the caller change the cache
    /// without a Save.
    /// </summary>
    public static void SaveMarkdownEditorAliases(Dictionary<string, string> v) { Current.MarkdownEditorAliases = v; Save(); }

    public static double LoadMarkdownEditorFontSize() => Current.MarkdownEditorFontSize;
    /// <summary>
    /// Clamped to 10..32 before storing; for example 40 is stored as 32 and 8 as 10.
    /// </summary>
    public static void SaveMarkdownEditorFontSize(double v) { Current.MarkdownEditorFontSize = Math.Clamp(v, 10, 32); Save(); }

    public static double LoadToolboxPreviewFontSize() => Current.ToolboxPreviewFontSize;
    /// <summary>
    /// Clamped to 10..28; for example 30 is stored as 28.
    /// </summary>
    public static void SaveToolboxPreviewFontSize(double v) { Current.ToolboxPreviewFontSize = Math.Clamp(v, 10, 28); Save(); }

    public static double LoadParserFontSize() => Current.ParserFontSize;
    /// <summary>
    /// Clamped to the same 10..28 range as the toolbox preview size.
    /// </summary>
    public static void SaveParserFontSize(double v) { Current.ParserFontSize = Math.Clamp(v, 10, 28); Save(); }

    /// <summary>
    /// Splits entries into an ordered list of hex codes and a name map that holds only entries with
    /// a non-blank name.
    /// </summary>
    public static void SaveColorHistory(List<ColorEntry> entries)
    {
        Current.ColorHistory = entries.Select(e => e.Hex).ToList();
        // The map ignores case, and ToDictionary throws on a repeated key, so named entries must
        // have distinct hex codes even when letter case differs.
        Current.ColorNames   = entries.Where(e => !string.IsNullOrWhiteSpace(e.Name))
                                      .ToDictionary(e => e.Hex, e => e.Name!, StringComparer.OrdinalIgnoreCase);
        Save();
    }
    /// <summary>
    /// Rebuilds entries in history order; a hex code with no entry in the name map gets a null
    /// name.
    /// </summary>
    public static List<ColorEntry> LoadColorEntries()
        => Current.ColorHistory
                  .Select(h => new ColorEntry { Hex = h, Name = Current.ColorNames.TryGetValue(h, out var n) ? n : null })
                  .ToList();

    public static int LoadTerminalFontSizePt() => Current.TerminalFontSizePt;
    /// <summary>
    /// Stored without validation; ApplyRow keeps this value only when it is above zero.
    /// </summary>
    public static void SaveTerminalFontSizePt(int pt) { Current.TerminalFontSizePt = pt; Save(); }

    public static bool LoadBlockImeFullShape() => Current.BlockImeFullShape;
    public static void SaveBlockImeFullShape(bool v) { Current.BlockImeFullShape = v; Save(); }

    public static bool LoadShellHideCommands() => Current.ShellHideCommands;
    public static void SaveShellHideCommands(bool v) { Current.ShellHideCommands = v; Save(); }

    /// <summary>
    /// Any stored format string other than "Text", including an empty one, loads as Markdown.
    /// </summary>
    public static ChatExportOptions LoadExportOptions() => new ChatExportOptions
    {
        Format = Current.ExportFormat == "Text" ? ExportFormat.Text : ExportFormat.Markdown,
        NumberLines = Current.ExportNumberLines,
        IncludeChecked = Current.ExportIncludeChecked,
        MarkChecked = Current.ExportMarkChecked,
        IncludeDateTime = Current.ExportIncludeDateTime,
        IncludeBlocks = Current.ExportIncludeBlocks,
        IncludeAttachments = Current.ExportIncludeAttachments
    };
    public static void SaveExportOptions(ChatExportOptions o)
    {
        // The enum name is stored as text, which is what the "Text" comparison in
        // LoadExportOptions reads back.
        Current.ExportFormat = o.Format.ToString();
        Current.ExportNumberLines = o.NumberLines;
        Current.ExportIncludeChecked = o.IncludeChecked;
        Current.ExportMarkChecked = o.MarkChecked;
        Current.ExportIncludeDateTime = o.IncludeDateTime;
        Current.ExportIncludeBlocks = o.IncludeBlocks;
        Current.ExportIncludeAttachments = o.IncludeAttachments;
        Save();
    }

    public static bool LoadBadgeEnabled() => Current.BadgeEnabled;
    public static void SaveBadgeEnabled(bool v) { Current.BadgeEnabled = v; Save(); }

    public static double LoadBadgeSize() => Current.BadgeSize;
    public static void SaveBadgeSize(double v) { Current.BadgeSize = v; Save(); }

    public static double LoadBadgeOpacity() => Current.BadgeOpacity;
    /// <summary>
    /// Opacity is clamped to 0.5..1.0; for example 0.2 is stored as 0.5.
    /// </summary>
    public static void SaveBadgeOpacity(double v) { Current.BadgeOpacity = Math.Clamp(v, 0.5, 1.0); Save(); }

    public static double LoadBadgeX() => Current.BadgeX;
    public static void SaveBadgeX(double v) { Current.BadgeX = v; Save(); }

    public static double LoadBadgeY() => Current.BadgeY;
    public static void SaveBadgeY(double v) { Current.BadgeY = v; Save(); }

    public static bool LoadActivationHotkeyEnabled() => Current.ActivationHotkeyEnabled;
    public static void SaveActivationHotkeyEnabled(bool v) { Current.ActivationHotkeyEnabled = v; Save(); }

    /// <summary>빠른 메모 백그라운드 단축키 — 단축키 편집 중일 때만 true로 두어 등록을 잠시 해제한다.</summary>
    public static bool SuppressQuickNoteHotkey { get; set; }

    /// <summary>
    /// The flag and the key string are saved together in SaveQuickNoteHotkey, so they are not saved
    /// one at a time.
    /// </summary>
    public static bool LoadQuickNoteHotkeyEnabled() => Current.QuickNoteHotkeyEnabled;

    public static string LoadQuickNoteHotkey() => Current.QuickNoteHotkey;

    /// <summary>
    /// Both values are set before one Save.
    /// </summary>
    public static void SaveQuickNoteHotkey(bool enabled, string hotkey)
    {
        Current.QuickNoteHotkeyEnabled = enabled;
        Current.QuickNoteHotkey = hotkey;
        Save();
    }

    /// <summary>
    /// These five values are written together by SaveTerminalHotkey and are also passed to
    /// TerminalTabHotkey.Configure by ApplyRow.
    /// </summary>
    public static string LoadTerminalHotkeyMod1() => Current.TerminalHotkeyMod1;
    public static bool LoadTerminalHotkeyEnabled() => Current.TerminalHotkeyEnabled;
    public static string LoadTerminalHotkeyMod2() => Current.TerminalHotkeyMod2;
    public static string LoadTerminalHotkeyKeyType() => Current.TerminalHotkeyKeyType;
    public static bool LoadTerminalArrowTabEnabled() => Current.TerminalArrowTabEnabled;

    /// <summary>
    /// All five hotkey fields change before a single Save.
    /// </summary>
    public static void SaveTerminalHotkey(string mod1, string mod2, string keyType, bool arrowTabEnabled, bool enabled)
    {
        Current.TerminalHotkeyEnabled = enabled;
        Current.TerminalHotkeyMod1 = mod1;
        Current.TerminalHotkeyMod2 = mod2;
        Current.TerminalHotkeyKeyType = keyType;
        Current.TerminalArrowTabEnabled = arrowTabEnabled;
        Save();
    }

    // ── Supabase DB 연동 ────────────────────────────
    public static void ApplyFromDb(SupabaseService supabase)
    {
        // Synchronous variant; unlike ApplyFromDbAsync it does not call SwitchUser first, so it
        // merges into whichever file is currently selected.
        var dbTask = supabase.LoadUserSettingsAsync();
        // Blocks the calling thread until the load finishes; a failed load surfaces here as an
        // AggregateException.
        dbTask.Wait();
        var row = dbTask.Result;
        // With no row nothing changes, and local settings stay as they are.
        if (row == null) return;
        ApplyRow(row);
    }

    public static async System.Threading.Tasks.Task ApplyFromDbAsync(TalkRemind_WPF.Services.SupabaseService supabase)
    {
        // Switching first makes ApplyRow load and save the signed-in account's file, not the
        // shared one.
        SwitchUser(supabase.UserId);
        var row = await supabase.LoadUserSettingsAsync();
        // A null row leaves the account's local settings untouched.
        if (row == null) return;
        ApplyRow(row);
    }

    /// <summary>
    /// Builds a new settings object from the database row and then copies back everything that
    /// belongs to this PC from the current cache, before replacing the cache and applying hotkey
    /// and IME side effects.
    /// </summary>
    private static void ApplyRow(UserSettingsRow row)
    {
        // Uses the cache when present; otherwise it reads the file without storing the result in
        // _current, and the assignment at the end caches the merged result instead.
        var current = _current ?? LoadLocal();
        // The key is kept as stored, already protected, and is never taken from the row;
        // CreateDbSettingsSnapshot leaves it out of the upload.
        var apiKey = current.RedmineApiKey;
        var baseUrl = current.RedmineBaseUrl;

        // DB 설정을 받기 전에 이 PC의 Redmine 추적 목록과 갱신 시각을 스냅샷으로 떠 둔다.
        var localIssues = current.RedmineTrackedIssues.Select(CloneTrackedIssue).ToList();
        // Snapshots are taken before deserializing so that the comparisons below use this PC's own
        // values.
        var localTouched = current.RedmineTrackedTouchedAt;

        // Shortcut lists are copied field by field, and entries with a blank path are dropped,
        // because the uploaded snapshot always holds empty shortcut lists.
        var folderShortcuts = current.FolderShortcuts.Select(x => new FolderShortcut
        {
            Id = x.Id, Name = x.Name, Path = x.Path
        }).Where(x => !string.IsNullOrWhiteSpace(x.Path)).ToList();

        var fileShortcuts = current.FileShortcuts.Select(x => new FileShortcut
        {
            Id = x.Id, Name = x.Name, Path = x.Path
        }).Where(x => !string.IsNullOrWhiteSpace(x.Path)).ToList();

        // Shell shortcuts need both a non-blank name and a non-blank command to be kept.
        var shellShortcuts = current.ShellShortcuts.Select(x => new ShellShortcut
        {
            Id = x.Id, Name = x.Name, Command = x.Command, IconPresetId = x.IconPresetId, AutoExit = x.AutoExit, RunSilent = x.RunSilent
        }).Where(x => !string.IsNullOrWhiteSpace(x.Name) && !string.IsNullOrWhiteSpace(x.Command)).ToList();

        // 이 PC에만 저장되는 값들의 스냅샷 — DB 설정을 받은 뒤 그대로 되돌려 놓는다.
        var localPeriodPreset = current.CalendarPeriodPreset;
        // The lines from here to the Markdown and font values copy each machine-only value, with
        // new collections, so later changes to the old cache do not reach the merged object.
        var localListRatio = current.CalendarListRatio;
        var localTerminalFontSizePt = current.TerminalFontSizePt;
        var localRedmineHideDone = current.RedmineHideDone;
        var localRedmineHideOtherAssignee = current.RedmineHideOtherAssignee;
        var localSignedFileUrls = new Dictionary<string, string>(current.SignedFileUrls);
        var localClaudeCodeRoomDirs = new Dictionary<string, string>(current.ClaudeCodeRoomDirs);
        var localClaudeCodeRoomMachines = new Dictionary<string, string>(current.ClaudeCodeRoomMachines);
        var localClaudeCodeRoomSessions = new Dictionary<string, string>(current.ClaudeCodeRoomSessions);
        var localClaudeCodeRoomLaunched = new List<string>(current.ClaudeCodeRoomLaunched);

        var localOpenCodeRoomDirs = new Dictionary<string, string>(current.OpenCodeRoomDirs);
        var localOpenCodeRoomMachines = new Dictionary<string, string>(current.OpenCodeRoomMachines);
        var localOpenCodeRoomLaunched = new List<string>(current.OpenCodeRoomLaunched);
        var localOpenCodeRoomSessions = new Dictionary<string, string>(current.OpenCodeRoomSessions);

        var localAiChatRoomDirs       = new Dictionary<string, string>(current.AiChatRoomDirs);
        var localAiChatRoomMachines   = new Dictionary<string, string>(current.AiChatRoomMachines);
        var localAiChatRoomSessions   = new Dictionary<string, string>(current.AiChatRoomSessions);
        var localAiChatRoomLaunched   = new List<string>(current.AiChatRoomLaunched);

        var localBrowserRoomUrls      = new Dictionary<string, string>(current.BrowserRoomUrls);
        var localBrowserRoomLastUrls  = new Dictionary<string, string>(current.BrowserRoomLastUrls);
        var localNotepadRoomIds       = new HashSet<string>(current.NotepadRoomIds);
        var localRailMenuVisible      = new Dictionary<string, bool>(current.RailMenuVisible);
        var localRailMenuTouchedAt    = current.RailMenuTouchedAt;
        var localBadgeEnabled         = current.BadgeEnabled;
        var localBadgeSize            = current.BadgeSize;
        var localBadgeOpacity         = current.BadgeOpacity;
        var localBadgeX               = current.BadgeX;
        var localBadgeY               = current.BadgeY;
        var localPopupWindows         = new Dictionary<string, LocalSettings.PopupWindowState>(current.PopupWindows);
        var localMarkdownEditorDirectories = new List<string>(current.MarkdownEditorDirectories);
        var localMarkdownEditorDirectory = current.MarkdownEditorDirectory;
        var localMarkdownEditorPinnedDirectories = new List<string>(current.MarkdownEditorPinnedDirectories);
        var localMarkdownEditorAliases = new Dictionary<string, string>(current.MarkdownEditorAliases);
        var localMarkdownEditorFontSize = current.MarkdownEditorFontSize;
        var localToolboxPreviewFontSize = current.ToolboxPreviewFontSize;
        var localParserFontSize = current.ParserFontSize;
        var localShellHideCommands = current.ShellHideCommands;

        // The full JSON in SettingsJson is preferred; the flat columns are only a fallback.
        LocalSettings s;
        if (!string.IsNullOrEmpty(row.SettingsJson))
        {
            // A JSON null or a parse error both fall back to the flat columns, which fill only the
            // dozen basic fields and leave the rest at their defaults.
            try { s = JsonSerializer.Deserialize<LocalSettings>(row.SettingsJson) ?? FallbackFromRow(row); }
            catch { s = FallbackFromRow(row); }
        }
        else
        {
            s = FallbackFromRow(row);
        }

        // URL shortcuts follow the same rule as the other shortcut lists: blank URLs are dropped.
        var urlShortcuts = current.UrlShortcuts.Select(x => new UrlShortcut
        {
            Id = x.Id, Name = x.Name, Url = x.Url
        }).Where(x => !string.IsNullOrWhiteSpace(x.Url)).ToList();

        // The four shortcut lists are replaced entirely by this PC's lists.
        s.FolderShortcuts = folderShortcuts;
        s.FileShortcuts = fileShortcuts;
        s.ShellShortcuts = shellShortcuts;
        s.UrlShortcuts = urlShortcuts;
        s.RedmineApiKey = apiKey;
        // The row's base URL wins when it has one; the local URL fills in only when the row's is
        // empty.
        if (string.IsNullOrEmpty(s.RedmineBaseUrl) && !string.IsNullOrEmpty(baseUrl))
            s.RedmineBaseUrl = baseUrl;

        // Redmine 추적 목록은 병합하지 않고, 로컬과 DB 중 더 최근에 바뀐 쪽을 통째로 채택한다.
        var localIssuesTouched = ParseTrackedTouchedAt(localTouched);
        // A missing or unparseable stamp counts as the earliest possible time, so a side that has
        // never been touched loses to any stamped side.
        var dbIssuesTouched = ParseTrackedTouchedAt(s.RedmineTrackedTouchedAt);
        // Local wins when its stamp is later, or when the stamps are equal and the local list is
        // not empty; for example with both stamps missing and two local issues, the local list is
        // kept, and with both stamps missing and no local issues, the database list is kept.
        if (localIssuesTouched > dbIssuesTouched)
        {
            s.RedmineTrackedIssues = localIssues;
            s.RedmineTrackedTouchedAt = localTouched;
        }
        else if (!(dbIssuesTouched > localIssuesTouched) && localIssues.Count > 0)
        {
            // 동률이면 로컬이 비어 있지 않을 때 로컬 우선.
            s.RedmineTrackedIssues = localIssues;
            s.RedmineTrackedTouchedAt = localTouched;
        }

        // From here the PC-only values are restored; values that were only snapshot, not merged,
        // replace the database copy entirely.
        s.CalendarPeriodPreset = localPeriodPreset;
        s.CalendarListRatio = localListRatio;
        // A local size of zero or less leaves the size from the database in place.
        if (localTerminalFontSizePt > 0)
            s.TerminalFontSizePt = localTerminalFontSizePt;
        s.RedmineHideDone = localRedmineHideDone;
        s.RedmineHideOtherAssignee = localRedmineHideOtherAssignee;
        // Signed URL cache entries come only from this PC.
        s.SignedFileUrls = localSignedFileUrls;
        // Working folders are replaced by the local map, while machine and session maps are merged
        // with local entries overriding database entries of the same room.
        s.ClaudeCodeRoomDirs = localClaudeCodeRoomDirs;
        foreach (var kv in localClaudeCodeRoomMachines)
            s.ClaudeCodeRoomMachines[kv.Key] = kv.Value;
        foreach (var kv in localClaudeCodeRoomSessions)
            s.ClaudeCodeRoomSessions[kv.Key] = kv.Value;
        s.ClaudeCodeRoomLaunched = localClaudeCodeRoomLaunched;

        // OpenCode follows the same pattern except that sessions replace the database map entirely
        // instead of being merged.
        s.OpenCodeRoomDirs = localOpenCodeRoomDirs;
        foreach (var kv in localOpenCodeRoomMachines)
            s.OpenCodeRoomMachines[kv.Key] = kv.Value;
        s.OpenCodeRoomLaunched = localOpenCodeRoomLaunched;
        s.OpenCodeRoomSessions = localOpenCodeRoomSessions;

        // Folders and launched rooms replace the database values; machines and sessions are merged
        // with local entries taking priority.
        s.AiChatRoomDirs     = localAiChatRoomDirs;
        foreach (var kv in localAiChatRoomMachines)
            s.AiChatRoomMachines[kv.Key] = kv.Value;
        foreach (var kv in localAiChatRoomSessions)
            s.AiChatRoomSessions[kv.Key] = kv.Value;
        s.AiChatRoomLaunched = localAiChatRoomLaunched;

        // Browser URLs and notepad room ids are unions: database entries stay, and local entries
        // are added or override by key.
        foreach (var kv in localBrowserRoomUrls)
            s.BrowserRoomUrls[kv.Key] = kv.Value;
        foreach (var kv in localBrowserRoomLastUrls)
            s.BrowserRoomLastUrls[kv.Key] = kv.Value;
        foreach (var id in localNotepadRoomIds)
            s.NotepadRoomIds.Add(id);
        // 하단 메뉴 보임/숨김은 RailMenuTouchedAt으로 로컬이 DB보다 최근(또는 같음)이면 로컬 맵을 통째로 채택한다.
        var localRailTouched = ParseTrackedTouchedAt(localRailMenuTouchedAt);
        var dbRailTouched = ParseTrackedTouchedAt(s.RailMenuTouchedAt);
        // Unlike the issue list, the local map also wins on a tie; an empty local map never
        // replaces the database map, whatever the stamps say.
        if (localRailTouched >= dbRailTouched && localRailMenuVisible.Count > 0)
        {
            s.RailMenuVisible = localRailMenuVisible;
            s.RailMenuTouchedAt = localRailMenuTouchedAt;
        }

        // Badge, popup, Markdown editor and font values are always this PC's.
        s.BadgeEnabled = localBadgeEnabled;
        s.BadgeSize = localBadgeSize;
        s.BadgeOpacity = localBadgeOpacity;
        s.BadgeX = localBadgeX;
        s.BadgeY = localBadgeY;
        s.PopupWindows = localPopupWindows;
        s.MarkdownEditorDirectories = localMarkdownEditorDirectories;
        s.MarkdownEditorDirectory = localMarkdownEditorDirectory;
        s.MarkdownEditorPinnedDirectories = localMarkdownEditorPinnedDirectories;
        s.MarkdownEditorAliases = localMarkdownEditorAliases;
        s.MarkdownEditorFontSize = localMarkdownEditorFontSize;
        s.ToolboxPreviewFontSize = localToolboxPreviewFontSize;
        s.ParserFontSize = localParserFontSize;
        s.ShellHideCommands = localShellHideCommands;
        // Values kept only on this PC are copied back from the previous cache object.
        foreach (var kv in current.AiChatRoomModel)
            s.AiChatRoomModel[kv.Key] = kv.Value;
        // These per-room maps are merged from the previous cache into the new object, local
        // entries overriding any of the same key.
        foreach (var kv in current.AiChatRoomEffort)
            s.AiChatRoomEffort[kv.Key] = kv.Value;
        foreach (var kv in current.AiChatRoomAgent)
            s.AiChatRoomAgent[kv.Key] = kv.Value;
        foreach (var kv in current.StickyNoteStates)
            s.StickyNoteStates[kv.Key] = kv.Value;
        // Color history and export options are taken from the previous cache by reference, not
        // copied.
        s.ColorHistory = current.ColorHistory;
        s.ColorNames = current.ColorNames;
        s.ExportFormat = current.ExportFormat;
        s.ExportNumberLines = current.ExportNumberLines;
        s.ExportIncludeChecked = current.ExportIncludeChecked;
        s.ExportMarkChecked = current.ExportMarkChecked;
        s.ExportIncludeDateTime = current.ExportIncludeDateTime;
        s.ExportIncludeBlocks = current.ExportIncludeBlocks;
        s.ExportIncludeAttachments = current.ExportIncludeAttachments;
        s.ChatInputMinHeight = current.ChatInputMinHeight;
        s.ParserJwtSplitWidth = current.ParserJwtSplitWidth;
        s.OpenPopupRoomIds = current.OpenPopupRoomIds;

        // The cache is swapped only after the merge is complete, so no reader sees the half-built
        // object.
        _current = s;
        // Goes through Save, so an open batch defers this write.
        Save();
        // IME blocking follows the merged flag, so a change made on another PC takes effect here
        // right after the apply.
        if (s.BlockImeFullShape) ImeFullShapeBlocker.Install();
        else ImeFullShapeBlocker.Uninstall();

        // Terminal hotkeys are reconfigured from the merged values.
        TerminalTabHotkey.Configure(s.TerminalHotkeyMod1, s.TerminalHotkeyMod2, s.TerminalHotkeyKeyType, s.TerminalArrowTabEnabled, s.TerminalHotkeyEnabled);
        // Dispatcher.Invoke runs the refresh on the UI thread and waits for it, so calling
        // ApplyRow from a background thread still updates the activation hotkey.
        if (System.Windows.Application.Current is App app)
            app.Dispatcher.Invoke(app.RefreshActivationHotkey);

        // Mirrors the merged theme into theme.txt, the file MigrateFromRegistry reads if the JSON
        // file is lost.
        var legacyThemePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "theme.txt");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(legacyThemePath)!);
            File.WriteAllText(legacyThemePath, s.Theme);
        }
        catch { }
    }

    /// <summary>
    /// Builds settings from the flat row columns only; every field not listed keeps its
    /// LocalSettings default.
    /// </summary>
    private static LocalSettings FallbackFromRow(UserSettingsRow row) => new()
    {
        SendOnEnter = row.SendOnEnter,
        ShowUnreadBadge = row.ShowUnreadBadge,
        DoubleClickToCheck = row.DoubleClickToCheck,
        DashSeparator = row.DashSeparator,
        CloseToTray = row.CloseToTray,
        AutoLockEnabled = row.AutoLockEnabled,
        AutoLockMinutes = row.AutoLockMinutes,
        Use12Hour = row.Use12Hour,
        ChatLeftAlign = row.ChatLeftAlign,
        HideMessageTime = row.HideMessageTime,
        CalendarOpen = row.CalendarOpen,
        Theme = row.Theme
    };

    public static UserSettingsRow ToDbRow(string theme)
    {
        // The given theme is stored and saved locally before the row is built, so the upload and
        // the local file agree.
        Current.Theme = theme;
        Save();
        // The snapshot excludes machine-only data, so the JSON in the row is safe to merge into
        // another PC's settings.
        var dbSettings = CreateDbSettingsSnapshot();
        // The flat columns repeat the same fields that FallbackFromRow reads back, so a row with
        // an unreadable SettingsJson still restores them.
        return new UserSettingsRow
        {
            SettingsJson = JsonSerializer.Serialize(dbSettings),

            SendOnEnter = Current.SendOnEnter,
            ShowUnreadBadge = Current.ShowUnreadBadge,
            DoubleClickToCheck = Current.DoubleClickToCheck,
            DashSeparator = Current.DashSeparator,
            CloseToTray = Current.CloseToTray,
            AutoLockEnabled = Current.AutoLockEnabled,
            AutoLockMinutes = Current.AutoLockMinutes,
            Use12Hour = Current.Use12Hour,
            ChatLeftAlign = Current.ChatLeftAlign,
            HideMessageTime = Current.HideMessageTime,
            CalendarOpen = Current.CalendarOpen,
            Theme = Current.Theme
        };
    }

    /// <summary>DB에 올릴 설정 스냅샷: PC별 바로가기 목록은 비우고 공유 설정만 담는다.</summary>
    private static LocalSettings CreateDbSettingsSnapshot() => new()
    {
        // DB 공유값
        SendOnEnter = Current.SendOnEnter, ShowUnreadBadge = Current.ShowUnreadBadge,
        DoubleClickToCheck = Current.DoubleClickToCheck, EscCloseRoom = Current.EscCloseRoom,
        DashSeparator = Current.DashSeparator, CloseToTray = Current.CloseToTray,
        AutoLockEnabled = Current.AutoLockEnabled, AutoLockMinutes = Current.AutoLockMinutes,
        Use12Hour = Current.Use12Hour, ChatLeftAlign = Current.ChatLeftAlign,
        HideMessageTime = Current.HideMessageTime,
        UseCodeBlock = Current.UseCodeBlock, UseRoomTab = Current.UseRoomTab,
        ShowThreadTabLocation = Current.ShowThreadTabLocation,
        UseClaudeCodeCli = Current.UseClaudeCodeCli, UseWebBrowser = Current.UseWebBrowser,
        ClaudeCodeRoomMachines = new Dictionary<string, string>(Current.ClaudeCodeRoomMachines),
        ClaudeCodeRoomSessions = new Dictionary<string, string>(Current.ClaudeCodeRoomSessions),
        UseOpenCodeCli = Current.UseOpenCodeCli,
        OpenCodeRoomMachines = new Dictionary<string, string>(Current.OpenCodeRoomMachines),
        AiChatRoomMachines = new Dictionary<string, string>(Current.AiChatRoomMachines),
        AiChatRoomSessions = new Dictionary<string, string>(Current.AiChatRoomSessions),
        BrowserRoomUrls = new Dictionary<string, string>(Current.BrowserRoomUrls),
        BrowserRoomLastUrls = new Dictionary<string, string>(Current.BrowserRoomLastUrls),
        NotepadRoomIds = new HashSet<string>(Current.NotepadRoomIds),
        HideCardPreview = Current.HideCardPreview,
        EventNotificationEnabled = Current.EventNotificationEnabled,
        EventNotificationLeadMinutes = Current.EventNotificationLeadMinutes,
        CalendarOpen = Current.CalendarOpen, CalendarListMode = Current.CalendarListMode,
        CalendarPeriodPreset = Current.CalendarPeriodPreset,
        Theme = Current.Theme, LargeFont = Current.FontScale >= 1, FontScale = Current.FontScale,
        UseGpuAcceleration = Current.UseGpuAcceleration,
        PinnedMessages = new Dictionary<string, string>(Current.PinnedMessages),
        FolderShortcuts = [],
        FileShortcuts = [],
        ShellShortcuts = [],
        UrlShortcuts = [],
        ShortcutLaunchMonitor = Current.ShortcutLaunchMonitor,
        NotificationMonitorDevice = Current.NotificationMonitorDevice,
        ClipboardWatcherEnabled = Current.ClipboardWatcherEnabled,
        ClipboardSyncEnabled = Current.ClipboardSyncEnabled,
        ColorSyncEnabled = Current.ColorSyncEnabled,
        ColorPickerHideWindow = Current.ColorPickerHideWindow,
        BlockImeFullShape = Current.BlockImeFullShape,
        RedmineBaseUrl = Current.RedmineBaseUrl,
        RedminePollingMinutes = Current.RedminePollingMinutes,
        RedmineToastEnabled = Current.RedmineToastEnabled,
        RedmineTrackedIssues = Current.RedmineTrackedIssues.Select(CloneTrackedIssue).ToList(),
        RedmineTrackedTouchedAt = Current.RedmineTrackedTouchedAt,
        RedmineSelectedIssueId = Current.RedmineSelectedIssueId,
        RedmineHideDone = Current.RedmineHideDone,
        RedmineHideOtherAssignee = Current.RedmineHideOtherAssignee,
        StorageProjectId = Current.StorageProjectId,
        StorageFolderId = Current.StorageFolderId,
        StorageRoomId = Current.StorageRoomId,
        StoragePositions = new Dictionary<string, double[]>(Current.StoragePositions),
        RailMenuVisible = new Dictionary<string, bool>(Current.RailMenuVisible),
        RailMenuTouchedAt = Current.RailMenuTouchedAt,
        TerminalHotkeyEnabled = Current.TerminalHotkeyEnabled,
        TerminalHotkeyMod1 = Current.TerminalHotkeyMod1,
        TerminalHotkeyMod2 = Current.TerminalHotkeyMod2,
        TerminalHotkeyKeyType = Current.TerminalHotkeyKeyType,
        TerminalArrowTabEnabled = Current.TerminalArrowTabEnabled,
        ActivationHotkeyEnabled = Current.ActivationHotkeyEnabled,
        QuickNoteHotkeyEnabled = Current.QuickNoteHotkeyEnabled,
        QuickNoteHotkey = Current.QuickNoteHotkey,
        WeatherEnabled = Current.WeatherEnabled,
        WeatherRegionSido = Current.WeatherRegionSido,
        WeatherRegionName = Current.WeatherRegionName,
        WeatherNx = Current.WeatherNx,
        WeatherNy = Current.WeatherNy,
        ShowTodayScheduleBar = Current.ShowTodayScheduleBar,
        ShowZentatraIpBar = Current.ShowZentatraIpBar,
        ShowTagMonitorBar = Current.ShowTagMonitorBar,
        ShowPerfMonitorBar = Current.ShowPerfMonitorBar,
        MonitorTagIds = new List<string>(Current.MonitorTagIds),
        OpenThreadTabIds = Current.OpenThreadTabIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList(),
        SelectedThreadTabId = Current.SelectedThreadTabId
    };

    /// <summary>
    /// Parses the round-trip text written by DateTime.UtcNow.ToString("o"); null, empty or
    /// malformed input gives DateTime.MinValue, which loses every comparison in ApplyRow.
    /// </summary>
    private static DateTime ParseTrackedTouchedAt(string? iso)
        => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value : DateTime.MinValue;

    /// <summary>
    /// Deep-copies an issue, including its three id lists, so the snapshot and the live list share
    /// no mutable list.
    /// </summary>
    private static TrackedIssue CloneTrackedIssue(TrackedIssue x) => new()
    {
        IssueId = x.IssueId,
        Title = x.Title,
        ProjectName = x.ProjectName,
        StatusText = x.StatusText,
        DotState = x.DotState,
        LastChangeText = x.LastChangeText,
        LastStatus = x.LastStatus,
        LastChildIds = new List<int>(x.LastChildIds),
        LastRelationIds = new List<int>(x.LastRelationIds),
        NewIssueIds = new List<int>(x.NewIssueIds),
        FailCount = x.FailCount,
        AddedAt = x.AddedAt
    };

    // ── 폴더 바로가기 ──────────────────────────
    public static List<FolderShortcut> LoadFolderShortcuts() => Current.FolderShortcuts.Select(x => new FolderShortcut
    {
        Id = x.Id, Name = x.Name, Path = x.Path
    }).ToList();

    /// <summary>
    /// Normalizes before storing: a blank id gets a new GUID, name and path are trimmed, and
    /// entries with a blank path after trimming are dropped.
    /// </summary>
    public static void SaveFolderShortcuts(List<FolderShortcut> shortcuts)
    {
        Current.FolderShortcuts = shortcuts.Select(x => new FolderShortcut
        {
            Id = string.IsNullOrWhiteSpace(x.Id) ? Guid.NewGuid().ToString() : x.Id,
            Name = x.Name.Trim(),
            Path = x.Path.Trim()
        }).Where(x => !string.IsNullOrWhiteSpace(x.Path)).ToList();
        Save();
    }

    /// <summary>
    /// Returns copies, so editing the returned shortcuts does not change the cache until
    /// SaveFileShortcuts is called.
    /// </summary>
    public static List<FileShortcut> LoadFileShortcuts() => Current.FileShortcuts.Select(x => new FileShortcut
    {
        Id = x.Id, Name = x.Name, Path = x.Path
    }).ToList();

    /// <summary>
    /// Same normalization as SaveFolderShortcuts.
    /// </summary>
    public static void SaveFileShortcuts(List<FileShortcut> shortcuts)
    {
        Current.FileShortcuts = shortcuts.Select(x => new FileShortcut
        {
            Id = string.IsNullOrWhiteSpace(x.Id) ? Guid.NewGuid().ToString() : x.Id,
            Name = x.Name.Trim(),
            Path = x.Path.Trim()
        }).Where(x => !string.IsNullOrWhiteSpace(x.Path)).ToList();
        Save();
    }

    /// <summary>
    /// Unlike the folder and file loaders, this one also drops entries with a blank URL.
    /// </summary>
    public static List<UrlShortcut> LoadUrlShortcuts() => Current.UrlShortcuts.Select(x => new UrlShortcut
    {
        Id = x.Id,
        Name = x.Name,
        Url = x.Url
    }).Where(x => !string.IsNullOrWhiteSpace(x.Url)).ToList();

    /// <summary>
    /// Trims name and URL and assigns a GUID to any entry with a blank id.
    /// </summary>
    public static void SaveUrlShortcuts(List<UrlShortcut> shortcuts)
    {
        Current.UrlShortcuts = shortcuts.Select(x => new UrlShortcut
        {
            Id = string.IsNullOrWhiteSpace(x.Id) ? Guid.NewGuid().ToString() : x.Id,
            Name = x.Name.Trim(),
            Url = x.Url.Trim()
        }).Where(x => !string.IsNullOrWhiteSpace(x.Url)).ToList();
        Save();
    }

    /// <summary>
    /// The setters from here down mostly store the value and call Save; only those with a check,
    /// clamp or extra side effect get their own comment.
    /// </summary>
    public static bool LoadSendOnEnter() => Current.SendOnEnter;
    public static void SaveSendOnEnter(bool v) { Current.SendOnEnter = v; Save(); }

    public static bool LoadShowUnreadBadge() => Current.ShowUnreadBadge;
    public static void SaveShowUnreadBadge(bool v) { Current.ShowUnreadBadge = v; Save(); }

    public static bool LoadDoubleClickToCheck() => Current.DoubleClickToCheck;
    public static void SaveDoubleClickToCheck(bool v) { Current.DoubleClickToCheck = v; Save(); }

    public static bool LoadEscCloseRoom() => Current.EscCloseRoom;
    public static void SaveEscCloseRoom(bool v) { Current.EscCloseRoom = v; Save(); }

    public static int LoadFontScale() => Current.FontScale;
    public static void SaveFontScale(int v) { Current.FontScale = v; Save(); }

    public static bool LoadDashSeparator() => Current.DashSeparator;
    public static void SaveDashSeparator(bool v) { Current.DashSeparator = v; Save(); }

    public static bool LoadCloseToTray() => Current.CloseToTray;
    public static void SaveCloseToTray(bool v) { Current.CloseToTray = v; Save(); }

    public static bool LoadUseGpuAcceleration() => Current.UseGpuAcceleration;
    public static void SaveUseGpuAcceleration(bool v) { Current.UseGpuAcceleration = v; Save(); }

    public static bool LoadAutoLockEnabled() => Current.AutoLockEnabled;
    public static void SaveAutoLockEnabled(bool v) { Current.AutoLockEnabled = v; Save(); }

    public static int LoadAutoLockMinutes() => Current.AutoLockMinutes;
    public static void SaveAutoLockMinutes(int v) { Current.AutoLockMinutes = v; Save(); }

    public static bool LoadUse12Hour() => Current.Use12Hour;
    public static void SaveUse12Hour(bool v) { Current.Use12Hour = v; Save(); }

    public static bool LoadChatLeftAlign() => Current.ChatLeftAlign;
    public static void SaveChatLeftAlign(bool v) { Current.ChatLeftAlign = v; Save(); }

    public static bool LoadHideMessageTime() => Current.HideMessageTime;
    public static void SaveHideMessageTime(bool v) { Current.HideMessageTime = v; Save(); }

    public static bool LoadUseCodeBlock() => Current.UseCodeBlock;
    public static void SaveUseCodeBlock(bool v) { Current.UseCodeBlock = v; Save(); }

    public static bool LoadUseRoomTab() => Current.UseRoomTab;
    public static void SaveUseRoomTab(bool v) { Current.UseRoomTab = v; Save(); }

    public static bool LoadShowThreadTabLocation() => Current.ShowThreadTabLocation;
    public static void SaveShowThreadTabLocation(bool v) { Current.ShowThreadTabLocation = v; Save(); }

    public static bool LoadUseClaudeCodeCli() => Current.UseClaudeCodeCli;
    public static void SaveUseClaudeCodeCli(bool v) { Current.UseClaudeCodeCli = v; Save(); }

    /// <summary>
    /// Always true, whatever UseWebBrowser holds.
    /// </summary>
    public static bool LoadUseWebBrowser() => true;

    /// <summary>Room id currently belongs to Claude Code CLI (stored on this PC).</summary>
    public static bool IsClaudeCodeRoom(string roomId) => Current.ClaudeCodeRoomMachines.ContainsKey(roomId);

    /// <summary>Claude Code room belongs to this PC and has a working folder set.</summary>
    public static bool IsClaudeCodeRoomUsable(string roomId)
        => Current.ClaudeCodeRoomMachines.TryGetValue(roomId, out var machine)
           && string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
           && Current.ClaudeCodeRoomDirs.ContainsKey(roomId);

    /// <summary>Local working directory for a Claude Code room (this PC).</summary>
    public static string? LoadClaudeCodeRoomDir(string roomId)
        => Current.ClaudeCodeRoomDirs.TryGetValue(roomId, out var dir) ? dir : null;

    /// <summary>
    /// Saving a folder also records this machine as the room's owner, which IsClaudeCodeRoomUsable
    /// checks.
    /// </summary>
    public static void SaveClaudeCodeRoomDir(string roomId, string dir)
    {
        Current.ClaudeCodeRoomDirs[roomId] = dir;
        Current.ClaudeCodeRoomMachines[roomId] = Environment.MachineName;
        Save();
    }

    public static void RemoveClaudeCodeRoomDir(string roomId)
    {
        // The single | operator makes all four removals run even after one succeeds; Save follows
        // if any of them removed something.
        if (Current.ClaudeCodeRoomDirs.Remove(roomId) |
            Current.ClaudeCodeRoomMachines.Remove(roomId) |
            Current.ClaudeCodeRoomSessions.Remove(roomId) |
            Current.ClaudeCodeRoomLaunched.Remove(roomId))
            Save();
    }

    /// <summary>이 채팅방에서 실행할 Claude 대화 세션 ID</summary>
    public static string? LoadClaudeCodeRoomSession(string roomId)
        => Current.ClaudeCodeRoomSessions.TryGetValue(roomId, out var id) ? id : null;

    /// <summary>
    /// The session id is stored even when null.
    /// </summary>
    public static void SaveClaudeCodeRoomSession(string roomId, string? sessionId)
    {
        Current.ClaudeCodeRoomSessions[roomId] = sessionId!;
        Save();
    }

    /// <summary>OpenCode CLI(opencode)로 코딩 세션 채팅방 사용 여부</summary>
    public static bool LoadUseOpenCodeCli() => Current.UseOpenCodeCli;
    public static void SaveUseOpenCodeCli(bool v) { Current.UseOpenCodeCli = v; Save(); }

    /// <summary>Room id currently belongs to OpenCode CLI (stored on this PC).</summary>
    public static bool IsOpenCodeRoom(string roomId) => Current.OpenCodeRoomMachines.ContainsKey(roomId);

    /// <summary>OpenCode room belongs to this PC and has a working folder set.</summary>
    public static bool IsOpenCodeRoomUsable(string roomId)
        => Current.OpenCodeRoomMachines.TryGetValue(roomId, out var machine)
           && string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
           && Current.OpenCodeRoomDirs.ContainsKey(roomId);

    /// <summary>Local working directory for an OpenCode room (this PC).</summary>
    public static string? LoadOpenCodeRoomDir(string roomId)
        => Current.OpenCodeRoomDirs.TryGetValue(roomId, out var dir) ? dir : null;

    /// <summary>
    /// As with Claude Code rooms, saving a folder claims the room for this machine.
    /// </summary>
    public static void SaveOpenCodeRoomDir(string roomId, string dir)
    {
        Current.OpenCodeRoomDirs[roomId] = dir;
        Current.OpenCodeRoomMachines[roomId] = Environment.MachineName;
        Save();
    }

    public static void RemoveOpenCodeRoomDir(string roomId)
    {
        // All four OpenCode collections are cleared for the room before one Save.
        if (Current.OpenCodeRoomDirs.Remove(roomId) |
            Current.OpenCodeRoomMachines.Remove(roomId) |
            Current.OpenCodeRoomLaunched.Remove(roomId) |
            Current.OpenCodeRoomSessions.Remove(roomId))
            Save();
    }

    public static bool IsOpenCodeRoomLaunched(string roomId) => Current.OpenCodeRoomLaunched.Contains(roomId);

    /// <summary>
    /// Adding is idempotent: an already marked room causes no write.
    /// </summary>
    public static void MarkOpenCodeRoomLaunched(string roomId)
    {
        if (Current.OpenCodeRoomLaunched.Contains(roomId)) return;
        Current.OpenCodeRoomLaunched.Add(roomId);
        Save();
    }

    public static string? LoadOpenCodeRoomSession(string roomId)
        => Current.OpenCodeRoomSessions.TryGetValue(roomId, out var id) ? id : null;

    /// <summary>
    /// Overwrites any earlier session for the room.
    /// </summary>
    public static void SaveOpenCodeRoomSession(string roomId, string? sessionId)
    {
        Current.OpenCodeRoomSessions[roomId] = sessionId!;
        Save();
    }

    /// <summary>채팅방이 코딩 에이전트 CLI(Claude Code 또는 OpenCode)에 속하는지</summary>
    public static bool IsCodingAgentRoom(string roomId)
        => IsClaudeCodeRoom(roomId) || IsOpenCodeRoom(roomId);

    /// <summary>코딩 에이전트 CLI 채팅방이 이 PC에서 사용 가능한지</summary>
    public static bool IsCodingAgentRoomUsable(string roomId)
        => IsClaudeCodeRoomUsable(roomId) || IsOpenCodeRoomUsable(roomId);

    // ── AI채팅방(대화형 LLM) ───────────────────────────────────
    public static bool IsAiChatRoom(string roomId) => Current.AiChatRoomMachines.ContainsKey(roomId);

    /// <summary>AI채팅방 사용 가능 여부 — 항상 false.</summary>
    public static bool IsAiChatRoomUsable(string roomId) => false;

    /// <summary>
    /// The AI chat room methods follow the same dir, machine, session and launched pattern as the
    /// coding-agent rooms.
    /// </summary>
    public static string? LoadAiChatRoomDir(string roomId)
        => Current.AiChatRoomDirs.TryGetValue(roomId, out var dir) ? dir : null;

    /// <summary>
    /// Records this machine alongside the folder.
    /// </summary>
    public static void SaveAiChatRoomDir(string roomId, string dir)
    {
        Current.AiChatRoomDirs[roomId] = dir;
        Current.AiChatRoomMachines[roomId] = Environment.MachineName;
        Save();
    }

    /// <summary>
    /// Non-short-circuit | clears every collection for the room before deciding whether to save.
    /// </summary>
    public static void RemoveAiChatRoomDir(string roomId)
    {
        if (Current.AiChatRoomDirs.Remove(roomId) |
            Current.AiChatRoomMachines.Remove(roomId) |
            Current.AiChatRoomSessions.Remove(roomId) |
            Current.AiChatRoomLaunched.Remove(roomId))
            Save();
    }

    /// <summary>AI채팅방 마지막 세션 id</summary>
    public static string? LoadAiChatRoomSession(string roomId)
        => Current.AiChatRoomSessions.TryGetValue(roomId, out var id) ? id : null;

    public static void SaveAiChatRoomSession(string roomId, string? sessionId)
    {
        Current.AiChatRoomSessions[roomId] = sessionId!;
        Save();
    }

    /// <summary>
    /// Lookup is a linear Contains on the launched list.
    /// </summary>
    public static bool IsAiChatRoomLaunched(string roomId) => Current.AiChatRoomLaunched.Contains(roomId);

    /// <summary>
    /// Skips both the add and the write when the room is already marked.
    /// </summary>
    public static void MarkAiChatRoomLaunched(string roomId)
    {
        if (Current.AiChatRoomLaunched.Contains(roomId)) return;
        Current.AiChatRoomLaunched.Add(roomId);
        Save();
    }

    /// <summary>
    /// Writes only when the room was in the list.
    /// </summary>
    public static void UnmarkAiChatRoomLaunched(string roomId)
    {
        if (Current.AiChatRoomLaunched.Remove(roomId)) Save();
    }

    /// <summary>
    /// An empty stored value reads as null, the same as a missing entry.
    /// </summary>
    public static string? LoadAiChatRoomModel(string roomId)
        => Current.AiChatRoomModel.TryGetValue(roomId, out var v) && !string.IsNullOrEmpty(v) ? v : null;

    /// <summary>
    /// Passing null or empty removes the entry instead of storing an empty string.
    /// </summary>
    public static void SaveAiChatRoomModel(string roomId, string value)
    {
        SetOrRemove(Current.AiChatRoomModel, roomId, value);
        Save();
    }

    public static string? LoadAiChatRoomEffort(string roomId)
        => Current.AiChatRoomEffort.TryGetValue(roomId, out var v) && !string.IsNullOrEmpty(v) ? v : null;

    public static void SaveAiChatRoomEffort(string roomId, string value)
    {
        SetOrRemove(Current.AiChatRoomEffort, roomId, value);
        Save();
    }

    public static string? LoadAiChatRoomAgent(string roomId)
        => Current.AiChatRoomAgent.TryGetValue(roomId, out var v) && !string.IsNullOrEmpty(v) ? v : null;

    public static void SaveAiChatRoomAgent(string roomId, string value)
    {
        SetOrRemove(Current.AiChatRoomAgent, roomId, value);
        Save();
    }

    /// <summary>빈 값이면 키를 지우고, 아니면 값을 저장한다.</summary>
    private static void SetOrRemove(Dictionary<string, string> dict, string key, string? value)
    {
        // Keeps the model, effort and agent maps free of empty values, so the loaders' empty check
        // matches the missing-key case.
        if (string.IsNullOrEmpty(value)) dict.Remove(key);
        else dict[key] = value;
    }

    // ── 메모장 채팅방(로컬 저장) ───────────────────────────────
    public static bool IsNotepadRoom(string roomId) => Current.NotepadRoomIds.Contains(roomId);

    /// <summary>
    /// Adding to the set is idempotent, but Save runs every time.
    /// </summary>
    public static void SaveNotepadRoom(string roomId)
    {
        Current.NotepadRoomIds.Add(roomId);
        Save();
    }

    /// <summary>
    /// Writes only when the id was present.
    /// </summary>
    public static void RemoveNotepadRoom(string roomId)
    {
        if (Current.NotepadRoomIds.Remove(roomId)) Save();
    }

    // ── 브라우저 채팅방(로컬 저장) ─────────────────────────────
    public static bool IsBrowserRoom(string roomId) => Current.BrowserRoomUrls.ContainsKey(roomId);

    /// <summary>채팅방에 처음 저장된(고정)URL — 없으면 null.</summary>
    public static string? LoadBrowserRoomUrl(string roomId)
        => Current.BrowserRoomUrls.TryGetValue(roomId, out var url) ? url : null;

    /// <summary>
    /// Replaces any earlier URL for the room; being in this map is what IsBrowserRoom checks.
    /// </summary>
    public static void SaveBrowserRoomUrl(string roomId, string url)
    {
        Current.BrowserRoomUrls[roomId] = url;
        Save();
    }

    public static void RemoveBrowserRoomUrl(string roomId)
    {
        // Non-short-circuit | removes both the fixed URL and the last URL before deciding to save.
        if (Current.BrowserRoomUrls.Remove(roomId) | Current.BrowserRoomLastUrls.Remove(roomId)) Save();
    }

    /// <summary>채팅방 팝업을 마지막으로 닫을 때 보던 URL — 다시 열 때 이 URL로 이동한다.</summary>
    public static string? LoadBrowserRoomLastUrl(string roomId)
        => Current.BrowserRoomLastUrls.TryGetValue(roomId, out var url) ? url : null;

    public static void SaveBrowserRoomLastUrl(string roomId, string url)
    {
        // 같은 값이면 저장과 변경 알림을 생략한다.
        if (Current.BrowserRoomLastUrls.TryGetValue(roomId, out var current) && current == url) return;
        // Only reached when the value differs or the room had no entry.
        Current.BrowserRoomLastUrls[roomId] = url;
        Save();
        // The event is raised after the write, so handlers that read the settings see the new
        // value.
        BrowserRoomLastUrlChanged?.Invoke(roomId, url);
    }

    /// <summary>이 채팅방에서 Claude Code 세션을 한 번이라도 실행했는지</summary>
    public static bool IsClaudeCodeRoomLaunched(string roomId) => Current.ClaudeCodeRoomLaunched.Contains(roomId);

    /// <summary>
    /// Idempotent like the other launch markers.
    /// </summary>
    public static void MarkClaudeCodeRoomLaunched(string roomId)
    {
        if (Current.ClaudeCodeRoomLaunched.Contains(roomId)) return;
        Current.ClaudeCodeRoomLaunched.Add(roomId);
        Save();
    }

    public static bool LoadHideCardPreview() => Current.HideCardPreview;
    public static void SaveHideCardPreview(bool v) { Current.HideCardPreview = v; Save(); }

    // 이벤트 알림(DB 동기화)
    public static bool LoadEventNotificationEnabled() => Current.EventNotificationEnabled;
    public static void SaveEventNotificationEnabled(bool v) { Current.EventNotificationEnabled = v; Save(); }
    /// <summary>시간이 있는 일정 알림의 사전 시간(분 단위)</summary>
    public static int LoadEventNotificationLeadMinutes() => Current.EventNotificationLeadMinutes;
    public static void SaveEventNotificationLeadMinutes(int v) { Current.EventNotificationLeadMinutes = v; Save(); }

    // 달력 패널
    public static bool LoadCalendarOpen() => Current.CalendarOpen;
    public static void SaveCalendarOpen(bool v) { Current.CalendarOpen = v; Save(); }

    public static bool LoadCalendarListMode() => Current.CalendarListMode;
    public static void SaveCalendarListMode(bool v) { Current.CalendarListMode = v; Save(); }

    public static int LoadCalendarPeriodPreset() => Current.CalendarPeriodPreset;
    public static void SaveCalendarPeriodPreset(int v) { Current.CalendarPeriodPreset = v; Save(); }

    /// <summary>목록 모드 분할 비율(목록 쪽) — PC별로 유지된다.</summary>
    public static double LoadCalendarListRatio() => Current.CalendarListRatio;
    /// <summary>
    /// Non-finite input such as NaN or infinity is stored as 0; finite values are clamped to
    /// 0.25..0.6, so 0.8 becomes 0.6 and 0.1 becomes 0.25.
    /// </summary>
    public static void SaveCalendarListRatio(double v) { Current.CalendarListRatio = double.IsFinite(v) ? Math.Clamp(v, 0.25, 0.6) : 0; Save(); }

    /// <summary>Returns the pinned message id for a room, or null if not pinned.</summary>
    public static string? LoadPinnedMessageId(string roomId)
        => Current.PinnedMessages.TryGetValue(roomId, out var id) ? id : null;

    /// <summary>Saves the pinned message id for a room.</summary>
    public static void SavePinnedMessageId(string roomId, string? messageId)
    {
        // A null or empty id unpins the room, and Save runs in both cases.
        if (string.IsNullOrEmpty(messageId)) Current.PinnedMessages.Remove(roomId);
        else Current.PinnedMessages[roomId] = messageId;
        Save();
    }

    /// <summary>
    /// Returns copies of every shell shortcut without filtering.
    /// </summary>
    public static List<ShellShortcut> LoadShellShortcuts() => Current.ShellShortcuts.Select(x => new ShellShortcut
    {
        Id = x.Id,
        Name = x.Name,
        Command = x.Command,
        IconPresetId = x.IconPresetId,
        AutoExit = x.AutoExit,
        RunSilent = x.RunSilent
    }).ToList();

    public static int LoadShortcutLaunchMonitor() => Current.ShortcutLaunchMonitor;
    public static void SaveShortcutLaunchMonitor(int v) { Current.ShortcutLaunchMonitor = v; Save(); }

    public static string LoadNotificationMonitorDevice() => Current.NotificationMonitorDevice;
    public static void SaveNotificationMonitorDevice(string v) { Current.NotificationMonitorDevice = v; Save(); }

    // ── Redmine 설정·추적 ──────────────────────────────────────
    public static string LoadRedmineBaseUrl() => Current.RedmineBaseUrl;
    /// <summary>
    /// Decrypts on each read; a value that cannot be unprotected comes back as an empty string.
    /// </summary>
    public static string LoadRedmineApiKey() => UnprotectSecret(Current.RedmineApiKey); // 저장된 값은 보호된 채로 두고, 읽을 때만 복호한다.
    public static int LoadRedminePollingMinutes() => Current.RedminePollingMinutes;
    public static bool LoadRedmineToastEnabled() => Current.RedmineToastEnabled;

    public static void SaveRedmineConfig(string baseUrl, string apiKey, int pollingMinutes, bool toastEnabled)
    {
        Current.RedmineBaseUrl = baseUrl.Trim();
        // The key is trimmed before protection; an empty key is stored as empty, without the
        // prefix.
        Current.RedmineApiKey = ProtectSecret(apiKey.Trim());
        // Intervals below 1 are raised to 1; for example 0 or -5 both store 1.
        Current.RedminePollingMinutes = pollingMinutes < 1 ? 1 : pollingMinutes;
        Current.RedmineToastEnabled = toastEnabled;
        Save();
    }

    // 날씨 위젯 설정(활성화·지역·격자 좌표)
    public static bool LoadWeatherEnabled() => Current.WeatherEnabled;
    /// <summary>
    /// Region names are stored trimmed; the grid coordinates nx and ny are stored as given.
    /// </summary>
    public static string LoadWeatherRegionSido() => Current.WeatherRegionSido;
    public static string LoadWeatherRegionName() => Current.WeatherRegionName;
    public static int LoadWeatherNx() => Current.WeatherNx;
    public static int LoadWeatherNy() => Current.WeatherNy;

    /// <summary>
    /// All five weather fields are set before one Save.
    /// </summary>
    public static void SaveWeatherConfig(bool enabled, string sido, string name, int nx, int ny)
    {
        Current.WeatherEnabled = enabled;
        Current.WeatherRegionSido = sido.Trim();
        Current.WeatherRegionName = name.Trim();
        Current.WeatherNx = nx;
        Current.WeatherNy = ny;
        Save();
    }

    public static bool LoadShowTodayScheduleBar() => Current.ShowTodayScheduleBar;
    public static void SaveShowTodayScheduleBar(bool v) { Current.ShowTodayScheduleBar = v; Save(); }

    public static bool LoadShowZentatraIpBar() => Current.ShowZentatraIpBar;
    public static void SaveShowZentatraIpBar(bool v) { Current.ShowZentatraIpBar = v; Save(); }

    public static bool LoadShowTagMonitorBar() => Current.ShowTagMonitorBar;
    public static void SaveShowTagMonitorBar(bool v) { Current.ShowTagMonitorBar = v; Save(); }

    public static bool LoadShowPerfMonitorBar() => Current.ShowPerfMonitorBar;
    public static void SaveShowPerfMonitorBar(bool v) { Current.ShowPerfMonitorBar = v; Save(); }

    /// <summary>
    /// Returns a copy, so caller edits do not reach the cache.
    /// </summary>
    public static List<string> LoadMonitorTagIds() => new(Current.MonitorTagIds);
    /// <summary>
    /// The sequence is materialized once into a new list.
    /// </summary>
    public static void SaveMonitorTagIds(IEnumerable<string> ids)
    {
        Current.MonitorTagIds = ids.ToList();
        Save();
    }

    /// <summary>
    /// Returns the cached list itself, not a copy.
    /// </summary>
    public static List<TrackedIssue> LoadRedmineTrackedIssues() => Current.RedmineTrackedIssues;

    public static void SaveRedmineTrackedIssues(IEnumerable<TrackedIssue> issues, bool touch = true)
    {
        Current.RedmineTrackedIssues = issues.ToList();
        // The stamp is what ApplyRow compares against the database copy; passing false saves the
        // list without making it win a later merge.
        if (touch)
            Current.RedmineTrackedTouchedAt = DateTime.UtcNow.ToString("o");
        Save();
    }

    /// <summary>Redmine 탭·추적창에서 보던 이슈</summary>
    public static int LoadRedmineSelectedIssueId() => Current.RedmineSelectedIssueId;

    /// <summary>
    /// Skips the write when the id is unchanged, which avoids rewriting the file on repeated
    /// selection of the same issue.
    /// </summary>
    public static void SaveRedmineSelectedIssueId(int id)
    {
        if (Current.RedmineSelectedIssueId == id) return;
        Current.RedmineSelectedIssueId = id;
        Save();
    }

    public static bool LoadRedmineHideDone() => Current.RedmineHideDone;

    public static void SaveRedmineHideDone(bool v) { Current.RedmineHideDone = v; Save(); }

    public static bool LoadRedmineHideOtherAssignee() => Current.RedmineHideOtherAssignee;

    public static void SaveRedmineHideOtherAssignee(bool v) { Current.RedmineHideOtherAssignee = v; Save(); }

    public static void SaveShellShortcuts(List<ShellShortcut> shortcuts)
    {
        // Line endings in the command are normalized from CRLF to LF before trimming, and the icon
        // preset id goes through the catalog's normalizer.
        Current.ShellShortcuts = shortcuts.Select(x => new ShellShortcut
        {
            Id = string.IsNullOrWhiteSpace(x.Id) ? Guid.NewGuid().ToString() : x.Id,
            Name = x.Name.Trim(),
            Command = x.Command.Replace("\r\n", "\n").Trim(),
            IconPresetId = ShellShortcutIconCatalog.NormalizePresetId(x.IconPresetId),
            AutoExit = x.AutoExit,
            RunSilent = x.RunSilent
        }).Where(x => !string.IsNullOrWhiteSpace(x.Name) && !string.IsNullOrWhiteSpace(x.Command)).ToList();
        // Entries whose trimmed name or command is blank have already been dropped by the Where
        // above.
        Save();
    }

    // ── 하단 메뉴 보임/숨김(PC별 → DB 동기화) ───────────────────
    private static readonly string[] _railMenuKeys =
        { "favorites", "shell", "folder", "shortcut", "urlshortcut", "dbip", "calendar", "parser", "erd", "trash", "redmine", "storage", "lock", "devrequest", "projectarchive", "stickynote", "toolbox", "markdown", "timerpanel", "perfmonitor" };
    /// <summary>메뉴 key별 표시 여부 — 저장되지 않은 key는 기본 표시(true)</summary>
    public static bool LoadRailMenuVisible(string key)
        => Current.RailMenuVisible.TryGetValue(key, out var v) ? v : true;

    public static void SaveRailMenuVisible(Dictionary<string, bool> visible)
    {
        // Every known key is written, and a key missing from the input is stored as visible;
        // stored keys not in the list keep their old values.
        foreach (var key in _railMenuKeys)
            Current.RailMenuVisible[key] = visible.TryGetValue(key, out var v) ? v : true;
        // PC 간 병합(ApplyRow)에서 어느 쪽이 최근에 바뀌었는지 판정하는 데 쓰는 갱신 시각.
        Current.RailMenuTouchedAt = DateTime.UtcNow.ToString("o");
        // The stamp is taken after the map is updated, so ApplyRow treats this PC's menu state as
        // newer than any earlier database copy.
        Save();
    }

    // 이메일 로컬저장
    public static (bool remember, string email) LoadEmail()
    {
        // Any registry failure reads as not remembered with an empty e-mail.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key == null) return (false, "");
            // Remember is true only when the value is a DWORD equal to 1.
            var remember = (key.GetValue("RememberEmail") as int? ?? 0) == 1;
            var email = key.GetValue("LastEmail") as string ?? "";
            return (remember, email);
        }
        catch { return (false, ""); }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it, so the first save works even before anything else
    /// has written the key.
    /// </summary>
    public static void SaveEmail(bool remember, string email)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            if (key == null) return;
            // Remembering stores the flag and the address together.
            if (remember)
            {
                key.SetValue("RememberEmail", 1, RegistryValueKind.DWord);
                key.SetValue("LastEmail", email, RegistryValueKind.String);
            }
            else
            {
                key.SetValue("RememberEmail", 0, RegistryValueKind.DWord);
                // Forgetting deletes the stored address, and a missing value is not an error.
                key.DeleteValue("LastEmail", throwOnMissingValue: false);
            }
        }
        catch { }
    }
    /// <summary>
    /// Only a stored DWORD of 1 counts as enabled; a missing key or any error reads as false.
    /// </summary>
    public static bool LoadAutoLogin()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            return (key?.GetValue("AutoLogin") as int? ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Stored as a DWORD 1 or 0; write errors are ignored.
    /// </summary>
    public static void SaveAutoLogin(bool autoLogin)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key?.SetValue("AutoLogin", autoLogin ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    // ── 자동 로그인 자격증명 — 비밀번호는 현재 사용자 범위 DPAPI로 암호화해 레지스트리에 저장 ──

    public static void SaveAutoLoginCredentials(string email, string password)
    {
        // The password is protected with DPAPI for the current user; the e-mail is stored as plain
        // text.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            if (key == null) return;
            var protectedPassword = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            key.SetValue("AutoLoginEmail", email, RegistryValueKind.String);
            // The protected bytes are stored as a binary value, which LoadAutoLoginCredentials
            // reads back as a byte array.
            key.SetValue("AutoLoginPwd", protectedPassword, RegistryValueKind.Binary);
        }
        catch { }
    }

    /// <summary>
    /// Returns null when the key, the e-mail or the password bytes are missing, or when decryption
    /// fails, for example under a different Windows user.
    /// </summary>
    public static (string email, string password)? LoadAutoLoginCredentials()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key == null) return null;
            var email = key.GetValue("AutoLoginEmail") as string;
            var protectedPassword = key.GetValue("AutoLoginPwd") as byte[];
            if (string.IsNullOrEmpty(email) || protectedPassword == null) return null;
            // The DPAPI scope must match the one used when saving.
            var password = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedPassword, null, DataProtectionScope.CurrentUser));
            return (email, password);
        }
        catch { return null; }
    }

    /// <summary>
    /// Opened writable only if the key exists; with no key there is nothing to clear.
    /// </summary>
    public static void ClearAutoLoginCredentials()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath, writable: true);
            key?.DeleteValue("AutoLoginEmail", throwOnMissingValue: false);
            key?.DeleteValue("AutoLoginPwd", throwOnMissingValue: false);
        }
        catch { }
    }

    // ── PIN 실패 횟수·잠금 해제 시각(레지스트리) ──

    public static int LoadPinFailCount()
    {
        // A missing key or value reads as zero failures.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            return key?.GetValue("PinFailCount") as int? ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Stored as a DWORD; errors are ignored.
    /// </summary>
    public static void SavePinFailCount(int count)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key?.SetValue("PinFailCount", count, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// The stamp is stored as tick text; a missing, unparseable or non-positive value means no lock
    /// and returns DateTime.MinValue.
    /// </summary>
    public static DateTime LoadPinLockUntil()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            // Ticks are read back as UTC, so the value passed to SavePinLockUntil should already
            // be UTC.
            if (long.TryParse(key?.GetValue("PinLockUntil") as string, out var ticks) && ticks > 0)
                return new DateTime(ticks, DateTimeKind.Utc);
        }
        catch { }
        return DateTime.MinValue;
    }

    /// <summary>
    /// Only the tick count is stored; the DateTimeKind is not kept.
    /// </summary>
    public static void SavePinLockUntil(DateTime until)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key?.SetValue("PinLockUntil", until.Ticks.ToString(), RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// Resets both values in one step; the "0" tick text loads as DateTime.MinValue.
    /// </summary>
    public static void ResetPinLockout()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key?.SetValue("PinFailCount", 0, RegistryValueKind.DWord);
            key?.SetValue("PinLockUntil", "0", RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>
    /// A stored state is returned by reference; for a room with none, a new default state is
    /// returned without being stored.
    /// </summary>
    public static LocalSettings.PopupWindowState LoadPopupWindowState(string roomId)
        => Current.PopupWindows.TryGetValue(roomId, out var state) ? state : new LocalSettings.PopupWindowState();

    /// <summary>
    /// Replaces the room's whole state, so any field not passed takes its default, for example a
    /// font size of 14.
    /// </summary>
    public static void SavePopupWindowState(string roomId, double x, double y, double w, double h, bool wasOpen = false, bool topmost = false, double fontSize = 14)
    {
        Current.PopupWindows[roomId] = new LocalSettings.PopupWindowState
        {
            X = x, Y = y, Width = w, Height = h, WasOpen = wasOpen, Topmost = topmost, FontSize = fontSize
        };
        Save();
    }

    /// <summary>
    /// Lists every room whose saved popup was open, in dictionary order.
    /// </summary>
    public static List<string> LoadWasOpenPopupRoomIds()
        => Current.PopupWindows.Where(kv => kv.Value.WasOpen).Select(kv => kv.Key).ToList();

    public static void ClearWasOpen(string roomId)
    {
        // Rooms with no saved state are ignored and cause no write.
        if (Current.PopupWindows.TryGetValue(roomId, out var state))
        {
            state.WasOpen = false;
            Save();
        }
    }

    /// <summary>열려 있던 팝업 채팅방 ID 목록(열어둔 순서)</summary>
    public static List<string> LoadOpenPopupRoomIds() => Current.OpenPopupRoomIds ?? new();

    /// <summary>
    /// The sequence is materialized once and replaces the whole list.
    /// </summary>
    public static void SaveOpenPopupRoomIds(IEnumerable<string> ids)
    {
        Current.OpenPopupRoomIds = ids.ToList();
        Save();
    }

    // ── 열린 채팅방 탭 ID 목록·선택 탭 (DB 동기화) ──
    public static List<string> LoadOpenThreadTabIds() => Current.OpenThreadTabIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();

    /// <summary>
    /// A blank stored id reads as null.
    /// </summary>
    public static string? LoadSelectedThreadTabId()
        => string.IsNullOrWhiteSpace(Current.SelectedThreadTabId) ? null : Current.SelectedThreadTabId;

    /// <summary>열린 채팅방 탭 ID 목록과 선택 탭을 한 번의 Save로 함께 저장한다. 선택 탭이 목록에 없으면 마지막 탭을 선택으로 둔다.</summary>
    public static void SaveThreadTabLayout(IEnumerable<string> roomIds, string? selectedRoomId)
    {
        // Blank ids are dropped and duplicates removed, keeping first occurrences; for example
        // ["a", "", "a", "b"] becomes ["a", "b"].
        var list = roomIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        Current.OpenThreadTabIds = list;
        // A selection that is blank or not in the list falls back to the last tab; with ["a", "b"]
        // and "c" the selection becomes "b", and an empty list stores an empty string.
        Current.SelectedThreadTabId = string.IsNullOrWhiteSpace(selectedRoomId) || !list.Contains(selectedRoomId)
            ? list.LastOrDefault() ?? "" : selectedRoomId;
        Save();
    }
}
