/*
 * Keeps a glass element on a canvas layer lined up with the current "nav" radio button and slides
 * it between items. Checked and keyboard-focus events on the host all lead to FlowToCurrent. It
 * records the glass's visible top, increments a run counter and defers Animate to Loaded priority,
 * so only the latest request runs. Animate moves the layout to the destination at once and
 * animates a translate back to zero, plus a stretch. While _animating is set, Snap (driven by
 * scroll and layout events) does nothing. The completion handler clears the flag and snaps once
 * more, clipping to the scroll viewport.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BrinoMex.App.Controls;

/// <summary>
/// 左导航（GroupName 为 "nav" 的 RadioButton 分组）的滑动指示器。
/// <para>
/// 一块玻璃元素放在导航下层的 Canvas 里，始终对齐当前项。当前项在选中变化或键盘焦点移动时改变，
/// 切换时指示器沿运动方向拉伸后收缩到新项（见 <see cref="Animate"/>）。
/// </para>
/// </summary>
public sealed class LiquidNavIndicator
{
    const string Group = "nav";

    readonly FrameworkElement _host;
    readonly Canvas _layer;
    readonly FrameworkElement _glass;
    readonly ScrollViewer _scroll;
    ToggleButton? _target; // 最近被选中过的那颗
    /// <summary>
    /// True while keyboard navigation owns the indicator. It is set when a nav item gets focus from
    /// the keyboard, and cleared by any mouse press or when focus leaves the host. Current prefers
    /// the focused item only while it is set.
    /// </summary>
    bool _keyboard;

    readonly ScaleTransform _scale = new();
    readonly TranslateTransform _move = new();

    public LiquidNavIndicator(FrameworkElement host, Canvas layer, FrameworkElement glass, ScrollViewer scroll)
    {
        _host = host;
        _layer = layer;
        _glass = glass;
        _scroll = scroll;

        // A centred origin makes the stretch and squeeze grow evenly about the item's middle.
        glass.RenderTransformOrigin = new Point(0.5, 0.5);
        // 位移与缩放都在渲染变换里做，不触发布局。
        glass.RenderTransform = new TransformGroup { Children = { _scale, _move } };

        // 整棵玻璃树缓存为一张位图，变换只走合成器。
        glass.CacheMode = new BitmapCache { SnapsToDevicePixels = true };

        // 选中变化（点击、键盘或程序设置）都驱动同一套动画。
        host.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnChecked));

        // 键盘焦点停在导航项时，指示器跟随焦点。
        host.AddHandler(System.Windows.Input.Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnFocus), handledEventsToo: true);
        // When focus leaves the nav entirely, the indicator goes back to the checked item.
        host.AddHandler(System.Windows.Input.Keyboard.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnFocusLost), handledEventsToo: true);
        // A mouse press hands control back to the selection, so the indicator stops following
        // focus.
        host.AddHandler(UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler((_, _) => _keyboard = false), handledEventsToo: true);

        // handledEventsToo lets Enter reach OnKey even when another handler has already marked it
        // handled.
        host.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnKey), handledEventsToo: true);

        // 滚动或布局变化后重新对齐。
        scroll.ScrollChanged += (_, _) => Snap();
        layer.LayoutUpdated += (_, _) => Snap();
    }

    /// <summary>窗口打开后把键盘焦点交给当前项。</summary>
    public void FocusCurrent() => _host.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
    {
        var cur = Current();
        // ContextIdle runs after layout and render have settled. An item that already holds focus
        // is left alone, and a hidden or missing item is skipped.
        if (cur is { IsVisible: true } && !cur.IsKeyboardFocusWithin)
            System.Windows.Input.Keyboard.Focus(cur);
    });

    void OnChecked(object? s, RoutedEventArgs e)
    {
        if (e.OriginalSource is not RadioButton rb || rb.GroupName != Group) return;
        _target = rb;
        FlowToCurrent();
    }

    void OnFocus(object? s, KeyboardFocusChangedEventArgs e)
    {
        // Focus that did not come from the keyboard is ignored here, so only keyboard navigation
        // switches on focus-following.
        if (e.NewFocus is not RadioButton rb || rb.GroupName != Group || InputManager.Current.MostRecentInputDevice is not KeyboardDevice)
            return;
        _keyboard = true;
        FlowToCurrent();
    }

    void OnFocusLost(object? s, KeyboardFocusChangedEventArgs e)
    {
        // Focus-following ends only when the new focus is not a Visual (for example null) or lies
        // outside the host. Moving between nav items keeps it on.
        if (_keyboard && (e.NewFocus is not Visual v || !v.IsDescendantOf(_host)))
        {
            _keyboard = false;
            FlowToCurrent();
        }
    }

    // 回车：选中当前焦点项并执行其命令。
    void OnKey(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.OriginalSource is not RadioButton rb || rb.GroupName != Group) return;
        e.Handled = true;
        rb.IsChecked = true;
        // Setting IsChecked raises Checked, which moves the indicator, but does not run the
        // command. The command is therefore executed here, and only when CanExecute returns true.
        if (rb.Command?.CanExecute(rb.CommandParameter) == true) rb.Command.Execute(rb.CommandParameter);
    }

    /// <summary>当前项：键盘焦点所在的导航项优先，否则是上次选中的那颗。</summary>
    ToggleButton? Current()
    {
        if (_keyboard && System.Windows.Input.Keyboard.FocusedElement is RadioButton rb
                      && rb.GroupName == Group && rb.IsDescendantOf(_host))
            return rb;
        // A cached target that was unchecked or removed from the host is replaced by a depth-first
        // search. The result is null when nothing is checked.
        if (_target is null || _target.IsChecked != true || !_target.IsDescendantOf(_host))
            _target = FindChecked(_host);
        return _target;
    }

    void FlowToCurrent()
    {
        // 指示器可见时记下它当前的实际位置作为动画起点。
        if (_glass.Visibility == Visibility.Visible)
        {
            // Canvas top plus the in-flight translate gives the visible top, so a selection made
            // mid-animation starts from where the glass is seen, not from its final slot. Setting
            // _animating here stops Snap from jumping the glass before Animate runs.
            _fromTop = Canvas.GetTop(_glass) + _move.Y;
            _animating = true;
        }
        // Each call increments _run. A queued Animate whose captured number no longer matches is
        // dropped, so three quick clicks produce one animation, starting from the position
        // recorded by the last call.
        int run = ++_run; // 快速连点：以最后一次选择为准
        _host.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => { if (run == _run) Animate(); });
    }

    ToggleButton? FindChecked(DependencyObject root)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            // The search goes depth-first in visual-tree order, and the first checked nav button
            // found wins.
            if (c is RadioButton { GroupName: Group, IsChecked: true } rb) return rb;
            if (FindChecked(c) is { } f) return f;
        }
        return null;
    }

    /// <summary>当前项在层坐标系（指示器所在的 Canvas）中的矩形；没有可见的当前项时为 null。</summary>
    Rect? TargetRect() => TargetRect(out _);

    Rect? TargetRect(out ToggleButton? item)
    {
        item = Current();
        // A hidden item or one with zero height gives null, which Snap treats as a signal to hide
        // the indicator.
        return item is { IsVisible: true, ActualHeight: > 0 }
            ? item.TransformToVisual(_layer).TransformBounds(new Rect(0, 0, item.ActualWidth, item.ActualHeight))
            : null;
    }

    /// <summary>只在数值确实变了时才写依赖属性，避免反复触发布局。</summary>
    static void SetIfChanged(DependencyObject o, DependencyProperty p, double v)
    {
        // Writes within 0.1 px of the current value are skipped. A NaN current value, such as an
        // unset Width or Canvas.Top, is always written. Snap runs on every LayoutUpdated, so
        // rewriting equal values would keep triggering layout.
        if (o.GetValue(p) is double cur && !double.IsNaN(cur) && Math.Abs(cur - v) <= 0.1) return;
        o.SetValue(p, v);
    }

    bool _animating;

    /// <summary>
    /// 把指示器直接对齐到当前项；当前项在滚动视口里时，裁掉视口外的部分。
    /// </summary>
    void Snap()
    {
        if (_animating) return; // 动画结束时会再对齐一次
        var r = TargetRect(out var item);
        if (r is not { } rect) { if (_glass.Visibility != Visibility.Collapsed) _glass.Visibility = Visibility.Collapsed; return; }
        if (_glass.Visibility != Visibility.Visible) _glass.Visibility = Visibility.Visible;
        SetIfChanged(_glass, Canvas.LeftProperty, rect.X);
        SetIfChanged(_glass, Canvas.TopProperty, rect.Y);
        SetIfChanged(_glass, FrameworkElement.WidthProperty, rect.Width);
        SetIfChanged(_glass, FrameworkElement.HeightProperty, rect.Height);

        Geometry? clip = null;
        if (item!.IsDescendantOf(_scroll))
        {
            // 目标项在滚动视口里：只留下视口内的那一段
            Rect viewport = _scroll.TransformToVisual(_layer).TransformBounds(new Rect(0, 0, _scroll.ActualWidth, _scroll.ActualHeight));
            // Example: viewport y 100–400 and item y 380–420 (height 40) intersect at 380–400. In
            // item space that is 0–20, and 20 < 39.5, so a clip keeps the top 20 px. An item fully
            // outside the viewport gets a zero-size clip.
            var clipped = Rect.Intersect(viewport, rect);
            if (clipped.IsEmpty) clipped = new Rect(0, 0, 0, 0);
            else clipped.Offset(-rect.X, -rect.Y);
            if (clipped.Width < rect.Width - 0.5 || clipped.Height < rect.Height - 0.5)
                clip = new RectangleGeometry(clipped);
        }
        // Clip is written only when there is one to set or an old one to clear.
        if (clip is not null || _glass.Clip is not null) _glass.Clip = clip;
    }

    // 动画起点：指示器当前的实际位置（动画中途再次选择时从这里继续）。
    double _fromTop = double.NaN;
    // 选择的序号，过期的动画回调据此作废。
    int _run;

    /// <summary>滑向新项：沿运动方向拉伸后收缩，时长随距离增加。</summary>
    void Animate()
    {
        // Captures the run so the completion handler can tell whether a newer selection has
        // replaced this one.
        int run = _run;
        // Cleared so the fallback Snap below can run. It is set again once an animation really
        // starts.
        _animating = false;
        var to = TargetRect();
        double fromTop = _fromTop;
        _fromTop = double.NaN;
        // Falls back to an instant snap when there is no target, the glass was hidden, no start
        // was recorded, the move is under half a pixel, or client-area animation is turned off in
        // the system.
        if (to is not { } t ||
            _glass.Visibility != Visibility.Visible || double.IsNaN(fromTop) ||
            Math.Abs(fromTop - t.Y) < 0.5 || !SystemParameters.ClientAreaAnimation)
        {
            StopMotion();
            Snap();
            return;
        }

        double y0 = fromTop;              // 指示器的实际位置
        double y1 = t.Y;                  // 目标项
        // Example: from 0 to 200 with a 40 px item gives gap 200, stretch min(24,10)/40 = 0.25,
        // and duration 260 + min(5,6)*12 = 320 ms. Extra height is capped at 10 px and the
        // duration at 332 ms.
        double barH = Math.Max(t.Height, 1);
        double gap = Math.Abs(y1 - y0);
        double dir = y1 > y0 ? 1 : -1;
        double stretch = Math.Min(gap * 0.12, 10) / barH;
        var totalMs = TimeSpan.FromMilliseconds(260 + Math.Min(gap / barH, 6) * 12); // 距离越远时间越长

        _animating = true;

        _glass.Clip = null;            // 动画期间不裁切，结束时的 Snap 会重新计算

        // 布局直接放到终点，位移从起点动画回零。
        Canvas.SetLeft(_glass, t.X);
        Canvas.SetTop(_glass, t.Y);
        _glass.Width = t.Width; _glass.Height = t.Height;

        const double ease = 0.72;
        var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        var recede = new SineEase { EasingMode = EasingMode.EaseInOut };

        // The translate overshoots by 1.5 px in the direction of travel at 72% of the time, then
        // settles to zero. Height stretches early, dips to 0.97 and recovers, while width does the
        // opposite.
        var move = Frames(totalMs,
            (0.0,  y0 - y1, null),
            (ease, dir * 1.5, easeOut),
            (1.0,  0, recede));
        var scaleY = Frames(totalMs,
            (0.0,  1, null),
            (0.35, 1 + stretch, recede),
            (ease, 0.97, recede),
            (1.0,  1, recede));
        var scaleX = Frames(totalMs,
            (0.0,  1, null),
            (0.35, 0.985, recede),
            (ease, 1.015, recede),
            (1.0,  1, recede));
        move.Completed += (_, _) =>
        {
            // A newer run has its own handler, and this one must not stop that run's animation or
            // snap it.
            if (run != _run) return; // 期间又发生了新的选择
            StopMotion();
            _animating = false;
            Snap();
        };
        _move.BeginAnimation(TranslateTransform.YProperty, move);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
    }

    void StopMotion()
    {
        // Removing the animations returns the transforms to their base values (no offset, unit
        // scale), even when a motion was cut short.
        _move.BeginAnimation(TranslateTransform.YProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
    }

    /// <summary>用关键帧（时间比例 0–1，值，可选缓动）构造一条给定总时长、结束后保持终值的 double 动画。</summary>
    static DoubleAnimationUsingKeyFrames Frames(TimeSpan duration, params (double pct, double v, IEasingFunction? ease)[] frames)
    {
        // HoldEnd keeps the final frame's values until StopMotion removes the animations.
        var anim = new DoubleAnimationUsingKeyFrames { Duration = duration, FillBehavior = FillBehavior.HoldEnd };
        foreach (var (pct, v, ease) in frames)
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(v, KeyTime.FromPercent(pct), ease));
        return anim;
    }
}
