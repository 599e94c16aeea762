/*
 * Edits a DestinationDefinition through a WPF form with one panel per destination type. The
 * constructor copies the saved values into every panel, and the type and provider combos then
 * decide which panel is visible and which endpoint defaults apply. BuildFromUi is the only place
 * that turns the controls back into a definition. Test_Click and Ok_Click first run it on a
 * DeepClone result and check it with Validate; only Ok_Click, once its checks pass, writes into
 * Destination itself and sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Fenrezo.VaultGuard.Core.Util;
using Microsoft.Win32;

namespace Fenrezo.VaultGuard.App;

public partial class DestinationEditorWindow : Window
{
    /// <summary>
    /// The object passed to the constructor. Ok_Click writes into it only after the Pro and
    /// validation checks pass; Test and Cancel leave it unchanged.
    /// </summary>
    public DestinationDefinition Destination { get; }

    /// <summary>
    /// Each type label gets Ui.ProTag appended, using EditionPolicy.IsProDestination for that type.
    /// The constructor looks up the saved type in this array with First, which throws for a type
    /// not listed here.
    /// </summary>
    private readonly Choice<DestinationType>[] Types = new[]
        {
            new Choice<DestinationType>("Local folder / external USB disk", DestinationType.LocalFolder),
            new Choice<DestinationType>("NAS / network share (SMB)", DestinationType.NetworkShare),
            new Choice<DestinationType>("Cloud: S3 compatible (Backblaze B2, Wasabi, AWS S3, Cloudflare R2, MinIO…)", DestinationType.S3Compatible),
            new Choice<DestinationType>("SFTP server", DestinationType.Sftp)
        }.Select(c => c with { Label = c.Label + Ui.ProTag(EditionPolicy.IsProDestination(c.Value)) }).ToArray();

    public DestinationEditorWindow(DestinationDefinition destination)
    {
        InitializeComponent();
        Destination = destination;
        TypeCombo.ItemsSource = Types;
        ProviderCombo.ItemsSource = Providers;
        LockMode.ItemsSource = new Choice<ObjectLockMode>[]
        {
            new("Compliance (strict)", ObjectLockMode.Compliance),
            new("Governance", ObjectLockMode.Governance)
        };

        DestName.Text = destination.Name;
        DestEnabled.IsChecked = destination.Enabled;

        // Path is shared by all four types and Username by NAS and SFTP, so each is loaded only
        // into the panel that matches destination.Type. The other boxes start empty instead of
        // showing, say, an S3 prefix as a UNC path.
        LocalPath.Text = destination.Type == DestinationType.LocalFolder ? destination.Path : "";
        VolumeLabel.Text = destination.VolumeLabel;
        HardenAcl.IsChecked = destination.HardenAcl;
        OfflineIdle.IsChecked = destination.OfflineWhenIdle;
        DiskId.Text = destination.DiskUniqueId;

        SharePath.Text = destination.Type == DestinationType.NetworkShare ? destination.Path : "";
        ShareUser.Text = destination.Type == DestinationType.NetworkShare ? destination.Username : "";

        S3Endpoint.Text = destination.Endpoint;
        S3Region.Text = destination.Region;
        S3Bucket.Text = destination.Bucket;
        S3Prefix.Text = destination.Type == DestinationType.S3Compatible ? destination.Path : "";
        S3Key.Text = destination.AccessKey;
        LockDays.Text = destination.ObjectLockDays.ToString();
        // Index 0 is Compliance and index 1 is Governance, matching the order of the list assigned
        // above; any other saved mode shows as Governance.
        LockMode.SelectedIndex = destination.ObjectLockMode == ObjectLockMode.Compliance ? 0 : 1;

        SftpHost.Text = destination.Host;
        // A port of 0 or below is shown as the SFTP default 22.
        SftpPort.Text = (destination.Port > 0 ? destination.Port : 22).ToString();
        SftpUser.Text = destination.Type == DestinationType.Sftp ? destination.Username : "";
        SftpKey.Text = destination.PrivateKeyPath;
        SftpPath.Text = destination.Type == DestinationType.Sftp ? destination.Path : "";
        SftpFingerprint.Text = destination.HostKeyFingerprint;

        // This is set after the name and fields are filled, so the Type_Changed call it raises
        // sees the saved name and only replaces it if it is empty or a stock default.
        TypeCombo.SelectedItem = Types.First(t => t.Value == destination.Type);
        if (destination.Type == DestinationType.S3Compatible)
        {
            ProviderCombo.SelectedItem = !string.IsNullOrEmpty(destination.Endpoint)
                ? Providers.FirstOrDefault(p => p.Match.Length > 0 && destination.Endpoint.Contains(p.Match, StringComparison.OrdinalIgnoreCase)) ?? Providers[^1]
                : Providers[2];
        }
        // Called directly so DiskIdPanel matches the saved checkbox state, because Click is not
        // raised when IsChecked is set in code.
        OfflineIdle_Click(this, new RoutedEventArgs());
        if (!Ui.IsPro)
        {
            // Only the control is disabled; a saved checked state stays checked and BuildFromUi
            // still writes it back.
            OfflineIdle.IsEnabled = false; // Pro (disk protection)
            OfflineIdle.Content += Ui.ProTag(true);
        }
    }

    /// <summary>
    /// Falls back to LocalFolder when no type is selected.
    /// </summary>
    private DestinationType SelectedType => (TypeCombo.SelectedItem as Choice<DestinationType>)?.Value ?? DestinationType.LocalFolder;

    private sealed record Provider(string Name, string Endpoint, string Region, string Hint, string Match)
    {
        /// <summary>
        /// The provider combo has no DisplayMemberPath, so this override supplies the text shown
        /// for each entry.
        /// </summary>
        public override string ToString() => Name;
    }

    #region Providers

    private static readonly Provider[] Providers =
    {
        new("Backblaze B2", "https://s3.us-west-004.backblazeb2.com", "us-west-004",
            "Backblaze B2: use the 'S3 Endpoint' shown on the bucket page (region = part after 's3.'). Create the bucket with 'Object Lock' enabled and an application key limited to this bucket.", "backblazeb2"),
        new("Wasabi", "https://s3.eu-central-1.wasabisys.com", "eu-central-1",
            "Wasabi: endpoint s3.<region>.wasabisys.com. Enable Object Lock when creating the bucket.", "wasabisys"),
        new("Amazon S3", "", "eu-central-1",
            "Amazon S3: leave the endpoint empty and set the region.", "amazonaws"),
        new("Cloudflare R2", "https://<ACCOUNT_ID>.r2.cloudflarestorage.com", "auto",
            "Cloudflare R2: region 'auto'. Use bucket lock rules in the R2 dashboard for immutability (set Object Lock days to 0 here).", "r2.cloudflarestorage"),
        new("iDrive e2 / MinIO / other", "https://", "us-east-1",
            "Any S3 compatible service: enter its endpoint URL and region.", "")
    };

    #endregion

    private void Type_Changed(object sender, SelectionChangedEventArgs e)
    {
        var type = SelectedType;
        LocalPanel.Visibility = type == DestinationType.LocalFolder ? Visibility.Visible : Visibility.Collapsed;
        SharePanel.Visibility = type == DestinationType.NetworkShare ? Visibility.Visible : Visibility.Collapsed;
        S3Panel.Visibility = type == DestinationType.S3Compatible ? Visibility.Visible : Visibility.Collapsed;
        SftpPanel.Visibility = type == DestinationType.Sftp ? Visibility.Visible : Visibility.Collapsed;

        // The name is replaced only while it is empty or one of the stock names, so a name the
        // user typed survives a change of type.
        if (DestName.Text is "" or "Destination" or "Backup disk" or "NAS" or "Cloud" or "SFTP")
        {
            DestName.Text = type switch
            {
                DestinationType.LocalFolder => "Backup disk",
                DestinationType.NetworkShare => "NAS",
                DestinationType.S3Compatible => "Cloud",
                _ => "SFTP"
            };
        }

        // The first time S3 is chosen with no provider and an empty endpoint, Backblaze B2 is
        // selected; that selection raises Provider_Changed, which fills in its endpoint and
        // region.
        if (type == DestinationType.S3Compatible && ProviderCombo.SelectedItem == null && string.IsNullOrEmpty(S3Endpoint.Text))
        {
            ProviderCombo.SelectedIndex = 0;
        }
    }

    private void Provider_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ProviderCombo.SelectedItem is Provider p)
        {
            ProviderHint.Text = p.Hint;
            // While the constructor runs, IsLoaded is false, so the endpoint and region are
            // overwritten only when the endpoint box is empty. This keeps a saved endpoint when
            // the provider is preselected. Once the window is loaded, every provider choice
            // replaces both fields.
            if (IsLoaded || string.IsNullOrEmpty(S3Endpoint.Text))
            {
                S3Endpoint.Text = p.Endpoint;
                S3Region.Text = p.Region;
            }
        }
    }

    private void OfflineIdle_Click(object sender, RoutedEventArgs e)
        => DiskIdPanel.Visibility = OfflineIdle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog();
        if (dlg.ShowDialog(this) == true)
        {
            LocalPath.Text = dlg.FolderName;
        }
    }

    private void DetectLabel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // GetFullPath resolves relative input against the current directory, and GetPathRoot
            // gives, for example, "E:\" for "E:\Backups". An empty folder box throws here and
            // lands in the catch below.
            var root = Path.GetPathRoot(Path.GetFullPath(LocalPath.Text));
            var drive = new DriveInfo(root!);
            if (string.IsNullOrEmpty(drive.VolumeLabel))
            {
                Ui.Info(this, $"Drive {root} has no volume label. Set one in Explorer (right-click ▸ Rename), then detect again.");
                return;
            }
            VolumeLabel.Text = drive.VolumeLabel;
            // Takes the first character of the Windows folder, for example "C" from "C:\Windows".
            // A Fixed drive whose root starts with that letter is taken to be the system disk.
            if (drive.DriveType == DriveType.Fixed && root!.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows)[..1], StringComparison.OrdinalIgnoreCase))
            {
                Ui.Warn(this, "This folder is on the Windows system disk. A backup on the same disk does not protect against disk failure – use an external disk or NAS.");
            }
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Enter a valid folder first.\n" + ex.Message);
        }
    }

    private async void DetectDisk_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(LocalPath.Text));
            // A UNC root such as "\\server\share" has no drive letter to pass as root[0], so only
            // local drive roots go on to the lookup.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\"))
            {
                throw new InvalidOperationException("Choose a folder on the external disk first.");
            }
            // The window stays disabled while the lookup is awaited; finally re-enables it on both
            // success and failure.
            IsEnabled = false;
            DiskId.Text = await DiskHelper.GetDiskUniqueIdAsync(root[0], CancellationToken.None);
            if (string.IsNullOrEmpty(VolumeLabel.Text))
            {
                // Reuses the label detection only when no label has been entered, so a typed label
                // is not overwritten.
                DetectLabel_Click(sender, e);
            }
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Detection failed:\n" + ex.Message);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void BrowseKey_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Private keys|*.*" };
        if (dlg.ShowDialog(this) == true)
        {
            SftpKey.Text = dlg.FileName;
        }
    }

    /// <summary>
    /// Writes only the fields of the selected type, so fields used only by other types keep their
    /// old values. An empty PasswordBox leaves the stored protected secret as it is. The
    /// constructor never fills these boxes, so leaving one blank keeps the existing secret.
    /// </summary>
    private DestinationDefinition BuildFromUi(DestinationDefinition d)
    {
        d.Type = SelectedType;
        d.Name = DestName.Text.Trim();
        d.Enabled = DestEnabled.IsChecked == true;
        switch (d.Type)
        {
            case DestinationType.LocalFolder:
                d.Path = LocalPath.Text.Trim();
                d.VolumeLabel = VolumeLabel.Text.Trim();
                d.HardenAcl = HardenAcl.IsChecked == true;
                d.OfflineWhenIdle = OfflineIdle.IsChecked == true;
                d.DiskUniqueId = DiskId.Text.Trim();
                break;
            case DestinationType.NetworkShare:
                d.Path = SharePath.Text.Trim();
                d.Username = ShareUser.Text.Trim();
                if (SharePassword.Password.Length > 0)
                {
                    d.ProtectedPassword = SecretProtector.Protect(SharePassword.Password);
                }
                break;
            case DestinationType.S3Compatible:
                d.Endpoint = S3Endpoint.Text.Trim();
                d.Region = S3Region.Text.Trim();
                d.Bucket = S3Bucket.Text.Trim();
                d.Path = S3Prefix.Text.Trim();
                d.AccessKey = S3Key.Text.Trim();
                if (S3Secret.Password.Length > 0)
                {
                    d.ProtectedSecretKey = SecretProtector.Protect(S3Secret.Password);
                }
                // The lock days are parsed with 0 passed alongside the bounds 0 and 36500.
                d.ObjectLockDays = Ui.ParseInt(LockDays.Text, 0, 0, 36500);
                d.ObjectLockMode = (LockMode.SelectedItem as Choice<ObjectLockMode>)?.Value ?? ObjectLockMode.Compliance;
                break;
            case DestinationType.Sftp:
                d.Host = SftpHost.Text.Trim();
                // The bounds 1 and 65535 span the valid TCP port range, with 22 passed alongside
                // them.
                d.Port = Ui.ParseInt(SftpPort.Text, 22, 1, 65535);
                d.Username = SftpUser.Text.Trim();
                if (SftpPassword.Password.Length > 0)
                {
                    d.ProtectedPassword = SecretProtector.Protect(SftpPassword.Password);
                }
                d.PrivateKeyPath = SftpKey.Text.Trim();
                d.Path = SftpPath.Text.Trim();
                d.HostKeyFingerprint = SftpFingerprint.Text.Trim();
                break;
        }
        return d;
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when the definition is acceptable. Name,
    /// Path, Bucket and the other text fields were trimmed in BuildFromUi, so input made only of
    /// spaces counts as empty.
    /// </summary>
    private string? Validate(DestinationDefinition d)
    {
        if (d.Name.Length == 0)
        {
            return "Enter a name.";
        }
        switch (d.Type)
        {
            case DestinationType.LocalFolder:
                if (d.Path.Length == 0)
                {
                    return "Choose a folder.";
                }
                if (d.OfflineWhenIdle && d.DiskUniqueId.Length == 0)
                {
                    return "Click 'Detect' to identify the disk that should be kept offline.";
                }
                break;
            case DestinationType.NetworkShare:
                // Only the leading "\\" of a UNC path is checked, as in "\\nas\backup"; the rest
                // is left to the connection test.
                if (!d.Path.StartsWith("\\\\"))
                {
                    return "Enter a UNC path like \\\\nas\\backup";
                }
                break;
            case DestinationType.S3Compatible:
                // ProtectedSecretKey is checked instead of the PasswordBox, so a secret stored
                // earlier satisfies this check even when the box is blank.
                if (d.Bucket.Length == 0 || d.AccessKey.Length == 0 || d.ProtectedSecretKey.Length == 0)
                {
                    return "Bucket, access key and secret key are required.";
                }
                break;
            case DestinationType.Sftp:
                if (d.Host.Length == 0 || d.Username.Length == 0)
                {
                    return "Host and username are required.";
                }
                break;
        }
        return null;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // Builds into the DeepClone result rather than Destination, so a test with unsaved edits
        // never changes the edited object.
        var d = BuildFromUi(JsonOptions.DeepClone(Destination));
        var error = Validate(d);
        if (error != null)
        {
            Ui.Warn(this, error);
            return;
        }
        try
        {
            IsEnabled = false;
            Cursor = System.Windows.Input.Cursors.Wait;
            var message = await BackupDestination.Create(d).TestAsync(CancellationToken.None);
            Ui.Info(this, message);
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Test failed:\n" + ex.Message);
        }
        finally
        {
            IsEnabled = true;
            Cursor = null;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var d = BuildFromUi(JsonOptions.DeepClone(Destination));
        // The Pro check runs before validation, so a user without Pro is stopped at the licence
        // prompt before seeing field errors.
        if (EditionPolicy.IsProDestination(d.Type)
            && !Ui.RequirePro(this, "Backing up to " + EditionPolicy.Describe(d.Type)))
        {
            return;
        }
        var error = Validate(d);
        if (error != null)
        {
            Ui.Warn(this, error);
            return;
        }
        // Runs BuildFromUi again on the real object now that every check has passed. Setting
        // DialogResult closes the dialog and reports success to the caller.
        BuildFromUi(Destination);
        DialogResult = true;
    }
}
