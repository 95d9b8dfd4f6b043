/*
 * Shows message, confirmation and list-picking dialogs as overlays inside the current window
 * instead of separate windows, and blocks the caller until an answer arrives. Each public entry
 * point first finds a host panel from the owner and removes any earlier dialog overlays that carry
 * the shared tag. It then builds a dimmed, full-size Grid holding a centered card, adds it to the
 * host, focuses it and runs a nested dispatcher frame. A button, the Escape key or a double-click
 * calls a close callback that records the answer, removes the overlay, queues a layout refresh and
 * stops the frame, so the blocking call returns. OverlaySurfaceRefresher supplies the recursive
 * removal of tagged overlays and the forced re-layout used around these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AdvancedMediaGallery.Services;

public static class OverlayDialog
{
    /// <summary>
    /// Every overlay this class creates carries this Tag, so a later dialog can find and remove
    /// leftover ones by comparing Tag values.
    /// </summary>
    private const string DialogOverlayTag = "MelmeDor.DialogOverlay";

    /// <summary>
    /// Blocks until the overlay's OK button or the Escape key closes it. When no host panel is
    /// found, it shows a standard message box instead.
    /// </summary>
    public static void Show(FrameworkElement owner, string message, string title = "MelmeDor")
    {
        ShowCore(owner, title, message, confirm: false);
    }

    /// <summary>
    /// Returns true only for the Confirm button. Cancel, Escape, removal of the overlay without an
    /// answer, or No from the fallback message box all give false.
    /// </summary>
    public static bool Confirm(FrameworkElement owner, string message, string title = "Confirm")
    {
        return ShowCore(owner, title, message, confirm: true) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Blocks until the user picks a row or cancels, then returns the picked item. It returns null
    /// when no host panel is found, when items is empty, when OK is pressed with nothing selected,
    /// or when the overlay is removed without an answer. The class constraint is what lets null
    /// stand for no choice.
    /// </summary>
    public static T? Pick<T>(
        FrameworkElement owner,
        string title,
        IEnumerable<T> items,
        Func<T, string> labelSelector,
        string actionText,
        bool dimBackground = true) where T : class
    {
        var host = FindHostPanel(owner);
        if (host == null)
            return null;

        RemoveStaleDialogOverlays(host);

        // Labels are computed once, before the overlay is built, so items is enumerated a single
        // time and labelSelector runs exactly once per item; the list then shows these fixed
        // strings through Choice.Label.
        var rows = items
            .Select(item => new Choice<T>(item, labelSelector(item)))
            .ToList();

        if (rows.Count == 0)
            return null;

        // The nested frame keeps the dispatcher pumping input and rendering while this method
        // waits; PushFrame returns once Continue is set to false.
        var frame = new DispatcherFrame();
        T? selected = null;
        // Declared before it is assigned so that the close lambda can refer to the overlay it
        // belongs to.
        Grid? overlay = null;
        overlay = CreatePickerOverlay(title, rows, actionText, dimBackground, choice =>
        {
            selected = choice;
            host.Children.Remove(overlay);
            OverlaySurfaceRefresher.QueueRefresh(host);
            frame.Continue = false;
        });
        // An overlay removed without an answer (a later dialog clears stale ones) ends its frame
        // too, so its caller gets null instead of waiting forever.
        overlay.Unloaded += (_, _) => frame.Continue = false;

        // Added last to the host, and together with the high z-index set in PlaceOverlay this
        // makes it draw above the host's other children.
        host.Children.Add(overlay);
        // Focus moves to the overlay so that its KeyDown handler receives Escape.
        Keyboard.Focus(overlay);
        Dispatcher.PushFrame(frame);
        return selected;
    }

    /// <summary>
    /// Shared by Show and Confirm. Returns OK, Yes or No from the overlay, or Cancel when the frame
    /// ended without any button being pressed. Without a host panel it returns the result of
    /// MessageBox.Show directly, with Yes/No buttons in confirm mode.
    /// </summary>
    private static MessageBoxResult ShowCore(FrameworkElement owner, string title, string message, bool confirm)
    {
        var host = FindHostPanel(owner);
        if (host == null)
            return System.Windows.MessageBox.Show(message, title, confirm ? MessageBoxButton.YesNo : MessageBoxButton.OK);

        RemoveStaleDialogOverlays(host);

        var frame = new DispatcherFrame();
        var result = MessageBoxResult.None;
        Grid? overlay = null;
        overlay = CreateOverlay(title, message, confirm, choice =>
        {
            result = choice;
            host.Children.Remove(overlay);
            OverlaySurfaceRefresher.QueueRefresh(host);
            frame.Continue = false;
        });
        // Removed without an answer, the overlay still ends its frame, which gives Cancel below.
        overlay.Unloaded += (_, _) => frame.Continue = false;

        host.Children.Add(overlay);
        Keyboard.Focus(overlay);
        Dispatcher.PushFrame(frame);

        return result == MessageBoxResult.None ? MessageBoxResult.Cancel : result;
    }

    /// <summary>
    /// Builds the message card: a title, the wrapped message text, and either a single OK button or
    /// Cancel and Confirm buttons. Escape gives No in confirm mode and OK otherwise. Confirm mode
    /// also gets a reddish border and a red Confirm button.
    /// </summary>
    private static Grid CreateOverlay(string title, string message, bool confirm, Action<MessageBoxResult> close)
    {
        var overlay = new Grid
        {
            Tag = DialogOverlayTag,
            Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)),
            Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        PlaceOverlay(overlay);

        var borderBrush = confirm
            ? new SolidColorBrush(Color.FromRgb(122, 47, 53))
            : ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(91, 101, 112));

        var card = new Border
        {
            Width = 460,
            MaxWidth = 560,
            Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(245, 22, 26, 34)),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = ThemeResourceHelper.Brush("TextBrush", Color.FromRgb(216, 222, 232)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };

        // Handlers are attached by index after both buttons are added: child 0 is Cancel and
        // answers No, and child 1 is Confirm and answers Yes.
        if (confirm)
        {
            actions.Children.Add(new Button { Content = "Cancel", MinWidth = 86 });
            actions.Children.Add(new Button
            {
                Content = "Confirm",
                MinWidth = 86,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(136, 64, 64)),
                Background = new SolidColorBrush(Color.FromArgb(34, 16, 16, 16))
            });
            ((Button)actions.Children[0]).Click += (_, _) => close(MessageBoxResult.No);
            ((Button)actions.Children[1]).Click += (_, _) => close(MessageBoxResult.Yes);
        }
        else
        {
            var ok = new Button { Content = "OK", MinWidth = 86 };
            ok.Click += (_, _) => close(MessageBoxResult.OK);
            actions.Children.Add(ok);
        }

        stack.Children.Add(actions);
        card.Child = stack;
        overlay.Children.Add(card);

        overlay.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                close(confirm ? MessageBoxResult.No : MessageBoxResult.OK);
        };

        return overlay;
    }

    /// <summary>
    /// Builds the picker card: a title, a ListBox bound to the Choice rows that shows their Label,
    /// and Cancel plus an action button labelled actionText. With dimBackground false the overlay
    /// is transparent, but it still covers the whole host; Escape and Cancel both give null.
    /// </summary>
    private static Grid CreatePickerOverlay<T>(
        string title,
        List<Choice<T>> rows,
        string actionText,
        bool dimBackground,
        Action<T?> close) where T : class
    {
        var overlay = new Grid
        {
            Tag = DialogOverlayTag,
            Background = dimBackground
                ? new SolidColorBrush(Color.FromArgb(176, 0, 0, 0))
                : Brushes.Transparent,
            Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        PlaceOverlay(overlay);

        var list = new ListBox
        {
            ItemsSource = rows,
            DisplayMemberPath = nameof(Choice<T>.Label),
            Background = ThemeResourceHelper.Brush("ContentGlassBrush", Color.FromArgb(210, 221, 228, 238)),
            MinHeight = 190,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var cancel = new Button { Content = "Cancel", MinWidth = 86 };
        var ok = new Button { Content = actionText, MinWidth = 86 };
        cancel.Click += (_, _) => close(null);
        // OK and a double-click both return the selected row's item, or null when no row is
        // selected, so pressing OK with nothing chosen closes the dialog just as Cancel does.
        ok.Click += (_, _) => close(list.SelectedItem is Choice<T> choice ? choice.Item : null);
        list.MouseDoubleClick += (_, _) => close(list.SelectedItem is Choice<T> choice ? choice.Item : null);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);

        var card = new Border
        {
            Width = 430,
            Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
            BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(91, 101, 112)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White)
        });
        stack.Children.Add(list);
        stack.Children.Add(actions);
        card.Child = stack;
        overlay.Children.Add(card);

        overlay.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                close(null);
        };

        return overlay;
    }

    /// <summary>
    /// Picks where the overlay goes, trying in order: a UserControl owner's Panel content, the
    /// owner itself if it is a Panel, a ContentControl owner's Panel content, the window's elements
    /// named AppSurface and then RootSurface, and finally the window's Content if that is a Panel.
    /// It returns null when none of these applies.
    /// </summary>
    private static Panel? FindHostPanel(FrameworkElement owner)
    {
        // A null owner falls back to the application's main window, which is then used only for
        // the named-element lookups and the Content check.
        var window = owner != null ? Window.GetWindow(owner) : System.Windows.Application.Current?.MainWindow;

        if (owner is System.Windows.Controls.UserControl userControl && userControl.Content is Panel userControlPanel)
            return userControlPanel;

        if (owner is Panel panel)
            return panel;

        if (owner is ContentControl contentControl && contentControl.Content is Panel contentPanel)
            return contentPanel;

        var appSurface = window?.FindName("AppSurface") as Panel;
        if (appSurface != null)
            return appSurface;

        var rootSurface = window?.FindName("RootSurface") as Panel;
        if (rootSurface != null)
            return rootSurface;

        return window?.Content as Panel;
    }

    /// <summary>
    /// Sets attached properties for whatever kind of panel the host turns out to be. Any Panel gets
    /// a z-index of 1000. In a Grid the overlay starts at cell 0,0 and spans up to 99 rows and
    /// columns, so it covers the whole grid. In a DockPanel it is docked at the top.
    /// </summary>
    private static void PlaceOverlay(Grid overlay)
    {
        Panel.SetZIndex(overlay, 1000);
        Grid.SetColumn(overlay, 0);
        Grid.SetRow(overlay, 0);
        Grid.SetColumnSpan(overlay, 99);
        Grid.SetRowSpan(overlay, 99);
        DockPanel.SetDock(overlay, Dock.Top);
    }

    /// <summary>
    /// Clears leftover dialog overlays before a new one is shown. The recursive pass removes tagged
    /// elements from every panel in the host's visual tree, and the following loop also removes any
    /// tagged Grid directly in the host's Children; a layout refresh is then queued.
    /// </summary>
    private static void RemoveStaleDialogOverlays(Panel host)
    {
        OverlaySurfaceRefresher.RemoveTaggedOverlays(host, DialogOverlayTag);
        foreach (var child in host.Children.OfType<Grid>().Where(child => Equals(child.Tag, DialogOverlayTag)).ToList())
            host.Children.Remove(child);

        OverlaySurfaceRefresher.QueueRefresh(host);
    }

    /// <summary>
    /// Pairs an item with its precomputed label. The ListBox displays Label through
    /// DisplayMemberPath, and the close handlers read Item back from SelectedItem.
    /// </summary>
    private sealed class Choice<T>
    {
        public Choice(T item, string label)
        {
            Item = item;
            Label = label;
        }

        public T Item { get; }
        public string Label { get; }
    }
}

/// <summary>
/// Helpers that walk the visual tree, either to strip elements with a given Tag or to force layout
/// and redraw of a whole subtree.
/// </summary>
internal static class OverlaySurfaceRefresher
{
    public static void RemoveTaggedOverlays(DependencyObject? root, string tag)
    {
        if (root == null)
            return;

        RemoveTaggedOverlaysCore(root, tag);
    }

    /// <summary>
    /// Refreshes the subtree immediately, then queues a second refresh on the dispatcher at Render
    /// priority so that it runs after pending work, such as the removal of an overlay, has been
    /// processed. It returns without waiting for that second pass.
    /// </summary>
    public static void QueueRefresh(DependencyObject? root)
    {
        if (root == null)
            return;

        RefreshNow(root);

        if (root is System.Windows.Threading.DispatcherObject dispatcherObject)
        {
            dispatcherObject.Dispatcher.BeginInvoke(new Action(() => RefreshNow(root)),
                System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// The awaitable form refreshes now, yields twice to the dispatcher at Render priority, and
    /// then refreshes again, so the caller resumes only after that final pass.
    /// </summary>
    public static async System.Threading.Tasks.Task RefreshAsync(DependencyObject? root)
    {
        if (root == null)
            return;

        RefreshNow(root);

        if (root is System.Windows.Threading.DispatcherObject dispatcherObject)
        {
            await dispatcherObject.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await dispatcherObject.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            RefreshNow(root);
        }
    }

    /// <summary>
    /// Matching children are copied into a list before they are removed, because removing from
    /// Children while enumerating it would fail. The recursion then runs over the remaining visual
    /// children, including those of elements that are not panels.
    /// </summary>
    private static void RemoveTaggedOverlaysCore(DependencyObject root, string tag)
    {
        if (root is Panel panel)
        {
            foreach (var child in panel.Children.OfType<FrameworkElement>().Where(child => Equals(child.Tag, tag)).ToList())
                panel.Children.Remove(child);
        }

        foreach (var child in GetVisualChildren(root))
            RemoveTaggedOverlaysCore(child, tag);
    }

    /// <summary>
    /// Invalidates measure, arrange and rendering, then calls UpdateLayout on the root and
    /// recursively on every visual descendant.
    /// </summary>
    private static void RefreshNow(DependencyObject root)
    {
        if (root is UIElement element)
        {
            element.InvalidateMeasure();
            element.InvalidateArrange();
            element.InvalidateVisual();
        }

        if (root is FrameworkElement frameworkElement)
            frameworkElement.UpdateLayout();

        foreach (var child in GetVisualChildren(root))
            RefreshNow(child);
    }

    /// <summary>
    /// Yields nothing when the child count cannot be read, which happens, for example, for objects
    /// that are not visuals. Any child whose lookup throws or returns null is skipped.
    /// </summary>
    private static IEnumerable<DependencyObject> GetVisualChildren(DependencyObject root)
    {
        var count = 0;
        try
        {
            count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        }
        catch
        {
            yield break;
        }

        for (var i = 0; i < count; i++)
        {
            DependencyObject? child = null;
            try
            {
                child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            }
            catch
            {
            }

            if (child != null)
                yield return child;
        }
    }
}
