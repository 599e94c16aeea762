/*
 * Edits one ScheduleDefinition in a modal dialog. The constructor copies every field into the
 * controls, and the type combo decides which panels are visible. Ok_Click first refuses a Pro
 * schedule type in the Free edition, then reads and checks the controls of the chosen type into
 * local values, and only when every check passes writes them into Schedule and sets DialogResult.
 * So a cancelled or refused dialog leaves the object that was passed in unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.App;

/// <summary>Editor for one schedule of a backup job.</summary>
public partial class ScheduleEditorWindow : Window
{
    /// <summary>
    /// The object passed to the constructor. Ok_Click writes into it only after the Pro check and
    /// the field checks pass; Cancel leaves it unchanged.
    /// </summary>
    public ScheduleDefinition Schedule { get; }

    /// <summary>
    /// Each type label gets Ui.ProTag appended, using EditionPolicy.IsProSchedule for that type, as
    /// the source and destination editors do. The constructor looks up the saved type with First,
    /// which throws for a type not listed here.
    /// </summary>
    private readonly Choice<ScheduleType>[] Types = new[]
        {
            new Choice<ScheduleType>("Interval – every few minutes or hours", ScheduleType.Interval),
            new Choice<ScheduleType>("Daily", ScheduleType.Daily),
            new Choice<ScheduleType>("Weekly – on chosen days", ScheduleType.Weekly),
            new Choice<ScheduleType>("Monthly", ScheduleType.Monthly),
            new Choice<ScheduleType>("Cron expression", ScheduleType.Cron),
            new Choice<ScheduleType>("Once – on one date", ScheduleType.Once),
        }.Select(c => c with { Label = c.Label + Ui.ProTag(EditionPolicy.IsProSchedule(c.Value)) })
        .ToArray();

    /// <summary>
    /// The weekday boxes with the day each stands for, Monday first as the schedule summary lists
    /// them.
    /// </summary>
    private readonly (CheckBox Box, DayOfWeek Day)[] _days;

    public ScheduleEditorWindow(ScheduleDefinition schedule)
    {
        InitializeComponent();
        Schedule = schedule;
        _days =
        [
            (DayMon, DayOfWeek.Monday), (DayTue, DayOfWeek.Tuesday), (DayWed, DayOfWeek.Wednesday),
            (DayThu, DayOfWeek.Thursday), (DayFri, DayOfWeek.Friday), (DaySat, DayOfWeek.Saturday),
            (DaySun, DayOfWeek.Sunday),
        ];

        TypeCombo.ItemsSource = Types;
        ScheduleEnabled.IsChecked = schedule.Enabled;
        Interval.Text = schedule.IntervalMinutes.ToString();
        Time.Text = schedule.TimeOfDay.ToString(@"hh\:mm");
        foreach (var (box, day) in _days)
            box.IsChecked = schedule.Days.Contains(day);
        MonthDay.Text = schedule.DayOfMonth.ToString();
        // Setting IsChecked raises LastDay_Changed, which disables the day box when the last day
        // is chosen.
        LastDay.IsChecked = schedule.LastDayOfMonth;
        Cron.Text = schedule.CronExpression;
        // A schedule that has never been a one-time one has no date yet: tomorrow at the schedule's
        // start time is offered, a moment that lies in the future.
        var once = schedule.RunOnceAt ?? DateTime.Today.AddDays(1) + schedule.TimeOfDay;
        OnceDate.SelectedDate = once.Date;
        OnceTime.Text = once.ToString("HH:mm");

        // Selecting the type last raises Type_Changed once every field is loaded.
        TypeCombo.SelectedItem = Types.First(t => t.Value == schedule.Type);
    }

    /// <summary>
    /// Falls back to Daily, the default of a new schedule, while nothing is selected.
    /// </summary>
    private ScheduleType SelectedType => (TypeCombo.SelectedItem as Choice<ScheduleType>)?.Value ?? ScheduleType.Daily;

    /// <summary>
    /// Shows only the panels whose fields the chosen type reads. The start time serves Daily,
    /// Weekly and Monthly; the one-time schedule has its own date and time.
    /// </summary>
    private void Type_Changed(object sender, SelectionChangedEventArgs e)
    {
        var type = SelectedType;
        IntervalPanel.Visibility = type == ScheduleType.Interval ? Visibility.Visible : Visibility.Collapsed;
        DaysPanel.Visibility = type == ScheduleType.Weekly ? Visibility.Visible : Visibility.Collapsed;
        MonthPanel.Visibility = type == ScheduleType.Monthly ? Visibility.Visible : Visibility.Collapsed;
        TimePanel.Visibility = type is ScheduleType.Daily or ScheduleType.Weekly or ScheduleType.Monthly
            ? Visibility.Visible : Visibility.Collapsed;
        CronPanel.Visibility = type == ScheduleType.Cron ? Visibility.Visible : Visibility.Collapsed;
        OncePanel.Visibility = type == ScheduleType.Once ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// LastDayOfMonth overrides DayOfMonth, so the day box is disabled while it is checked.
    /// </summary>
    private void LastDay_Changed(object sender, RoutedEventArgs e) => MonthDay.IsEnabled = LastDay.IsChecked != true;

    /// <summary>
    /// The name of a Pro schedule type in the upgrade message.
    /// </summary>
    private static string Describe(ScheduleType type) => type switch
    {
        ScheduleType.Monthly => "A monthly schedule",
        ScheduleType.Cron => "A cron schedule",
        ScheduleType.Once => "A one-time schedule",
        _ => $"A {type.ToString().ToLowerInvariant()} schedule",
    };

    /// <summary>
    /// The checks run in order: edition, then the fields of the chosen type. Only the fields that
    /// type reads are checked and written; the others keep their stored values, as the schedule
    /// ignores them. Any failed check returns before Schedule is changed.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var type = SelectedType;
        // The edition check runs before field validation, as in the source and destination
        // editors, so a Free-edition user who picks a Pro type sees the upgrade message first.
        if (EditionPolicy.IsProSchedule(type) && !Ui.RequirePro(this, Describe(type)))
            return;
        var enabled = ScheduleEnabled.IsChecked == true;

        var interval = Schedule.IntervalMinutes;
        var time = Schedule.TimeOfDay;
        var days = Schedule.Days;
        var dayOfMonth = Schedule.DayOfMonth;
        var lastDay = Schedule.LastDayOfMonth;
        var cron = Schedule.CronExpression;
        var runOnceAt = Schedule.RunOnceAt;

        if (type == ScheduleType.Interval)
        {
            // The fallback 0 lies below the lower bound 1, so it marks text that is not a number;
            // a number is clamped into 1 minute to 1 year.
            interval = Ui.ParseInt(Interval.Text, 0, 1, 525600);
            if (interval == 0)
            {
                Ui.Warn(this, "Enter the interval in minutes, for example 60 for every hour.");
                return;
            }
        }
        if (type is ScheduleType.Daily or ScheduleType.Weekly or ScheduleType.Monthly && !Ui.TryParseTime(Time.Text, out time))
        {
            Ui.Warn(this, "Enter the start time as HH:mm, for example 22:00.");
            return;
        }
        if (type == ScheduleType.Weekly)
        {
            days = _days.Where(d => d.Box.IsChecked == true).Select(d => d.Day).ToList();
            // A weekly schedule without days never fires.
            if (days.Count == 0)
            {
                Ui.Warn(this, "Choose at least one day of the week.");
                return;
            }
        }
        if (type == ScheduleType.Monthly)
        {
            lastDay = LastDay.IsChecked == true;
            // The day is only read when the last day is not chosen; the disabled box keeps its
            // stored value then.
            if (!lastDay)
            {
                dayOfMonth = Ui.ParseInt(MonthDay.Text, 0, 1, 31);
                if (dayOfMonth == 0)
                {
                    Ui.Warn(this, "Enter the day of the month (1-31).");
                    return;
                }
            }
        }
        if (type == ScheduleType.Cron)
        {
            cron = Cron.Text.Trim();
            // The schedule itself is asked for its next run: it parses the expression the same way
            // the service will, and a parse failure gives null.
            var probe = new ScheduleDefinition { Type = ScheduleType.Cron, CronExpression = cron, Enabled = true };
            if (probe.GetNextOccurrence(DateTime.Now) is null)
            {
                Ui.Warn(this, "This is not a valid cron expression. Use five fields: minute hour day-of-month month day-of-week, for example 0 22 * * 1-5.");
                return;
            }
        }
        if (type == ScheduleType.Once)
        {
            if (OnceDate.SelectedDate is not { } date || !Ui.TryParseTime(OnceTime.Text, out var onceTime))
            {
                Ui.Warn(this, "Choose the date and enter the time as HH:mm.");
                return;
            }
            runOnceAt = date.Date + onceTime;
            // A one-time schedule fires only while its moment lies ahead. A disabled one may keep
            // a past moment, so that an old schedule can still be switched off and saved.
            if (enabled && runOnceAt <= DateTime.Now)
            {
                Ui.Warn(this, "This moment has already passed, so the schedule would never run. Choose a later date or time.");
                return;
            }
        }

        // apply fields
        Schedule.Type = type;
        Schedule.Enabled = enabled;
        Schedule.IntervalMinutes = interval;
        Schedule.TimeOfDay = time;
        Schedule.Days = days;
        Schedule.DayOfMonth = dayOfMonth;
        Schedule.LastDayOfMonth = lastDay;
        Schedule.CronExpression = cron;
        Schedule.RunOnceAt = runOnceAt;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
