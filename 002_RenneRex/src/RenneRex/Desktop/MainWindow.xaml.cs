/*
 * Drives the main screen. Each long action (open, optimise, generate, save settings) goes through
 * RunAsync, which runs only one at a time, disables the tools and turns failures into status text.
 * The open document is a record that is replaced by a copy made with with. Every plan change goes
 * through Change or the optimiser, and both push the previous selection onto the undo history
 * first. Refresh then sets the button states, redraws the plate, fills the start list and rebuilds
 * the comparison table. In manual mode the picked placements are kept per sheet, and the whole
 * pick list is applied again on every pick.
 */
using Licensing;
using Microsoft.Win32;
using RenneRex.AlphaCam;
using RenneRex.Core;
using RenneRex.Core.CoverEngine;
using Resources;
using System.Windows;
using System.Windows.Media;

namespace RenneRex.Desktop;

/// <summary>
/// Opens a drawing through the AlphaCAM session or the demo, shows it sheet by sheet, optimises
/// it or orders it by hand, compares the times, and generates, splits, labels and publishes the NC
/// files.
/// </summary>
public partial class MainWindow : Window
{
    readonly LicenseManager manager;
    /// <summary>
    /// Turns a text key into the display string in the user's language; PlanException codes and
    /// progress keys go through it too.
    /// </summary>
    readonly Func<string, string> text;
    readonly RenneRexSession session = new();
    /// <summary>
    /// Holds earlier selections: Change and the optimiser push onto it before replacing the
    /// selection, and Show clears it so undo never restores a plan of a different document.
    /// </summary>
    readonly SelectionHistory history = new();
    /// <summary>Placements picked in manual mode, in the order the user picked them.</summary>
    readonly List<string> picked = [];
    UserSettings settings;
    /// <summary>
    /// Stays null until a drawing or the demo is opened; most handlers return early or disable
    /// their buttons while it is null.
    /// </summary>
    SessionDocument? document;
    /// <summary>
    /// Id of the path last picked on the plate, passed to the plate scene as the highlighted path;
    /// Show clears it.
    /// </summary>
    string? selectedPath;
    /// <summary>
    /// Non-null only while a RunAsync action is running; it is the one-at-a-time guard and the
    /// token source that CancelClicked cancels.
    /// </summary>
    CancellationTokenSource? running;

    internal MainWindow(UserSettings settings, LicenseManager manager, Func<string, string> text)
    {
        this.settings = settings; this.manager = manager; this.text = text;
        InitializeComponent();
        NameColumn.Header = text("Main.Column.Name"); BeforeColumn.Header = text("Main.Column.Before");
        AfterColumn.Header = text("Main.Column.After"); GainColumn.Header = text("Main.Column.Gain");
        BeforeTravelColumn.Header = text("Main.Column.BeforeTravel"); AfterTravelColumn.Header = text("Main.Column.AfterTravel");
        PercentColumn.Header = text("Main.Column.Percent");
        Plate.PathSelected += PathPicked;
        // The ! operators hold because Change only calls this lambda after it has checked that
        // document and Sheet are not null.
        Plate.StartSelected += (_, id) => Change(() => ManualSizing.SetFirstStart(document!, Sheet!.Id, id));
        // A search still running is cancelled, and the session releases AlphaCAM on its own thread.
        Closed += (_, _) => { running?.Cancel(); session.Dispose(); };
        BrandingServices.Apply(this);
        // With no document yet, Refresh only sets the button states and returns before the plate
        // and table are built.
        Refresh();
    }

    /// <summary>
    /// Null when nothing is selected or the selected item is not a SheetRecord, which makes Change
    /// and Refresh return early.
    /// </summary>
    SheetRecord? Sheet => SheetList.SelectedItem as SheetRecord;

