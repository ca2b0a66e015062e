/*
 * Starts the installer either as the wizard window or, when the first argument is "/uninstall", as
 * a dialog-only uninstall that ends the process afterwards. The constructor attaches handlers for
 * UI-thread, AppDomain and unobserved task exceptions before startup runs, and each handler writes
 * a crash log under the local application data folder or the temp folder. Startup and UI-thread
 * failures also show an error box with the log path and end the application with exit code 1,
 * while the other two only log.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using PelbeDex.Installer.Services;

namespace PelbeDex.Installer;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Subscribing here, ahead of OnStartup, means exceptions thrown while the window or the
    /// uninstall flow is set up already reach the handlers.
    /// </summary>
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // The switch counts only as the first argument and ignores case, so "/UNINSTALL" also
            // takes this branch, and no window is created on it.
            if (e.Args.Length > 0 && e.Args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                RunUninstall();
                Shutdown();
            }
            else
            {
                var mainWindow = new MainWindow();
                mainWindow.Show();
            }
        }
        catch (Exception ex)
        {
            HandleFatalStartupException(ex, "startup");
        }
    }

    private void RunUninstall()
    {
        var installService = new InstallationService();
        try
        {
            // Yes selects full cleanup; any other answer passes false, which is the partial
            // removal.
            var fullCleanup = System.Windows.MessageBox.Show(
                "Удалить все следы плагина из текущего профиля Windows?\n\nБудут удалены settings.json, логи, экспортированные файлы и кэш WebView2.\nВыберите \"Нет\", чтобы удалить только add-in манифесты, файлы плагина и запись деинсталлятора.",
                "Полное удаление PelbeDex",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;

            var uninstallResult = installService.Uninstall(fullCleanup);
            System.Windows.MessageBox.Show(
                uninstallResult.Summary,
                "Деинсталляция",
                System.Windows.MessageBoxButton.OK,
                uninstallResult.Succeeded ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Errors are shown here rather than rethrown, so uninstall failures never reach the
            // startup crash handler or produce a crash log.
            System.Windows.MessageBox.Show($"Во время удаления произошла ошибка:\n{ex.Message}", "Ошибка деинсталляции", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled stops WPF from ending the process on its own; the handler then
        // reports the error and shuts down with exit code 1 itself.
        e.Handled = true;
        HandleFatalStartupException(e.Exception, "dispatcher");
    }

    private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // This event cannot be cancelled and may carry an object that is not an Exception, which
        // is ignored; only a log is written.
        if (e.ExceptionObject is Exception ex)
        {
            WriteCrashLog(ex, "appdomain");
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved();
        WriteCrashLog(e.Exception, "task");
    }

    private static void HandleFatalStartupException(Exception ex, string stage)
    {
        // The returned string is either the log path or the reason logging failed, so the message
        // always has something to show.
        var crashLog = WriteCrashLog(ex, stage);
        var message = new StringBuilder()
            .AppendLine("Не удалось запустить установщик PelbeDex.")
            .AppendLine()
            .AppendLine(ex.Message)
            .AppendLine()
            .Append("Подробности записаны в: ")
            .Append(crashLog)
            .ToString();

        System.Windows.MessageBox.Show(message, "Ошибка запуска установщика",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
        System.Windows.Application.Current.Shutdown(1);
    }

    private static string WriteCrashLog(Exception ex, string stage)
    {
        try
        {
            var directory = ResolveCrashLogDirectory();
            Directory.CreateDirectory(directory);
            // The name carries the UTC time to the second, so a second crash within the same
            // second overwrites the same file.
            var path = Path.Combine(directory, $"installer-crash-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.log");
            var content = new StringBuilder()
                .AppendLine($"Fatal installer error. stage={stage}")
                .AppendLine($"TimestampUtc={DateTimeOffset.UtcNow:O}")
                .AppendLine($"ProcessPath={Environment.ProcessPath}")
                .AppendLine($"OS={Environment.OSVersion}")
                .AppendLine($".NET={Environment.Version}")
                .AppendLine()
                .AppendLine(ex.ToString())
                .ToString();
            File.WriteAllText(path, content, Encoding.UTF8);
            return path;
        }
        catch (Exception loggingEx)
        {
            // Swallowing the logging error keeps a crash handler from throwing while it handles
            // another exception.
            return $"лог не удалось записать: {loggingEx.Message}";
        }
    }

    private static string ResolveCrashLogDirectory()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The folder lookup can return an empty string; the temp folder is then used with the same
        // subpath.
        if (!string.IsNullOrWhiteSpace(local))
        {
            return Path.Combine(local, "PelbeDex", "Installer", "logs");
        }

        return Path.Combine(Path.GetTempPath(), "PelbeDex", "Installer", "logs");
    }
}
