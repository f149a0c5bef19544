/*
 * Runs the built UninstallOldXT.exe under mono against a fresh temporary directory per test and
 * checks both what it prints and what it appends to its log. Run points ProgramFiles,
 * MONO_REGISTRY_PATH and PATH at that directory and the stubs folder, so the program reads the
 * test's registry and finds stubs programs first. Each test prepares a registry (copied, edited or
 * absent), calls Run, then compares output and log text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class UninstallOldXTTests
{
    private const string Code = "{E77CD9E0-58E4-4149-91DB-72BF1DAF77B9}";
    /// <summary>
    /// Computed once for the class by walking up from the build output folder.
    /// </summary>
    private static readonly string Root = FindRoot();
    private readonly string temp = Directory.CreateTempSubdirectory().FullName;

    private static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
        {
            // TrimEnd is needed because BaseDirectory ends in a slash: GetDirectoryName("/a/b/")
            // gives "/a/b", so without it the first step would not move up.
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return dir;
    }

    private string LogFolder => Path.Combine(temp, "ProgramFiles/ObsaRo/DrasazoXT/NewXMLFiles");

    private string LogPath => Path.Combine(LogFolder, "TalmeRia.log");

    // A copy of the stand-in registry that a test may change.
    private string CopyRegistry()
    {
        // Waiting for cp ensures the whole tree is copied before Run starts the program.
        Process.Start("cp", new[] { "-a", Path.Combine(Root, "stubs/registry"), temp }).WaitForExit();
        return Path.Combine(temp, "registry");
    }

    // Starts the program under mono as the README's start command does and returns what it printed.
    private string Run(string registry)
    {
        // Also needed by tests that never create the folder, since File.Copy fails when the
        // destination directory is missing.
        Directory.CreateDirectory(LogFolder);
        const string repair = "ProgramFiles/ObsaRo/DrasazoXT/NewXMLFiles/NikonTiSDK.msi";
        File.Copy(Path.Combine(Root, "stubs", repair), Path.Combine(temp, repair));
        // For a base directory like .../Release/<framework>/ this yields "Release", so the exe is
        // taken from the matching build.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var info = new ProcessStartInfo("mono", Path.Combine(Root, "src/bin", configuration, "net48/UninstallOldXT.exe"))
        {
            RedirectStandardOutput = true,
        };
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["ProgramFiles"] = Path.Combine(temp, "ProgramFiles");
        info.Environment["MONO_REGISTRY_PATH"] = registry;
        // Prepending stubs makes its programs win over same-named ones.
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using Process process = Process.Start(info);
        // Output is read to the end before waiting, so a full pipe cannot block the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void UninstallsOnlyTheOldDrasazoXTOfIxleRixAndLogsEachStep()
    {
        Directory.CreateDirectory(LogFolder);
        File.WriteAllText(LogPath, "earlier line\n");

        string output = Run(CopyRegistry());

        Assert.Equal("MsiExec.exe /q /x" + Code + "\nNikonTiSDK.msi /q\n", output);
        string log = File.ReadAllText(LogPath);
        // "earlier line" first proves the log is appended to, not replaced.
        Assert.StartsWith("earlier line\nSearching (the registry for)and executing DrasazoXT's Uninstall string for IxleRix\n", log);
        int starting = log.IndexOf("\nStarting MsiExec.exe /q /x" + Code + " at ");
        int finished = log.IndexOf("\nFinished MsiExec.exe /q /x" + Code + " at ");
        // Greater than zero, because each match starts with a newline and so cannot be at index 0,
        // while -1 means missing.
        Assert.True(starting > 0 && finished > starting, log);
        Assert.EndsWith("\nRepairing Nikon Ti SDK installation...\nUninstaller finished\n", log);
    }

    [Fact]
    public void AContactThatDiffersOnlyInCaseIsNotRemoved()
    {
        string registry = CopyRegistry();
        foreach (string values in Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories))
        {
            File.WriteAllText(values, File.ReadAllText(values).Replace(">IxleRix<", ">ixlerix<"));
        }

        string output = Run(registry);

        Assert.Equal("", output);
        string log = File.ReadAllText(LogPath);
        Assert.Contains("searching  Products\n", log);
        Assert.DoesNotContain("Starting", log);
        Assert.DoesNotContain("Repairing", log);
        Assert.EndsWith("\nUninstaller finished\n", log);
    }

    [Fact]
    public void ARegistryWithoutInstallerUserDataLogsTheFailureAndFinishes()
    {
        // This directory is never created, so the registry is empty.
        string output = Run(Path.Combine(temp, "empty"));

        Assert.Equal("", output);
        string log = File.ReadAllText(LogPath);
        // A stack frame from Main shows the failure was logged, yet the run still finishes.
        Assert.Contains("at ZaldaTra.UninstallOldXT.Main", log);
        Assert.DoesNotContain("Searching", log);
        Assert.EndsWith("\nUninstaller finished\n", log);
    }
}
