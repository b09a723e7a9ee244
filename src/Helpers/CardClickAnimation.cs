using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalkRemind_WPF.Helpers;

/// <summary>카드를 눌렀을 때 살짝 줄었다 돌아오는 반응.</summary>
public static class CardClickAnimation
{
    public static void PlayBounce(FrameworkElement card)
    {
        // Uses the card's own ScaleTransform when it has a changeable one; otherwise one is set,
        // centred on the card.
        if (card.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
        {
            scale = new ScaleTransform(1, 1);
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            card.RenderTransform = scale;
        }
        var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(180) };
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.96, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70))));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }
}
