/*
 * The application object of the console. App.xaml holds the shared resources (the Navy brush that
 * MainWindow.ApplyEdition looks up); OnStartup creates and shows the main window.
 */
using System.Windows;

namespace Fenrezo.VaultGuard.App;

public partial class App : Application
{
    /// <summary>
    /// Shows MainWindow. It is created here rather than through StartupUri because the windows live
    /// in src/, and a URI would have to name that folder; a constructor call is checked by the
    /// compiler. If the window cannot be built (for example when the data folder cannot be created
    /// or the configuration cannot be read), the reason is shown and the application ends, since a
    /// WinExe has no console where the exception would otherwise appear.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MainWindow window;
        try
        {
            window = new MainWindow();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fenrezo VaultGuard could not start:\n\n" + ex.Message, Ui.Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        // Closing it ends the application, since the editors are modal and it is then the last
        // window open (ShutdownMode.OnLastWindowClose, the default).
        window.Show();
    }
}
