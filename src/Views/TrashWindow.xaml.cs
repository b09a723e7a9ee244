/*
 * Window hosting TrashView, bound to the passed-in MainViewModel. It starts transparent, then
 * fades and scales in once its content has rendered. It keeps the view clipped to rounded corners
 * as the view's size changes, and it closes on Escape.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class TrashWindow : Window
    {
        public TrashWindow(MainViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // Starts invisible so nothing shows before the opening animation runs.
            Opacity = 0;

            // RectangleGeometry has a fixed size, so the clip is rebuilt on load and on every size
            // change of the view.
            TrashView.SizeChanged += (_, _) => ApplyRoundedClip();
            Loaded += (_, _) => ApplyRoundedClip();

            ContentRendered += async (_, _) => await AnimateOpenAsync();
        }

        private void ApplyRoundedClip()
        {
            double w = TrashView.ActualWidth;
            double h = TrashView.ActualHeight;
            // Skips layout passes where the view has no size yet.
            if (w <= 0 || h <= 0) return;
            TrashView.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 13, 13);
        }

        private async Task AnimateOpenAsync()
        {
            // Scales around the centre from 96% to 100% over 220 ms while opacity goes from 0 to
            // 1, all with cubic ease-out.
            RootLayer.RenderTransformOrigin = new Point(0.5, 0.5);
            var scaleT = new ScaleTransform(0.96, 0.96);
             RootLayer.RenderTransform = scaleT;

            var dur  = new Duration(TimeSpan.FromMilliseconds(220));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            this.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            scaleT.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.96, 1.0, dur) { EasingFunction = ease });
            scaleT.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.96, 1.0, dur) { EasingFunction = ease });

            // The delay matches the animation length, so awaiting this method ends about when the
            // animation does.
            await Task.Delay(220);
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Marks the key handled so Escape is not processed further after the window
                // closes.
                e.Handled = true;
                Close();
            }
        }
    }
}
