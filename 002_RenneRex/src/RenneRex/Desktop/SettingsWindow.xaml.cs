/*
 * Edits a copy of a UserSettings record in a WPF dialog. The constructor fills the controls, two
 * editable rule lists and the translated window resources from the given settings. Tool imports go
 * through the optional readTools delegate and are merged into one of the two lists, while the
 * importing flag locks editing and saving. SaveSettings checks the fields in a fixed order and
 * stops at the first failure with a translated message. Only when every check passes does it build
 * Result from the original record and set DialogResult.
 */
using Microsoft.Win32;
using RenneRex.Core;
using System.Windows;
using System.Windows.Controls;

namespace RenneRex.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Kept so that every property the dialog does not edit carries over unchanged into Result
    /// through the with-expression in SaveSettings.
    /// </summary>
    private readonly UserSettings original;
    private readonly Func<string, string> translate;
    /// <summary>
    /// When null, both import buttons are disabled and the import methods return at once.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<ToolRule>>>? readTools;
    /// <summary>
    /// Cancelled when the window closes; its token is passed to readTools and checked after the
    /// read, so a late import result is dropped.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<EditableRule> rules = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<EditableRule> sizingRules = [];
    /// <summary>
    /// True while an import runs; move, remove, save and further imports return early while it is
    /// set.
    /// </summary>
    private bool importing;
    /// <summary>
    /// Starts as the settings passed in and is replaced only by a save that passes every check.
    /// </summary>
    public UserSettings? Result { get; private set; }

    /// <summary>
    /// Feeds a blank settings record and RenneRexApp.Text into the main constructor, which already
    /// calls BrandingServices.Apply, so Apply runs a second time here.
    /// </summary>
    public SettingsWindow() : this(
        new UserSettings(string.Empty, false, null, 30, string.Empty, string.Empty, string.Empty, string.Empty, false,
            string.Empty, string.Empty, 30000d, 8d, string.Empty, string.Empty, null, string.Empty, null),
        RenneRexApp.Text) =>
        BrandingServices.Apply(this);

    public SettingsWindow(UserSettings settings, Func<string, string> text,
        Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<ToolRule>>>? import = null)
    {
        original = settings;
        Result = settings;
        translate = text;
        readTools = import;
        InitializeComponent();
        Title = text("Settings.Title.Text");
        // Unknown or empty language codes select index 0; saving reads the Tag of the selected
        // item, not this index.
        LanguagePicker.SelectedIndex = settings.Language switch { "en" => 1, "ja" => 2, "ru" => 3, _ => 0 };
        // Each translated string is stored as a window resource under its own key. Keys listed
        // more than once are simply written again with the same value.
        foreach (var key in new[]
                 {
                     "Settings.Tab.General", "Settings.Tab.Rules", "Settings.Tab.Sizing", "Settings.Label.Language",
                     "Settings.Label.PostFile", "Settings.Browse.Text", "Settings.Label.NcFolder", "Settings.Browse.Text",
                     "Settings.Label.BackupFolder", "Settings.Browse.Text", "Settings.Label.Extension", "ToolRule.Column.Name",
                     "ToolRule.Column.Number", "ToolRule.Column.Offset", "ToolRule.Column.Rank",
                     "InternalSetting.Tool.SourcePath", "InternalSetting.Browse.Text", "ToolRule.Column.File",
                     "Settings.Split.Enable.Text", "Settings.Split.Start", "Settings.Split.End"
                 })
            Resources[key] = text(key);
        ToolNameColumn.Header = text("ToolRule.Column.Name");
        ToolNumberColumn.Header = text("ToolRule.Column.Number");
        ToolOffsetColumn.Header = text("ToolRule.Column.Offset");
        ToolRankColumn.Header = text("ToolRule.Column.Rank");
        foreach (var key in new[] { "InternalSetting.Tab.SizingTools", "Sizing.Mode.Automatic.Text", "InternalSetting.Tool.Manual.Text" })
            Resources[key] = text(key);
        ToolFileColumn.Header = text("ToolRule.Column.File");
        PostPath.Text = settings.PostFilePath;
        // Rules are sorted by stored Rank and then renumbered from 1 in that order, so gaps
        // vanish: stored ranks 5, 2, 9 become 1, 2, 3 for the rules ranked 2, 5, 9. OrderBy is
        // stable, so rules with equal ranks keep their stored order.
        foreach (var rule in (settings.ToolOrder ?? []).OrderBy(rule => rule.Rank))
            rules.Add(new EditableRule
            {
                Name = rule.Name, Number = rule.Number, Offset = rule.Offset,
                SourcePath = rule.SourcePath, Rank = rules.Count + 1
            });
        RulesGrid.ItemsSource = rules;
        ImportButton.IsEnabled = import is not null;
        Resources["InternalSetting.Button.FetchShared"] = text("InternalSetting.Button.FetchShared");
        Resources["InternalSetting.Tool.RubblanCode"] = text("InternalSetting.Tool.RubblanCode");
        SizingNameColumn.Header = text("ToolRule.Column.Name");
        SizingNumberColumn.Header = text("ToolRule.Column.Number");
        SizingOffsetColumn.Header = text("ToolRule.Column.Offset");
        SizingFileColumn.Header = text("ToolRule.Column.File");
        // Sizing tools keep their stored order without sorting and are numbered 1..n as they are
        // added.
        foreach (var rule in settings.SizingTools ?? [])
            sizingRules.Add(new EditableRule
            {
                Name = rule.Name,
                Number = rule.Number,
                Offset = rule.Offset,
                SourcePath = rule.SourcePath,
                Rank = sizingRules.Count + 1
            });
        SizingRulesGrid.ItemsSource = sizingRules;
        SizingImportButton.IsEnabled = import is not null;
        ToolEnabled.IsChecked = settings.ToolOrderingEnabled;
        NcFolder.Text = settings.NcDirectory;
        BackupFolder.Text = settings.BackupDirectory;
        SplitEnabled.IsChecked = settings.SplitEnabled;
        StartMarker.Text = settings.SplitStart;
        EndMarker.Text = settings.SplitEnd;
        NcExtension.Text = settings.NcExtension;
        SplitFileSuffix.Text = settings.SplitFileSuffix;
        foreach (var key in new[]
                 {
                     "Settings.Split.Suffix", "Settings.Label.Enable.Text", "Settings.Label.SourceStart",
                     "Settings.Label.SourceEnd", "Settings.Label.Pattern", "Settings.Label.TargetStart",
                     "Settings.Label.TargetEnd", "Settings.Label.Pattern"
                 })
            Resources[key] = text(key);
        // With no label settings stored, the fields show a disabled default whose start markers
        // are "A".
        var labels = settings.LabelTransfer ?? new NcLabelSettings(false, "A", "", "A", "", "", "");
        LabelEnabled.IsChecked = labels.Enabled;
        LabelSourceStart.Text = labels.SourceStart;
        LabelSourceEnd.Text = labels.SourceEnd;
        LabelTargetStart.Text = labels.TargetStart;
        LabelTargetEnd.Text = labels.TargetEnd;
        LabelSourcePattern.Text = labels.SourceFilePattern;
        LabelTargetPattern.Text = labels.TargetFilePattern;
        Closed += (_, _) => closing.Cancel();
        BrandingServices.Apply(this);
    }

    private async void ImportTools(object sender, RoutedEventArgs e) => await PickToolsAsync(false);
    private async void ImportSizingTools(object sender, RoutedEventArgs e) => await PickToolsAsync(true);

    private async Task PickToolsAsync(bool sizing)
    {
        if (readTools is null || importing) return;
        var dialog = new OpenFileDialog
        {
            Filter = translate("OpenFileDialog.Filter.MachiningTool"), Multiselect = true, CheckFileExists = true
        };
        // The file dialog opens in the folder of the first rule in the chosen list whose source
        // file still exists on disk.
        var first = (sizing ? sizingRules : rules).FirstOrDefault(rule => File.Exists(rule.SourcePath));
        if (first is not null) dialog.InitialDirectory = Path.GetDirectoryName(first.SourcePath);
        if (dialog.ShowDialog(this) == true) await ImportToolFilesAsync(dialog.FileNames, sizing);
    }

    /// <summary>
    /// Merges the tools read from the given files into the main list, or into the sizing list when
    /// sizing is true. It reports the outcome in ValidationText and keeps the controls locked until
    /// the read ends.
    /// </summary>
    private async Task ImportToolFilesAsync(IReadOnlyList<string> files, bool sizing = false)
    {
        if (readTools is null || importing) return;
        importing = true;
        // Both tool panels and Save are locked so neither list can change while the read is
        // awaited.
        ToolControls.IsEnabled = false;
        SizingToolControls.IsEnabled = false;
        SaveButton.IsEnabled = false;
        ValidationText.SetResourceReference(TextBlock.ForegroundProperty, "DesktopBrush");
        ValidationText.Text = translate("InternalSetting.Validation.ReadingTool");
        try
        {
            var imported = await readTools(files, closing.Token);
            // If the window closed during the read, this throws into the empty catch below, so
            // nothing is merged or shown.
            closing.Token.ThrowIfCancellationRequested();
            if (imported.Count == 0)
            {
                ValidationText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                ValidationText.Text = translate("InternalSetting.Validation.ToolMissing");
                return;
            }
            var target = sizing ? sizingRules : rules;
            foreach (var rule in imported)
            {
                // && binds tighter than ||, so a rule matches on equal name, number and offset, or
                // on the same source path compared case-insensitively when the imported path is
                // non-empty. For example, an existing T1/1/1 from a.tool and an imported T1/1/2
                // from A.TOOL match by path, so the offset becomes 2 and the rank stays. Rules
                // added earlier in the same batch are searched too, so repeats within one import
                // collapse into one entry.
                var existing = target.FirstOrDefault(current =>
                    current.Name == rule.Name && current.Number == rule.Number && current.Offset == rule.Offset ||
                    rule.SourcePath.Length > 0 && current.SourcePath.Equals(rule.SourcePath, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                    target.Add(new EditableRule
                    {
                        Name = rule.Name, Number = rule.Number, Offset = rule.Offset, SourcePath = rule.SourcePath,
                        Rank = target.Count + 1
                    });
                else
                {
                    existing.Name = rule.Name;
                    existing.Number = rule.Number;
                    existing.Offset = rule.Offset;
                    existing.SourcePath = rule.SourcePath;
                }
            }
            (sizing ? SizingRulesGrid : RulesGrid).Items.Refresh();
            ValidationText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            // The count is the size of the whole list, not the number read: 3 existing rules plus
            // 2 new ones reports 5.
            ValidationText.Text = string.Format(translate(sizing ? "InternalSetting.Validation.SizingToolsImported" : "InternalSetting.Validation.ToolsImported"), target.Count);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ValidationText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            // A PlanException supplies its own Code as the translation key; any other failure gets
            // a generic read-failed message.
            ValidationText.Text = translate(exception is PlanException error ? error.Code : "InternalSetting.Validation.ToolReadFailed");
        }
        finally
        {
            importing = false;
            // Runs after success, empty result, cancellation and failure alike.
            ToolControls.IsEnabled = SizingToolControls.IsEnabled = SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shifts the selected main-list rule by delta places and renumbers every rank. For example,
    /// moving the third of four rules up takes index 2 to index 1, and the ranks are reset to 1..4.
    /// A move past either end does nothing.
    /// </summary>
    private void Move(int delta)
    {
        if (importing || RulesGrid.SelectedItem is not EditableRule selected) return;
        var source = rules.IndexOf(selected);
        var target = source + delta;
        if (target < 0 || target >= rules.Count) return;
        rules.Move(source, target);
        for (var index = 0; index < rules.Count; index++) rules[index].Rank = index + 1;
        RulesGrid.Items.Refresh();
        // The moved rule is selected again and scrolled into view so the user can keep moving it.
        RulesGrid.SelectedItem = selected;
        RulesGrid.ScrollIntoView(selected);
    }

    private void MoveToolUp(object sender, RoutedEventArgs e) => Move(-1);
    private void MoveToolDown(object sender, RoutedEventArgs e) => Move(1);

    private void RemoveTool(object sender, RoutedEventArgs e)
    {
        if (importing || RulesGrid.SelectedItem is not EditableRule selected) return;
        rules.Remove(selected);
        for (var index = 0; index < rules.Count; index++) rules[index].Rank = index + 1;
        RulesGrid.Items.Refresh();
    }

    /// <summary>
    /// Unlike RemoveTool, this does not renumber ranks. Saving uses list position, not Rank, so the
    /// stored order is unaffected.
    /// </summary>
    private void RemoveSizingTool(object sender, RoutedEventArgs e)
    {
        if (importing || SizingRulesGrid.SelectedItem is not EditableRule selected) return;
        sizingRules.Remove(selected);
        // Clears any earlier import or validation message.
        ValidationText.Text = "";
    }

    private void ChoosePost(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = translate("OpenFileDialog.Filter.PostTool"), CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) PostPath.Text = dialog.FileName;
    }
    private void ChooseNc(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true) NcFolder.Text = dialog.FolderName;
    }
    private void ChooseBackup(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true) BackupFolder.Text = dialog.FolderName;
    }

    /// <summary>
    /// Checks run in this order: post file, tool list, extension, split markers, split file name,
    /// folders, label transfer. The first failure shows its message in the accent colour and leaves
    /// Result unchanged.
    /// </summary>
    private void SaveSettings(object sender, RoutedEventArgs e)
    {
        if (importing) return;
        ValidationText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        // An empty post path is allowed; a non-empty one must name an existing file.
        if (PostPath.Text.Length > 0 && !File.Exists(PostPath.Text))
        {
            ValidationText.Text = translate("InternalSetting.Validation.PostMissing");
            return;
        }
        if (ToolEnabled.IsChecked == true && rules.Count == 0)
        {
            ValidationText.Text = translate("InternalSetting.Validation.ToolRequired");
            return;
        }
        string extension;
        // The normalized value returned here, not the raw text, is what gets saved.
        try { extension = TimeEstimate.Extension(NcExtension.Text); }
        catch (PlanException) { ValidationText.Text = translate("InternalSetting.Validation.ExtensionInvalid"); return; }
        // Splitting needs at least one marker; it fails only when both are blank.
        if (SplitEnabled.IsChecked == true && string.IsNullOrWhiteSpace(StartMarker.Text) &&
            string.IsNullOrWhiteSpace(EndMarker.Text))
        {
            ValidationText.Text = translate("InternalSetting.Validation.SplitMarkerRequired");
            return;
        }
        // Builds a trial file name from sample arguments only to let the suffix and extension
        // raise a PlanException. The name itself is discarded.
        if (SplitEnabled.IsChecked == true)
            try { NcBlockSplitter.FileName("O0000", 1, extension, SplitFileSuffix.Text); }
            catch (PlanException error) { ValidationText.Text = translate(error.Code); return; }
        try
        {
            // GetFullPath is used only as a path syntax check; the folders are stored as typed,
            // whereas the post file path is stored in full form.
            if (NcFolder.Text.Length > 0) Path.GetFullPath(NcFolder.Text);
            if (BackupFolder.Text.Length > 0) Path.GetFullPath(BackupFolder.Text);
        }
        catch (ArgumentException) { ValidationText.Text = translate("InternalSetting.Validation.FolderInvalid"); return; }
        var labels = new NcLabelSettings(LabelEnabled.IsChecked == true, LabelSourceStart.Text, LabelSourceEnd.Text,
            LabelTargetStart.Text, LabelTargetEnd.Text, LabelSourcePattern.Text, LabelTargetPattern.Text);
        if (labels.Enabled) try { NcLabelTransfer.Validate(labels); }
        catch (PlanException error) { ValidationText.Text = translate(error.Code); return; }
        // Both rule lists are saved with zero-based ranks taken from list position, while the
        // editor shows ranks from 1. Loading sorts by rank and renumbers, so the order survives a
        // round trip. SplitSheetPattern is always reset to empty here.
        Result = original with
        {
            SizingTools = sizingRules.Select((rule, index) =>
                new ToolRule(rule.Name, rule.Number, rule.Offset, index, rule.SourcePath)).ToArray(),
            LabelTransfer = labels,  Language = (LanguagePicker.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
            ToolOrderingEnabled = ToolEnabled.IsChecked == true,
            ToolOrder = rules.Select((rule, index) =>
                new ToolRule(rule.Name, rule.Number, rule.Offset, index, rule.SourcePath)).ToArray(),
            PostFilePath = PostPath.Text.Length > 0 ? Path.GetFullPath(PostPath.Text) : "",
            NcDirectory = NcFolder.Text,
            BackupDirectory = BackupFolder.Text,
            SplitEnabled = SplitEnabled.IsChecked == true,
            SplitStart = StartMarker.Text,
            SplitEnd = EndMarker.Text,
            SplitSheetPattern = "",
            SplitFileSuffix = SplitFileSuffix.Text,
            NcExtension = extension
        };
        // Setting DialogResult closes a window shown with ShowDialog and returns true to the
        // caller, which can then read Result.
        DialogResult = true;
    }
}
