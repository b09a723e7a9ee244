using System;
using System.Collections.Generic;
using System.Linq;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.ViewModels;

public static class RoomVmHelpers
{
    // 병합 대상(본문 블록/파일 첨부 제외)
    public static bool IsMergeableBubble(MemoMessage m) => !m.IsBlockContent && !m.IsAttachment;

    // 업무노트 나누기 가능 여부(다중 줄) — 블록/첨부 버블은 나누기 메뉴 숨김
    public static bool CanSplitMemo(MemoMessage m)
        => IsMergeableBubble(m) && SplitIntoLines(m.Content).Count >= 2;

    /// <summary>병합할 출처 버블 ID. dest와 중복 제외.
    /// 드래그된 버블이 선택에 포함돼 있으면 선택집합, 아니면 그 버블만.</summary>
    public static List<string> SelectMergeSourceIds(string destId, string draggedId,
        bool selectionMode, IReadOnlyList<MemoMessage> messages)
    {
        var dragged = messages.FirstOrDefault(m => m.Id == draggedId);
        // The selection set is used only in selection mode and only when the dragged bubble is
        // itself selected. Otherwise only the dragged bubble is used, or nothing if its id is not
        // found.
        var pool = (selectionMode && dragged?.IsSelected == true)
            ? messages.Where(m => m.IsSelected && IsMergeableBubble(m)).ToList()
            : (dragged != null ? new List<MemoMessage> { dragged } : new List<MemoMessage>());
        // Dropping destId keeps a bubble from merging into itself. Mergeability is checked again
        // because the single dragged bubble skipped the first filter.
        return pool.Where(m => m != null && m.Id != destId && IsMergeableBubble(m))
                   .Select(m => m.Id)
                   .ToList();
    }

    /// <summary>줄 단위 분리. 빈 줄 제거(내장 메모 규약과 동일).</summary>
    public static List<string> SplitIntoLines(string content)
        => (content ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>탭 닫기 후 활성 인덱스 보정. count==0 → -1.</summary>
    public static int ClampTabIndex(int index, int count)
    {
        // A zero or negative count gives -1, meaning no active tab.
        if (count <= 0) return -1;
        return Math.Clamp(index, 0, count - 1);
    }

    /// <summary>메모방 열기: 이미 열린 탭이면 false(추가 안 함), 아니면 추가 후 true.</summary>
    public static bool EnsureOpenRoomTab(ICollection<ThreadRoom> tabs, ThreadRoom room)
    {
        // Tabs are matched by Id, not by reference, so a reloaded room object with an existing Id
        // is not added twice.
        if (tabs.Any(t => t.Id == room.Id)) return false;
        tabs.Add(room);
        return true;
    }

    // -- 캐리오버 스냅샷/리스토어 -----------------------------------

    public sealed class RoomCarryOver
    {
        public string NewMemoText { get; init; } = "";
        public string? NewMemoTagIds { get; init; }
        public HashSet<string> SelectedIds { get; init; } = new();
        public bool IsSelectionMode { get; init; }
    }

    /// <summary>스냅샷 — DB 리로드 직전에 호출.</summary>
    public static RoomCarryOver CaptureCarryOver(IRoomVm vm) => new()
    {
        NewMemoText = vm.NewMemoText ?? "",
        NewMemoTagIds = vm.NewMemoTagIds,
        IsSelectionMode = vm.IsSelectionMode,
        SelectedIds = vm.MemoMessages.Where(m => m.IsSelected).Select(m => m.Id).ToHashSet()
    };

    /// <summary>DB 리로드 이후 vm에 스냅샷 복원: 입력창/태그 복구 + MemoMessages IsSelected 개별 복원.</summary>
    public static void ApplyCarryOver(IRoomVm vm, RoomCarryOver? c)
    {
        if (c == null) return;
        vm.NewMemoText = c.NewMemoText;
        vm.NewMemoTagIds = c.NewMemoTagIds;
        // Every flag is overwritten: messages absent from the snapshot end up unselected, and
        // saved ids that no longer exist are ignored.
        foreach (var m in vm.MemoMessages)
            m.IsSelected = c.SelectedIds.Contains(m.Id);
        vm.IsSelectionMode = c.IsSelectionMode;
    }

    /// <summary>닫힘 보정: 닫을 탭의 뒤쪽 탭 우선, 끝이면 앞쪽. 목록에 없으면 마지막 탭, 마지막 남은 탭이면 null.</summary>
    public static ThreadRoom? SelectNextRoomTabAfterClose(IReadOnlyList<ThreadRoom> tabs, string roomId)
    {
        if (tabs.Count == 0) return null;
        var idx = tabs.Select((room, i) => new { room, i }).FirstOrDefault(x => x.room.Id == roomId)?.i ?? -1;
        // This check comes before the single-tab check, so with tabs [A], closing an unknown id
        // returns A rather than null.
        if (idx < 0) return tabs[^1];
        if (tabs.Count == 1) return null; // 마지막 탭
        // With tabs [A,B,C], closing C (index 2) gives B, and closing A gives B.
        return idx >= tabs.Count - 1 ? tabs[idx - 1] : tabs[idx + 1];
    }
}
