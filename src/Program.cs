/*
 * Waits for the process whose PID is the first argument to exit, then copies every file under the
 * update folder (third argument) into the launcher folder (second argument), overwriting existing
 * files. It then deletes the update folder's parent directory and starts the launcher executable
 * from the launcher folder. Any failure from enumeration onward is printed rather than rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("=== Launcher Updater ===");

        if (args.Length != 3)
        {
            Console.WriteLine("Invalid args.");
            // The key wait keeps the message visible before the console closes.
            Console.ReadKey();
            return;
        }

        Console.WriteLine("PID      : " + args[0]);
        Console.WriteLine("Launcher : " + args[1]);
        Console.WriteLine("Update   : " + args[2]);

        // A non-numeric PID skips the wait and goes straight to copying.
        if (int.TryParse(args[0], out int pid))
        {
            try
            {
                Console.WriteLine();
                Console.WriteLine("Waiting launcher...");

                Process.GetProcessById(pid).WaitForExit();

                Console.WriteLine("Launcher closed.");
            }
            catch
            {
                // GetProcessById throws when no process has that id, so that case is reported as
                // already closed; any other failure here is swallowed the same way.
                Console.WriteLine("Launcher already closed.");
            }
        }

        string launcherDir = args[1]
            .TrimEnd(Path.DirectorySeparatorChar,
                     Path.AltDirectorySeparatorChar);

        string updateDir = args[2]
            .TrimEnd(Path.DirectorySeparatorChar,
                     Path.AltDirectorySeparatorChar);

        Console.WriteLine();
        Console.WriteLine("Launcher Folder: " + launcherDir);
        Console.WriteLine("Update Folder  : " + updateDir);

        try
        {
            Console.WriteLine();
            Console.WriteLine("Enumerating update files...");

            var files = Directory.GetFiles(
                updateDir,
                "*",
                SearchOption.AllDirectories);

            Console.WriteLine($"Found {files.Length} files.");
            Console.WriteLine();

            foreach (var file in files)
            {
                // The relative path keeps subfolder structure, e.g. "upd\data\a.json" lands at
                // "launcher\data\a.json".
                string relative = Path.GetRelativePath(updateDir, file);
                string dest = Path.Combine(launcherDir, relative);

                Console.WriteLine("COPY " + relative);

                // Missing subfolders must exist before File.Copy can write into them.
                Directory.CreateDirectory(
                    Path.GetDirectoryName(dest)!);

                File.Copy(file, dest, true);
            }

            Console.WriteLine();
            Console.WriteLine("COPY FINISHED!");
            Console.WriteLine();

            string downloads =
                Path.GetDirectoryName(updateDir)!;

            Console.WriteLine("Cleaning Downloads...");

            if (Directory.Exists(downloads))
            {
                // This recursively removes the whole parent, including the update folder and
                // anything beside it.
                Directory.Delete(downloads, true);

                if (Directory.Exists(downloads))
                {
                    throw new Exception(
                        "Failed to delete Downloads folder.");
                }
            }

            Console.WriteLine("Starting launcher...");

            string exe = Path.Combine(
                launcherDir,
                "iracing-dashboard-launcher.exe");

            // Main returns right after starting the launcher, without waiting for it.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = launcherDir,
                UseShellExecute = true
            });

            Console.WriteLine();
            Console.WriteLine("UPDATE FINISHED!");
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("===== ERROR =====");
            Console.WriteLine(ex);
        }
    }
}
