/*
 * Runs the user-facing steps of casting a media item: it shows a busy notice, finds devices, lets
 * the user pick one, and casts with a retry, logging each failure and showing a dialog for it. The
 * busy notice (CastOverlay) takes one of two forms, chosen by useWindowOverlay: a tagged Grid laid
 * over a host panel, or a small owned window. The device picker also takes two forms: an in-panel
 * overlay whose choice comes back through a TaskCompletionSource, or a modal window. Every
 * in-panel overlay carries the same tag, so CleanupCastOverlays can strip leftovers before a new
 * one is added and after one closes. After a notice is shown, the caller awaits a Render-priority
 * dispatcher pass so the notice is drawn before the slow work starts. All of this creates or
 * changes WPF elements, so it has to run on the owner's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public static class CastUiHelper
{
    /// <summary>
    /// Tag set on both in-panel overlay Grids (busy notice and picker). Cleanup finds overlays by
    /// comparing Tag with this exact string, so every overlay must use the same value.
    /// </summary>
    private const string CastOverlayTag = "MelmeDor.CastOverlay";

    /// <summary>
    /// Returns the device that was cast to. It returns null when no device was found, when the user
    /// cancelled, or when a step threw. Exceptions from discovery, picking or casting are caught
    /// here, logged and shown in a dialog instead of reaching the caller.
    /// </summary>
    public static async Task<CastDevice?> CastMediaAsync(
        CastService castService,
        MediaItem item,
        ErrorLogger logger,
        FrameworkElement? owner = null,
        bool useWindowOverlay = false)
    {
        // Declared outside the try so that catch and finally can close whichever notice is
        // current. Each step resets it to null after closing it, so finally only acts on a notice
        // that is still open.
        CastOverlay? overlay = null;
        try
        {
            overlay = CastOverlay.Show("Looking for local cast devices...", owner, useWindowOverlay);
            // Lets the notice paint before discovery starts. Discovery is awaited and is given a
            // three-second span.
            await RenderOverlayAsync(owner);
            var devices = await castService.DiscoverAsync(TimeSpan.FromSeconds(3));
            // With no devices, the notice is closed first so the message dialog is not hidden
            // under it.
            if (devices.Count == 0)
            {
                overlay.Close();
                overlay = null;
                // Without an owner element, the dialog is owned by the main window. That is null
                // when there is no running Application.
                var dialogOwner = owner ?? Application.Current?.MainWindow;
                OverlayDialog.Show(dialogOwner, "No Chromecast devices were found on this network. MelmeDor tried Chromecast discovery and a direct Cast-port scan. Details were saved to MelmeDor.log.", "MelmeDor");
                return null;
            }

            // The busy notice has to come off before picking, because the picker needs input. The
            // in-panel picker's cleanup would also strip any tagged notice.
            overlay.Close();
            overlay = null;
            var device = await PickDeviceAsync(devices, owner, useWindowOverlay);
            // Null here means the user cancelled, or accepted while nothing was selected.
            if (device is null)
            {
                return null;
            }

            // A fresh notice is shown for the connect stage; CastWithRetryAsync rewrites its text
            // on each attempt.
            overlay = CastOverlay.Show($"Connecting to {device.Name}...", owner, useWindowOverlay);
            await RenderOverlayAsync(owner);
            await CastWithRetryAsync(castService, device, item, logger, overlay);
            overlay.Close();
            overlay = null;
            return device;
        }
        catch (Exception ex)
        {
            // The notice comes off before the error dialog opens, as in StopCastingAsync.
            overlay?.Close();
            logger.Log($"Cast failed for {item.FilePath}", ex);
            var dialogOwner = owner ?? Application.Current?.MainWindow;
            OverlayDialog.Show(dialogOwner, "MelmeDor could not cast this item. The device may not support the file format, or Windows Firewall may be blocking local streaming.", "MelmeDor");
            return null;
        }
        finally
        {
            overlay?.Close();
        }
    }

    /// <summary>
    /// Video items get two attempts and all other types get one, with 1800 ms between attempts. For
    /// example, if a video's first attempt throws, it is logged as attempt 1, the code waits, and
    /// the text changes to "Retrying". If the second attempt also throws, it is logged as attempt 2
    /// and that second exception is rethrown to CastMediaAsync.
    /// </summary>
    private static async Task CastWithRetryAsync(CastService castService, CastDevice device, MediaItem item, ErrorLogger logger, CastOverlay overlay)
    {
        var attempts = item.MediaType == MediaType.Video ? 2 : 1;
        Exception? lastError = null;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                overlay.SetMessage(attempt == 1
                    ? $"Connecting to {device.Name}..."
                    : $"Retrying cast to {device.Name}...");
                await castService.CastAsync(device, item);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                logger.Log($"Cast attempt {attempt} failed for {item.FilePath}", ex);
                if (attempt < attempts)
                {
                    // The delay runs only between attempts, never after the last failure.
                    await Task.Delay(1800);
                }
            }
        }

        // lastError is set whenever the loop ends without returning, because attempts is at least
        // 1. The fallback exception only keeps the throw expression non-null.
        throw lastError ?? new InvalidOperationException("Cast failed.");
    }

    /// <summary>
    /// Returns true once the stop call completes, and false after the failure has been logged and
    /// shown in a dialog.
    /// </summary>
    public static async Task<bool> StopCastingAsync(CastService castService, ErrorLogger logger, FrameworkElement? owner = null, bool useWindowOverlay = false)
    {
        CastOverlay? overlay = null;
        try
        {
            overlay = CastOverlay.Show("Stopping cast...", owner, useWindowOverlay);
            await RenderOverlayAsync(owner);
            await castService.StopCurrentAsync();
            return true;
        }
        catch (Exception ex)
        {
            logger.Log("Stop casting failed.", ex);
            // The busy notice comes off before the error dialog opens, so it does not cover it.
            overlay?.Close();
            overlay = null;
            var dialogOwner = owner ?? Application.Current?.MainWindow;
            OverlayDialog.Show(dialogOwner, "MelmeDor could not stop casting from this device.", "MelmeDor");
            return false;
        }
        finally
        {
            overlay?.Close();
        }
    }

    /// <summary>
    /// The window picker's result is already known when ShowDialog returns, so it is wrapped in a
    /// completed task. The overlay picker's task stays pending until the user acts.
    /// </summary>
    private static Task<CastDevice?> PickDeviceAsync(List<CastDevice> devices, FrameworkElement? owner, bool useWindowOverlay)
    {
        return useWindowOverlay
            ? Task.FromResult(PickDeviceWindow(devices, owner))
            : PickDeviceOverlayAsync(devices, owner);
    }

    /// <summary>
    /// Removes tagged overlays from the owner element itself, then from the first surface found on
    /// its window: "AppSurface", else "RootSurface", else the window. It then queues a redraw of
    /// that surface. With no owner, only the main window's surface is swept.
    /// </summary>
    public static void CleanupCastOverlays(FrameworkElement? owner = null)
    {
        var window = owner == null
            ? Application.Current?.MainWindow
            : Window.GetWindow(owner);

        // The owner is swept directly because overlays can be hosted on the owner's own panel
        // rather than on a named surface.
        if (owner != null)
        {
            OverlaySurfaceRefresher.RemoveTaggedOverlays(owner, CastOverlayTag);
        }

        // FindName looks in the window's name scope. The early returns mean only the first surface
        // found is cleaned and refreshed.
        if (window?.FindName("AppSurface") is DependencyObject appSurface)
        {
            OverlaySurfaceRefresher.RemoveTaggedOverlays(appSurface, CastOverlayTag);
            OverlaySurfaceRefresher.QueueRefresh(appSurface);
            return;
        }

        if (window?.FindName("RootSurface") is DependencyObject rootSurface)
        {
            OverlaySurfaceRefresher.RemoveTaggedOverlays(rootSurface, CastOverlayTag);
            OverlaySurfaceRefresher.QueueRefresh(rootSurface);
            return;
        }

        if (window != null)
        {
            OverlaySurfaceRefresher.RemoveTaggedOverlays(window, CastOverlayTag);
            OverlaySurfaceRefresher.QueueRefresh(window);
        }
    }

    /// <summary>
    /// Sort key for both pickers: blank or whitespace names sort as "Unknown Device". The lists
    /// still display the Name property.
    /// </summary>
    private static string DisplayCastDeviceName(CastDevice device)
    {
        return string.IsNullOrWhiteSpace(device.Name) ? "Unknown Device" : device.Name;
    }

    /// <summary>
    /// Awaits an empty callback queued at Render priority. Pending layout and render work of equal
    /// or higher priority runs first, so an overlay added just before is on screen when the caller
    /// resumes. With no dispatcher available, it only yields once.
    /// </summary>
    private static async Task RenderOverlayAsync(FrameworkElement? owner)
    {
        var dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            await Task.Yield();
            return;
        }

        await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
    }

    /// <summary>
    /// A busy notice in one of two forms. Either _host and _overlay are set (in-panel) or _window
    /// is set (separate window), depending on the constructor used. _message is set in both forms,
    /// so SetMessage works either way.
    /// </summary>
    private sealed class CastOverlay
    {
        private readonly Panel? _host;
        private readonly Grid? _overlay;
        private readonly Window? _window;
        private readonly TextBlock _message;

        private CastOverlay(Panel host, Grid overlay, TextBlock message)
        {
            _host = host;
            _overlay = overlay;
            _message = message;
        }

        private CastOverlay(Window window, TextBlock message)
        {
            _window = window;
            _message = message;
        }

        /// <summary>
        /// Looks for a host panel in this order: a UserControl owner's content panel, the owner
        /// itself if it is a Panel, a ContentControl owner's content panel, then the window's
        /// "AppSurface", "RootSurface", and the window's content panel. If none is found it throws,
        /// and CastMediaAsync reports that as a failed cast.
        /// </summary>
        public static CastOverlay Show(string message, FrameworkElement? ownerElement = null, bool useWindowOverlay = false)
        {
            if (useWindowOverlay)
            {
                return ShowWindow(message, ownerElement);
            }

            var window = ownerElement == null
                ? Application.Current?.MainWindow
                : Window.GetWindow(ownerElement);
            Panel? host = null;
            if (ownerElement is UserControl userControl)
            {
                host = userControl.Content as Panel;
            }

            host ??= ownerElement as Panel;
            if (host == null && ownerElement is ContentControl contentControl)
            {
                host = contentControl.Content as Panel;
            }

            host ??= window?.FindName("AppSurface") as Panel;
            host ??= window?.FindName("RootSurface") as Panel;
            host ??= (window as ContentControl)?.Content as Panel;
            if (host == null)
            {
                throw new InvalidOperationException("Cast overlay host is not available.");
            }

            // Leftover cast overlays are swept before this one is added, so repeated calls do not
            // stack notices.
            CleanupCastOverlays(ownerElement ?? window);
            var text = new TextBlock
            {
                Text = message,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White)
            };
            // A Transparent brush, unlike a null background, is hit-testable. The stretched grid
            // therefore catches clicks on the host while the notice is shown.
            var overlay = new Grid
            {
                Tag = CastOverlayTag,
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Children =
                {
                    new Border
                    {
                        Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
                        BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(91, 101, 112)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(24),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new StackPanel
                        {
                            MinWidth = 240,
                            Children =
                            {
                                new ProgressBar
                                {
                                    IsIndeterminate = true,
                                    Height = 12,
                                    Margin = new Thickness(0, 0, 0, 12)
                                },
                                text,
                                new TextBlock
                                {
                                    Text = "Please wait",
                                    FontSize = 13,
                                    Margin = new Thickness(0, 8, 0, 0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Foreground = ThemeResourceHelper.Brush("MutedBrush", Color.FromRgb(188, 198, 211))
                                }
                            }
                        }
                    }
                }
            };
            // A Z index of 1000 places the notice above siblings with lower indices. Row and
            // column 0 with spans of 99 cover a whole Grid host, and Dock.Top applies only when
            // the host is a DockPanel. Other panels ignore these attached values.
            Panel.SetZIndex(overlay, 1000);
            Grid.SetColumn(overlay, 0);
            Grid.SetRow(overlay, 0);
            Grid.SetColumnSpan(overlay, 99);
            Grid.SetRowSpan(overlay, 99);
            DockPanel.SetDock(overlay, Dock.Top);

            host.Children.Add(overlay);
            // Forces measure and arrange now, so the notice has its size before RenderOverlayAsync
            // waits for the render pass.
            host.UpdateLayout();
            return new CastOverlay(host, overlay, text);
        }

        /// <summary>
        /// The window form simply closes. The panel form removes its grid, sweeps any other tagged
        /// overlays reachable from the host, and queues a redraw so the removed area repaints.
        /// </summary>
        public void Close()
        {
            if (_window != null)
            {
                _window.Close();
                return;
            }

            if (_host != null && _overlay != null)
            {
                _host.Children.Remove(_overlay);
                CleanupCastOverlays(_host);
                OverlaySurfaceRefresher.QueueRefresh(_host);
            }
        }

        /// <summary>
        /// Only one of _host and _window is non-null. UpdateLayout makes the new text take effect
        /// before the next await.
        /// </summary>
        public void SetMessage(string message)
        {
            _message.Text = message;
            _host?.UpdateLayout();
            _window?.UpdateLayout();
        }

        /// <summary>
        /// Uses Show rather than ShowDialog, so this returns at once and the cast work continues
        /// while the window stays open until Close.
        /// </summary>
        private static CastOverlay ShowWindow(string message, FrameworkElement? ownerElement)
        {
            var owner = ownerElement == null
                ? Application.Current?.MainWindow
                : Window.GetWindow(ownerElement);
            var text = new TextBlock
            {
                Text = message,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White)
            };
            var window = new Window
            {
                Title = "MelmeDor",
                Width = 360,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = owner,
                ShowInTaskbar = false,
                Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
                Content = new Border
                {
                    Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
                    BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(91, 101, 112)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(24),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new ProgressBar
                            {
                                IsIndeterminate = true,
                                Height = 12,
                                Margin = new Thickness(0, 0, 0, 12)
                            },
                            text,
                            new TextBlock
                            {
                                Text = "Please wait",
                                FontSize = 13,
                                Margin = new Thickness(0, 8, 0, 0),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Foreground = ThemeResourceHelper.Brush("MutedBrush", Color.FromRgb(188, 198, 211))
                            }
                        }
                    }
                }
            };
            window.Show();
            window.UpdateLayout();
            return new CastOverlay(window, text);
        }
        /// <summary>
        /// Removes tagged Grid children of the host. ToList takes a snapshot first, so removing
        /// children does not change the sequence being enumerated.
        /// </summary>
        private static void RemoveStaleOverlays(Panel host)
        {
            foreach (var child in host.Children.OfType<Grid>().Where(child => Equals(child.Tag, CastOverlayTag)).ToList())
            {
                host.Children.Remove(child);
            }

            OverlaySurfaceRefresher.QueueRefresh(host);
        }
    }

    /// <summary>
    /// Modal picker. The owner is the main window when there is one; otherwise it is the owner
    /// element's window. Devices are sorted case-insensitively by display name and the first is
    /// preselected. The method returns null on Cancel or when the window is closed without
    /// accepting.
    /// </summary>
    public static CastDevice? PickDeviceWindow(List<CastDevice> devices, FrameworkElement? ownerElement)
    {
        var owner = Application.Current?.MainWindow;
        if (owner == null && ownerElement != null)
        {
            owner = Window.GetWindow(ownerElement);
        }

        var ordered = devices.OrderBy(DisplayCastDeviceName, StringComparer.OrdinalIgnoreCase).ToList();
        CastDevice? selected = null;
        var list = new ListBox
        {
            ItemsSource = ordered,
            DisplayMemberPath = "Name",
            Background = ThemeResourceHelper.Brush("ContentGlassBrush", Color.FromArgb(210, 221, 228, 238)),
            Height = 220,
            Margin = new Thickness(0, 12, 0, 0)
        };
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        // Preselecting the first entry lets Cast or a double click work without an explicit
        // selection.
        if (ordered.Count > 0)
        {
            list.SelectedIndex = 0;
        }

        var window = new Window
        {
            Title = "Choose Cast Device",
            Width = 430,
            Height = 370,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = owner,
            Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32))
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 86 };
        var cast = new Button { Content = "Cast", MinWidth = 86 };
        // Setting DialogResult closes the dialog. The result is true only when an item is
        // selected; with nothing selected it becomes false, which closes the dialog with a null
        // result.
        void Accept()
        {
            selected = list.SelectedItem as CastDevice;
            window.DialogResult = selected != null;
        }

        cancel.Click += (_, _) => window.DialogResult = false;
        cast.Click += (_, _) => Accept();
        // A double click anywhere on the list, including empty space, accepts the current
        // selection.
        list.MouseDoubleClick += (_, _) => Accept();

        window.Content = new Border
        {
            Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
            BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(91, 101, 112)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Choose Cast Device",
                        FontSize = 20,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White)
                    },
                    list,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 18, 0, 0),
                        Children = { cancel, cast }
                    }
                }
            }
        };

        // Blocks until DialogResult is set or the window is closed. Only Accept assigns selected,
        // so closing from the title bar returns null.
        window.ShowDialog();
        return selected;
    }

    /// <summary>
    /// In-panel picker that uses the same host search as CastOverlay.Show. If no host is found it
    /// falls back to the modal window picker instead of throwing. The returned task completes
    /// through Finish.
    /// </summary>
    private static Task<CastDevice?> PickDeviceOverlayAsync(List<CastDevice> devices, FrameworkElement? ownerElement)
    {
        var window = ownerElement == null
            ? Application.Current?.MainWindow
            : Window.GetWindow(ownerElement);
        Panel? host = null;
        if (ownerElement is UserControl userControl)
        {
            host = userControl.Content as Panel;
        }

        host ??= ownerElement as Panel;
        if (host == null && ownerElement is ContentControl contentControl)
        {
            host = contentControl.Content as Panel;
        }

        host ??= window?.FindName("AppSurface") as Panel;
        host ??= window?.FindName("RootSurface") as Panel;
        host ??= (window as ContentControl)?.Content as Panel;
        if (host == null)
        {
            return Task.FromResult(PickDeviceWindow(devices, ownerElement));
        }

        CleanupCastOverlays(ownerElement ?? window);
        // Completed only from Finish, which the Cancel button, the Cast button and a double click
        // all reach.
        var completion = new TaskCompletionSource<CastDevice?>();
        var ordered = devices.OrderBy(DisplayCastDeviceName, StringComparer.OrdinalIgnoreCase).ToList();
        var list = new ListBox
        {
            ItemsSource = ordered,
            DisplayMemberPath = "Name",
            Background = ThemeResourceHelper.Brush("ContentGlassBrush", Color.FromArgb(210, 221, 228, 238)),
            BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(91, 101, 112)),
            MinHeight = 160,
            MaxHeight = 280,
            Margin = new Thickness(0, 12, 0, 0)
        };
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        if (ordered.Count > 0)
        {
            list.SelectedIndex = 0;
        }

        // The semi-transparent fill dims the content behind the picker and, being hit-testable,
        // blocks clicks on it.
        var overlay = new Grid
        {
            Tag = CastOverlayTag,
            Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)), 
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // Shared exit for every choice. It removes the overlay if it is still attached, queues a
        // redraw, and uses TrySetResult so a later click after completion is ignored instead of
        // throwing.
        void Finish(CastDevice? device)
        {
            if (host.Children.Contains(overlay))
            {
                host.Children.Remove(overlay);
            }

            OverlaySurfaceRefresher.QueueRefresh(host);
            completion.TrySetResult(device);
        }

        void AcceptSelection()
        {
            // With nothing selected this finishes with null, the same result as Cancel.
            Finish(list.SelectedItem as CastDevice);
        }

        var cancel = new Button { Content = "Cancel", MinWidth = 86 };
        var cast = new Button { Content = "Cast", MinWidth = 86 };
        cancel.Click += (_, _) => Finish(null);
        cast.Click += (_, _) => AcceptSelection();
        list.MouseDoubleClick += (_, _) => AcceptSelection();

        overlay.Children.Add(new Border
        {
            Width = 430,
            MaxHeight = 430,
            Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
            BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(91, 101, 112)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Choose Cast Device",
                        FontSize = 20,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White)
                    },
                    list,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 18, 0, 0),
                        Children = { cancel, cast }
                    }
                }
            }
        });

        // Same stacking and spanning as the busy notice so the picker covers a Grid host
        // completely; no Dock value is set here.
        Panel.SetZIndex(overlay, 1000);
        Grid.SetColumnSpan(overlay, 99);
        Grid.SetRowSpan(overlay, 99);
        host.Children.Add(overlay);
        host.UpdateLayout();
        // Returned while still pending; the caller's await resumes when Finish sets the result.
        return completion.Task;
    }
}
