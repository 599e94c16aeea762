/*
 * Drives the main window of the backup console. At start it loads the configuration into _config,
 * fills every tab from it, and then polls the background service every two seconds to show service
 * status, running jobs and the ransomware alert banner. Edits to jobs and settings change the
 * shared _config first; SaveConfig then writes it to disk and redraws all tabs, so every tab reads
 * one copy. Commands the service must carry out (run, cancel, ack) go through SendAsync, which
 * turns any failure into a message box and a null result. Restore and verify share one guarded
 * path that first gathers the local backup files, downloading them to a temporary folder when
 * needed, and deletes that folder afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Fenrezo.VaultGuard.Core;
using Fenrezo.VaultGuard.Core.Crypto;
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Ipc;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Fenrezo.VaultGuard.Core.Util;
using Microsoft.Win32;
// System.ComponentModel (INotifyPropertyChanged of JobRow) has its own LicenseManager and
// LicenseException; these aliases make the names the window uses mean VaultGuard's licensing.
using LicenseException = Fenrezo.VaultGuard.Core.Licensing.LicenseException;
using LicenseManager = Fenrezo.VaultGuard.Core.Licensing.LicenseManager;

namespace Fenrezo.VaultGuard.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rows bound to JobsGrid. RefreshJobs keeps them in the same order as _config.Jobs and updates
    /// them in place rather than rebuilding them, so the same row objects survive each poll.
    /// </summary>
    private readonly ObservableCollection<JobRow> _rows = [];
    /// <summary>
    /// Ticks on the dispatcher every two seconds and drives PollAsync.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// The single in-memory configuration that every tab reads. Every edit changes it before
    /// SaveConfig persists it.
    /// </summary>
    private AppConfig _config;
    /// <summary>
    /// Last status reply from the service, or null when the service did not answer. RefreshJobs
    /// uses it to find each job's running progress.
    /// </summary>
    private PipeResponse? _status;
    /// <summary>
    /// Re-entrancy guard. The timer and several click handlers call PollAsync, and an earlier call
    /// may still be awaiting the service.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Non-null exactly while a restore or verify runs. It serves as the busy flag, and it is what
    /// the restore Cancel button triggers.
    /// </summary>
    private CancellationTokenSource? _restoreCts;
    /// <summary>
    /// Edition last applied to the UI. Each poll compares it with the licence manager to detect a
    /// change.
    /// </summary>
    private Edition _edition;

    public MainWindow()
    {
        InitializeComponent();

        AboutProduct.Text = $"Fenrezo VaultGuard  –  version {AppInfo.Version}";
        AboutCopyright.Text = AppInfo.Copyright;

        // The application folders are prepared and the configuration is read here, before any
        // refresh call below reads _config.
        AppPaths.EnsureCreated(true);
        _config = ConfigStore.Load();

        JobsGrid.ItemsSource = _rows;
        CopyrightText.Text = $"Fenrezo VaultGuard v{AppInfo.Version}   •   {AppInfo.Copyright}";

        LoadSettingsUi();
        // Projects the edition comparison into FeatureRow records so the licence tab columns can
        // bind to Feature, Free and Pro.
        FeatureGrid.ItemsSource = EditionPolicy.Comparison.Select(c =>
            new FeatureRow(c.Feature, c.Free, c.Pro)).ToList();

        // Runs before RefreshAll so the window already reflects the current edition, and so
        // _edition is set and the first poll does not apply it again.
        ApplyEdition();
        RefreshAll();

        // Each tick awaits a poll. A tick that arrives while a poll is still pending returns at
        // once because of _polling.
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
        // Polls once as soon as the window is shown instead of waiting for the first tick, then
        // loads the history grid.
        Loaded += async (_, _) =>
        {
            await PollAsync();
            RefreshHistory();
        };
    }

    /// <summary>
    /// Asks the service for its status and updates the header from the reply. It then checks for an
    /// edition change and rebuilds the job rows and the alert banner. The continuations after the
    /// await resume on the UI thread, so controls are set directly.
    /// </summary>
    private async Task PollAsync()
    {
        // _polling is only read and written on the UI thread, so a plain bool is enough to skip
        // overlapping polls.
        if (_polling) return;
        _polling = true;
        try
        {
            _status = await ServiceClient.TryStatusAsync();
            if (_status is not null)
            {
                ServiceDot.Fill = Brushes.LimeGreen;
                ServiceStatusText.Text = $"Service running  (v{_status.Version})  •  {_status.Running.Count} job(s) active";
            }
            else
            {
                // When the pipe gives no reply, the service controller status separates two cases:
                // null means the service is not installed (or its state could not be read), and any
                // other value means it is installed but not answering and names its state.
                var serviceStatus = ServiceManager.GetStatus();
                ServiceDot.Fill = serviceStatus is null ? Brushes.OrangeRed : Brushes.Orange;
                ServiceStatusText.Text = serviceStatus is null
                    ? "Service NOT installed – Settings ▸ Install service"
                    : $"Service {serviceStatus}";
            }
            ServiceDetail.Text = "Service status: " + ServiceManager.StatusText;

            // Re-applies the edition UI only when the licence manager now reports a different
            // edition from the one last applied.
            if (LicenseManager.Current.Edition != _edition) ApplyEdition();
            // Runs on every poll, so each job's state is loaded again every two seconds, both for
            // the rows and for the banner.
            RefreshJobs();
            UpdateAlertBanner();
        }
        finally { _polling = false; }
    }

    /// <summary>
    /// Redraws every list that depends on _config. It is called after each saved change and after
    /// every licence change.
    /// </summary>
    private void RefreshAll()
    {
        RefreshJobs();
        RefreshHistoryFilter();
        RefreshRestoreJobs();
        RefreshAdvisor();
    }

    // ==================================================================== jobs tab
    private void RefreshJobs()
    {
        // remove deleted, update/add
        foreach (var row in _rows.Where(r => _config.Jobs.All(j => j.Id != r.Id)).ToList())
            _rows.Remove(row);
        // Walks the jobs in configuration order. A job without a row gets one inserted at its
        // index, clamped to the row count, so the rows follow configuration order. Example: jobs
        // A, B, C with rows A, C. At i = 1, B has no row and is inserted at index 1, which gives
        // A, B, C.
        for (var i = 0; i < _config.Jobs.Count; i++)
        {
            var job = _config.Jobs[i];
            var row = _rows.FirstOrDefault(r => r.Id == job.Id);
            if (row is null)
            {
                row = new JobRow { Id = job.Id };
                _rows.Insert(Math.Min(i, _rows.Count), row);
            }
            // Lists the job's Pro features under the current edition. A non-empty list becomes a
            // warning text on the row; an empty list passes null.
            var violations = EditionPolicy.GetViolations(job, _config, LicenseManager.Current.Edition);
            // The running entry is matched by job id from the last status reply. It is null when
            // the job is idle or the service did not answer.
            row.Update(job, StateStore.Load(job.Id), _status?.Running.FirstOrDefault(p => p.JobId == job.Id),
                violations.Count > 0
                    ? "This job uses Pro features: " + string.Join(' ', violations)
                    : null);
        }
    }

    /// <summary>
    /// Loads each job's state and collects the jobs whose retention is frozen. With none, the
    /// banner is hidden. Otherwise each job is shown as "name (local freeze time): reason", joined
    /// by " | ". A missing freeze time prints empty parentheses.
    /// </summary>
    private void UpdateAlertBanner()
    {
        var frozen = _config.Jobs
            .Select(j => (Job: j, State: StateStore.Load(j.Id)))
            .Where(x => x.State.RetentionFrozen)
            .ToList();
        if (frozen.Count == 0)
        {
            AlertBanner.Visibility = Visibility.Collapsed;
            return;
        }
        AlertBanner.Visibility = Visibility.Visible;
        AlertText.Text = "⚠  POSSIBLE RANSOMWARE ACTIVITY DETECTED  –  " +
            string.Join("   |   ", frozen.Select(f =>
                $"{f.Job.Name} ({f.State.FrozenAtUtc?.ToLocalTime():yyyy-MM-dd HH:mm}): {f.State.FrozenReason}")) +
            "   Old backups are frozen and will not be deleted. Check your files and restore from a backup made BEFORE this alert if needed.";
    }

    /// <summary>
    /// After confirmation, sends "ack" for each frozen job in turn and stops at the first failure;
    /// SendAsync has already shown the error by then. Jobs acknowledged before the failure stay
    /// acknowledged. The final poll updates the banner.
    /// </summary>
    private async void AckAlert_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm(this, "Only acknowledge after you have verified that your data is healthy (or has been restored).\n\nAfter acknowledging, the retention policy will resume deleting old backups. Continue?"))
            return;
        // The job's state is loaded again here, so this loop acts on the frozen flags as they are
        // now, not on what the banner showed.
        foreach (var job in _config.Jobs.Where(j => StateStore.Load(j.Id).RetentionFrozen))
            if (await SendAsync(new PipeRequest { Command = "ack", JobId = job.Id }) is null) return;
        await PollAsync();
    }

    /// <summary>
    /// Returns the response only when the service reports Ok. A rejection shows the service's
    /// error, or a generic text when none is given. Any exception is reported as the service not
    /// running. Callers only test the result for null.
    /// </summary>
    private async Task<PipeResponse?> SendAsync(PipeRequest req)
    {
        try
        {
            var resp = await ServiceClient.SendAsync(req);
            if (!resp.Ok)
            {
                Ui.Error(this, resp.Error ?? "The service rejected the request.");
                return null;
            }
            return resp;
        }
        catch (Exception)
        {
            Ui.Error(this, "The VaultGuard service is not running.\nInstall / start it on the Settings tab.");
            return null;
        }
    }

    /// <summary>
    /// Persists _config and then redraws every tab. The default status text tells the user that the
    /// service applies the change within 15 seconds.
    /// </summary>
    private void SaveConfig(string? message = null)
    {
        ConfigStore.Save(_config);
        RefreshAll();
        StatusText.Text = message ?? "Configuration saved. The service applies it within 15 seconds.";
    }

    /// <summary>
    /// Maps the selected row back to the job instance in _config by id. The result is null when
    /// nothing is selected or when the job has since been removed.
    /// </summary>
    private BackupJob? SelectedJob => JobsGrid.SelectedItem is JobRow row
        ? _config.Jobs.FirstOrDefault(j => j.Id == row.Id) : null;

    private BackupJob? RequireJob()
    {
        var job = SelectedJob;
        if (job is null) Ui.Info(this, "Select a job first.");
        return job;
    }

    /// <summary>
    /// Fewer than three jobs are always allowed. From three jobs on, the answer comes from
    /// Ui.RequirePro for this feature. Example: with 3 jobs, adding a fourth asks RequirePro.
    /// </summary>
    private bool CanAddJob() =>
        _config.Jobs.Count < 3 || Ui.RequirePro(this,
            "More than 3 backup jobs");

    private void NewJob_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAddJob()) return;
        // A new job starts with one daily schedule at 22:00.
        var editor = new JobEditorWindow(new BackupJob
        {
            Schedules = { new ScheduleDefinition { Type = ScheduleType.Daily, TimeOfDay = new TimeSpan(22, 0, 0) } },
        }, isNew: true)
        { Owner = this };
        if (editor.ShowDialog() != true) return;
        // The storage folder is computed once and stored on the job before it is added and saved.
        editor.Job.StorageFolder = editor.Job.GetStorageFolder();
        editor.Job.ModifiedUtc = DateTime.UtcNow;
        _config.Jobs.Add(editor.Job);
        SaveConfig($"Job '{editor.Job.Name}' created.");
    }

    private void EditJob_Click(object sender, RoutedEventArgs e) => EditSelected();
    private void JobsGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SelectedJob is not null) EditSelected();
    }

    private void EditSelected()
    {
        var job = RequireJob();
        if (job is null) return;
        // The editor works on a deep clone, so cancelling leaves _config untouched.
        var editor = new JobEditorWindow(job.DeepClone(), isNew: false) { Owner = this };
        if (editor.ShowDialog() != true) return;
        editor.Job.ModifiedUtc = DateTime.UtcNow;
        // IndexOf finds the original instance returned by SelectedJob, and the edited clone
        // replaces it at the same position.
        _config.Jobs[_config.Jobs.IndexOf(job)] = editor.Job;
        SaveConfig($"Job '{editor.Job.Name}' saved.");
    }

    private void DuplicateJob_Click(object sender, RoutedEventArgs e)
    {
        var job = RequireJob();
        if (job is null || !CanAddJob()) return;
        var copy = job.DeepClone();
        // The copy gets a new id, so it has its own rows, state and history key.
        copy.Id = Guid.NewGuid();
        copy.Name = job.Name + " (copy)";
        copy.CreatedUtc = copy.ModifiedUtc = DateTime.UtcNow;
        // Clearing the stored folder first means GetStorageFolder is called on a copy with no
        // stored folder.
        copy.StorageFolder = "";
        copy.StorageFolder = copy.GetStorageFolder();
        // The copy starts disabled, so it does not run before the user has reviewed it.
        copy.Enabled = false;
        _config.Jobs.Add(copy);
        SaveConfig($"Job duplicated as '{copy.Name}' (disabled until you review it).");
    }

    private void DeleteJob_Click(object sender, RoutedEventArgs e)
    {
        var job = RequireJob();
        if (job is null) return;
        if (!Ui.Confirm(this,
            $"Delete job '{job.Name}'?\n\nExisting backup files on the destinations are NOT deleted and can still be restored with the 'From .xvb files' option."))
            return;
        // Removes the job from the configuration and deletes its state. Backup files on the
        // destinations are not touched here.
        _config.Jobs.Remove(job);
        StateStore.Delete(job.Id);
        SaveConfig($"Job '{job.Name}' deleted.");
    }

    private async void RunJob_Click(object sender, RoutedEventArgs e)
    {
        var job = RequireJob();
        if (job is null) return;
        // The status text changes only when the service accepted the command. The poll afterwards
        // shows the running state at once instead of on the next tick.
        if (await SendAsync(new PipeRequest { Command = "run", JobId = job.Id }) is not null)
            StatusText.Text = $"Job '{job.Name}' started.";
        await PollAsync();
    }

    private async void CancelJob_Click(object sender, RoutedEventArgs e)
    {
        var job = RequireJob();
        if (job is null) return;
        // No poll follows a cancel. The next timer tick shows the result.
        if (await SendAsync(new PipeRequest { Command = "cancel", JobId = job.Id }) is not null)
            StatusText.Text = $"Cancelling '{job.Name}'...";
    }

    private void ToggleJob_Click(object sender, RoutedEventArgs e)
    {
        var job = RequireJob();
        if (job is null) return;
        // Changes the _config instance directly, because SelectedJob returns that instance and not
        // a copy.
        job.Enabled = !job.Enabled;
        job.ModifiedUtc = DateTime.UtcNow;
        SaveConfig($"Job '{job.Name}' {(job.Enabled ? "enabled" : "disabled")}.");
    }

    // ==================================================================== history tab
    private void RefreshHistoryFilter()
    {
        // Remembers the selected job id, rebuilds the list with an "All jobs" entry carrying a
        // null id at the top, and restores the selection by id. If that job is gone, the selection
        // falls back to "All jobs".
        var selected = (HistoryJobFilter.SelectedItem as JobFilter)?.Id;
        var items = new List<JobFilter> { new("All jobs", null) };
        items.AddRange(_config.Jobs.Select(j => new JobFilter(j.Name, j.Id)));
        HistoryJobFilter.ItemsSource = items;
        HistoryJobFilter.SelectedItem = items.FirstOrDefault(i => i.Id == selected) ?? items[0];
    }

    private sealed record JobFilter(string Name, Guid? Id)
    {
        /// <summary>
        /// The ComboBox shows the job name through ToString, because no DisplayMemberPath is set on
        /// HistoryJobFilter.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record FeatureRow(string Feature, string Free, string Pro);

    private void RefreshHistory()
    {
        var id = (HistoryJobFilter.SelectedItem as JobFilter)?.Id;
        // Reads at most 1000 recent runs. The "All jobs" entry passes a null id.
        HistoryGrid.ItemsSource = HistoryStore.ReadRecent(1000, id);
    }

    private void HistoryFilter_Changed(object sender, SelectionChangedEventArgs e)
        => RefreshHistory();
    private void RefreshHistory_Click(object sender, RoutedEventArgs e) => RefreshHistory();

    private void HistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no run selected, for example after the grid is refilled, the details pane is
        // cleared.
        if (HistoryGrid.SelectedItem is not RunRecord run)
        {
            HistoryDetails.Text = "";
            return;
        }
        var text = new System.Text.StringBuilder();
        text.AppendLine($"{run.JobName} – {run.Status} – {run.Message}");
        // Counts use thousands separators. The data part shows the included bytes followed by the
        // archive size.
        text.AppendLine($"Archive: {run.ArchiveName}   Files: {run.FilesIncluded:N0} included / {run.FilesSkipped:N0} skipped / {run.FilesTotal:N0} scanned   Data: {Format.Bytes(run.BytesIncluded)} → {Format.Bytes(run.ArchiveBytes)}");
        foreach (var dest in run.Destinations)
            text.AppendLine($"  {dest.Name} ({dest.Type}): {dest.Status}  {dest.Message}");
        // A 100-character rule separates the summary from the full run log below it.
        text.AppendLine(new string('─', 100));
        foreach (var line in run.Log) text.AppendLine(line);
        HistoryDetails.Text = text.ToString();
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // The folder path is quoted so that paths containing spaces reach Explorer as one
        // argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppPaths.LogDir}\"") { UseShellExecute = true });
    }

    // ==================================================================== restore tab
    private void RefreshRestoreJobs()
    {
        // Keeps the chosen job by id across refreshes. Otherwise it selects the first job, or
        // nothing when there are no jobs.
        var selected = (RestoreJob.SelectedItem as BackupJob)?.Id;
        RestoreJob.ItemsSource = _config.Jobs.ToList();
        RestoreJob.SelectedItem = _config.Jobs.FirstOrDefault(j => j.Id == selected) ?? _config.Jobs.FirstOrDefault();
    }

    private void RestoreJob_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Lists the selected job's destinations and preselects the first. Loaded restore points
        // are cleared because they belong to the previous job.
        RestoreDest.ItemsSource = (RestoreJob.SelectedItem as BackupJob)?.Destinations.ToList();
        RestoreDest.SelectedIndex = RestoreDest.Items.Count > 0 ? 0 : -1;
        PointsGrid.ItemsSource = null;
    }

    private void RestoreMode_Changed(object sender, RoutedEventArgs e)
    {
        if (DestPanel is null) return; // during construction
        // "From a job destination" shows the job and destination panel; "From .xvb files" shows
        // the file list instead.
        var fromDest = RestoreFromDest.IsChecked == true;
        DestPanel.Visibility = fromDest ? Visibility.Visible : Visibility.Collapsed;
        FilesPanel.Visibility = fromDest ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Dispatcher.Invoke lets callers on any thread append a line. The caller waits until the line
    /// is added and scrolled into view.
    /// </summary>
    private void RestoreLogLine(string text) => Dispatcher.Invoke(() =>
    {
        RestoreLog.AppendText($"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}");
        RestoreLog.ScrollToEnd();
    });

    /// <summary>
    /// Disables the window while it opens the destination, lists the job's storage folder and
    /// builds the restore points, then selects the first point. The window is enabled again in
    /// every case.
    /// </summary>
    private async void LoadPoints_Click(object sender, RoutedEventArgs e)
    {
        if (RestoreJob.SelectedItem is not BackupJob job || RestoreDest.SelectedItem is not DestinationDefinition def)
        {
            Ui.Info(this, "Select a job and a destination.");
            return;
        }
        try
        {
            IsEnabled = false;
            StatusText.Text = $"Reading backups from {def.Name}...";
            // The destination is disposed asynchronously when the try block ends, whether or not
            // listing succeeded.
            await using var dest = BackupDestination.Create(def);
            await dest.OpenAsync(CancellationToken.None);
            var files = await dest.ListAsync(job.GetStorageFolder(), CancellationToken.None);
            var points = RestoreEngine.BuildRestorePoints(files);
            PointsGrid.ItemsSource = points;
            if (points.Count > 0) PointsGrid.SelectedIndex = 0;
            StatusText.Text = $"{points.Count} restore point(s) found on {def.Name}.";
        }
        catch (Exception ex)
        {
            Ui.Error(this, $"Cannot read backups from '{def.Name}':\n{ex.Message}");
        }
        finally { IsEnabled = true; }
    }

    private void BrowseXvb_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Fenrezo VaultGuard backups (*.xvb)|*.xvb",
            Multiselect = true,
            Title = "Select backup files of one backup set",
        };
        if (dlg.ShowDialog(this) != true) return;
        // Orders the chosen files by the sequence parsed from each file name. Names that do not
        // parse count as 0 and come first, and ties are ordered by path. Example: sequences 2, 1
        // and one unparsable name give the order unparsable, 1, 2.
        var ordered = dlg.FileNames
            .Select(f => (Path: f, Info: BackupFileInfo.TryParse(Path.GetFileName(f))))
            .OrderBy(x => x.Info?.Sequence ?? 0)
            .ThenBy(x => x.Path)
            .Select(x => x.Path)
            .ToList();
        XvbFilesList.ItemsSource = ordered;
    }

    private void BrowseRestoreTarget_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Restore into folder" };
        if (dlg.ShowDialog(this) == true) RestoreTarget.Text = dlg.FolderName;
    }

    /// <summary>Prepares local .xvb files for a restore – downloads the whole chain if restoring from a destination.</summary>
    private async Task<(List<string> Files, string Password, string? TempDir)?> PrepareRestoreFilesAsync(CancellationToken ct)
    {
        // Returns null after telling the user what is missing. Otherwise it returns the files, the
        // password and a temporary folder; the folder is null for local files, so nothing is
        // deleted afterwards.
        if (RestoreFromDest.IsChecked == true)
        {
            if (RestoreJob.SelectedItem is not BackupJob job || RestoreDest.SelectedItem is not DestinationDefinition def)
            {
                Ui.Info(this, "Select a job and a destination.");
                return null;
            }
            if (PointsGrid.SelectedItem is not RestorePoint point)
            {
                Ui.Info(this, "Load the restore points and select one.");
                return null;
            }
            // Incomplete sets are refused before any download starts.
            if (!point.Complete)
            {
                Ui.Error(this, "This backup set is incomplete (an earlier file of the set is missing). Choose another restore point.");
                return null;
            }
            // A typed password takes precedence, which allows the old password for backups made
            // before a password change. Without one, the job's stored password is unprotected and
            // used.
            var password = RestorePassword.Password.Length > 0 ? RestorePassword.Password : SecretProtector.Unprotect(job.ProtectedPassword);
            var root = string.IsNullOrWhiteSpace(_config.Settings.StagingFolder) ? AppPaths.DefaultStagingDir : _config.Settings.StagingFolder;
            // The download folder sits under the staging folder, or the default one when the
            // setting is blank. It is named "restore-" plus the first 8 hex digits of a new GUID,
            // such as restore-1a2b3c4d.
            var temp = Path.Combine(root, "restore-" + Guid.NewGuid().ToString("N")[..8]);
            // The destination is disposed when this method returns, after the chain has been
            // downloaded into the temporary folder.
            await using var dest = BackupDestination.Create(def);
            await dest.OpenAsync(ct);
            // The caller only learns of the folder on success, so a cancelled or failed download
            // deletes its partial files here.
            List<string> files;
            try { files = await RestoreEngine.DownloadChainAsync(dest, job.GetStorageFolder(), point, temp, RestoreLogLine, ct); }
            catch { try { Directory.Delete(temp, true); } catch { /* ignore */ } throw; }
            return (files, password, temp);
        }

        // In local mode there is no job to take a password from, so both files and a typed
        // password are required.
        var selectedFiles = (XvbFilesList.ItemsSource as IEnumerable<string>)?.ToList() ?? [];
        if (selectedFiles.Count == 0)
        {
            Ui.Info(this, "Select the backup file(s) first.");
            return null;
        }
        if (RestorePassword.Password.Length == 0)
        {
            Ui.Info(this, "Enter the backup password.");
            return null;
        }
        return (selectedFiles, RestorePassword.Password, null);
    }

    /// <summary>
    /// Returns a progress callback that forwards at most one update every 200 ms, but always lets
    /// 100 % through. Example: calls at 50 ms and 120 ms are dropped; a call at 210 ms is shown and
    /// restarts the clock. BeginInvoke queues the update without blocking the caller.
    /// </summary>
    private Action<string, double> ThrottledProgress()
    {
        var sw = Stopwatch.StartNew();
        // Each call to ThrottledProgress creates its own stopwatch, so every operation starts with
        // a fresh clock.
        return (name, pct) =>
        {
            if (sw.ElapsedMilliseconds < 200 && pct < 100) return;
            sw.Restart();
            Dispatcher.BeginInvoke(() => { RestoreProgress.Value = pct; StatusText.Text = name; });
        };
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var target = RestoreTarget.Text.Trim();
        if (target.Length == 0)
        {
            Ui.Info(this, "Choose the folder to restore into.");
            return;
        }
        // A missing folder passes without a question. Only an existing, non-empty folder needs
        // confirmation, and the prompt mentions overwriting when that option is checked.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() &&
            !Ui.Confirm(this, $"The folder '{target}' is not empty.{(RestoreOverwrite.IsChecked == true ? " Existing files with the same name will be overwritten." : "")}\n\nContinue?"))
            return;

        await RunRestoreOperationAsync("Restore", async (files, password, ct) =>
        {
            // The options read the text boxes when the lambda runs, after the files are prepared.
            // That code resumes on the UI thread, so reading the controls there works.
            var result = await RestoreEngine.RestoreAsync(files, new RestoreOptions
            {
                TargetFolder = target,
                Password = password,
                Filter = RestoreFilter.Text.Trim(),
                Overwrite = RestoreOverwrite.IsChecked == true,
            }, ThrottledProgress(), ct);
            // The sentence about removed files is added only when FilesRemoved is above zero. The
            // manifest line is written only when a manifest was returned.
            RestoreLogLine($"Restore completed: {result.FilesRestored:N0} file(s), {Format.Bytes(result.Bytes)} into {target}.{(result.FilesRemoved > 0 ? $" {result.FilesRemoved} file(s) deleted before this point in time were removed." : "")}");
            if (result.Manifest is not null)
                RestoreLogLine($"Backup of '{result.Manifest.JobName}' from {result.Manifest.MachineName}, created {result.Manifest.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}.");
        });
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        await RunRestoreOperationAsync("Verification", async (files, password, ct) =>
        {
            // Verification decrypts and checks the entries without writing them anywhere, so no
            // target folder is needed.
            var (entries, bytes) = await RestoreEngine.VerifyAsync(files, password, ThrottledProgress(), ct);
            RestoreLogLine($"Verification OK: {entries:N0} entries, {Format.Bytes(bytes)} decrypted and checked – the backup is intact and restorable.");
        });
    }

    /// <summary>
    /// Runs one restore or verify at a time. It prepares the files, runs the operation with a
    /// shared cancellation token, and reports cancellation, a wrong password or any other failure.
    /// Its finally block always cleans up, so a later operation can start.
    /// </summary>
    private async Task RunRestoreOperationAsync(string name, Func<List<string>, string, CancellationToken, Task> op)
    {
        if (_restoreCts is not null)
        {
            Ui.Info(this, "A restore operation is already running.");
            return;
        }
        _restoreCts = new CancellationTokenSource();
        string? temp = null;
        RestoreProgress.Value = 0;
        try
        {
            RestoreLogLine($"{name} started...");
            var prepared = await PrepareRestoreFilesAsync(_restoreCts.Token);
            // Null means the user has already been told what is missing. The finally block still
            // clears _restoreCts.
            if (prepared is null) return;
            // The temporary folder is recorded before the operation runs, so the downloaded chain
            // is deleted even when the operation fails.
            temp = prepared.Value.TempDir;
            await op(prepared.Value.Files, prepared.Value.Password, _restoreCts.Token);
            RestoreProgress.Value = 100;
            StatusText.Text = $"{name} finished.";
        }
        catch (OperationCanceledException)
        {
            RestoreLogLine($"{name} cancelled.");
        }
        catch (InvalidPasswordException ex)
        {
            RestoreLogLine("ERROR: " + ex.Message);
            Ui.Error(this, ex.Message + "\n\nIf the job password was changed after this backup, enter the old password in 'Backup password'.");
        }
        catch (Exception ex)
        {
            RestoreLogLine("ERROR: " + ex.Message);
            Ui.Error(this, $"{name} failed:\n{ex.Message}");
        }
        finally
        {
            if (temp is not null)
            {
                // Deletes the downloaded chain recursively. A delete failure is ignored so that
                // the outcome message stands.
                try { Directory.Delete(temp, true); } catch { /* ignore */ }
            }
            _restoreCts.Dispose();
            _restoreCts = null;
        }
    }

    /// <summary>
    /// Does nothing when no restore or verify is running.
    /// </summary>
    private void CancelRestore_Click(object sender, RoutedEventArgs e) => _restoreCts?.Cancel();

    // ==================================================================== advisor tab
    private void RefreshAdvisor_Click(object sender, RoutedEventArgs e) => RefreshAdvisor();

    /// <summary>
    /// Builds a text checklist per job. Only enabled destinations count. An off-site copy is any S3
    /// or SFTP destination. The immutable check needs an S3 destination with object-lock days above
    /// zero, or a local-folder destination set to go offline when idle. The ACL check passes when
    /// every local-folder destination is hardened, and also passes when there are none. Example: one
    /// enabled, unhardened local folder and a last success three days ago gives ✘ for copies,
    /// off-site, immutable, ACL and recent success.
    /// </summary>
    private void RefreshAdvisor()
    {
        var sb = new System.Text.StringBuilder();
        if (_config.Jobs.Count == 0)
            sb.AppendLine("No backup jobs configured yet.");
        foreach (var job in _config.Jobs)
        {
            var state = StateStore.Load(job.Id);
            var dests = job.Destinations.Where(d => d.Enabled).ToList();
            var hasOffsiteCopy = dests.Any(d => d.Type is DestinationType.S3Compatible or DestinationType.Sftp);
            var hasObjectLock = dests.Any(d => d.Type == DestinationType.S3Compatible && d.ObjectLockDays > 0);
            var hasOffline = dests.Any(d => d.Type == DestinationType.LocalFolder && d.OfflineWhenIdle);
            var localFoldersHardened = dests.Where(d => d.Type == DestinationType.LocalFolder).All(d => d.HardenAcl);
            // The recent-success check requires the last success to be later than exactly two days
            // before now, which is the 48 h shown in the text.
            var hasRecentSuccess = state.LastSuccessUtc is { } lastSuccess && lastSuccess > DateTime.UtcNow.AddDays(-2);
            sb.AppendLine($"■ {job.Name}{(job.Enabled ? "" : "  (disabled)")}");
            Line(sb, true, "AES-256-GCM encryption of every backup (always on)");
            Line(sb, !string.IsNullOrEmpty(job.ProtectedPassword), "Encryption password set");
            Line(sb, dests.Count >= 2, $"At least 2 backup copies / destinations ({dests.Count})");
            Line(sb, hasOffsiteCopy, "Off-site copy (cloud S3/B2 or remote SFTP)");
            Line(sb, hasObjectLock || hasOffline, "Immutable (S3 Object Lock) or offline (disk offline when idle) copy");
            Line(sb, localFoldersHardened, "Local backup folders restricted to SYSTEM/Administrators");
            var pro = LicenseManager.IsPro;
            // The ransomware lines pass only with Pro and the job's guard enabled. In the Free
            // edition they show ✘ with a "(Pro)" note.
            Line(sb, pro && job.RansomwareGuard.Enabled, "Ransomware detection before each backup" + (pro ? "" : "  (Pro)"));
            Line(sb, pro && job.RansomwareGuard.Enabled && job.RansomwareGuard.FreezeRetentionOnAlert,
                "Old backups frozen automatically on alert" + (pro ? "" : "  (Pro)"));
            var violations = EditionPolicy.GetViolations(job, _config, LicenseManager.Current.Edition);
            if (violations.Count > 0)
                sb.AppendLine("   🔒 Uses Pro features – this job does NOT run in the Free edition: " + string.Join(' ', violations));
            Line(sb, job.UseVss, "Volume Shadow Copy for open files");
            Line(sb, job.Schedules.Any(s => s.Enabled), "Automatic schedule");
            Line(sb, hasRecentSuccess, $"Successful backup in the last 48 h (last: {state.LastSuccessUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "never"})");
            if (state.RetentionFrozen) sb.AppendLine("   ⚠ RANSOMWARE ALERT active – backups frozen.");
            sb.AppendLine();
        }
        sb.AppendLine("Recommendations: keep one USB disk disconnected or 'offline when idle', use a Backblaze B2 bucket with Object Lock,");
        sb.AppendLine("store the backup password in a safe place (without it backups cannot be restored), and test a restore every month.");
        AdvisorText.Text = sb.ToString();
    }

    /// <summary>
    /// Writes one checklist line, indented, with ✔ when the check passes and ✘ when it does not.
    /// </summary>
    private static void Line(System.Text.StringBuilder sb, bool ok, string text) =>
        sb.AppendLine($"   {(ok ? "✔" : "✘")}  {text}");

    // ==================================================================== settings tab
    private void LoadSettingsUi()
    {
        // Copies the stored settings into the controls. The SMTP password box is never filled, so
        // a stored password is not shown.
        var settings = _config.Settings;
        StagingFolder.Text = settings.StagingFolder;
        MaxJobs.Text = settings.MaxConcurrentJobs.ToString();

        var email = settings.Email;
        EmailEnabled.IsChecked = email.Enabled;
        SmtpHost.Text = email.SmtpHost;
        SmtpPort.Text = email.SmtpPort.ToString();
        SmtpSsl.IsChecked = email.UseSsl;
        SmtpUser.Text = email.Username;
        MailFrom.Text = email.From;
        MailTo.Text = email.To;
        NotifySuccess.IsChecked = email.NotifyOnSuccess;
        NotifyWarning.IsChecked = email.NotifyOnWarning;
        NotifyFailure.IsChecked = email.NotifyOnFailure;
    }

    private EmailSettings EmailFromUi()
    {
        // Starts from a deep clone of the stored settings. Fields the UI leaves alone, such as a
        // stored password, carry over unchanged.
        var email = _config.Settings.Email.DeepClone();
        email.Enabled = EmailEnabled.IsChecked == true;
        email.SmtpHost = SmtpHost.Text.Trim();
        // Passes 587, together with the TCP port limits 1 and 65535, to Ui.ParseInt.
        email.SmtpPort = Ui.ParseInt(SmtpPort.Text, 587, 1, 65535);
        email.UseSsl = SmtpSsl.IsChecked == true;
        email.Username = SmtpUser.Text.Trim();
        // A new password is protected only when one was typed. An empty box keeps the stored
        // password.
        if (SmtpPassword.Password.Length > 0) email.ProtectedPassword = SecretProtector.Protect(SmtpPassword.Password);
        email.From = MailFrom.Text.Trim();
        email.To = MailTo.Text.Trim();
        email.NotifyOnSuccess = NotifySuccess.IsChecked == true;
        email.NotifyOnWarning = NotifyWarning.IsChecked == true;
        email.NotifyOnFailure = NotifyFailure.IsChecked == true;
        return email;
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        _config.Settings.StagingFolder = StagingFolder.Text.Trim();
        // Passes 2, 1 and 16 to Ui.ParseInt for the number of parallel jobs.
        _config.Settings.MaxConcurrentJobs = Ui.ParseInt(MaxJobs.Text, 2, 1, 16);
        _config.Settings.Email = EmailFromUi();
        // The password box is cleared after saving, so the typed password does not stay in the
        // window.
        SmtpPassword.Clear();
        SaveConfig("Settings saved. (A change of 'max. parallel jobs' requires a service restart.)");
    }

    private async void TestEmail_Click(object sender, RoutedEventArgs e)
    {
        // Sends the test with the values currently on screen, even when they have not been saved.
        var mail = EmailFromUi();
        try
        {
            IsEnabled = false;
            await Notifier.SendAsync(mail, "[VaultGuard] Test e-mail", "This is a test message from Fenrezo VaultGuard on " + Environment.MachineName + ".");
            Ui.Info(this, "Test e-mail sent.");
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Sending failed:\n" + ex.Message);
        }
        finally { IsEnabled = true; }
    }

    private void BrowseStaging_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog();
        if (dlg.ShowDialog(this) == true) StagingFolder.Text = dlg.FolderName;
    }

    /// <summary>
    /// Runs the service-controller action on a worker thread while the window is disabled. Errors
    /// are shown in a message box. The window is always re-enabled and polled afterwards, so the
    /// header shows the new service state.
    /// </summary>
    private async void ServiceAction(Action action, string done)
    {
        try
        {
            IsEnabled = false;
            await Task.Run(action);
            StatusText.Text = done;
        }
        catch (Exception ex) { Ui.Error(this, ex.Message); }
        finally
        {
            IsEnabled = true;
            await PollAsync();
        }
    }

    // ==================================================================== license / editions
    private void ApplyEdition()
    {
        // Records the edition, then sets the badge, the window title and the licence tab details.
        // It also disables the Pro-only e-mail group and parallel-job box in the Free edition.
        var status = LicenseManager.Current;
        var pro = status.IsPro;
        _edition = status.Edition;

        EditionText.Text = pro ? "PRO" : "FREE";
        EditionBadge.Background = pro
            ? new SolidColorBrush(Color.FromRgb(0xF5, 0xB7, 0x00))
            : new SolidColorBrush(Color.FromRgb(0x5F, 0x6B, 0x7A));
        EditionText.Foreground = pro ? (Brush)FindResource("Navy") : Brushes.White;
        UpgradeButton.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        Title = pro
            ? "Fenrezo VaultGuard Pro"
            : "Fenrezo VaultGuard Free";

        // license tab
        LicEdition.Text = pro ? "VaultGuard Pro" : "VaultGuard Free";
        if (pro && status.License is { } lic)
        {
            // A license with no expiry shows "perpetual". One with no machine id shows "any
            // computer".
            LicDetails.Text =
                $"Licensed to: {lic.Customer}{(lic.Email is not null ? $" ({lic.Email})" : "")}\n" +
                $"License ID: {lic.Id}    Issued: {lic.Issued:yyyy-MM-dd}    Valid until: {(lic.Expires is { } e ? e.ToString("yyyy-MM-dd") : "perpetual")}\n" +
                $"Bound to: {(lic.MachineId is not null ? "this computer" : "any computer")}";
        }
        else
        {
            // The status message "Free edition" is left out. Any other message is shown on its own
            // line above the Free description.
            LicDetails.Text = (status.Message == "Free edition" ? "" : status.Message + "\n") +
                "The Free edition backs up files and folders with up to 3 jobs to a local/USB disk or NAS. " +
                "Upgrade to Pro for databases, cloud storage (Backblaze B2 / S3) with immutable copies, ransomware detection, multiple destinations and schedules, and e-mail alerts.";
        }
        LicMachineId.Text = LicenseManager.MachineId;
        // The Remove button appears only while a license file exists on disk.
        RemoveLicenseButton.Visibility = File.Exists(AppPaths.LicenseFile) ? Visibility.Visible : Visibility.Collapsed;

        // e-mail alerts (Pro)
        EmailGroup.IsEnabled = pro;
        EmailProNote.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;

        // parallel jobs (Pro)
        MaxJobs.IsEnabled = pro;
        MaxJobsProNote.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenLicenseTab_Click(object sender, RoutedEventArgs e) => Tabs.SelectedItem = LicenseTab;

    private void CopyMachineId_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(LicenseManager.MachineId);
        StatusText.Text = "Machine ID copied to the clipboard.";
    }

    private void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = LicKey.Text.Trim();
        if (key.Length == 0)
        {
            Ui.Info(this, "Paste the license key first.");
            return;
        }
        try
        {
            // On success the key box is cleared. The edition is re-applied and all tabs are
            // refreshed, since Pro-feature warnings depend on the edition. A LicenseException
            // means the key was rejected; any other exception is reported as a failure to save.
            var status = LicenseManager.Activate(key);
            LicKey.Clear();
            ApplyEdition();
            RefreshAll();
            Ui.Info(this,
                $"VaultGuard Pro is activated.\n\nLicensed to: {status.License?.Customer}\n\n" +
                "All Pro features are unlocked. The background service uses the license from its next backup on – no restart needed.");
        }
        catch (LicenseException ex)
        {
            Ui.Error(this, "Activation failed:\n\n" + ex.Message);
        }
        catch (Exception ex)
        {
            Ui.Error(this, "The license could not be saved:\n" + ex.Message);
        }
    }

    private void LoadLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "License files (*.txt;*.key)|*.txt;*.key|All files|*.*",
            Title = "Open license file",
        };
        if (dlg.ShowDialog(this) != true) return;
        // Splits the file on '\n' and trims each line, which also drops the '\r' of CRLF line
        // endings. It takes the first line that starts with "VG1-" using an ordinal comparison,
        // then reuses the activate handler.
        var key = File.ReadAllText(dlg.FileName)
            .Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("VG1-", StringComparison.Ordinal));
        if (key is null)
        {
            Ui.Error(this, "No VaultGuard license key (VG1-…) was found in this file.");
            return;
        }
        LicKey.Text = key;
        ActivateLicense_Click(sender, e);
    }

    private void RemoveLicense_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm(this,
            "Remove the license from this computer?\n\n" +
            "VaultGuard returns to the Free edition. Jobs that use Pro features stop running until a license is activated again. " +
            "Existing backups can still be restored."))
            return;
        try
        {
            // If deactivation throws, the handler returns and leaves the UI in its licensed state.
            LicenseManager.Deactivate();
        }
        catch (Exception ex)
        {
            Ui.Error(this, ex.Message);
            return;
        }
        ApplyEdition();
        RefreshAll();
        StatusText.Text = "License removed – Free edition.";
    }

    // ==================================================================== service actions
    private void InstallService_Click(object sender, RoutedEventArgs e) => ServiceAction(ServiceManager.Install, "Service installed and started.");
    private void StartService_Click(object sender, RoutedEventArgs e) => ServiceAction(ServiceManager.Start, "Service started.");
    private void StopService_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation before stopping, because scheduled backups do not run while the
        // service is stopped.
        if (Ui.Confirm(this, "While the service is stopped NO scheduled backups run. Stop it?"))
            ServiceAction(ServiceManager.Stop, "Service stopped.");
    }
    /// <summary>
    /// Stop and then Start run in sequence in one background action. If Stop throws, Start is not
    /// attempted.
    /// </summary>
    private void RestartService_Click(object sender, RoutedEventArgs e) => ServiceAction(() => { ServiceManager.Stop(); ServiceManager.Start(); }, "Service restarted.");
    private void UninstallService_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation before uninstalling, and the prompt says that configuration and
        // backups are kept.
        if (Ui.Confirm(this, "Uninstall the VaultGuard service? Configuration and backups are kept."))
            ServiceAction(ServiceManager.Uninstall, "Service uninstalled.");
    }
}

/*
 * Turns a backup job, its stored state and optional live progress into the text, brush and
 * progress values of one job grid row. Update recomputes every column on each call and then raises
 * one change notification for the whole row. Status follows a fixed priority: live progress first,
 * then the ransomware freeze, then the edition notice, then the last run result.
 */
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
                RunStatus.PartiallySucceeded => Orange,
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
