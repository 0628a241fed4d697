using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using FreeVideoConverter.Diagnostics;
using FreeVideoConverter.Services;

namespace FreeVideoConverter;

/// <summary>
/// Starts the program: a command-line conversion when the first argument asks for one, otherwise
/// the main window with the file arguments in its queue.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set by --diagnostic for support and automated runs: no network checks, no prompts and no
    /// recovery writes.
    /// </summary>
    public static bool IsDiagnosticMode { get; private set; }

    /// <summary>
    /// An exception nothing handles, the window's included, ends in AppDomain.UnhandledException
    /// and is logged there.
    /// </summary>
    private async void App_Startup(object sender, StartupEventArgs e)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrashLog(args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => WriteCrashLog(args.Exception);
        if (e.Args.FirstOrDefault() == CliConversionRunner.ConvertSwitch)
        {
            // A windows-subsystem program has no console of its own; the one it was started from
            // receives the result lines.
            AttachConsole(-1);
            int exitCode = await CliConversionRunner.RunAsync(e.Args[1..], Console.Out);
            Environment.ExitCode = exitCode;
            Shutdown(exitCode);
            return;
        }
        IsDiagnosticMode = e.Args.Contains(CliConversionRunner.DiagnosticSwitch);
        ThemeService.Current.Apply(new AppSettingsService().Load().ThemeMode);
        var window = new FreeVideoConverter.MainWindow();
        window.InstallKeyboardAccessibility();
        window.Show();
        window.LoadInitialPaths(e.Args.Where(argument => argument != CliConversionRunner.DiagnosticSwitch));
    }

    /// <summary>
    /// Written where the diagnostics export collects logs; a failure to write is ignored so the
    /// original error is what the user sees.
    /// </summary>
    private static void WriteCrashLog(object exception)
    {
        try
        {
            var folder = AppDataPaths.UnderProduct("Logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, $"crash-{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:O}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
