/*
 * Gives a ScrollViewer a slim scrollbar through the Enabled attached property. Turning it on puts
 * one shared implicit ScrollBar style into that viewer's own resources, keyed by the ScrollBar
 * type, so the scrollbars its template creates pick the style up. Turning it off removes only that
 * entry, and the default look returns. The style is parsed from XAML once, on first use, and the
 * same instance is reused for every viewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace TalkRemind_WPF.Views;

/// <summary>
/// ScrollViewer에 얇은 둥근 세로 스크롤바(폭 6, 화살표 없음)를 입힌다: local:CustomScrollBar.Enabled="True".
/// ScrollViewer 리소스에 암시적 ScrollBar 스타일을 넣어 템플릿 안의 스크롤바가 그 스타일을 쓰게 한다.
/// </summary>
public static class CustomScrollBar
{
    /// <summary>
    /// Defaults to false, so a viewer that never sets the property keeps its resources untouched.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(CustomScrollBar), new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

    /// <summary>
    /// Built by the first enable and then shared by every viewer; it is only ever assigned through
    /// the ??= below.
    /// </summary>
    private static Style? _style;

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On anything that is not a ScrollViewer the value is stored but has no effect.
        if (d is not ScrollViewer sv) return;
        // The key is the ScrollBar type itself, which is what makes the style apply implicitly to
        // scrollbars below this viewer.
        if ((bool)e.NewValue) sv.Resources[typeof(ScrollBar)] = _style ??= BuildStyle();
        else sv.Resources.Remove(typeof(ScrollBar));
    }

    /// <summary>
    /// The template holds only a Track with a Thumb, so no arrow buttons or page areas are drawn.
    /// The name PART_Track is what lets ScrollBar drive the track. Reversing the direction puts the
    /// minimum at the top for a vertical bar.
    /// </summary>
    private static Style BuildStyle() => (Style)XamlReader.Parse("""
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ScrollBar">
          <Setter Property="Width" Value="6"/>
          <Setter Property="MinWidth" Value="6"/>
          <Setter Property="Background" Value="Transparent"/>
          <Setter Property="Template">
            <Setter.Value>
              <ControlTemplate TargetType="ScrollBar">
                <Track x:Name="PART_Track" IsDirectionReversed="True">
                  <Track.Thumb>
                    <Thumb>
                      <Thumb.Template>
                        <ControlTemplate TargetType="Thumb">
                          <Border x:Name="Bar" CornerRadius="3" Background="#33808080"/>
                          <ControlTemplate.Triggers>
                            <Trigger Property="IsMouseOver" Value="True">
                              <Setter TargetName="Bar" Property="Background" Value="#66808080"/>
                            </Trigger>
                            <Trigger Property="IsDragging" Value="True">
                              <Setter TargetName="Bar" Property="Background" Value="#88808080"/>
                            </Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Thumb.Template>
                    </Thumb>
                  </Track.Thumb>
                </Track>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """);
}
