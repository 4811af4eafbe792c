/*
 * Dialog for the scheduler settings: the constructor fills the controls from the given settings,
 * and Save checks both time boxes, then writes the enabled flag and the normalized times into a
 * clone, which becomes Result.
 */
using System;
using System.Windows;
using LightDownloader.Core.Models;

namespace LightDownloader.App;

public partial class SchedulerWindow : Window
{
    public AppSettings Result { get; private set; }

    public SchedulerWindow(AppSettings s)
    {
        InitializeComponent();
        Result = s;
        EnabledBox.IsChecked = s.SchedulerEnabled;
        StartBox.Text = s.StartTime ?? "";
        StopBox.Text = s.StopTime ?? "";
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // If either box fails, the dialog stays open with the error shown and Result is not
        // replaced.
        if (!TryParse(StartBox.Text, out var start) ||
            !TryParse(StopBox.Text, out var stop))
        {
            ErrorText.Text = "Times must look like 01:00 or 23:30.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        var r = Result.Clone();
        r.SchedulerEnabled = EnabledBox.IsChecked == true;
        r.StartTime = start;
        r.StopTime = stop;
        Result = r;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private static bool TryParse(string? text, out string? value)
    {
        value = null;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return true; // empty = no time
        // Rejects negatives and spans of a day or more, such as "1.02:00", which hh:mm would lose
        // the day from; "7:5" is stored as "07:05".
        if (TimeSpan.TryParse(text, out var ts) && ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1))
        {
            value = ts.ToString(@"hh\:mm");
            return true;
        }
        return false;
    }
}
