using System.Runtime.Versioning;
using CyreVia.Backup;
using CyreVia.Backup.Core;

[SupportedOSPlatform("windows")]
internal static class Program
{
    /// <summary>
    /// "--startup" marks a launch with Windows (the Run value that StartupManager writes): the
    /// engine applies the startup schedule and the window starts hidden in the tray.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var launchedWithWindows = args.Contains(StartupManager.StartupArgument);
        // Disposed in reverse order when the form closes, so the engine stops before the
        // diagnostics and the API client it reports through.
        using var store = new ConfigStore();
        using var api = new CyreViaApi();
        using var diagnostics = new AppDiagnostics(store, api);
        using var engine = new BackupEngine(store, api, diagnostics, launchedWithWindows);
        using var form = new MainForm(store, api, engine, diagnostics, launchedWithWindows);
        System.Windows.Forms.Application.Run(form);
    }
}
