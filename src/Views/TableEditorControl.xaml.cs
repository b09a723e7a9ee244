/*
 * Edits a table as a grid of TextBox cells, each wrapped in a Border that also carries two drag
 * handles for column width and row height. LoadRows stores sizes and highlight flags, then
 * BuildGrid tears down and recreates every row definition, column definition and cell. Every
 * structural edit (row or column insert or delete, TSV paste) follows the same path: Snapshot
 * copies the cell texts, the string arrays and the size lists are edited in step, and Rebuild
 * recreates the grid and restores focus. _cells, _cellBorders, _colWidths and _rowHeights must
 * stay index-aligned with EditorGrid's definitions. Callers read the result through GetRows,
 * GetColWidths, GetRowHeights and the highlight properties, and Ctrl+S and Esc in a cell raise
 * ConfirmRequested and CancelRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalkRemind_WPF.Views;

/// <summary>TSV 마크다운 표 본문(\n LF, \t 탭)을 다루는 에디터. EditedTextControl과 같은 자리에 겹쳐 띄운다.</summary>
public partial class TableEditorControl : UserControl
{
    /// <summary>
    /// Raised on Ctrl+S in any cell; the control itself stores nothing, so the subscriber reads the
    /// data back through the getters.
    /// </summary>
    public event Action? ConfirmRequested;
    /// <summary>
    /// Raised on Esc pressed with no modifier keys.
    /// </summary>
    public event Action? CancelRequested;

    /// <summary>
    /// Used only when LoadRows gets null or an empty array.
    /// </summary>
    private const int DefaultRows = 3;
    private const int DefaultCols = 3;
    /// <summary>
    /// InsertRow, InsertCol and TryPasteTsv check these caps; BuildGrid itself builds whatever size
    /// it is given.
    /// </summary>
    private const int MaxRows = 200;
    private const int MaxCols = 30;

    // 강조는 별도 플래그로 둔다(헤더행/첫열 문제가 아님). 편집 영역 전용.
    private bool _highlightRow;
    /// <summary>
    /// ApplyHighlight reads both flags. They are toggled from every cell's context menu and exposed
    /// through HighlightRow and HighlightCol.
    /// </summary>
    private bool _highlightCol;

    // 셀 그리드(행 x 열). 행 0이 항상 헤더.
    private readonly List<List<TextBox>> _cells = new();
    /// <summary>
    /// Parallel to _cells with the same [row][col] indices, so ApplyHighlight can reach each cell's
    /// Border.
    /// </summary>
    private readonly List<List<Border>> _cellBorders = new(); // 강조 시 배경을 칠하기 위한 셀 테두리
    /// <summary>
    /// After BuildGrid there is exactly one entry per column; null means Auto width, and a number
    /// comes from loading or from dragging.
    /// </summary>
    private readonly List<double?> _colWidths = new();   // null = 자동
    private readonly List<double?> _rowHeights = new();
    /// <summary>
    /// Also serves as the "drag in progress" flag. Mouse up and lost capture both reset it to -1.
    /// </summary>
    private int _resizeIdx = -1;                         // 드래그 중인 리사이즈 핸들 인덱스(-1 = 아님)
    private const double MinColWidth = 36;
    private const double MaxColWidth = 800;
    private const double MinRowHeight = 30;
    private const double MaxRowHeight = 400;
    /// <summary>
    /// Selects whether ResizeHandle_Move updates a column width or a row height.
    /// </summary>
    private bool _resizeIsCol;
    /// <summary>
    /// New size = this start size + pointer delta. Example: a 120 px column dragged 30 px right
    /// becomes 150; dragged 100 px left it would be 20 and is clamped to MinColWidth 36.
    /// </summary>
    private double _resizeStartSize;
    private Point _resizeStartPos;

    public TableEditorControl()
    {
        InitializeComponent();
        // Clips content to a rectangle with 7 px rounded corners. The geometry has fixed
        // dimensions, so it is rebuilt on each size change.
        EditorGrid.SizeChanged += (_, _) =>
        {
            EditorGrid.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, EditorGrid.ActualWidth, EditorGrid.ActualHeight), 7, 7);
        };
    }

    /// <summary>
    /// ColCount reads only row 0. This holds because BuildGrid pads every row to the widest one.
    /// </summary>
    private int RowCount => _cells.Count;
    private int ColCount => _cells.Count == 0 ? 0 : _cells[0].Count;

    /// <summary>초기 데이터/크기를 한 번에 로드. rows가 null이면 기본 3x3 빈 표.</summary>
    public void LoadRows(string[][] rows, double?[]? colWidths = null, double?[]? rowHeights = null, bool highlightRow = false, bool highlightCol = false)
    {
        // Stored sizes are replaced, not merged. Lists of the wrong length are fixed in BuildGrid.
        _colWidths.Clear();
        _rowHeights.Clear();
        if (colWidths != null) _colWidths.AddRange(colWidths);
        if (rowHeights != null) _rowHeights.AddRange(rowHeights);
        _highlightRow = highlightRow;
        _highlightCol = highlightCol;
        // Example: null gives three new string[3] rows whose entries are null. BuildGrid turns
        // each of them into "".
        var data = rows != null && rows.Length > 0 ? rows : Enumerable.Range(0, DefaultRows).Select(_ => new string[DefaultCols]).ToArray();
        BuildGrid(data);
    }

    /// <summary>빈 기본 표(3x3)로 초기화.</summary>
    public void LoadRows() => LoadRows(null!);

    public bool HighlightRow => _highlightRow;
    public bool HighlightCol => _highlightCol;

    /// <summary>표 본문만 필요할 때(예: 지도 표 슬라이드).</summary>
    public string[][] GetRows() => Snapshot();

    /// <summary>
    /// Reports the rendered widths, rounded, rather than _colWidths, so Auto columns also get a
    /// number once laid out. A column with ActualWidth 0 (not yet laid out) yields null.
    /// </summary>
    public double?[] GetColWidths() =>
        EditorGrid.ColumnDefinitions.Select(cd => cd.ActualWidth > 0 ? (double?)Math.Round(cd.ActualWidth) : null).ToArray();
    public double?[] GetRowHeights() =>
        EditorGrid.RowDefinitions.Select(rd => rd.ActualHeight > 0 ? (double?)Math.Round(rd.ActualHeight) : null).ToArray();

    public void FocusFirstCell() => FocusCell(0, 0);

    private void BuildGrid(string[][] data)
    {
        EditorGrid.Children.Clear();
        EditorGrid.RowDefinitions.Clear();
        EditorGrid.ColumnDefinitions.Clear();
        _cells.Clear();
        _cellBorders.Clear();

        int rows = data.Length;
        // The column count is the longest row, so ragged input becomes rectangular. Data needs at
        // least one row here, which LoadRows ensures by substituting the default.
        int cols = data.Max(r => r.Length);

        // 저장된 폭/높이 목록을 행/열 수에 맞게 보정
        while (_rowHeights.Count < rows) _rowHeights.Add(null);
        if (_rowHeights.Count > rows) _rowHeights.RemoveRange(rows, _rowHeights.Count - rows);
        while (_colWidths.Count < cols) _colWidths.Add(null);
        // Both lists now have exactly rows/cols entries, so the definitions below can index them
        // directly. A set width gets MinWidth 36; an Auto column gets a 96 px minimum.
        if (_colWidths.Count > cols) _colWidths.RemoveRange(cols, _colWidths.Count - cols);

        // 행: 높이 지정된 행은 그대로, 그 외 Auto
        for (int r = 0; r < rows; r++)
            EditorGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = _rowHeights[r] is double h ? new GridLength(h) : GridLength.Auto,
                MinHeight = MinRowHeight
            });
        // 열: 폭 지정된 열은 그대로, 그 외 Auto
        for (int c = 0; c < cols; c++)
            EditorGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width    = _colWidths[c] is double  w ? new GridLength(w) : GridLength.Auto,
                MinWidth = _colWidths[c] is double ? MinColWidth : 96
            });

        for (int r = 0; r < rows; r++)
        {
            var rowBoxes  = new List<TextBox>(cols);
            var rowBorders = new List<Border>(cols);
            for (int c = 0; c < cols; c++)
            {
                int    cellRow = r, cellCol = c;
                // Trailing cells missing from a short row, and null entries, both become empty
                // text.
                string cellText = c < data[r].Length ? (data[r][c] ?? "") : "";
                var (border, box) = CreateCell(cellRow, cellCol, cellText);
                // Only inner lines are drawn: the last column drops its right line and the last
                // row its bottom line. In a 3x3 grid, cell (2,2) gets zero on both sides.
                border.BorderThickness = new Thickness(0, 0, c < cols - 1 ? 1 : 0, r < rows - 1 ? 1 : 0);
                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                EditorGrid.Children.Add(border);
                rowBoxes.Add(box);
                rowBorders.Add(border);
            }
            _cells.Add(rowBoxes);
            _cellBorders.Add(rowBorders);
        }

        // New Borders start with the plain line brush, so the highlight flags must be reapplied
        // after every rebuild.
        ApplyHighlight();
    }

    private void ApplyHighlight()
    {
        // 강조 셀은 배경/선 색을 강조 리소스로, 그 외는 투명 배경과 기본 선 색으로 칠한다
        for (int r = 0; r < _cellBorders.Count; r++)
            for (int c = 0; c < _cellBorders[r].Count; c++)
            {
                // With only _highlightRow set, every cell of row 0 is painted. With both flags
                // set, row 0 and column 0 together are painted.
                bool h = (_highlightRow && r == 0) || (_highlightCol && c == 0);
                if (h)
                {
                    // Resource references rather than fixed brushes, so the colors follow a later
                    // resource change.
                    _cellBorders[r][c].SetResourceReference(Border.BackgroundProperty, "TableHighlightBrush");
                    _cellBorders[r][c].SetResourceReference(Border.BorderBrushProperty, "TableHighlightLineBrush");
                }
                else
                {
                    // Set directly so that a cell whose highlight was turned off drops its earlier
                    // resource reference.
                    _cellBorders[r][c].Background = Brushes.Transparent;
                    _cellBorders[r][c].SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                }
            }
    }

    private (Border, TextBox) CreateCell(int row, int col, string text)
    {
        var box = new TextBox
        {
            Text = text,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(9, 6, 9, 6),
            MinWidth = 0   // 폭을 줄일 수 있도록
        };
        box.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        // Chosen at creation, so after a rebuild whichever row ends up at index 0 gets the bold
        // header weight.
        box.FontWeight = row == 0 ? FontWeights.SemiBold : FontWeights.Normal;
        box.SetResourceReference(TextBox.ForegroundProperty, "TextBrush");
        // CaretBrushProperty는 Primitives.TextBoxBase에 정의되어 있다.
        box.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "TextBrush");
        // Applied only if the resource exists and holds a double; otherwise the inherited font
        // size stays.
        if (TryFindResource("Fs13") is double fs) box.FontSize = fs;
        box.PreviewKeyDown += Cell_PreviewKeyDown;
        // Each cell owns a menu bound to its TextBox; WithCellPos resolves that box to its current
        // row and column when an item is clicked.
        box.ContextMenu = BuildCellMenu(box);

        // 셀 오른쪽/아래 끝에 폭·높이 조절 핸들을 겹쳐 둔다(음수 마진으로 경계선 위에 걸친다).
        var wrap = new Grid();
        wrap.Children.Add(box);
        // The column handle's Tag is the column index and the row handle's Tag is the row index.
        // Every cell in a column therefore resizes the same column.
        wrap.Children.Add(MakeResizeHandle(isColumn: true, col));
        wrap.Children.Add(MakeResizeHandle(isColumn: false, row));

        // 셀 구분선은 오른쪽/아래 1px만. 바깥쪽 면은 BuildGrid에서 0으로 맞춘다.
        var border = new Border { Child = wrap, BorderThickness = new Thickness(0, 0, 1, 1) };
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        return (border, box);
    }

    /// <summary>폭/높이 조절 핸들. isColumn=true면 세로선(열 폭), false면 가로선(행 높이).</summary>
    private Border MakeResizeHandle(bool isColumn, int index)
    {
        // A Transparent background, unlike a null one, makes the strip receive mouse input in WPF.
        var handle = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Tag = index,
            Cursor = isColumn ? System.Windows.Input.Cursors.SizeWE : System.Windows.Input.Cursors.SizeNS
        };
        if (isColumn)
        {
            // A 6 px strip pulled 3 px past the cell edge straddles the grid line between two
            // cells.
            handle.Width = 6; handle.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            handle.VerticalAlignment = System.Windows.VerticalAlignment.Stretch; handle.Margin = new Thickness(0, 0, -3, 0);
        }
        else
        {
            handle.Height = 6; handle.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            handle.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch; handle.Margin = new Thickness(0, 0, 0, -3);
        }
        handle.MouseLeftButtonDown += (s, e) => ResizeHandle_Down((Border)s, isColumn, e);
        handle.MouseMove += (s, e) => ResizeHandle_Move((Border)s, e);
        handle.MouseLeftButtonUp += (s, e) => ResizeHandle_Up((Border)s);
        // If capture is taken away mid-drag, clearing the index stops ResizeHandle_Move from
        // resizing further.
        handle.LostMouseCapture += (s, _) => _resizeIdx = -1;
        return handle;
    }

    private void ResizeHandle_Down(Border handle, bool isColumn, MouseButtonEventArgs e)
    {
        if (handle.Tag is not int idx) return;
        _resizeIsCol = isColumn;
        _resizeIdx = idx;
        // Starts from the rendered size, so dragging an Auto column begins at its current width
        // rather than jumping.
        _resizeStartSize = isColumn ? EditorGrid.ColumnDefinitions[idx].ActualWidth : EditorGrid.RowDefinitions[idx].ActualHeight;
        _resizeStartPos = e.GetPosition(EditorGrid);
        // Capture keeps MouseMove arriving after the pointer leaves the 6 px strip; Handled keeps
        // the click from reaching the TextBox underneath.
        handle.CaptureMouse();
        e.Handled = true;
    }

    private void ResizeHandle_Move(Border handle, MouseEventArgs e)
    {
        if (_resizeIdx < 0 || !handle.IsMouseCaptured) return;
        var pos = e.GetPosition(EditorGrid);
        if (_resizeIsCol)
        {
            double w = Math.Clamp(_resizeStartSize + (pos.X - _resizeStartPos.X), MinColWidth, MaxColWidth);
            _colWidths[_resizeIdx] = w;
            var colDef = EditorGrid.ColumnDefinitions[_resizeIdx];
            // An Auto column was built with MinWidth 96; lowering it to 36 lets the drag shrink
            // the column below that.
            colDef.MinWidth = MinColWidth;
            colDef.Width = new GridLength(w);
        }
        else
        {
            double h = Math.Clamp(_resizeStartSize + (pos.Y - _resizeStartPos.Y), MinRowHeight, MaxRowHeight);
            _rowHeights[_resizeIdx] = h;
            // Row definitions already carry MinHeight 30 from BuildGrid, matching the clamp's
            // lower bound.
            EditorGrid.RowDefinitions[_resizeIdx].Height = new GridLength(h);
        }
    }

    private void ResizeHandle_Up(Border handle)
    {
        if (handle.IsMouseCaptured) handle.ReleaseMouseCapture();
        _resizeIdx = -1;
    }

    private ContextMenu BuildCellMenu(TextBox box)
    {
        var menu = new ContextMenu
        {
            Items =
            {
                MenuItemFor("위에 행 삽입",           "IconBetweenVerticalStart",   () => WithCellPos(box, (r, _) => InsertRow(r))),
                MenuItemFor("아래에 행 삽입",         "IconBetweenVerticalEnd",     () => WithCellPos(box, (r, _) => InsertRow(r + 1))),
                MenuItemFor("행 삭제",                "IconTrash2",   () => WithCellPos(box, (r, _) => DeleteRow(r)), isDanger: true),
                new Separator(),
                MenuItemFor("왼쪽에 열 삽입",         "IconBetweenHorizontalStart", () => WithCellPos(box, (_, c) => InsertCol(c))),
                MenuItemFor("오른쪽에 열 삽입",       "IconBetweenHorizontalEnd",   () => WithCellPos(box, (_, c) => InsertCol(c + 1))),
                MenuItemFor("열 삭제",                "IconTrash2",   () => WithCellPos(box, (_, c) => DeleteCol(c)), isDanger: true),
                new Separator()
            }
        };
        // Toggling only repaints via ApplyHighlight. The cells stay as they are, so no rebuild or
        // focus change happens.
        var hlRowItem = MenuItemCheckable("첫 행 강조", "IconPanelTop", () => { _highlightRow = !_highlightRow; ApplyHighlight(); });
        var hlColItem = MenuItemCheckable("첫 열 강조", "IconPanelLeft", () => { _highlightCol = !_highlightCol; ApplyHighlight(); });
        // The flags are shared by every cell's menu and can change through LoadRows, so check
        // marks are refreshed each time the menu opens.
        menu.Opened += (_, _) =>
        {
            hlRowItem.IsChecked = _highlightRow;
            hlColItem.IsChecked = _highlightCol;
        };
        menu.Items.Add(hlRowItem);
        menu.Items.Add(hlColItem);
        return menu;
    }

    /// <summary>체크(on/off) 기능용 메뉴 항목. IsCheckable이면 오른쪽에 기본 체크 표시가 붙는다.</summary>
    private static MenuItem MenuItemCheckable(string header, string iconKey, Action action)
    {
        var item = new MenuItem
        {
            Header = header,
            IsCheckable = true,
            Icon = MakeMenuIcon(iconKey, false)
        };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>리소스의 아이콘 경로 데이터로 그린 메뉴 항목.</summary>
    private static MenuItem MenuItemFor(string header, string iconKey, Action action, bool isDanger = false)
    {
        var item = new MenuItem
        {
            Header = header,
            Icon = MakeMenuIcon(iconKey, isDanger)
        };
        // Without a DangerBrush resource the item keeps its default text color.
        if (isDanger && Application.Current.TryFindResource("DangerBrush") is System.Windows.Media.Brush dangerBrush)
            item.Foreground = dangerBrush; // 텍스트도 빨간색으로(삭제 항목 식별)
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>24x24 아웃라인 경로 데이터를 14x14로 렌더링. 삭제 항목은 DangerBrush로 칠한다.</summary>
    private static Viewbox? MakeMenuIcon(string iconKey, bool isDanger)
    {
        // A missing or non-Geometry icon resource leaves the item without an icon instead of
        // failing.
        if (Application.Current.TryFindResource(iconKey) is not System.Windows.Media.Geometry geo) return null;
        // Fallback order for delete items: DangerBrush, then TextBrush, then gray. Other items try
        // TextBrush, then gray.
        var strokeBrush = isDanger
            ? Application.Current.TryFindResource("DangerBrush") as System.Windows.Media.Brush
              ?? Application.Current.TryFindResource("TextBrush") as System.Windows.Media.Brush
              ?? Brushes.Gray
            : Application.Current.TryFindResource("TextBrush") as System.Windows.Media.Brush
              ?? Brushes.Gray;
        var path = new System.Windows.Shapes.Path
        {
            Data = geo,
            Width = 24, Height = 24, Stretch = System.Windows.Media.Stretch.Uniform,
            Stroke = strokeBrush,
            StrokeThickness = 2,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            Fill = System.Windows.Media.Brushes.Transparent,
            SnapsToDevicePixels = true
        };
        // The Viewbox scales the 24 px path down to a 14 px icon.
        return new Viewbox { Width = 14, Height = 14, Stretch = System.Windows.Media.Stretch.Uniform, Child = path };
    }

    /// <summary>메뉴는 셀 하나에 붙어 있으므로, 그 셀이 현재 몇 행/몇 열인지 찾아 액션 실행.</summary>
    private void WithCellPos(TextBox box, Action<int, int> action)
    {
        // Linear search by reference. If the box is no longer in the grid, the action simply does
        // not run.
        for (int r = 0; r < _cells.Count; r++)
        {
            int c = _cells[r].IndexOf(box);
            if (c >= 0) { action(r, c); return; }
        }
    }

    /// <summary>
    /// Copies texts into fresh arrays, so later edits to the lists never touch the live TextBoxes.
    /// </summary>
    private string[][] Snapshot() => _cells.Select(row => row.Select(b => b.Text).ToArray()).ToArray();

    private void Rebuild(IEnumerable<IEnumerable<string>> data, int focusRow, int focusCol)
    {
        BuildGrid(data.Select(r => r.ToArray()).ToArray());
        // Clamping keeps focus inside the new grid. Example: deleting row 4 of 5 asks for row 4,
        // which is clamped to row 3.
        FocusCell(Math.Clamp(focusRow, 0, RowCount - 1), Math.Clamp(focusCol, 0, ColCount - 1));
    }

    private void InsertRow(int at)
    {
        if (RowCount >= MaxRows) return;
        var data = Snapshot().ToList();
        // Clamps the position to 0..Count. An index past the end therefore appends a row.
        int insertAt = Math.Clamp(at, 0, data.Count);
        // The new row's null entries become empty cells in BuildGrid.
        data.Insert(insertAt, new string[ColCount]);
        // Inserted before rebuilding so the heights stay aligned. Otherwise BuildGrid would pad
        // with null at the end instead.
        _rowHeights.Insert(insertAt, null);
        Rebuild(data, at, 0);
    }

    private void DeleteRow(int at)
    {
        // At least one row always remains.
        if (RowCount <= 1) return;
        var data = Snapshot().ToList();
        data.RemoveAt(at);
        _rowHeights.RemoveAt(at);
        Rebuild(data, at, 0);
    }

    private void InsertCol(int at)
    {
        if (ColCount >= MaxCols) return;
        // Clamped like rows, so ColCount or beyond appends a column on the right.
        int idx = Math.Clamp(at, 0, ColCount);
        var data = Snapshot().Select(row =>
        {
            var list = row.ToList();
            list.Insert(idx, "");
            return (IEnumerable<string>)list;
        });
        // Keeps the widths aligned with the shifted columns before BuildGrid pads or trims them.
        _colWidths.Insert(idx, null);
        Rebuild(data, 0, at);
    }

    private void DeleteCol(int at)
    {
        // At least one column always remains.
        if (ColCount <= 1) return;
        var data = Snapshot().Select(row =>
        {
            var list = row.ToList();
            list.RemoveAt(at);
            return (IEnumerable<string>)list;
        });
        _colWidths.RemoveAt(at);
        Rebuild(data, 0, at);
    }

    private void AddRowBtn_Click(object sender, RoutedEventArgs e) => InsertRow(RowCount);
    private void AddColBtn_Click(object sender, RoutedEventArgs e) => InsertCol(ColCount);

    /// <summary>
    /// Out-of-range positions are ignored. The caret goes to the end of the existing text.
    /// </summary>
    private void FocusCell(int r, int c)
    {
        if (r < 0 || r >= RowCount || c < 0 || c >= ColCount) return;
        var box = _cells[r][c];
        box.Focus();
        box.CaretIndex = box.Text.Length;
    }

    private void Cell_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;

        // Ctrl+V: 스프레드시트에서 복사한 탭/CRLF 구분 텍스트를 현재 셀부터 표로 붙인다.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Unhandled when the clipboard holds plain text, so the TextBox performs its normal
            // paste.
            if (TryPasteTsv(box)) e.Handled = true;
            return;
        }

        // Ctrl+S: 저장, Esc: 취소
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ConfirmRequested?.Invoke();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            CancelRequested?.Invoke();
            e.Handled = true;
            return;
        }

        // Enter: 같은 열 다음 행(마지막 행이면 새 행 추가)
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            WithCellPos(box, (r, c) =>
            {
                // On the last row a row is appended first. If MaxRows blocks it, FocusCell gets an
                // out-of-range row and does nothing.
                if (r == RowCount - 1) InsertRow(RowCount);
                FocusCell(r + 1, c);
            });
            e.Handled = true;
        }
    }

    /// <summary>Ctrl+V 시 TSV(탭/CRLF) 텍스트를 현재 선택 셀부터 덮어쓴다. 탭과 줄바꿈이 없으면 보통 텍스트라 TextBox 기본 동작에 맡긴다.</summary>
    private bool TryPasteTsv(TextBox box)
    {
        string clip;
        // Clipboard access can throw, for example when another process holds it; that case is
        // treated as "not a table paste".
        try { clip = Clipboard.GetText(); }
        catch { return false; }
        if (string.IsNullOrEmpty(clip)) return false;
        // Example: "a\tb\r\nc\td\r\n" becomes "a\tb\nc\td", a 2x2 block. Trimming stops a final
        // line break from adding an empty row.
        string norm = clip.Replace("\r\n", "\n").TrimEnd('\n');
        if (!norm.Contains('\t') && !norm.Contains('\n')) return false;

        var paste = norm.Split('\n').Select(l => l.Split('\t')).ToArray();
        int startRow = 0, startCol = 0;
        // Falls back to the top-left cell if the box cannot be located.
        WithCellPos(box, (r, c) => { startRow = r; startCol = c; });

        var all = Snapshot().Select(r => r.ToList()).ToList();
        // Example: starting at row 1 with three pasted lines in a 2-row table, needRows is 4 and
        // two rows are added. MaxRows caps the growth.
        int needRows = Math.Min(startRow + paste.Length, MaxRows);
        int needCols = Math.Min(startCol + paste.Max(r => r.Length), MaxCols);
        while (all.Count < needRows) all.Add(Enumerable.Repeat("", all[0].Count).ToList());
        foreach (var row in all) while (row.Count < needCols) row.Add("");

        // Only the pasted area is overwritten. Cells beyond the caps are dropped, and the table
        // never shrinks.
        for (int r = 0; r < paste.Length && startRow + r < needRows; r++)
            for (int c = 0; c < paste[r].Length && startCol + c < needCols; c++)
                all[startRow + r][startCol + c] = paste[r][c];

        // Focus returns to the cell where the paste started.
        Rebuild(all.Select(r => (IEnumerable<string>)r), startRow, startCol);
        return true;
    }
}
