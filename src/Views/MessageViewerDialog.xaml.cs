using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace TalkRemind_WPF.Views
{
    public partial class MessageViewerDialog : Window
    {
        private readonly double _fontSize;

        private readonly TalkRemind_WPF.Models.MemoMessage? _msg;
        private readonly System.Windows.Input.ICommand?     _toggleCmd;

        private MessageViewerDialog(string content, double fontSize,
            TalkRemind_WPF.Models.MemoMessage? msg, System.Windows.Input.ICommand? toggleCmd)
        {
            InitializeComponent();
            _fontSize  = fontSize;
            _msg       = msg;
            _toggleCmd = toggleCmd;
            LoadMarkup(content);
            KeyDown += OnKeyDown;
        }

        /// <summary>
        /// The dialog is owned by the main window only when that window exists, is loaded and is
        /// not the dialog itself. ShowDialog blocks until the dialog closes.
        /// </summary>
        public static void Show(string content, double fontSize = 14,
            TalkRemind_WPF.Models.MemoMessage? msg = null, System.Windows.Input.ICommand? toggleCmd = null)
        {
            var dlg = new MessageViewerDialog(content, fontSize, msg, toggleCmd);
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded && Application.Current.MainWindow != dlg)
                dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();
        }

        private void LoadMarkup(string content)
        {
            var todoParsed = TalkRemind_WPF.Behaviors.TodoBlockParser.TryParse(content);
            if (todoParsed.IsTodo)
            {
                RichTextBorder.Visibility = Visibility.Collapsed;
                TodoBorder.Visibility     = Visibility.Visible;
                LoadTodo(TodoPanel, content, _fontSize, _msg, _toggleCmd);
                return;
            }

            var doc = MessageBox.Document;
            doc.Blocks.Clear();

            if (string.IsNullOrEmpty(content))
            {
                // Empty content still gets one margin-free paragraph, so the document is never
                // left without blocks.
                doc.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
                return;
            }

            var tableParsed = TalkRemind_WPF.Behaviors.TableBlockParser.TryParse(content);
            if (tableParsed.IsTable)
            {
                LoadTable(doc, content);
                return;
            }

            var parsed = TalkRemind_WPF.Behaviors.CodeBlockParser.TryParse(content);
            if (parsed.IsCode)
            {
                // A bold label naming the language sits above the highlighted code. Both use
                // resource references, so they follow theme brush changes.
                var label = new Paragraph(new Run(TalkRemind_WPF.Behaviors.CodeBlockParser.DisplayLabel(parsed.Language)))
                {
                    Margin     = new Thickness(0, 0, 0, 8),
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize   = 11,
                    FontWeight = System.Windows.FontWeights.Bold,
                };
                label.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "CodeLabelTextBrush");
                doc.Blocks.Add(label);

                var codeP = new Paragraph { Margin = new Thickness(0) };
                codeP.FontFamily = new System.Windows.Media.FontFamily("Consolas, JetBrains Mono, Cascadia Code, D2Coding, Courier New");
                codeP.FontSize = 13;
                codeP.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "CodeTextBrush");
                foreach (var inline in TalkRemind_WPF.Behaviors.CodeHighlighter.BuildInlines(parsed.Body, parsed.Language))
                    codeP.Inlines.Add(inline);
                doc.Blocks.Add(codeP);
                return;
            }

            // Plain text becomes one paragraph with one Run per line, joined by LineBreaks. For
            // example, "a\nb" becomes Run "a", LineBreak, Run "b", with no break after the last
            // line.
            var lines = content.Split('\n');
            var para  = new Paragraph { Margin = new Thickness(0) };
            for (int i = 0; i < lines.Length; i++)
            {
                para.Inlines.Add(new Run(lines[i]));
                if (i < lines.Length - 1) para.Inlines.Add(new LineBreak());
            }
            doc.Blocks.Add(para);
        }

        private static void LoadTodo(System.Windows.Controls.StackPanel panel, string content, double fontSize,
            TalkRemind_WPF.Models.MemoMessage? msg, System.Windows.Input.ICommand? toggleCmd)
        {
            TalkRemind_WPF.Behaviors.TodoBlockRenderer.SetFontSizeSource(panel, System.Math.Max(10, fontSize - 1));

            if (msg != null && toggleCmd != null)
            {
                panel.DataContext = msg;
                TalkRemind_WPF.Behaviors.TodoBlockRenderer.SetToggleCommand(panel, toggleCmd);
                // Binding Source to the message's Content property, rather than passing the
                // content string, lets the panel render from the message itself. The content
                // argument is not used in this branch.
                var b = new System.Windows.Data.Binding("Content") { Source = msg };
                panel.SetBinding(TalkRemind_WPF.Behaviors.TodoBlockRenderer.SourceProperty, b);
            }
            else
            {
                TalkRemind_WPF.Behaviors.TodoBlockRenderer.SetSource(panel, content);
            }
        }

        private static void LoadTable(FlowDocument doc, string content)
        {
            // The table is built on a Grid by TableBlockRenderer and then hosted in the flow
            // document through a BlockUIContainer, inside a rounded left-aligned border.
            var grid = new System.Windows.Controls.Grid();
            TalkRemind_WPF.Behaviors.TableBlockRenderer.SetSource(grid, content);

            var border = new System.Windows.Controls.Border
            {
                BorderThickness      = new Thickness(1),
                CornerRadius         = new System.Windows.CornerRadius(6),
                Padding              = new Thickness(0),
                HorizontalAlignment  = HorizontalAlignment.Left,
                Child                = grid,
            };
            border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");

            doc.Blocks.Add(new BlockUIContainer(border) { Margin = new Thickness(0) });
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// DragMove is called only for the left button, because WPF's DragMove requires the left
        /// button to be pressed.
        /// </summary>
        private void Header_DragMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
