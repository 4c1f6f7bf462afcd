/*
 * Starts the CAM program when no process named "Acam" is running by opening one of its shortcuts.
 * It searches four desktop and Start-menu folders, per-user and common, for .lnk files whose names
 * match the pattern. It reads each shortcut's target through the WScript.Shell COM object and
 * opens the first one that points at an existing Acam.exe. Any failure to find or start the
 * program ends in PlanException "CamLaunchUnavailable", which carries the underlying message when
 * an OS or COM error caused it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using RenneRex.Core;
using static System.Environment;

namespace RenneRex.AlphaCam;

internal static class AlphaCamLauncher
{
    public static void StartIfStopped()
    {
        // The finally disposes every process handle even when the early return is taken.
        var processes = Process.GetProcessesByName("Acam");
        try { if (processes.Length > 0) { return; } }
        finally { foreach (Process process in processes) { process.Dispose(); } }
        SpecialFolder[] folders = [SpecialFolder.DesktopDirectory, SpecialFolder.CommonDesktopDirectory, SpecialFolder.Programs, SpecialFolder.CommonPrograms];
        var shortcuts = new List<string>();
        foreach (SpecialFolder folder in folders)
        {
            string root = Environment.GetFolderPath(folder);
            // A special folder may not exist on this machine, so it is skipped rather than
            // enumerated.
            if (!Directory.Exists(root)) { continue; }
            try
            {
                // IgnoreInaccessible skips unreadable subfolders, and the catch below drops the
                // rest of a failing folder, so the search carries on with the next root. The name
                // must match in full: optional whitespace and at most four digits after the
                // prefix, so "… 2024 (2).lnk" is not taken.
                shortcuts.AddRange(Directory.EnumerateFiles(root, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Where(path => Regex.IsMatch(Path.GetFileName(path), @"^ALPHACAM\s*\d{0,4}\.lnk$", RegexOptions.IgnoreCase)));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        object? shell = null;
        try
        {
            Type type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlanException("CamLaunchUnavailable");
            shell = Activator.CreateInstance(type);
            // Duplicates across folders are removed case-insensitively, and the descending order of
            // the number in the name tries the highest number first; a name without one comes last.
            foreach (string shortcut in shortcuts.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(path => int.TryParse(Regex.Match(Path.GetFileName(path), @"\d+").Value, out int number) ? number : -1))
            {
                object? link = null;
                try
                {
                    // CreateShortcut on an existing .lnk path loads its stored properties; nothing
                    // is saved back.
                    link = ((dynamic)shell!).CreateShortcut(shortcut);
                    // A null TargetPath becomes empty and then fails the file-name check below.
                    string target = System.Convert.ToString(((dynamic)link!).TargetPath) ?? "";
                    // Skips shortcuts to other programs and stale ones whose target file is gone.
                    if (!Path.GetFileName(target).Equals("Acam.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                    { continue; }
                    using Process started = Process.Start(new ProcessStartInfo(shortcut) { UseShellExecute = true })!;
                    return;
                }
                finally
                { if (link is not null && System.Runtime.InteropServices.Marshal.IsComObject(link)) { System.Runtime.InteropServices.Marshal.ReleaseComObject(link); } }
            }
            // Reached when no shortcut qualified, including when the search found none.
            throw new PlanException("CamLaunchUnavailable");
        }
        catch (Exception error) when (error is Win32Exception or System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException)
        { throw new PlanException("CamLaunchUnavailable", error.Message); }
        finally { if (shell is not null && System.Runtime.InteropServices.Marshal.IsComObject(shell)) { System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); } }
    }
}
