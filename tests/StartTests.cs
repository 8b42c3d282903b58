/*
 * Runs the built player as a separate process with FORD_UPDATE_SERVER set. Each test first copies
 * the bundle into its own temporary folder. The tests check the update the player installs beside
 * the bundle, and what a start with --ford-update-launch does with a .ford-update-<operation>
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The built start, a copy of example/bin run as a player would run it.
public sealed class StartTests : IDisposable
{
    private readonly string bin = Directory.CreateTempSubdirectory().FullName;

    public StartTests()
    {
        // cp -a keeps the bundle's file modes, so the copied executable can still run. The path
        // climbs four levels from the test output folder to example/bin.
        Process.Start("cp", new[] { "-a", Path.Combine(AppContext.BaseDirectory,
            "../../../../example/bin/Bell at the Ford 2D.app"), bin }).WaitForExit();
    }

    public void Dispose() { Directory.Delete(bin, true); }

    private (int, string) Run(string server, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(bin, "Bell at the Ford 2D.app/Contents/MacOS/Bell at the Ford 2D"), args)
        { RedirectStandardOutput = true };
        info.Environment["FORD_UPDATE_SERVER"] = server;
        using (var process = Process.Start(info))
        {
            // All output is read before waiting for exit, so a full pipe cannot stall the player.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    [Fact]
    public void DownloadInstallsTheUpdateBesideTheBundle()
    {
        using (var server = new ReleaseServer())
        {
            server.Publish("1.1.0", ReleaseServer.Zip());
            // The output is attached to the assertion, so a failure shows the player's report.
            var (exit, output) = Run(server.Address, "download");
            Assert.True(exit == 0, output);
            Assert.Contains("Install: Проверяем подпись и структуру архива…", output);
        }
        // Exactly one .ford-update-* folder must appear beside the bundle, holding the unpacked
        // bundle with the 1.1.0 text that ReleaseServer.Zip wrote.
        var drop = Assert.Single(Directory.GetDirectories(bin, ".ford-update-*"));
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(drop, "Bell at the Ford 2D.app/Contents/Info.plist")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RelaunchConfirmsTheUpdateInItsFolderOnly(bool folder)
    {
        // An empty server address makes UrlFile refuse, so only the launch argument matters. With
        // the folder present, the start leaves a launched file in it and the folder stays; without
        // it, no folder appears.
        string operation = Guid.NewGuid().ToString("D"), drop = Path.Combine(bin, ".ford-update-" + operation);
        if (folder) Directory.CreateDirectory(drop);
        Run("", "--ford-update-launch", operation);
        Assert.Equal(folder, File.Exists(Path.Combine(drop, "launched")));
        Assert.Equal(folder, Directory.Exists(drop));
    }
}
