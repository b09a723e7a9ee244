using System.Collections.Generic;
using System.Text.Json;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services
{
    /// <summary>
    /// Per-device settings. Every collection starts empty rather than null, and a key absent from
    /// the stored JSON keeps its initializer value, so a new property needs a sensible default
    /// here.
    /// </summary>
    public class LocalSettings
    {
        /// <summary>
        /// Null means no value has been stored yet for that field.
        /// </summary>
        public class StickyNoteLocalState
        {
            public bool IsFloating { get; set; }
            public double? X { get; set; }
            public double? Y { get; set; }
            public double? Width { get; set; }
            public double? Height { get; set; }
            public double? FontSize { get; set; }
        }

        /// <summary>팝업 창(파서/로컬채팅) 위치·크기·글꼴 — 닫혔다 열려도 기억.</summary>
        public class PopupWindowState
        {
            /// <summary>
            /// Test with double.IsNaN, since NaN == NaN is false. System.Text.Json rejects NaN
            /// unless the options allow named floating-point literals, so saving a popup that was
            /// never opened depends on that setting.
            /// </summary>
            public double X { get; set; } = double.NaN;       // NaN = 첫 열기(부모 우상단 기본 배치)
            public double Y { get; set; } = double.NaN;
            public double Width { get; set; } = 620;
            public double Height { get; set; } = 740;
            public double FontSize { get; set; } = 14;
            public bool WasOpen { get; set; }                 // 마지막으로 화면에 있었는지(복원 대상)
            public bool Topmost { get; set; }                 // 항상 위 상태
        }

        /// <summary>
        /// Bools without an initializer start false, so each of these features is off on a new
        /// install.
        /// </summary>
        public bool DoubleClickToCheck { get; set; }
        public bool EscCloseRoom { get; set; }
        public bool DashSeparator { get; set; }
        public bool AutoLockEnabled { get; set; }
        public bool Use12Hour { get; set; }
        public bool ChatLeftAlign { get; set; }
        public bool HideMessageTime { get; set; } // 메시지 시간 머리글 숨기기
        public bool UseCodeBlock { get; set; }
        public bool UseRoomTab { get; set; }
        public bool ShowThreadTabLocation { get; set; } // 스레드 탭에 폴더/프로젝트 위치 표시
        public bool ExportNumberLines { get; set; }
        public bool UseClaudeCodeCli { get; set; }
        public bool UseWebBrowser { get; set; }
        public bool UseOpenCodeCli { get; set; }   // true = 이 PC 메시지를 OpenCode CLI(`opencode`)로 보낸다
        public bool HideCardPreview { get; set; }
        // 이 기기 전용 — 로컬에만 저장.
        public bool EventNotificationEnabled { get; set; }   // 일정 토스트
        /// <summary>
        /// The lead is subtracted from the start time: with 10, an event at 14:00 gives a toast at
        /// 13:50.
        /// </summary>
        public int EventNotificationLeadMinutes { get; set; }  // 일정 시작 N분 전 미리 알림(0이면 시작 시각에)
        public bool CalendarOpen { get; set; }               // 재시작 시 자동으로 열려있던 상태
        public bool CalendarListMode { get; set; }          // 캘린더 목록(일정) 모드 켜짐 상태
        /// <summary>
        /// Values outside 0–5 are not rejected here.
        /// </summary>
        public int CalendarPeriodPreset { get; set; }      // 목록 기간: 0=1일 1=3일 2=1주 3=1달 4=1분기 5=전체
        public double CalendarListRatio { get; set; }
        public bool LargeFont { get; set; }
        public int ShortcutLaunchMonitor { get; set; }      // 단축키 실행 위치 (0=창이 있는 모니터, N=N번 모니터), 이 기기만
        public int RedmineSelectedIssueId { get; set; }   // Redmine 탭에서 마지막으로 선택한 이슈
        public bool RedmineHideDone { get; set; }         // Redmine 탭 완료 이슈 숨기기 (이 기기만)
        public bool RedmineHideOtherAssignee { get; set; } // Redmine 탭 다른 담당자 이슈 숨기기 (이 기기만)
        public double ParserJwtSplitWidth { get; set; }   // 파서 JWT 모드 가로분할 왼쪽 폭(px, 0=기본)
        public double ChatInputMinHeight { get; set; }    // 입력창 최소 높이 (px)
        public bool ClipboardWatcherEnabled { get; set; }
        public bool ClipboardSyncEnabled { get; set; }
        public bool ColorSyncEnabled { get; set; } // 색상 뷰어에서 클립보드 자동 갱신
        public bool ColorPickerHideWindow { get; set; } // 색상 뷰어 스포이드 시 창 숨기기
        public bool BlockImeFullShape { get; set; } // 전각 문자 차단
        public bool ShellHideCommands { get; set; } // 터미널 명령 숨기기
        public bool BadgeEnabled { get; set; } // 읽지 않은 메시지 배지
        public bool ActivationHotkeyEnabled { get; set; } // 프로그램 활성화 단축키 (기본값 꺼짐)
        public bool QuickNoteHotkeyEnabled { get; set; } // 메모장 단축키 사용
        public bool TerminalHotkeyEnabled { get; set; } // 터미널 단축키 사용
        public bool TerminalArrowTabEnabled { get; set; } // 터미널 창↔선택 목록 ↑↓/←→/Tab
        /// <summary>
        /// There is no initializer, so the value is 0 until set; a reader needs its own fallback
        /// before using it as a font size.
        /// </summary>
        public int TerminalFontSizePt { get; set; } // 터미널 글꼴 크기 pt
        public bool WeatherEnabled { get; set; }       // 날씨 바 사용, 이 기기만
        public int WeatherNx { get; set; }             // 기상청 격자 NX, 이 기기만
        public int WeatherNy { get; set; }             // 기상청 격자 NY, 이 기기만
        public bool ShowTodayScheduleBar { get; set; } // 오늘의 일정 바 표시, 이 기기만
        public bool ShowZentatraIpBar { get; set; }    // Zentatra IP 바 표시, 이 기기만
        public bool ShowTagMonitorBar { get; set; }      // 모니터링 태그 바 표시, 이 기기만
        public bool ShowPerfMonitorBar { get; set; }     // 프로세스 모니터 바 표시, 이 기기만

        // ── 기기별 일반 ──
        public bool SendOnEnter { get; set; } = true;
        public bool ShowUnreadBadge { get; set; } = true;
        public bool CloseToTray { get; set; } = true;
        public int AutoLockMinutes { get; set; } = 5;

        // ── 메시지 내보내기 / 저장 옵션 ──
        // HTML·텍스트 변환의 공통 정책.
        public bool ExportIncludeChecked { get; set; } = true;
        public bool ExportMarkChecked { get; set; } = true;
        public bool ExportIncludeDateTime { get; set; } = true;
        // HTML 변환 — 코드블록 포함 옵션.
        public bool ExportIncludeBlocks { get; set; } = true;
        public bool ExportIncludeAttachments { get; set; } = true;
        public string ExportFormat { get; set; } = "Markdown";

        /// <summary>
        /// These maps are keyed by room ID. Each room's directory, machine and session sit in
        /// separate maps, so removing a room means removing its key from each one.
        /// </summary>
        public Dictionary<string, string> ClaudeCodeRoomDirs { get; set; } = new();
        public Dictionary<string, string> ClaudeCodeRoomMachines { get; set; } = new();
        public Dictionary<string, string> ClaudeCodeRoomSessions { get; set; } = new();
        /// <summary>
        /// A List allows duplicates, so a room ID should be checked with Contains before it is
        /// added. The same applies to every Launched list.
        /// </summary>
        public List<string> ClaudeCodeRoomLaunched { get; set; } = new();
        public Dictionary<string, string> OpenCodeRoomDirs { get; set; } = new();
        public Dictionary<string, string> OpenCodeRoomMachines { get; set; } = new();
        public List<string> OpenCodeRoomLaunched { get; set; } = new();
        public Dictionary<string, string> OpenCodeRoomSessions { get; set; } = new();        // 방별 OpenCode 세션 ID(ses_…)
        // 방별 AI 채팅 상태 — 폴더/기계/세션 + 기동 여부 + 모델/노력/에이전트.
        public Dictionary<string, string> AiChatRoomDirs { get; set; } = new();
        public Dictionary<string, string> AiChatRoomMachines { get; set; } = new();
        public Dictionary<string, string> AiChatRoomSessions { get; set; } = new();
        public List<string> AiChatRoomLaunched { get; set; } = new();
        public Dictionary<string, string> AiChatRoomModel { get; set; } = new();
        public Dictionary<string, string> AiChatRoomEffort { get; set; } = new();
        public Dictionary<string, string> AiChatRoomAgent { get; set; } = new();
        public string Theme { get; set; } = "dark";
        public int FontScale { get; set; } = 1;
        public bool UseGpuAcceleration { get; set; } = true; // GPU 하드웨어 가속
        public Dictionary<string, string> PinnedMessages { get; set; } = new();

        // 브라우저 방 — 방마다 다른 주소. {대화방ID → URL}.
        public Dictionary<string, string> BrowserRoomUrls { get; set; } = new();
        public Dictionary<string, string> BrowserRoomLastUrls { get; set; } = new(); // 방별 마지막 열린 URL

        // 메모 방 ID 목록.
        public HashSet<string> NotepadRoomIds { get; set; } = new();

        // 기기별 단축키 — 로컬 전용.
        public List<FolderShortcut> FolderShortcuts { get; set; } = new();
        public List<FileShortcut> FileShortcuts { get; set; } = new();
        public List<ShellShortcut> ShellShortcuts { get; set; } = new();
        public List<UrlShortcut> UrlShortcuts { get; set; } = new();

        // ── 기기별 알림 ──
        public string NotificationMonitorDevice { get; set; } = "";
        public List<string> ColorHistory { get; set; } = new();
        public Dictionary<string, string> ColorNames { get; set; } = new();

        // ── Redmine 연동 ──
        public string RedmineBaseUrl { get; set; } = "";
        public string RedmineApiKey { get; set; } = "";
        public int RedminePollingMinutes { get; set; } = 5;
        public bool RedmineToastEnabled { get; set; } = true;
        public List<TrackedIssue> RedmineTrackedIssues { get; set; } = new();
        /// <summary>
        /// Stored as a string, like RailMenuTouchedAt, so any comparison between touched times
        /// relies on every writer using one format.
        /// </summary>
        public string RedmineTrackedTouchedAt { get; set; } = ""; // 추적 목록에 손댄 시각

        // ── 마크다운 에디터 ──
        public List<string> MarkdownEditorDirectories { get; set; } = new();
        public string MarkdownEditorDirectory { get; set; } = ""; // Last active directory
        public List<string> MarkdownEditorPinnedDirectories { get; set; } = new();
        public Dictionary<string, string> MarkdownEditorAliases { get; set; } = new();

        // ── 글씨 크기 (기기별) ──
        // 단위: WPF px.
        public double MarkdownEditorFontSize { get; set; } = 14;
        public double ToolboxPreviewFontSize { get; set; } = 13;
        public double ParserFontSize { get; set; } = 14;
        public double BadgeSize { get; set; } = 60;           // px, 기본 60, 기기별
        /// <summary>
        /// Nothing here clamps the value to 0–1; values read from the file pass through as written.
        /// </summary>
        public double BadgeOpacity { get; set; } = 1.0;       // 0~1, 기본 1.0, 기기별
        public double BadgeX { get; set; } = -1;              // -1 = 자동 우측하단, 기기별
        public double BadgeY { get; set; } = -1;              // -1 = 자동 우측하단, 기기별

        // 사이드 레일 — 메뉴별 표시 여부.
        // true(또는 키 자체가 없으면) 표시, false면 숨김.
        public Dictionary<string, bool> RailMenuVisible { get; set; } = new();

        // 레일 메뉴 표시 설정 변경 시각
        public string RailMenuTouchedAt { get; set; } = "";

        // 첨부의 서명 URL 캐시 — {파일 경로 → URL}.
        public Dictionary<string, string> SignedFileUrls { get; set; } = new();

        // Storage(파일 허브) 상태 — 재시작 후 마지막 프로젝트/폴더/방을 복원한다(v1.7.59).
        public string StorageProjectId { get; set; } = "";
        public string StorageFolderId { get; set; } = "";
        public string StorageRoomId { get; set; } = "";

        /// <summary>
        /// The type does not fix the array length, so readers should check it before indexing.
        /// </summary>
        public Dictionary<string, double[]> StoragePositions { get; set; } = new();

        // 스티키 메모별 로컬 상태(떠 있는지·위치·크기·글꼴).
        public Dictionary<string, StickyNoteLocalState> StickyNoteStates { get; set; } = new();

        // 퀵 메모 단축키 - Modifier+Key 형식으로 저장. 기본값: Hanja+Q (한자 + Q)
        public string QuickNoteHotkey { get; set; } = "Hanja+Q";
        // 터미널 단축키 - MOD1+MOD2+Key 형식으로 저장. 기본값: Hanja+F (한자 + F), MOD2 빈 문자열 = 단일 MOD.
        public string TerminalHotkeyMod1 { get; set; } = "Hanja";
        public string TerminalHotkeyMod2 { get; set; } = "";
        // 터미널 단축키 KEY 부분. 기본값 "F".
        public string TerminalHotkeyKeyType { get; set; } = "F";
        // 날씨 바 - 내가 선택한 지역(기기별, 시도명·지역명).
        public string WeatherRegionSido { get; set; } = "";
        public string WeatherRegionName { get; set; } = "";
        // 메시지 모니터링 — 모니터할 로컬 방 id 목록
        public List<string> MonitorTagIds { get; set; } = new();
        // 팝업 창(파서/로컬채팅) 상태 — 복원 대상
        public Dictionary<string, PopupWindowState> PopupWindows { get; set; } = new();
        // 열려 있던 팝업 방 목록
        public List<string> OpenPopupRoomIds { get; set; } = new();
        // 스레드 탭 — 열려 있던 탭 목록과 선택 탭
        public List<string> OpenThreadTabIds { get; set; } = new();
        /// <summary>
        /// The default is empty. Nothing here requires the value to be one of OpenThreadTabIds.
        /// </summary>
        public string SelectedThreadTabId { get; set; } = "";
    }
}
