/*
 * Shows a modal table editor and returns the table as text from TableBlockParser.Format, or null
 * when the user cancels. ShowNew and ShowEdit both go through ShowCore, which builds the dialog,
 * attaches it to the main window and blocks until it closes. The OK button and the editor's own
 * ConfirmRequested event share Confirm, which writes ResultContent before closing so that ShowCore
 * can read it.
 */
using System.Windows;
using System.Windows.Input;

namespace TalkRemind_WPF.Views;

public partial class TableEditorDialog : Window
{
    public string? ResultContent { get; private set; }

    private TableEditorDialog(string[][] rows, double?[]? colWidths, double?[]? rowHeights, bool highlightRow, bool highlightCol, bool isEdit)
    {
        InitializeComponent();
        // Edit mode changes only the title and the OK button caption; the editing behavior is the
        // same.
        if (isEdit) { TitleText.Text = "표 수정"; OkBtnText.Text = "저장"; }
        Editor.LoadRows(rows, colWidths, rowHeights, highlightRow, highlightCol);
        Editor.ConfirmRequested += Confirm;
        // Focus waits for Loaded because the cells are not in the visual tree until then.
        Loaded += (_, _) => Editor.FocusFirstCell();
    }

    public static string? ShowNew(string[][]? rows = null, double?[]? colWidths = null, double?[]? rowHeights = null, bool highlightRow = false, bool highlightCol = false)
        => ShowCore(rows, colWidths, rowHeights, highlightRow, highlightCol, isEdit: false);

    public static string? ShowEdit(Behaviors.TableBlockParser.ParseResult parsed)
        => ShowCore(parsed.Rows, parsed.ColWidths, parsed.RowHeights, parsed.HighlightRow, parsed.HighlightCol, isEdit: true);

    private static string? ShowCore(string[][]? rows, double?[]? colWidths, double?[]? rowHeights, bool highlightRow, bool highlightCol, bool isEdit)
    {
        var dlg = new TableEditorDialog(rows!, colWidths, rowHeights, highlightRow, highlightCol, isEdit);
        var owner = Application.Current.MainWindow;
        // Application.MainWindow can be this dialog if it is the first window created, and a
        // window cannot own itself.
        if (owner != null && owner.IsLoaded && owner != dlg)
            dlg.Owner = owner;
        if (dlg.ShowDialog() != true) return null;
        return dlg.ResultContent;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is marked handled here, so it goes no further than the window and does not end
        // the dialog.
        if (e.Key == Key.Escape) e.Handled = true;
    }

    private void Confirm()
    {
        // This must run before DialogResult is set, because setting it closes the window and
        // ShowCore then reads ResultContent.
        ResultContent = Behaviors.TableBlockParser.Format(Editor.GetRows(), Editor.GetColWidths(), Editor.GetRowHeights(), Editor.HighlightRow, Editor.HighlightCol);
        DialogResult = true;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e) => Confirm();
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
