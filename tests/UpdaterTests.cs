/*
 * Tests the built LauncherUpdater executable by running it as a child process with a process id, a
 * launcher folder and an update folder, then checking its printed text, exit code and the files
 * left behind. Run starts the process and collects its output, and Folders gives each test a new
 * temporary tree, so tests share no files. The cases cover a wrong argument count, waiting for a
 * process, copying, deleting the downloads folder, starting the launcher and reporting errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class UpdaterTests
{
    const string Launcher = "iracing-dashboard-launcher.exe";

    // Runs the built updater as the launcher does, with standard input redirected.
    static (string Output, int ExitCode) Run(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LauncherUpdater"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);

        using var p = Process.Start(info)!;
        // Output is read to the end before waiting, so the child cannot block on a full output
        // pipe while the test waits on it.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (output, p.ExitCode);
    }

    // Makes a launcher folder and an update folder inside a downloads folder.
    static (string launcher, string update) Folders()
    {
        // The update folder's parent is the downloads folder that the updater is expected to
        // delete.
        string root = Directory.CreateTempSubdirectory().FullName;
        return (Directory.CreateDirectory(Path.Combine(root, "launcher")).FullName,
                Directory.CreateDirectory(Path.Combine(root, "downloads", "update")).FullName);
    }

    [Fact]
    public void WrongArgumentCountCopiesNothing()
    {
        var (launcher, update) = Folders();
        File.WriteAllText(Path.Combine(update, "a.txt"), "new");

        // Only two arguments are passed here, so the updater must print the error and copy nothing
        // into the launcher folder.
        Assert.Contains("Invalid args.", Run(launcher, update).Output);
        Assert.Empty(Directory.GetFileSystemEntries(launcher));
    }

    [Fact]
    public void WaitsForTheLauncherToExit()
    {
        var (launcher, update) = Folders();
        using var sleep = Process.Start("sleep", "2");

        // If sleep has exited once Run returns, the updater waited for that process id rather than
        // returning at once.
        string output = Run(sleep.Id.ToString(), launcher, update).Output;

        Assert.True(sleep.HasExited);
        Assert.Contains("Waiting launcher...", output);
        Assert.Contains("Launcher closed.", output);
        // int.MaxValue is a process id expected to match no running process, while "none" skips
        // the wait entirely.
        Assert.Contains("Launcher already closed.", Run(int.MaxValue.ToString(), launcher, update).Output);
        Assert.DoesNotContain("Waiting launcher...", Run("none", launcher, update).Output);
    }

    [Fact]
    public void CopiesTheUpdateKeepingSubfoldersAndOtherFiles()
    {
        var (launcher, update) = Folders();
        Directory.CreateDirectory(Path.Combine(update, "data"));
        File.WriteAllText(Path.Combine(update, "data", "a.json"), "new");
        File.WriteAllText(Path.Combine(update, "b.txt"), "new");
        File.WriteAllText(Path.Combine(launcher, "b.txt"), "old");
        File.WriteAllText(Path.Combine(launcher, "keep.txt"), "mine");

        Run("none", launcher, update);

        Assert.Equal("new", File.ReadAllText(Path.Combine(launcher, "data", "a.json")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(launcher, "b.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(launcher, "keep.txt")));
    }

    [Fact]
    public void DeletesTheDownloadsFolderEvenWithTrailingSeparators()
    {
        var (launcher, update) = Folders();
        string downloads = Path.GetDirectoryName(update)!;
        File.WriteAllText(Path.Combine(downloads, "other.zip"), "");

        // With trailing separators, the updater must still find the downloads folder as the update
        // folder's parent.
        Run("none", launcher + "/", update + "/");

        Assert.False(Directory.Exists(downloads));
    }

    [Fact]
    public void StartsTheLauncherFromItsFolder()
    {
        var (launcher, update) = Folders();
        // The launcher executable reaches the launcher folder only through the copy, and it
        // records its working directory in launcher-ran.txt.
        File.Copy(Path.Combine(AppContext.BaseDirectory, Launcher), Path.Combine(update, Launcher));

        string output = Run("none", launcher, update).Output;

        Assert.Contains("UPDATE FINISHED!", output);
        Assert.Equal("Launcher stand-in ran in " + launcher,
                     File.ReadAllText(Path.Combine(launcher, "launcher-ran.txt")).Trim());
    }

    [Fact]
    public void ReportsAMissingUpdateFolderOrLauncher()
    {
        var (launcher, update) = Folders();
        // No launcher executable is present, so starting it fails, yet the updater still exits
        // with 0.
        var noLauncher = Run("none", launcher, update);
        // That run deleted the downloads folder, so this one finds no update folder.
        var noUpdate = Run("none", launcher, update);

        Assert.Contains("===== ERROR =====", noLauncher.Output);
        Assert.DoesNotContain("UPDATE FINISHED!", noLauncher.Output);
        Assert.Equal(0, noLauncher.ExitCode);
        Assert.Contains("DirectoryNotFoundException", noUpdate.Output);
        Assert.Equal(0, noUpdate.ExitCode);
    }
}
