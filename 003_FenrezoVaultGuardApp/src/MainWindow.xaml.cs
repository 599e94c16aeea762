/*
 * Turns a backup job, its stored state and optional live progress into the text, brush and
 * progress values of one job grid row. Update recomputes every column on each call and then raises
 * one change notification for the whole row. Status follows a fixed priority: live progress first,
 * then the ransomware freeze, then the edition notice, then the last run result.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.Versioning;
using Fenrezo.VaultGuard.Core;
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Models;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;

namespace Fenrezo.VaultGuard.App;

/// <summary>
/// One row of the jobs DataGrid.
/// </summary>
public sealed class JobRow : INotifyPropertyChanged
{
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
    private static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));

    public Guid Id { get; init; }
    public string Name { get; private set; } = "";
    public string EnabledText { get; private set; } = "";
    public string Sources { get; private set; } = "";
    public string Destinations { get; private set; } = "";
    public string Schedule { get; private set; } = "";
    public string NextRun { get; private set; } = "";
    public string LastRun { get; private set; } = "";
    public string StatusText { get; private set; } = "";
    public string StatusTooltip { get; private set; } = "";
    public Brush StatusBrush { get; private set; } = Brushes.Black;
    public Visibility ProgressVisibility { get; private set; } = Visibility.Collapsed;
    public double Percent { get; private set; }
    public bool IsRunning { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(BackupJob job, JobState state, JobProgress? progress, string? editionProblem = null)
    {
        Name = job.Name;
        EnabledText = job.Enabled ? "Yes" : "No";
        Sources = job.SourcesSummary;
        Destinations = job.DestinationsSummary;
        Schedule = job.SchedulesSummary;

        // Disabled wins over any schedule, and a null next run shows a dash. The value is compared
        // with local DateTime.Now, so a run at 09:00 seen at 09:05 reads "Due now".
        var nextRun = Scheduling.GetNextRun(job, state);
        NextRun = !job.Enabled ? "Disabled"
            : nextRun == null ? "—"
            : nextRun <= DateTime.Now ? "Due now"
            : nextRun.Value.ToString("yyyy-MM-dd HH:mm");

        // The start time is stored in UTC and converted to local time for display; null shows
        // "Never".
        LastRun = state.LastRunStartUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "Never";
        // Running is taken only from whether progress was passed in, not from the job state.
        IsRunning = progress != null;

        if (progress != null)
        {
            ProgressVisibility = Visibility.Visible;
            Percent = progress.Percent;
            // The percentage is shown only when above zero and is rounded by the "0" format, so
            // 42.6 reads "43%".
            StatusText = $"{progress.Phase} {(progress.Percent > 0 ? $"{progress.Percent:0}%" : "")}";
            StatusTooltip = progress.CurrentItem;
            StatusBrush = Brushes.Black;
        }
        else
        {
            ProgressVisibility = Visibility.Collapsed;
            Percent = 0;
            // A frozen retention state replaces the last result in both the text and the tooltip.
            StatusText = state.RetentionFrozen ? "⚠ RANSOMWARE ALERT" : (state.LastStatus?.ToString() ?? "Not run yet");
            StatusTooltip = state.RetentionFrozen ? state.FrozenReason ?? "" : state.LastMessage ?? "";
            StatusBrush = state.RetentionFrozen ? Red : state.LastStatus switch
            {
                RunStatus.Success => Green,
                RunStatus.PartiallySuccessful => Orange,
                RunStatus.Failed or RunStatus.Interrupted => Red,
                _ => Brushes.Black
            };
            // The edition notice overrides the last result but never the ransomware alert, and it
            // is not shown while a run is in progress.
            if (editionProblem != null && !state.RetentionFrozen)
            {
                StatusText = "🔒 Needs Pro – will not run";
                StatusTooltip = editionProblem;
                StatusBrush = Orange;
            }
        }

        // A null property name tells bindings that every property changed, so all columns refresh
        // from this one event.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
