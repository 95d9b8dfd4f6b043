/*
 * A date selector control that keeps a nullable date in a bindable dependency property, shows it
 * as M/d/yyyy text, and lets the user pick a day from a popup grid of day buttons. A private
 * display month records which month the grid shows. It is reset to the selected date's month when
 * the date changes or the popup opens, and the previous/next handlers move it. Every change ends
 * in RefreshCalendar, which rebuilds all 42 buttons. Clicking a day writes SelectedDate, which
 * runs the change callback again, and then closes the popup.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AdvancedMediaGallery.Services;

namespace AdvancedMediaGallery.Views;

/// <summary>
/// Dark themed date selector. It exposes a normal DateTime? like the native WPF DatePicker.
/// </summary>
public partial class DarkDatePicker : UserControl
{
    /// <summary>
    /// Binds two-way by default, so a plain binding gets picked dates pushed back to its source;
    /// every change, including one from a binding, runs OnSelectedDateChanged.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(DarkDatePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedDateChanged));

    /// <summary>
    /// Set to the first of a month whenever it comes from a date; only Year and Month are read when
    /// the grid is built.
    /// </summary>
    private DateTime _displayMonth = DateTime.Today;

    public DarkDatePicker()
    {
        InitializeComponent();
        // Builds the grid on load, so today's month shows even if SelectedDate is never set.
        Loaded += (_, _) => RefreshCalendar();
    }

    public DateTime? SelectedDate
    {
        get => (DateTime?)GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var picker = (DarkDatePicker)d;
        // A null date clears the text but keeps the display month; the redraw below then
        // highlights no day.
        if (e.NewValue is DateTime value)
        {
            picker._displayMonth = new DateTime(value.Year, value.Month, 1);
            // Invariant format, so for example 5 March 2024 shows as "3/5/2024" in any locale.
            picker.DateText.Text = value.ToString("M/d/yyyy", CultureInfo.InvariantCulture);
        }
        else
        {
            picker.DateText.Text = "";
        }

        picker.RefreshCalendar();
    }

    private void OpenCalendar_Click(object sender, RoutedEventArgs e)
    {
        // Reopening jumps back to the selected month and drops earlier previous/next browsing;
        // with no selection, the last viewed month stays.
        if (SelectedDate.HasValue)
            _displayMonth = new DateTime(SelectedDate.Value.Year, SelectedDate.Value.Month, 1);

        CalendarPopup.IsOpen = true;
        RefreshCalendar();
    }

    private void PreviousMonth_Click(object sender, RoutedEventArgs e)
    {
        // AddMonths crosses year ends, so January 2024 becomes December 2023; the day stays 1, so
        // no day clamping occurs.
        _displayMonth = _displayMonth.AddMonths(-1);
        RefreshCalendar();
    }

    private void NextMonth_Click(object sender, RoutedEventArgs e)
    {
        _displayMonth = _displayMonth.AddMonths(1);
        RefreshCalendar();
    }

    private void RefreshCalendar()
    {
        // Skips the rebuild if the named elements are not yet available.
        if (MonthTitle == null || DaysPanel == null)
            return;

        MonthTitle.Text = _displayMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        DaysPanel.Children.Clear();

        // Each color is looked up by resource key on every redraw, with a literal fallback color.
        var accent = ThemeResourceHelper.Color("AccentBrush", Color.FromRgb(77, 163, 255));
        var panelAlt = ThemeResourceHelper.Color("PanelAltBrush", Color.FromArgb(224, 32, 36, 45));
        var glass = ThemeResourceHelper.Color("ContentGlassBrush", Color.FromArgb(51, 20, 23, 32));
        var border = ThemeResourceHelper.Color("BorderBrush", Color.FromRgb(58, 65, 78));
        var text = ThemeResourceHelper.Color("TextBrush", Color.FromRgb(243, 245, 248));
        var muted = ThemeResourceHelper.Color("MutedBrush", Color.FromRgb(111, 119, 130));

        var firstDay = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
        // Backs up to the Sunday on or before the first, because Sunday is 0. For example, March
        // 2024 starts on a Friday (5), so the grid starts on 25 February.
        var start = firstDay.AddDays(-(int)firstDay.DayOfWeek);

        // 42 cells are six weeks of seven, enough to hold any month; the leading and trailing days
        // come from the neighbouring months.
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            var inMonth = day.Month == _displayMonth.Month;
            var selected = SelectedDate.HasValue && SelectedDate.Value.Date == day.Date;

            // Tag carries the date for Day_Click; selected styling takes priority over in-month or
            // out-of-month styling.
            var button = new Button
            {
                Content = day.Day.ToString(CultureInfo.InvariantCulture),
                Tag = day,
                Padding = new Thickness(0),
                Margin = new Thickness(1),
                MinWidth = 34,
                MinHeight = 28,
                Background = new SolidColorBrush(selected ? accent : inMonth ? panelAlt : glass),
                BorderBrush = new SolidColorBrush(selected ? accent : border),
                Foreground = new SolidColorBrush(selected ? Colors.White : inMonth ? text : muted),
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal
            };
            button.Click += Day_Click;
            DaysPanel.Children.Add(button);
        }
    }

    private void Day_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a Button whose Tag holds a DateTime.
        if (sender is not Button { Tag: DateTime day })
            return;

        // .Date drops any time part; the setter triggers the callback, which updates the text and
        // redraws before the popup closes.
        SelectedDate = day.Date;
        CalendarPopup.IsOpen = false;
    }
}
