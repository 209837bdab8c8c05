using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElsaNix.Windows.Services;

/// <summary>
/// 상하 스크롤 부드럽게 — 마우스 휠 입력에 적용.
/// ScrollViewer의 PreviewMouseWheel을 받아서 목표 VerticalOffset을 두고,
/// 매 WPF 프레임(CompositionTarget.Rendering)마다 목표 쪽으로 지수 보간해
/// ScrollToVerticalOffset으로 스크롤하면 연속 휠 입력이 한 번의 팬으로 합쳐져 부드럽다.
/// sender가 ScrollViewer가 아니면 그 하위에서 첫 ScrollViewer를 찾아 대상으로 삼는다.
/// </summary>
public static partial class SmoothScroll
{
    /// <summary>휠 한 칸(120 델타)당 픽셀.</summary>
    private const double PixelsPerNotch = 40;

    /// <summary>매 프레임 목표까지의 거리에 곱하는 계수. 0.1~0.2가 자연스럽다.</summary>
    private const double SmoothingFactor = 0.18;

    /// <summary>스냅(종료) 임계. 픽셀 차가 이 이하면 도착으로 간주.</summary>
    private const double SnapEpsilonPx = 0.5;

    /// <summary>
    /// source에서 outer까지 거슬러 올라가며 outer가 아닌 다른
    /// ScrollViewer(인너 스크롤러)를 만나면 true. 인너 스크롤러가 자기 자리에서
    /// 스크롤을 처리하도록 outer의 부드러운 스크롤을 양보시키기 위한 검사.
    /// </summary>
    private static bool HasInnerScroller(Visual? source, ScrollViewer outer)
    {
        for (var current = source;
             current is not null && !ReferenceEquals(current, outer);
             current = VisualTreeHelper.GetParent(current) as Visual)
        {
            if (current is ScrollViewer sv && !ReferenceEquals(sv, outer))
                return true;
        }
        return false;
    }

    public static void HandleWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollViewer? sv;
        bool requireMouseOverSv;
        if (sender is ScrollViewer direct)
        {
            sv = direct;
            requireMouseOverSv = true;
        }
        else if (sender is DependencyObject root)
        {
            sv = FindDescendant<ScrollViewer>(root);
            requireMouseOverSv = false; // 루트에서 찾은 거라 인너 스크롤러 검사는 하지 않음
        }
        else
        {
            return;
        }
        if (sv is null) return;

        // 인너 스크롤러가 마우스 아래에 있으면 outer 부드러운 스크롤을 양보 — 인너가
        // 자기 기본 휠 처리로 스크롤하도록.
        if (requireMouseOverSv
            && HasInnerScroller(e.OriginalSource as Visual, sv))
        {
            return;
        }

        // State is keyed by the ScrollViewer instance and created once per viewer; the Unloaded
        // handler removes it so a later wheel on a reloaded viewer starts fresh from its real
        // offset.
        if (!_states.TryGetValue(sv, out var state))
        {
            state = new State
            {
                Current = sv.VerticalOffset,
                Target = sv.VerticalOffset
            };
            _states[sv] = state;

            RoutedEventHandler? onUnloaded = null;
            onUnloaded = (_, _) =>
            {
                if (state.Tick is not null)
                {
                    // Unhooking here stops the per-frame callback from driving a viewer that has
                    // left the tree.
                    CompositionTarget.Rendering -= state.Tick;
                    state.Tick = null;
                }
                _states.Remove(sv);
                // Detached with its state, so reload cycles don't pile up handlers.
                sv.Unloaded -= onUnloaded;
            };
            sv.Unloaded += onUnloaded;
        }

        // 애니메이션 중이 아니면(외부 스크롤 등) 즉시 Current/Target 재정렬.
        if (state.Tick is null)
        {
            // With no animation running, the viewer may have moved by scrollbar or keyboard, so
            // easing restarts from the actual offset instead of a stale one.
            state.Current = sv.VerticalOffset;
            state.Target = sv.VerticalOffset;
        }

        // Positive Delta means wheel up, so it is subtracted. One notch of 120 gives 40 px; three
        // quick notches move Target 120 px before the first frame catches up.
        double delta = e.Delta / 120.0 * PixelsPerNotch;
        // Target accumulates across rapid notches and is clamped to 0..ScrollableHeight, so easing
        // never aims past either end.
        state.Target = Math.Max(0, Math.Min(sv.ScrollableHeight, state.Target - delta));

        if (state.Tick is null)
        {
            // Only one Tick is attached per viewer; later wheel events just move Target and the
            // running Tick follows it.
            state.Tick = (_, _) =>
            {
                double rem = state.Target - state.Current;
                // Without a snap the geometric approach never reaches Target exactly and the
                // handler would run forever.
                if (Math.Abs(rem) < SnapEpsilonPx)
                {
                    state.Current = state.Target;
                    sv.ScrollToVerticalOffset(state.Target);

                    if (state.Tick is not null)
                    {
                        CompositionTarget.Rendering -= state.Tick;
                        state.Tick = null;
                    }
                }
                else
                {
                    // Each frame covers 18% of what remains: 100 px left moves 18 px, then 14.76
                    // px, and so on.
                    state.Current += rem * SmoothingFactor;
                    sv.ScrollToVerticalOffset(state.Current);
                }
            };
            CompositionTarget.Rendering += state.Tick;
        }

        // Marking handled keeps the viewer's own wheel scroll from jumping on top of the eased
        // one; yielded and no-viewer paths return earlier so default handling still runs.
        e.Handled = true;
    }

    private static readonly Dictionary<ScrollViewer, State> _states = new();

    private sealed class State
    {
        public double Target;
        public double Current;
        public EventHandler? Tick;
    }
}
