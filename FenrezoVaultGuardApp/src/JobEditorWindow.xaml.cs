/*
 * Loads a BackupJob into the form controls and into three observable working lists for its
 * sources, destinations and schedules. Each child editor dialog gets either a fresh definition or
 * a deep clone, so a cancelled dialog leaves the lists untouched. Save checks the input, may
 * protect a new password, and checks the edition policy against a temporary job built from the
 * working lists. Only then does it copy every field and list back onto the same Job instance and
 * set DialogResult, so the caller reads its result from Job itself.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.App;

/// <summary>Editor for a backup job: sources, destinations, schedules, retention and ransomware/advanced settings.</summary>
public partial class JobEditorWindow : Window
{
    /// <summary>The job being edited (same instance that gets saved).</summary>
    public BackupJob Job { get; }

    /// <summary>
    /// Decides the window title, whether the storage folder is shown, whether a password change
    /// needs confirmation, and whether the single-destination tip appears.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// These three lists are the working copies bound to the list boxes. Job's own lists stay as
    /// loaded until Save assigns ToList copies of them.
    /// </summary>
    private readonly ObservableCollection<SourceDefinition> _sources;
    private readonly ObservableCollection<DestinationDefinition> _dests;
    private readonly ObservableCollection<ScheduleDefinition> _schedules;

    public JobEditorWindow(BackupJob job, bool isNew)
    {
        InitializeComponent();
        Job = job;
        _isNew = isNew;
        Title = isNew ? "New backup job" : $"Edit job – {job.Name}";

        // Both ItemsSource values must stay Choice<T> arrays because the selection code below
        // casts them back to arrays.
        ModeCombo.ItemsSource = new[]
        {
            new Choice<BackupMode>("Incremental – full backup + changed files only (recommended)", BackupMode.Incremental),
            new Choice<BackupMode>("Full – complete backup every time", BackupMode.Full),
        };
        CompressionCombo.ItemsSource = new[]
        {
            new Choice<ArchiveCompression>("Normal (recommended)", ArchiveCompression.Normal),
            new Choice<ArchiveCompression>("Fast", ArchiveCompression.Fast),
            new Choice<ArchiveCompression>("Maximum (slower)", ArchiveCompression.Maximum),
            new Choice<ArchiveCompression>("None (already compressed data)", ArchiveCompression.None),
        };

        JobName.Text = job.Name;
        JobDescription.Text = job.Description;
        JobEnabled.IsChecked = job.Enabled;
        // First throws if job.Mode or job.Compression has no matching choice. Setting SelectedItem
        // raises SelectionChanged, so Mode_Changed already runs here and hides the full-backup
        // interval when the mode is Full.
        ModeCombo.SelectedItem = ((Choice<BackupMode>[])ModeCombo.ItemsSource).First(c => c.Value == job.Mode);
        FullEvery.Text = job.FullBackupEvery.ToString();
        CompressionCombo.SelectedItem = ((Choice<ArchiveCompression>[])CompressionCombo.ItemsSource).First(c => c.Value == job.Compression);
        UseVss.IsChecked = job.UseVss;
        // A new job gets no storage text, so GetStorageFolder is only called for existing jobs.
        StorageInfo.Text = isNew ? "" : $"Backups are stored in the folder '{job.GetStorageFolder()}' on every destination.";

        _sources = new ObservableCollection<SourceDefinition>(job.Sources);
        _dests = new ObservableCollection<DestinationDefinition>(job.Destinations);
        _schedules = new ObservableCollection<ScheduleDefinition>(job.Schedules);
        SourcesList.ItemsSource = _sources;
        DestList.ItemsSource = _dests;
        ScheduleList.ItemsSource = _schedules;

        // Uses the same empty-password test as Save, where an empty ProtectedPassword forces the
        // user to enter a new password.
        PasswordHint.Text = string.IsNullOrEmpty(job.ProtectedPassword)
            ? "Choose a strong password (at least 10 characters). It is used to derive the 256-bit key of every backup file."
            : "A password is already set. Leave both fields empty to keep it. A new password only applies to future backups – older backups still need the old password.";

        KeepSets.Text = job.Retention.KeepLastSets.ToString();
        KeepDays.Text = job.Retention.KeepDays.ToString();

        RwEnabled.IsChecked = job.RansomwareGuard.Enabled;
        RwPercent.Text = job.RansomwareGuard.MaxChangedPercent.ToString();
        RwMinFiles.Text = job.RansomwareGuard.MinFilesForCheck.ToString();
        RwFreeze.IsChecked = job.RansomwareGuard.FreezeRetentionOnAlert;
        RwAbort.IsChecked = job.RansomwareGuard.AbortBackupOnAlert;

        PreCommand.Text = job.PreCommand;
        StopOnPreFail.IsChecked = job.StopOnPreCommandFailure;
        PostCommand.Text = job.PostCommand;

        // In Free, the Pro-only tabs still show the job's loaded values, only disabled. Save reads
        // those values back from the disabled controls.
        if (!Ui.IsPro)
        {
            AddDbButton.Content += Ui.ProTag(true);
            AddCmdButton.Content += Ui.ProTag(true);
            RwProNote.Visibility = AdvProNote.Visibility = Visibility.Visible;
            RwControls.IsEnabled = AdvControls.IsEnabled = false;
        }
    }

    /// <summary>
    /// The full-backup interval only applies to Incremental. A null or Full selection collapses
    /// both the label and the panel.
    /// </summary>
    private void Mode_Changed(object sender, SelectionChangedEventArgs e)
    {
        var isIncremental = (ModeCombo.SelectedItem as Choice<BackupMode>)?.Value == BackupMode.Incremental;
        FullEveryPanel.Visibility = FullEveryLabel.Visibility = isIncremental ? Visibility.Visible : Visibility.Collapsed;
    }

    #region Sources

    /// <summary>
    /// Any type other than Command or FileSystem gets the default name "Database". The list receives
    /// window.Source, which is the candidate as the editor filled it in.
    /// </summary>
    private void AddSource(SourceType type)
    {
        var candidate = new SourceDefinition { Type = type, Name = type == SourceType.Command ? "Command" : type == SourceType.FileSystem ? "Files" : "Database" };
        var window = new SourceEditorWindow(candidate) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _sources.Add(window.Source);
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e) => AddSource(SourceType.FileSystem);

    /// <summary>
    /// Opens the editor only when Ui.RequirePro returns true.
    /// </summary>
    private void AddDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (Ui.RequirePro(this, "Database backup (SQL Server, MySQL/MariaDB, PostgreSQL, MongoDB)"))
        {
            AddSource(SourceType.SqlServer);
        }
    }

    private void AddCommand_Click(object sender, RoutedEventArgs e)
    {
        if (Ui.RequirePro(this, "Command / application export backup"))
        {
            AddSource(SourceType.Command);
        }
    }

    private void EditSource_Click(object sender, RoutedEventArgs e)
    {
        if (SourcesList.SelectedItem is not SourceDefinition source)
        {
            return;
        }
        // Edits a deep clone so that cancelling leaves the original unchanged. An accepted result
        // replaces the original at its index, which keeps the list order.
        var window = new SourceEditorWindow(JsonOptions.DeepClone(source)) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _sources[_sources.IndexOf(source)] = window.Source;
        }
    }

    private void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        if (SourcesList.SelectedItem is SourceDefinition source && Ui.Confirm(this, $"Remove source '{source.Name}'?"))
        {
            _sources.Remove(source);
        }
    }

    #endregion

    #region Destinations

    /// <summary>
    /// The first destination is always allowed. Adding a second one (Count already 1) asks
    /// Ui.RequirePro first.
    /// </summary>
    private void AddDest_Click(object sender, RoutedEventArgs e)
    {
        if (_dests.Count >= 1 && !Ui.RequirePro(this, "Storing a job on more than one destination"))
        {
            return;
        }
        var window = new DestinationEditorWindow(new DestinationDefinition { Name = "Backup disk" }) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _dests.Add(window.Destination);
        }
    }

    private void EditDest_Click(object sender, RoutedEventArgs e)
    {
        if (DestList.SelectedItem is not DestinationDefinition dest)
        {
            return;
        }
        var window = new DestinationEditorWindow(JsonOptions.DeepClone(dest)) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _dests[_dests.IndexOf(dest)] = window.Destination;
        }
    }

    private void RemoveDest_Click(object sender, RoutedEventArgs e)
    {
        if (DestList.SelectedItem is DestinationDefinition dest && Ui.Confirm(this, $"Remove destination '{dest.Name}'?\n(Existing backups on it are not deleted.)"))
        {
            _dests.Remove(dest);
        }
    }

    /// <summary>
    /// The whole window is disabled while the test runs, blocking further clicks during the await.
    /// The finally block re-enables it and resets the cursor, even if the test throws. The test
    /// uses the definition as it stands in the working list, not a saved one.
    /// </summary>
    private async void TestDest_Click(object sender, RoutedEventArgs e)
    {
        if (DestList.SelectedItem is not DestinationDefinition dest)
        {
            Ui.Info(this, "Select a destination.");
            return;
        }
        try
        {
            IsEnabled = false;
            Cursor = System.Windows.Input.Cursors.Wait;
            var result = await BackupDestination.Create(dest).TestAsync(CancellationToken.None);
            Ui.Info(this, result);
        }
        catch (Exception ex)
        {
            Ui.Error(this, $"Test of '{dest.Name}' failed:\n{ex.Message}");
        }
        finally
        {
            IsEnabled = true;
            Cursor = null;
        }
    }

    #endregion

    #region Schedules

    /// <summary>
    /// Uses the same one-free-item rule as destinations.
    /// </summary>
    private void AddSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (_schedules.Count >= 1 && !Ui.RequirePro(this, "More than one schedule per job"))
        {
            return;
        }
        var window = new ScheduleEditorWindow(new ScheduleDefinition()) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _schedules.Add(window.Schedule);
        }
    }

    private void EditSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleList.SelectedItem is not ScheduleDefinition schedule)
        {
            return;
        }
        var window = new ScheduleEditorWindow(JsonOptions.DeepClone(schedule)) { Owner = this };
        if (window.ShowDialog() == true)
        {
            _schedules[_schedules.IndexOf(schedule)] = window.Schedule;
        }
    }

    /// <summary>
    /// Unlike sources and destinations, a schedule is removed without confirmation.
    /// </summary>
    private void RemoveSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleList.SelectedItem is ScheduleDefinition schedule)
        {
            _schedules.Remove(schedule);
        }
    }

    #endregion

    #region Save

    /// <summary>
    /// The checks run in order: name, sources, destinations, password, schedule, edition policy.
    /// Any failed check or declined prompt returns before the fields are applied, and DialogResult
    /// stays unset.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = JobName.Text.Trim();
        if (name.Length == 0)
        {
            Ui.Warn(this, "Enter a job name.");
            return;
        }
        if (_sources.Count == 0)
        {
            Ui.Warn(this, "Add at least one source ('What to back up').");
            return;
        }
        if (_dests.Count == 0)
        {
            Ui.Warn(this, "Add at least one destination ('Where to store').");
            return;
        }

        var pw1 = Password1.Password;
        var pw2 = Password2.Password;
        // A new password is kept here and written to Job with the other fields, so a prompt
        // declined below leaves Job untouched.
        var protectedPassword = Job.ProtectedPassword;
        // This block runs when either password box has text or when no password is stored yet.
        // Example: an existing job with a password and both boxes empty skips the block, so the
        // old password stays.
        if (pw1.Length > 0 || pw2.Length > 0 || string.IsNullOrEmpty(Job.ProtectedPassword))
        {
            if (pw1.Length < 10)
            {
                Ui.Warn(this, "The backup password must have at least 10 characters.");
                return;
            }
            if (pw1 != pw2)
            {
                Ui.Warn(this, "The passwords do not match.");
                return;
            }
            // Only existing jobs ask for confirmation, because older backups still need the old
            // password.
            if (!_isNew && !Ui.Confirm(this,
                "Change the encryption password?\n\nFuture backups use the new password. Existing backups can only be restored with the OLD password – keep it!"))
            {
                return;
            }
            // Only the output of SecretProtector.Protect is stored on the job, never the typed
            // text.
            protectedPassword = SecretProtector.Protect(pw1);
        }

        if (_schedules.Count == 0 && !Ui.Confirm(this,
            "This job has no schedule and will only run when started manually. Save anyway?"))
        {
            return;
        }

        // The temporary job carries only the working lists, so the policy is checked against the
        // edited sources, destinations and schedules. It uses the edition of the current license.
        var violations = EditionPolicy.GetViolations(
            new BackupJob { Sources = _sources.ToList(), Destinations = _dests.ToList(), Schedules = _schedules.ToList() },
            null, LicenseManager.Current.Edition);
        // Violations only warn. Confirming saves the job anyway.
        if (violations.Count > 0 && !Ui.Confirm(this,
            "This job uses VaultGuard Pro features and will NOT run in the Free edition:\n\n• "
            + string.Join("\n• ", violations) + "\n\nChange the job, or activate Pro on the License tab. Save anyway?"))
        {
            return;
        }

        // Only enabled destinations are counted. Example: two destinations with one disabled gives
        // a count of 1, so a new Pro job still shows the tip.
        var enabledDests = _dests.Count(d => d.Enabled);
        if (enabledDests == 1 && _isNew && Ui.IsPro)
        {
            Ui.Info(this, "Tip: one destination is a single point of failure. Add a second one (e.g. a cloud bucket with Object Lock) for real ransomware protection.");
        }

        // apply fields
        Job.Name = name;
        Job.ProtectedPassword = protectedPassword;
        Job.Description = JobDescription.Text.Trim();
        Job.Enabled = JobEnabled.IsChecked == true;
        // Falls back to Incremental if no mode is selected. The compression line below falls back
        // to Normal in the same way.
        Job.Mode = (ModeCombo.SelectedItem as Choice<BackupMode>)?.Value ?? BackupMode.Incremental;
        Job.FullBackupEvery = Ui.ParseInt(FullEvery.Text, 7, 1, 1000);
        Job.Compression = (CompressionCombo.SelectedItem as Choice<ArchiveCompression>)?.Value ?? ArchiveCompression.Normal;
        Job.UseVss = UseVss.IsChecked == true;
        // ToList gives Job new lists, separate from the collections bound to the list boxes.
        Job.Sources = _sources.ToList();
        Job.Destinations = _dests.ToList();
        Job.Schedules = _schedules.ToList();
        // A new RetentionPolicy replaces the old object instead of changing it, and the ransomware
        // settings below are replaced the same way.
        Job.Retention = new RetentionPolicy
        {
            KeepLastSets = Ui.ParseInt(KeepSets.Text, 4, 1, 10000),
            KeepDays = Ui.ParseInt(KeepDays.Text, 30, 0, 36500),
        };
        Job.RansomwareGuard = new RansomwareGuardSettings
        {
            Enabled = RwEnabled.IsChecked == true,
            MaxChangedPercent = Math.Clamp(Ui.ParseDouble(RwPercent.Text, 40), 1, 100),
            MinFilesForCheck = Ui.ParseInt(RwMinFiles.Text, 50, 1, int.MaxValue),
            FreezeRetentionOnAlert = RwFreeze.IsChecked == true,
            AbortBackupOnAlert = RwAbort.IsChecked == true,
        };
        Job.PreCommand = PreCommand.Text.Trim();
        Job.StopOnPreCommandFailure = StopOnPreFail.IsChecked == true;
        Job.PostCommand = PostCommand.Text.Trim();

        // Setting DialogResult closes the dialog and makes ShowDialog return true. The Cancel
        // button (IsCancel) closes without it and leaves Job as it was.
        DialogResult = true;
    }

    #endregion
}
