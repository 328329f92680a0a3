/*
 * Runs the built Update.exe under Mono against a temporary app folder and checks what it leaves
 * behind. Each test copies the updater into a fresh folder, builds a zip whose entries alternate
 * names and texts, and starts Update.exe with an app name and the zip path. The first test checks
 * that a running app is ended, its files are replaced and it starts again. The second checks that
 * an entry escaping the folder is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

// Runs the built Update.exe under Mono, as an application would start it.
public class UpdateTests
{
    static readonly DirectoryInfo Out = new DirectoryInfo(AppContext.BaseDirectory);
    /// <summary>
    /// Four levels up from the test output is the repo root; the output folder's parent name (the
    /// configuration) picks the matching src build.
    /// </summary>
    static readonly string Bin = Path.Combine(Out.Parent.Parent.Parent.Parent.FullName, "src", "bin", Out.Parent.Name, "net48");
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;

    string AppFolder()
    {
        string app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        foreach (string f in new[] { "Update.exe", "ICSharpCode.SharpZipLib.dll" })
            File.Copy(Path.Combine(Bin, f), Path.Combine(app, f));
        return app;
    }

    /// <summary>
    /// Arguments alternate name, text. A name ending in "/" with empty text makes a folder entry.
    /// </summary>
    string Zip(params string[] nameThenText)
    {
        string zip = Path.Combine(root, "update.zip");
        using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            for (int i = 0; i < nameThenText.Length; i += 2)
                using (StreamWriter w = new StreamWriter(z.CreateEntry(nameThenText[i]).Open()))
                    w.Write(nameThenText[i + 1]);
        return zip;
    }

    static Process Start(string dir, string file, string args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardError = true };
        return Process.Start(info);
    }

    [Fact]
    public void UpdateEndsTheAppWritesTheArchiveAndStartsTheAppAgain()
    {
        string app = AppFolder(), name = "App" + Environment.ProcessId;
        // The process id keeps the name unique; sleep 600 runs long, so exiting within 5 s means
        // Update ended it.
        File.Copy("/bin/sleep", Path.Combine(app, name + ".exe"));
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        Process running = Start(app, Path.Combine(app, name + ".exe"), "600");
        // The new exe is a shell script that writes started.txt, polled for up to 5 s below.
        string zip = Zip(name + ".exe", "#!/bin/sh\necho ran > started.txt\n", "a.txt", "new", "d/", "", "d/c.txt", "c");

        Process update = Start(app, "mono", "Update.exe " + name + " " + zip);
        update.WaitForExit();

        Assert.Equal(0, update.ExitCode);
        Assert.True(running.WaitForExit(5000));
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("c", File.ReadAllText(Path.Combine(app, "d", "c.txt")));
        string started = Path.Combine(app, "started.txt");
        for (int i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.True(File.Exists(started));
    }

    [Fact]
    public void EntryInASiblingFolderWithTheSamePrefixIsRefused()
    {
        string app = AppFolder(), sibling = Directory.CreateDirectory(app + "2").FullName;
        // The entry "../app2/x.txt" resolves into app2, whose path begins with the app folder's
        // path text.
        string zip = Zip("first.txt", "1", "../app2/x.txt", "x");

        Process update = Start(app, "mono", "Update.exe NoSuchApp " + zip);
        // Reading stderr before waiting keeps a full pipe from blocking the child.
        string stderr = update.StandardError.ReadToEnd();
        update.WaitForExit();

        Assert.NotEqual(0, update.ExitCode);
        Assert.Contains("Archive entry lies outside the target folder", stderr);
        Assert.Empty(Directory.GetFiles(sibling));
        // The entry before the refused one was still written.
        Assert.True(File.Exists(Path.Combine(app, "first.txt")));
    }
}