    /// <summary>
    /// Runs one long action at a time with the tools disabled; a PlanException is shown to the
    /// user by its code's text.
    /// </summary>
    async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A second click while an action is still running is dropped rather than queued.
        if (running is not null) return;
        running = new CancellationTokenSource();
        Tools.IsEnabled = false; BusyBar.Visibility = Visibility.Visible;
        try { await action(running.Token); }
        catch (OperationCanceledException) { StatusText.Text = text("Main.Status.Cancelled"); }
        catch (Exception exception)
        {
            // A PlanException's code is itself a text key; any other exception shows the
            // translated prefix, a colon and the raw message.
            StatusText.Text = exception is PlanException error ? text(error.Code) : text(d.ExceptionOccurredPlease) + d.ColonSpace + exception.Message;
            MessageBox.Show(this, StatusText.Text, text("Main.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Clearing the field in finally frees the guard again even when the action failed or
            // was cancelled.
            running.Dispose(); running = null;
            // The search overlay is hidden here for every action, because only OptimiseClicked
            // shows it and it must not stay up after a failure.
            Tools.IsEnabled = true; BusyBar.Visibility = SearchOverlay.Visibility = Visibility.Collapsed;
            Refresh();
        }
    }

    async void OpenClicked(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog returns before RunAsync, so the tools are never disabled.
        var dialog = new OpenFileDialog { Filter = text("Main.Filter.Drawing"), CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        await RunAsync(async token =>
        {
            // Progress is created on the UI thread, so each reported key is translated and shown
            // there.
            var progress = new Progress<string>(key => StatusText.Text = text(key));
            // Each opened drawing gets its own session folder for the working copy.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LazyStringTable.ComponentName(), "sessions", Guid.NewGuid().ToString("N"));
            // The steps must run in this order: snapshot, open in the session, prepare, order
            // tools; each step uses what the one before it returned, and the token can stop any of
            // them.
            var source = await SourceSnapshot.CreateAsync(dialog.FileName, folder, token);
            await session.OpenSourceAsync(source, token);
            var prepared = await session.PrepareAsync(source, settings, progress, token);
            Show(await session.OrderToolsAsync(prepared, settings, progress, token));
        });
    }

    /// <summary>
    /// The demo opens without the session or RunAsync, and Refresh keeps Generate disabled for it
    /// because IsDemo is set.
    /// </summary>
    void DemoClicked(object sender, RoutedEventArgs e) => Show(DemoDocument.Create());

    void Show(SessionDocument opened)
    {
        document = opened; selectedPath = null; history.Clear(); picked.Clear();
        SheetList.ItemsSource = opened.Sheets;
        // Selects the first sheet so the plate has something to show.
        SheetList.SelectedIndex = 0;
        Refresh();
    }

    /// <summary>
    /// Picks belong to one sheet, so changing sheets starts a new manual order.
    /// </summary>
    void SheetChosen(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { picked.Clear(); Refresh(); }

    void Refresh()
    {
        OptimiseButton.IsEnabled = document is not null;
        UndoButton.IsEnabled = document is not null && history.CanUndo;
        // Reset only acts on a manual order, so it is enabled only in manual mode.
        ResetButton.IsEnabled = document is not null && ManualToggle.IsChecked == true;
        GenerateButton.IsEnabled = document is { IsDemo: false };
        Plate.ManualMode = ManualToggle.IsChecked == true;
        if (document is null || Sheet is null) return;
        Plate.SetScene(document, Sheet, selectedPath);
        var first = ManualSizing.First(document, Sheet.Id);
        // Each row is labelled with the start id and its position, or its entry when there is no
        // position, rounded to whole units; for example an entry of (12.4, 87.6) reads "(12, 88)".
        // With no first item the list is empty.
        StartList.ItemsSource = first?.Starts.Select(s => new StartRow(s.Id, $"{s.Id} ({(s.Position ?? s.Entry).X:0}, {(s.Position ?? s.Entry).Y:0})")).ToArray();
        StartList.IsEnabled = Plate.ManualMode && ManualSizing.CanChangeFirstStart(document, Sheet.Id);
        Compare();
    }

    /// <summary>
    /// One row per tool and one for the total: the CAM's own time of the original paths against
    /// the estimate for the current plan, and the rapids before and after.
    /// </summary>
    void Compare()
    {
        var success = TryFindResource("SuccessBrush") as Brush;
        var original = document!.OriginalPaths ?? document.Paths;
        var rows = new List<ComparisonRow>();
        // A null tool is appended after the distinct tools and means all tools, so the total row
        // is always last and the list is never empty.
        foreach (var tool in document.Paths.Select(p => (string?)p.ToolIdentity).Distinct().Append(null))
        {
            // The before time sums the CAM's native times of the original paths; without stored
            // originals the current paths are used instead.
            var before = PlanMetrics.NativeTotal(original.Where(p => tool is null || p.ToolIdentity == tool));
            var after = TimeEstimate.After(document, settings, tool: tool);
            var beforeTravel = PlanMetrics.Travel(original, document.Original, tool: tool);
            var afterTravel = PlanMetrics.Travel(document.Paths, document.Selection, tool: tool);
            var gain = before - after;
            // The 1e-6 margin keeps rounding noise from being shown as a saving.
            var timeImproved = gain > 1e-6;
            var travelImproved = afterTravel < beforeTravel - 1e-6;
            // Travel is in mm and shown in metres. For example, 12500 mm before and 10000 mm after
            // gives "12.50 m", "10.00 m" and 100 × 2500 / 12500 = "20 %". The percentage stays
            // empty when the before travel is 0, so there is no division by zero.
            rows.Add(new ComparisonRow(tool ?? text("Main.Total"), KesimSureTahmini.Bicimlendir(before), KesimSureTahmini.Bicimlendir(after),
                KesimSureTahmini.Bicimlendir(gain), $"{beforeTravel / 1000:0.00} m", $"{afterTravel / 1000:0.00} m",
                beforeTravel > 0 ? $"{100 * (beforeTravel - afterTravel) / beforeTravel:0.#} %" : "",
                AfterBrush: timeImproved ? success : null, AfterTravelBrush: travelImproved ? success : null,
                GainBrush: timeImproved ? success : null, TimeImproved: timeImproved));
        }
        Comparison.ItemsSource = rows;
        // rows[^1] is the total row because the null tool was appended last.
        SavingText.Text = string.Format(text("Main.Saving"), rows[^1].Gain);
        SavingTimePulse.SetIsActive(SavingText, rows[^1].TimeImproved);
    }

    /// <summary>The old selection goes on the undo history before the new one replaces it.</summary>
    void Change(Func<PlanSelection> plan)
    {
        if (document is null || Sheet is null) return;
        try
        {
            // The new plan is computed before anything is pushed, so a PlanException leaves both
            // the history and the document unchanged.
            var next = plan();
            history.Push(document.Selection);
            document = document with { Selection = next };
        }
        catch (PlanException error) { StatusText.Text = text(error.Code); }
        // Refresh also runs after a failure, so the status message and the view stay in step.
        Refresh();
    }

    void PathPicked(object? sender, string id)
    {
        selectedPath = id;
        if (ManualToggle.IsChecked == true && document is not null && Sheet is not null)
        {
            // Each placement picked in manual mode joins the order after those picked before it.
            var placement = document.Paths.First(p => p.Id == id).PlacementId;
            // A placement counts once and only when it belongs to this sheet's manual paths; other
            // picks just move the highlight.
            if (!picked.Contains(placement) && ManualSizing.Paths(document, Sheet.Id).Any(p => p.PlacementId == placement))
            {
                picked.Add(placement);
                // The whole pick list is reordered each time, and each pick is its own undo step:
                // picking A then B gives Reorder(A), then Reorder(A, B).
                Change(() => ManualSizing.Reorder(document, Sheet.Id, picked));
                // Change has already refreshed, so the final Refresh is skipped.
                return;
            }
        }
        Refresh();
    }

    void StartChosen(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection, as when Refresh replaces the list's items, has no StartRow and is
        // ignored.
        if (StartList.SelectedItem is StartRow row) Change(() => ManualSizing.SetFirstStart(document!, Sheet!.Id, row.Id));
    }

    void ManualClicked(object sender, RoutedEventArgs e) { picked.Clear(); Refresh(); }

    void ResetClicked(object sender, RoutedEventArgs e) { picked.Clear(); Change(() => ManualSizing.Reset(document!, Sheet!.Id)); }

    void UndoClicked(object sender, RoutedEventArgs e)
    {
        // Undo gives null when the history is empty. After a restore the pick list no longer
        // matches the order, so it is cleared.
        if (document is not null && history.Undo() is { } plan) { document = document with { Selection = plan }; picked.Clear(); }
        Refresh();
    }

    async void OptimiseClicked(object sender, RoutedEventArgs e)
    {
        if (document is null) return;
        // The search works on this snapshot, and its result is applied to that snapshot rather
        // than to whatever the field holds later.
        var current = document;
        await RunAsync(async token =>
        {
            SearchOverlay.Visibility = Visibility.Visible;
            var progress = new Progress<SearchProgress>(p =>
                StatusText.Text = string.Format(text("Main.Status.Searching"), p.Seconds, p.Trials, p.BestMm / 1000));
            // The search runs off the UI thread, within the time set in SearchSeconds; cancelling
            // throws before the history push, so nothing changes.
            var result = await Task.Run(() => RouteSearch.Run(current, TimeSpan.FromSeconds(settings.SearchSeconds), progress, token), token);
            history.Push(current.Selection);
            document = current with { Selection = result.Plan };
            StatusText.Text = string.Format(text("Main.Status.Optimised"), result.BeforeMm / 1000, result.AfterMm / 1000);
        });
    }

    void CancelClicked(object sender, RoutedEventArgs e) => running?.Cancel();

    /// <summary>
    /// Has AlphaCAM write the NC files into a staging folder, splits them by sheet and carries the
    /// labels over when the settings say so, then publishes them with a backup.
    /// </summary>
    async void GenerateClicked(object sender, RoutedEventArgs e)
    {
        if (document?.Source is null) return;
        var current = document;
        var source = current.Source;
        await RunAsync(async token =>
        {
            var progress = new Progress<string>(key => StatusText.Text = text(key));
            // A configured post file is inspected on its own; otherwise the session's current
            // setup is inspected.
            var context = settings.PostFilePath.Length > 0
                ? await session.InspectPostAsync(settings.PostFilePath, token)
                : await session.InspectAsync(token);
            // A fresh staging folder beside the working copy keeps files from earlier runs apart.
            var staging = Path.Combine(Path.GetDirectoryName(source.WorkingPath)!, "staging-" + Guid.NewGuid().ToString("N"));
            var generated = await session.GenerateAsync(current, staging, context, progress, token, settings.NcExtension);
            var extension = TimeEstimate.Extension(settings.NcExtension);
            // Without a configured folder the NC files and backups go beside the drawing.
            var beside = Path.GetDirectoryName(source.SourcePath)!;
            // The target folder is derived from the configured NC folder, or the drawing's folder
            // when none is set, and from the drawing path.
            var output = Publication.ProjectNcDirectory(settings.NcDirectory.Length > 0 ? settings.NcDirectory : beside, source.SourcePath);
            // The first generated file is the saved drawing; the rest are the NC programs.
            var programs = generated.Files.Skip(1).ToArray();
            var files = programs.Select(f => new PublicationFile(f, Path.Combine(output, Path.GetFileName(f)))).ToList();
            if (settings.SplitEnabled)
            {
                var project = Path.GetFileNameWithoutExtension(source.SourcePath);
                // Only the first program is split, into blocks bounded by the configured start and
                // end markers, with the sheet count passed along.
                var blocks = NcBlockSplitter.Split(await File.ReadAllLinesAsync(programs[0], token), settings.SplitStart, settings.SplitEnd, current.Sheets.Count);
                var folder = Directory.CreateDirectory(Path.Combine(staging, "split")).FullName;
                // The split files replace the program list; each one is named by its 1-based block
                // number.
                files = blocks.Select((block, index) =>
                {
                    var name = NcBlockSplitter.FileName(project, index + 1, extension, settings.SplitFileSuffix);
                    File.WriteAllLines(Path.Combine(folder, name), block);
                    return new PublicationFile(Path.Combine(folder, name), Path.Combine(output, name));
                }).ToList();
            }
            if (settings.LabelTransfer is { Enabled: true } labels)
            {
                // The {plaka} placeholder becomes a wildcard, so a pattern such as
                // label_{plaka}.txt matches every sheet's file beside the drawing.
                var sources = Directory.GetFiles(beside, labels.SourceFilePattern.Replace("{plaka}", "*"));
                foreach (var replacement in await NcLabelTransfer.PrepareAsync(labels, sources, files, current.Sheets.Count, token))
                    await File.WriteAllBytesAsync(replacement.Target.StagedPath, replacement.Content, token);
            }
            // Backups go to the configured backup folder, or beside the drawing when none is set.
            var published = await Publication.CommitAsync(source, files, settings.BackupDirectory.Length > 0 ? settings.BackupDirectory : beside, token);
            document = current with { Published = true };
            StatusText.Text = string.Format(text("Main.Status.Published"), published.PublishedFiles.Count, published.BackupDirectory);
        });
    }

    async void SettingsClicked(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(settings, text, session.ReadSelectedToolsAsync) { Owner = this };
        if (window.ShowDialog() != true || window.Result is not { } result) return;
        // The new settings take effect at once, before the save and whether or not the save
        // succeeds.
        settings = result;
        await RunAsync(_ => ((RenneRexApp)Application.Current).SaveSettingsAsync(result));
    }

    void LicenceClicked(object sender, RoutedEventArgs e) => new LicenseWindow(manager, text) { Owner = this }.ShowDialog();

    void ZoomInClicked(object sender, RoutedEventArgs e) => Plate.ZoomIn();
    void ZoomOutClicked(object sender, RoutedEventArgs e) => Plate.ZoomOut();
    void FitClicked(object sender, RoutedEventArgs e) => Plate.Fit();
    /// <summary>
    /// The plate is redrawn so the rapids appear or disappear at once.
    /// </summary>
    void RapidsClicked(object sender, RoutedEventArgs e) { Plate.ShowRapids = RapidsCheck.IsChecked == true; Plate.InvalidateVisual(); }
}
