/*
 * Starts the desktop program: it reads user settings from a JSON file under local application
 * data, merges the matching language strings and applies the theme, then shows the licence window
 * modally before any main window exists. The licence manager created there is passed to both
 * windows and disposed when the program exits. DemoDocument builds a sample session of two sheets
 * with eight rectangular paths each. LicenseWindow runs activation, refresh and deactivation one
 * at a time through a shared busy flag and a cancellation token that is cancelled when the window
 * closes.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using Licensing;
using RenneRex.Core;
using Resources;

namespace RenneRex.Desktop;

public partial class RenneRexApp : Application
{
    /// <summary>
    /// Null until OnStartup assigns it, so OnExit's null check covers an exit that comes earlier.
    /// </summary>
    LicenseManager? license;
    /// <summary>
    /// The merged strings dictionary currently in use, kept so the next language change can remove
    /// it.
    /// </summary>
    ResourceDictionary? strings;
    static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LazyStringTable.ComponentName(), "settings.json");

    /// <summary>Looks a text up in the application's strings; a key without text shows as itself.</summary>
    internal static string Text(string key) => Current?.TryFindResource(key) as string ?? key;

    /// <summary>
    /// Loads the settings, strings and theme, then shows the licence window; without a licence the
    /// program ends, with one the main window opens.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The licence dialog closes before the main window opens, so closing it must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // A missing file, or a file holding JSON null, gives default settings; malformed JSON
        // throws from JsonSerializer.
        var settings = File.Exists(SettingsFile)
            ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsFile), DocumentStore.Json) ?? new UserSettings()
            : new UserSettings();
        UseLanguage(settings.Language);
        ThemeManager.Apply(settings.Theme);
        license = LicenseManager.GetInstance();
        // ShowDialog returns a nullable bool, so closing the dialog without a result ends the
        // program just as a false result does.
        if (new LicenseWindow(license, Text, startup: true).ShowDialog() != true) { Shutdown(); return; }
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow = new MainWindow(settings, license, Text);
        MainWindow.Show();
    }

    /// <summary>Saves the settings and applies their language and theme.</summary>
    internal async Task SaveSettingsAsync(UserSettings settings)
    {
        // Saving comes first, so a failed save throws before the language and theme change.
        await DocumentStore.SaveAsync(SettingsFile, settings);
        UseLanguage(settings.Language);
        ThemeManager.Apply(settings.Theme);
    }

    /// <summary>
    /// Swaps in the strings of English, Japanese or Russian; any other setting, Auto among them,
    /// takes the system's UI language when it is one of those, else English.
    /// </summary>
    void UseLanguage(string language)
    {
        string[] offered = ["en", "ja", "ru"];
        var system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // For example, "Auto" with a Japanese system gives "ja", while "de" with a German system
        // gives "en".
        var chosen = offered.Contains(language) ? language : offered.Contains(system) ? system : "en";
        var next = new ResourceDictionary { Source = new Uri($"/RenneRex;component/src/RenneRex/Desktop/Strings/{chosen}.xaml", UriKind.Relative) };
        // Removing the old dictionary keeps one language set merged instead of piling up one per
        // change.
        if (strings is not null) Resources.MergedDictionaries.Remove(strings);
        Resources.MergedDictionaries.Add(strings = next);
    }

    protected override void OnExit(ExitEventArgs e) { license?.Dispose(); base.OnExit(e); }
}

public static class DemoDocument
{
    public static SessionDocument Create()
    {
        var paths = new List<ToolPathRecord>();
        var geometry = new List<PathGeometry>();
        var sheets = new[] { new SheetRecord(d.x9RP, d.x9Re, 2800, 2070, 0, 0), new SheetRecord(d.x9Rs, d.x9Rt, 2800, 2070, 0, 0) };
        foreach (var sheet in sheets)
        {
            // Paths are added in this order, but ids, positions and labels follow k, so the list
            // order differs from the grid order.
            foreach (var k in new[] { 0, 5, 2, 7, 1, 6, 3, 4 })
            {
                // k picks a column (k % 4) and a row (k / 4); k = 5 gives ox 750 and oy 1030, and
                // the farthest corner over all k is (2660, 1860).
                var ox = 80 + (k % 4) * 670; var oy = 80 + (k / 4) * 950; var id = sheet.Id + d.x9Ru + k;
                var pts = new[] { new PointMm(ox, oy), new PointMm(ox + 570, oy), new PointMm(ox + 570, oy + 830), new PointMm(ox, oy + 830), new PointMm(ox, oy) };
                // Take(4) drops the repeated closing point, so each rectangle offers its four
                // corners as starts and the first corner gets its own label.
                var options = pts.Take(4).Select((p, i) => new StartOption(i == 0 ? d.x9Rv : d.x9Rw + i, p, p)).ToArray();
                paths.Add(new ToolPathRecord(id, sheet.Id, id, d.x9Rx, sheet.Id, d.x9Ry, StartCapability.ClosedCandidates, d.x9Rv, options, Array.Empty<string>(), 45 + k, 0, false, string.Empty, string.Empty, true, true, null, string.Empty));
                geometry.Add(new PathGeometry(id, d.x9Rz + (k + 1), pts));
            }
        }
        // Every path id is selected, and the same selection object fills both selection arguments.
        var selection = new PlanSelection(paths.Select(p => p.Id).ToArray(), new Dictionary<string, string>());
        return new SessionDocument(1, null, sheets, paths, geometry, selection, selection, DateTime.UtcNow, true);
    }
}

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Cancelled on Closed, so a pending operation stops and the window is not refreshed after
    /// closing.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    readonly LicenseManager manager;
    readonly Func<string, string> text;
    readonly bool startup;
    bool busy;

    internal LicenseWindow(LicenseManager manager, Func<string, string> text, bool startup = false)
    {
        this.manager = manager; this.text = text; this.startup = startup;
        InitializeComponent(); Title = text(d.Licence); Subtitle.Text = text(d.Start011);
        KeyLabel.Text = text(d.AffiliateOrLicenceCode); KeyHelp.Text = text(d.PasteRenneRexWillNormaliseSpacesLowercaseAndHyphens);
        ActivateButton.Content = text(d.ActivateLease); RefreshButton.Content = text(d.RefreshNow2); DeactivateButton.Content = text(d.Deactivate); ContinueButton.Content = text(d.Continue);
        // At startup, once initialization finishes with a valid licence, the dialog closes by
        // itself.
        Loaded += async (_, _) =>
        {
            await RunAsync(async token => await manager.InitializeAsync(token), d.Dd2);
            if (startup && manager.TryRefresh()) DialogResult = true;
        };
        Closed += (_, _) => closing.Cancel();
        Refresh();
        BrandingServices.Apply(this);
    }

    void Refresh()
    {
        bool licensed = manager.TryRefresh();
        StateTitle.Text = text(licensed ? d.Start012 : d.Start013);
        CustomerText.Text = manager.Lease2?.CustomerName ?? text(d.NoLeaseInstalled);
        // With a lease but no ExpiresUtc, the not-set text is shown in place of a date.
        ExpiryText.Text = manager.Lease2 is null ? string.Empty : $"{text(d.Start014)}{d.ColonSpace}{manager.Lease2.ExpiresUtc?.LocalDateTime.ToString(d.x92A) ?? text(d.NotSet)}";
        OfflineText.Text = manager.Lease2 is null ? string.Empty : $"{text(d.GraceExpires)}{d.ColonSpace}{manager.Lease2.LeaseExpiresUtc.LocalDateTime.ToString(d.x92A)}";
        ActivateButton.IsEnabled = !busy; RefreshButton.IsEnabled = !busy && manager.IsActivated(); DeactivateButton.IsEnabled = !busy && manager.IsActivated();
        ContinueButton.IsEnabled = !busy && licensed; ActivationKey.IsEnabled = !busy; BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    async Task RunAsync(Func<CancellationToken, Task> action, string progress)
    {
        // A click while an operation runs is ignored; Refresh then disables the buttons before the
        // await.
        if (busy) return; busy = true; Refresh(); MessageText.Text = text(progress);
        // The last error is passed through text, so a known key is translated and any other string
        // shows as it is.
        try { await action(closing.Token); MessageText.Text = text(manager.TryRefresh() ? d.Start015 : manager.GetLastError()); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { MessageText.Text = text(exception is PlanException p ? p.Code : exception is TimeoutException ? d.Start016 : d.ExceptionOccurredPlease); }
        finally { busy = false; if (!closing.IsCancellationRequested) Refresh(); }
    }

    async void ActivateClicked(object sender, RoutedEventArgs e)
    {
        // The key is read before the await; the box is cleared afterwards whatever the outcome.
        string key = ActivationKey.Password;
        await RunAsync(async token => await manager.CheckAsync(key, token), d.Dd3);
        ActivationKey.Clear();
        if (startup && manager.TryRefresh()) DialogResult = true;
    }
    async void RefreshClicked(object sender, RoutedEventArgs e) => await RunAsync(async token => await manager.RefreshLeaseAsync(token), d.Start017);
    async void DeactivateClicked(object sender, RoutedEventArgs e)
    {
        // Anything but OK in the confirmation leaves the lease untouched.
        if (MessageBox.Show(this, text(d.DeactivateThisRenneRexInstallFromThisComputer), text(d.Licence), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await RunAsync(async token => await manager.ReleaseLeaseAsync(token), d.Start017);
    }
    /// <summary>
    /// The licence is checked again here, so the button cannot close the dialog after the licence
    /// has lapsed.
    /// </summary>
    void ContinueClicked(object sender, RoutedEventArgs e) { if (manager.TryRefresh()) DialogResult = true; }
}

public sealed record StartRow(string Id, string Label);
