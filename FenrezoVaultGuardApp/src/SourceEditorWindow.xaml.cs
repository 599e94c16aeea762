/*
 * Edits one SourceDefinition in a modal dialog. The constructor copies its fields into the
 * controls, and the type combo decides which panel and which database options are visible.
 * BuildFromUi writes every control back into the object held by Source. Both the test button and
 * OK go through BuildFromUi, so running a test also writes the typed values into that object. OK
 * then checks the edition and the required field for the chosen type before setting DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Sources;
using Fenrezo.VaultGuard.Core.Util;
using Microsoft.Win32;

namespace Fenrezo.VaultGuard.App;

/// <summary>Editor for one backup source.</summary>
public partial class SourceEditorWindow : Window
{
    public SourceDefinition Source { get; }

    /// <summary>
    /// Built once per window instance, so the Pro suffix reflects the license state when the window
    /// opens. The with-expression keeps each Value and changes only the label.
    /// </summary>
    private readonly Choice<SourceType>[] Types = new[]
        {
            new Choice<SourceType>("Files and folders", SourceType.FileSystem),
            new Choice<SourceType>("Microsoft SQL Server database", SourceType.SqlServer),
            new Choice<SourceType>("MySQL / MariaDB database", SourceType.MySql),
            new Choice<SourceType>("PostgreSQL database", SourceType.PostgreSql),
            new Choice<SourceType>("MongoDB database", SourceType.MongoDb),
            new Choice<SourceType>("Command / application export", SourceType.Command),
        }.Select(c => c with { Label = c.Label + Ui.ProTag(EditionPolicy.IsProSource(c.Value)) })
        .ToArray();

    public SourceEditorWindow(SourceDefinition source)
    {
        InitializeComponent();
        Source = source;

        TypeCombo.ItemsSource = Types;
        SourceName.Text = source.Name;
        FsPath.Text = source.Path;
        FsRecurse.IsChecked = source.IncludeSubfolders;
        FsExclusions.Text = string.Join(Environment.NewLine, source.Exclusions);

        DbServer.Text = source.Server;
        // Port 0 is shown as "0". On the way back, text that cannot be parsed becomes 0 and larger
        // values are clamped to 65535.
        DbPort.Text = source.Port.ToString();
        // Setting IsChecked here already raises DbIntegrated_Changed. With no type selected yet,
        // SelectedType falls back to FileSystem, so the user and password boxes stay enabled until
        // the type is set below.
        DbIntegrated.IsChecked = source.IntegratedSecurity;
        DbUser.Text = source.Username;
        // Password is never shown
        DbNames.Text = source.Databases;
        DbTool.Text = source.ToolPath;
        DbBakFolder.Text = source.ServerBackupFolder;

        CmdText.Text = source.Command;
        CmdOutput.Text = source.OutputPath;

        // Selecting the type last raises Type_Changed, which sets panel visibility and re-runs the
        // authentication check once all fields are loaded. The stored type must be one of the
        // entries in Types, because First throws when nothing matches.
        TypeCombo.SelectedItem = Types.First(t => t.Value == source.Type);
    }

    /// <summary>
    /// Falls back to FileSystem while nothing is selected, which is the case during construction
    /// before the type is set.
    /// </summary>
    private SourceType SelectedType => (TypeCombo.SelectedItem as Choice<SourceType>)?.Value ?? SourceType.FileSystem;

    private void Type_Changed(object sender, SelectionChangedEventArgs e)
    {
        var type = SelectedType;
        FsPanel.Visibility = type == SourceType.FileSystem ? Visibility.Visible : Visibility.Collapsed;
        CmdPanel.Visibility = type == SourceType.Command ? Visibility.Visible : Visibility.Collapsed;

        var isDatabase = type is SourceType.SqlServer or SourceType.MySql or SourceType.PostgreSql or SourceType.MongoDb;
        DbPanel.Visibility = isDatabase ? Visibility.Visible : Visibility.Collapsed;
        TestButton.Visibility = isDatabase ? Visibility.Visible : Visibility.Collapsed;

        var isSqlServer = type == SourceType.SqlServer;
        // Only SQL Server shows the server backup folder and the Windows authentication box. The
        // other three database types show the dump tool path instead, hence
        // isDatabase && !isSqlServer.
        DbBakLabel.Visibility = DbBakFolder.Visibility = isSqlServer ? Visibility.Visible : Visibility.Collapsed;
        DbIntegrated.Visibility = isSqlServer ? Visibility.Visible : Visibility.Collapsed;
        DbToolLabel.Visibility = DbTool.Visibility = DbToolButton.Visibility = (isDatabase && !isSqlServer) ? Visibility.Visible : Visibility.Collapsed;
        DbHint.Text = type switch
        {
            SourceType.SqlServer => "Uses native BACKUP DATABASE (COPY_ONLY, CHECKSUM) – consistent while the database is online and does not disturb your own SQL backup chain. With Windows authentication the service account (NT AUTHORITY\\SYSTEM) needs the db_backupoperator role (or sysadmin).",
            SourceType.MySql => "Uses mysqldump with --single-transaction (consistent, no locking for InnoDB). Install MySQL/MariaDB client tools and set the path to mysqldump.exe if it is not on PATH.",
            SourceType.PostgreSql => "Uses pg_dump (custom format, restore with pg_restore). '*' uses pg_dumpall for all databases and roles. Set the path to pg_dump.exe if it is not on PATH.",
            SourceType.MongoDb => "Uses mongodump --archive --gzip (restore with mongorestore). Install MongoDB Database Tools.",
            _ => ""
        };
        // Re-run here because the enabled state also depends on the type. Leaving SQL Server with
        // the box still checked must re-enable user and password.
        DbIntegrated_Changed(this, new RoutedEventArgs());
    }

    private void DbIntegrated_Changed(object sender, RoutedEventArgs e)
    {
        // Example: choosing MySQL while the box is still checked from an earlier SQL Server choice
        // gives integrated false, so the credentials stay editable.
        var integrated = SelectedType == SourceType.SqlServer && DbIntegrated.IsChecked == true;
        DbUser.IsEnabled = DbPassword.IsEnabled = !integrated;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true)
        {
            FsPath.Text = dialog.FolderName;
            AutoName(dialog.FolderName);
        }
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) == true)
        {
            FsPath.Text = dialog.FileName;
            // The extension is already removed, so GetFileName inside AutoName returns this name
            // unchanged.
            AutoName(Path.GetFileNameWithoutExtension(dialog.FileName));
        }
    }

    /// <summary>
    /// Replaces the name only when it is empty or one of the defaults "Files" and "Source", so a
    /// name the user typed survives. Example: C:\Data\ trims to C:\Data and gives Data. For a drive
    /// root such as D:\, GetFileName yields nothing and the fallback trims to D.
    /// </summary>
    private void AutoName(string path)
    {
        if (SourceName.Text is "" or "Files" or "Source")
            SourceName.Text = Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } name ? name : path.TrimEnd('\\', ':');
    }

    private void BrowseTool_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe" };
        if (dialog.ShowDialog(this) == true)
            DbTool.Text = dialog.FileName;
    }

    /// <summary>
    /// Writes every field regardless of type, so values typed in hidden panels are stored as well.
    /// </summary>
    private SourceDefinition BuildFromUi()
    {
        var source = Source;
        source.Type = SelectedType;
        source.Name = SourceName.Text.Trim();
        source.Path = FsPath.Text.Trim();
        source.IncludeSubfolders = FsRecurse.IsChecked == true;
        // Splitting on '\n' and trimming also removes the '\r' of Windows line endings and drops
        // blank lines.
        source.Exclusions = FsExclusions.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        source.Server = DbServer.Text.Trim();
        // Example: "70000" clamps to 65535, while "abc" or a blank box gives 0.
        source.Port = Ui.ParseInt(DbPort.Text, 0, 0, 65535);
        source.IntegratedSecurity = DbIntegrated.IsChecked == true;
        source.Username = DbUser.Text.Trim();
        // An empty box leaves the stored ProtectedPassword untouched, so an edit without retyping
        // keeps the old password. A typed password replaces it with the result of
        // SecretProtector.Protect.
        if (DbPassword.Password.Length > 0)
            source.ProtectedPassword = SecretProtector.Protect(DbPassword.Password);
        // A blank list is stored as "*", the tooltip's value for all databases.
        source.Databases = string.IsNullOrWhiteSpace(DbNames.Text) ? "*" : DbNames.Text.Trim();
        source.ToolPath = DbTool.Text.Trim();
        source.ServerBackupFolder = DbBakFolder.Text.Trim();

        source.Command = CmdText.Text.Trim();
        source.OutputPath = CmdOutput.Text.Trim();
        return source;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabling the whole window blocks further clicks and edits while the test is
            // awaited. The finally block restores it whether the test returns or throws.
            IsEnabled = false;
            var result = await DatabaseDumper.TestAsync(BuildFromUi(), CancellationToken.None);
            Ui.Info(this, result);
        }
        catch (Exception ex)
        {
            Ui.Error(this, "Test failed:\n" + ex.Message);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var source = BuildFromUi();
        // The edition check runs before field validation, so a Free-edition user who picks a
        // premium type sees the upgrade message first. RequirePro returns true when Pro is active.
        if (EditionPolicy.IsProSource(source.Type) && !Ui.RequirePro(this, "Backing up a " + EditionPolicy.Describe(source.Type)))
            return;
        if (source.Name.Length == 0)
        {
            Ui.Warn(this, "Enter a name.");
            return;
        }
        if (source.Type == SourceType.FileSystem && source.Path.Length == 0)
        {
            Ui.Warn(this, "Choose a folder or file.");
            return;
        }
        if (source.Type == SourceType.Command && source.Command.Length == 0)
        {
            Ui.Warn(this, "Enter a command.");
            return;
        }
        // The is-pattern with or binds tighter than &&, so the server check applies only to the
        // four database types.
        if (source.Type is SourceType.SqlServer or SourceType.MySql or SourceType.PostgreSql or SourceType.MongoDb && source.Server.Length == 0)
        {
            Ui.Warn(this, "Enter the server.");
            return;
        }
        // Setting DialogResult closes the dialog with true. Every failed check returns before this
        // line, leaving the dialog open.
        DialogResult = true;
    }
}
