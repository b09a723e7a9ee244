/*
 * Shows a modal picker for choosing a destination thread room and returns it through the static
 * Show. The constructor builds a left tree of collapsible project headers with folder items under
 * them, keeping only folders and rooms that are not deleted and leaving out the room whose id is
 * passed as current. Clicking a folder fills the right panel with that folder's rooms. Clicking a
 * room stores it in SelectedRoom and enables OK. Two border fields remember the highlighted folder
 * and room, so a new selection can clear the old highlight and hover handlers leave the selected
 * item alone.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

public partial class MoveToChatDialog : Window
{
    /// <summary>
    /// Set by SelectRoom and cleared by SelectFolder; Show returns it only when the dialog closes
    /// with a true result.
    /// </summary>
    public ThreadRoom? SelectedRoom { get; private set; }

    /// <summary>
    /// Highlighted folder item. Hover handlers compare against it by reference so hovering never
    /// overwrites the selection color.
    /// </summary>
    private Border? _selectedFolderBorder;
    /// <summary>
    /// Highlighted room item. SelectFolder resets it to null because it clears the right panel and
    /// that removes the old room borders.
    /// </summary>
    private Border? _selectedRoomBorder;

    /// <summary>
    /// Private, so callers go through Show, which also sets the owner and turns the dialog result
    /// into a room or null.
    /// </summary>
    private MoveToChatDialog(
        IEnumerable<Project> projects,
        IEnumerable<Folder> folders,
        IEnumerable<ThreadRoom> threadRooms,
        string currentRoomId)
    {
        InitializeComponent();
        // Escape always closes with false. Enter confirms only while OK is enabled, so pressing
        // Enter before a room is picked does nothing.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
            if (e.Key == Key.Enter && OkBtn.IsEnabled) { DialogResult = true; e.Handled = true; }
        };
        // The tree is built once here and is not rebuilt while the dialog is open.
        BuildLeftTree(projects, folders, threadRooms, currentRoomId);
    }

    public static ThreadRoom? Show(
        IEnumerable<Project> projects,
        IEnumerable<Folder> folders,
        IEnumerable<ThreadRoom> threadRooms,
        string currentRoomId)
    {
        var dlg = new MoveToChatDialog(projects, folders, threadRooms, currentRoomId);
        // The owner is set only when a main window exists and has loaded; otherwise the dialog
        // opens with no owner.
        if (Application.Current.MainWindow?.IsLoaded == true)
            dlg.Owner = Application.Current.MainWindow;
        var result = dlg.ShowDialog();
        // Any result other than true returns null, even if a room was clicked before the dialog
        // was closed.
        return result == true ? dlg.SelectedRoom : null;
    }

    // ── 트리 빌드 ──
    // 좌측 = 프로젝트 > 폴더(콤팩트) 계층 트리.
    private void BuildLeftTree(
        IEnumerable<Project> projects,
        IEnumerable<Folder> folders,
        IEnumerable<ThreadRoom> threadRooms,
        string currentRoomId)
    {
        // Materialized once because it is filtered again for every project.
        var folderList = folders.ToList();
        // Removing deleted rooms and the current room here affects the counts and visibility
        // below. For example, a folder holding room A and the current room B shows a count of 1,
        // and a folder holding only B is hidden.
        var roomList = threadRooms
            .Where(t => t.DeletedAt == null && t.Id != currentRoomId)
            .ToList();

        foreach (var project in projects)
        {
            var projectFolders = folderList
                .Where(f => f.ProjectId == project.Id && f.DeletedAt == null)
                .ToList();

            // A project gets no header at all unless at least one of its non-deleted folders holds
            // an eligible room.
            var hasAnyRoom = projectFolders.Any(f => roomList.Any(r => r.FolderId == f.Id));
            if (!hasAnyRoom) continue;

            // 이 프로젝트의 폴더 목록을 담을 패널 (기본 접힘)
            var folderPanel = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            // Starts collapsed and only its project header toggles it. The one-pixel left border
            // draws a guide line beside the folders.
            var folderContainer = new Border
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(28, 0, 0, 6),
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(6, 0, 0, 0),
                Child = folderPanel
            };

            foreach (var folder in projectFolders)
            {
                var rooms = roomList.Where(t => t.FolderId == folder.Id).ToList();
                // Skips folders that have no eligible room, so each listed folder has a badge
                // count of at least 1.
                if (rooms.Count == 0) continue;

                var folderBorder = MakeFolderItem(folder.Name, rooms.Count);
                var capturedFolder = folder;
                var capturedRooms = rooms;
                var capturedProject = project;

                // The handler uses the room list computed here, so clicking a folder shows this
                // snapshot rather than running a new query.
                folderBorder.MouseLeftButtonDown += (_, _) =>
                    SelectFolder(folderBorder, capturedProject, capturedFolder, capturedRooms);

                folderPanel.Children.Add(folderBorder);
            }

            // The header is added just before its container, so the folders expand directly
            // beneath their project.
            LeftTree.Children.Add(MakeProjectHeader(project.Name, folderContainer));
            LeftTree.Children.Add(folderContainer);
        }
    }

    // ── 폴더 선택 → 우측에 대화방 목록 표시 ──
    private void SelectFolder(
        Border folderBorder,
        Project project,
        Folder folder,
        List<ThreadRoom> rooms)
    {
        // Only one folder stays highlighted: the previous one returns to transparent before the
        // new one is colored.
        if (_selectedFolderBorder != null)
            _selectedFolderBorder.Background = Brushes.Transparent;

        _selectedFolderBorder = folderBorder;
        folderBorder.Background = (Brush)FindResource("PrimarySoftBrush");

        // For example, "Work > Notes".
        RightHeader.Text = $"{project.Name} > {folder.Name}";
        RightPanel.Children.Clear();

        // Switching folders drops any room selection and disables OK until a room in the new
        // folder is picked.
        _selectedRoomBorder = null;
        SelectedRoom = null;
        OkBtn.IsEnabled = false;

        foreach (var room in rooms)
        {
            var roomBorder = MakeRoomItem(room.Title);
            var capturedRoom = room;

            roomBorder.MouseLeftButtonDown += (_, e) =>
            {
                SelectRoom(roomBorder, capturedRoom);
                // The first click of a double click has already run SelectRoom, so setting the
                // result here closes the dialog and returns that room.
                if (e.ClickCount == 2) DialogResult = true;
            };

            RightPanel.Children.Add(roomBorder);
        }
    }

    // ── 대화방 선택 ──
    private void SelectRoom(Border roomBorder, ThreadRoom room)
    {
        // Same single-highlight pattern as the folders, limited to the rooms in the right panel.
        if (_selectedRoomBorder != null)
            _selectedRoomBorder.Background = Brushes.Transparent;

        _selectedRoomBorder = roomBorder;
        roomBorder.Background = (Brush)FindResource("PrimarySoftBrush");

        SelectedRoom = room;
        OkBtn.IsEnabled = true;
    }

    // ════════════════════════════
    // 항목 생성 헬퍼
    // ════════════════════════════

    /// <summary>프로젝트 대분류 항목 (접기/펼치기 트리거)</summary>
    private static UIElement MakeProjectHeader(string name, UIElement folderContainer)
    {
        // The chevron is optional. If the geometry resource is missing, the header still toggles
        // but shows no icon.
        Path? chevron = null;
        if (Application.Current.TryFindResource("IconChevronRight") is Geometry chevGeom)
        {
            chevron = new Path
            {
                Data = chevGeom,
                Width = 7, Height = 7,
                // Stroke 방식 (충전 타입 icon 이 아닌 stroke 타입)
                Stretch = Stretch.Uniform,
                Stroke = (Brush)Application.Current.FindResource("TextBrush"),
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                SnapsToDevicePixels = true,
                // RotateTransform 으로 ▶ ↔ ▼ 전환
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(0)
            };
        }

        var grid = new Grid();
        // The name column takes all remaining width, so the chevron in the Auto column sits at the
        // right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(left, 0);
        left.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        grid.Children.Add(left);

        if (chevron != null)
        {
            // Replaces the margin set above because the chevron sits to the right of the name
            // rather than before it.
            chevron.Margin = new Thickness(4, 0, 0, 0);
            Grid.SetColumn(chevron, 1);
            grid.Children.Add(chevron);
        }

        // 전체 영역(여백 포함)이 클릭되도록 Background = Transparent 설정
        var border = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,  // hit test 영역 확보 (마우스 반응)
            Cursor = Cursors.Hand,
            Margin = new Thickness(4, 2, 4, 0),
            Child = grid
        };

        border.MouseLeftButtonDown += (_, _) =>
        {
            // The state is read before it flips. Expanding sets the chevron to 90 degrees and
            // collapsing returns it to 0.
            var isCollapsed = folderContainer.Visibility == Visibility.Collapsed;
            folderContainer.Visibility = isCollapsed ? Visibility.Visible : Visibility.Collapsed;
            // 펼쳐졌으면 아래(90°), 접혔으면 기본 우측(0°)
            if (chevron != null)
                ((RotateTransform)chevron.RenderTransform).Angle = isCollapsed ? 90 : 0;
        };

        return border;
    }

    /// <summary>폴더 선택 항목 (콤팩트)</summary>
    private Border MakeFolderItem(string name, int roomCount)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        panel.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 13,
            Foreground = (Brush)Application.Current.FindResource("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 100,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // A rounded pill showing how many eligible rooms the folder holds.
        panel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = (Brush)Application.Current.FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Background = (Brush)Application.Current.FindResource("PanelSoftBrush"),
            Padding = new Thickness(7, 1, 7, 1),
            MinWidth = 22,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = roomCount.ToString(),
                FontSize = 11,
                Foreground = (Brush)Application.Current.FindResource("TextMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });

        var border = new Border
        {
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = panel
        };
        border.Margin = new Thickness(4, 1, 4, 1);

        border.MouseEnter += (_, _) =>
        {
            if (border != _selectedFolderBorder)
                border.Background = (Brush)FindResource("PanelSoftBrush");
        };
        border.MouseLeave += (_, _) =>
        {
            if (border != _selectedFolderBorder)
                border.Background = Brushes.Transparent;
        };

        return border;
    }

    /// <summary>대화방 선택 항목</summary>
    private Border MakeRoomItem(string title)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        // The icon is added only when the geometry resource resolves; otherwise the row shows the
        // title alone.
        if (Application.Current.TryFindResource("IconMessageSquare") is Geometry msgGeom)
        {
            var msgPath = new Path
            {
                Data = msgGeom,
                Width = 14, Height = 14,
                Stretch = Stretch.Uniform,
                Stroke = (Brush)Application.Current.FindResource("TextBrush"),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                SnapsToDevicePixels = true
            };

            panel.Children.Add(msgPath);
        }

        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            Foreground = (Brush)Application.Current.FindResource("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var border = new Border
        {
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = panel
        };
        border.Margin = new Thickness(4, 1, 4, 1);

        // Hover tinting skips the selected room so its highlight survives the pointer leaving the
        // row.
        border.MouseEnter += (_, _) =>
        {
            if (border != _selectedRoomBorder)
                border.Background = (Brush)FindResource("PanelSoftBrush");
        };
        border.MouseLeave += (_, _) =>
        {
            if (border != _selectedRoomBorder)
                border.Background = Brushes.Transparent;
        };

        return border;
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only for the left button, since it expects the left button to be held
        // down.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>
    /// Setting DialogResult closes the modal window and makes ShowDialog in Show return this value.
    /// </summary>
    private void OkBtn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
