/*
 * Drives FordGameUpdate through Check, Download and Cancel, stepping its coroutines with
 * PlayerLoop.Frame against a fresh ReleaseServer for each test. Each test's temporary folder
 * stands as the place of the bundle, through Application.dataPath, while FORD_UPDATE_SERVER points
 * at that test's server. These settings are process-wide, so the assembly turns off parallel test
 * runs.
 */
using System;
using System.IO;
using Actor.Presentation;
using UnityEngine;
using Xunit;
using Stage = Actor.Presentation.FordGameUpdate.Stage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The updater as the game runs it: coroutines stepped by the player loop, real HTTP to a server on 127.0.0.1.
public sealed class UpdateTests : IDisposable
{
    private readonly ReleaseServer server = new ReleaseServer();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own updater, server and
    /// folder.
    /// </summary>
    private readonly FordGameUpdate update = new FordGameUpdate();

    public UpdateTests()
    {
        Application.version = "1.0.0";
        Application.dataPath = Path.Combine(folder, "Bell at the Ford 2D.app", "Contents");
        Environment.SetEnvironmentVariable("FORD_UPDATE_SERVER", server.Address);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Frame returns false once no coroutine runs, so this returns when the updater's current step
    /// has ended.
    /// </summary>
    private static void Play() { while (PlayerLoop.Frame()) { } }

    /// <summary>
    /// Publish places the files under macos/, so the beta/ path finds no manifest. The { case
    /// overwrites the manifest with a single brace, and ?beta is refused by the address check.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", "", "Offered", "Доступна версия 1.1.0")]
    [InlineData("1.0.0", "", "Current", "Вы уже играете в последнюю версию.")]
    [InlineData("1.1.0", "beta/", "Failed", "Не удалось проверить версию: сервер не опубликовал этот таргет")]
    [InlineData("{", "", "Failed", "Сервер прислал повреждённый манифест обновления.")]
    [InlineData("1.1.0", "?beta", "Failed", "В адресе сервера нельзя исправлять пути загрузки.")]
    public void CheckReportsTheReleaseOnTheServer(string version, string path, string stage, string message)
    {
        server.Publish(version, ReleaseServer.Zip());
        if (version == "{") server.Files[ReleaseServer.Manifest] = new byte[] { (byte)'{' };
        Environment.SetEnvironmentVariable("FORD_UPDATE_SERVER", server.Address + path);
        update.Check();
        Play();
        Assert.Equal(stage, update.State.ToString());
        Assert.StartsWith(message, update.Message);
    }

    [Fact]
    public void CancelGoesBackToTheOfferAndLeavesNoPartialFile()
    {
        // 1 MiB at 20 ms per 4096 bytes takes over five seconds, so the download is still running
        // when it reaches 5% and is cancelled.
        server.Publish("1.1.0", new byte[1 << 20]);
        server.Pause = 20;
        update.Check();
        Play();
        update.Download();
        while (PlayerLoop.Frame() && update.Percent < 5) { }
        update.Cancel();
        Play();
        Assert.Equal(Stage.Offered, update.State);
        Assert.Equal("Загрузка отменена. Игра по-прежнему открыта.", update.Message);
        // GetFiles needs .update to exist, so the folder must remain after a cancel, but without
        // any file.
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, ".update")));

        // With the archive removed, the server answers 404, so a second download from the offer
        // fails.
        server.Files.TryRemove(ReleaseServer.Archive, out _);
        update.Download();
        Play();
        Assert.Equal(Stage.Failed, update.State);
        Assert.StartsWith("Не удалось загрузить обновление: ", update.Message);
    }

    [Theory]
    [InlineData("Bell at the Ford 2D.app/Info.plist", -1, false, "Не удалось загрузить обновление: ")]
    [InlineData("Bell at the Ford 2D.app/Info.plist", 1, false, "Размер загруженного обновления не совпал с сервером.")]
    [InlineData("Bell at the Ford 2D.app/Info.plist", 0, true, "Контрольная сумма обновления не совпала с манифестом.")]
    [InlineData("Bell at the Ford 2D.app/../Info.plist", 0, false, "В архиве обновления есть файл вне Bell at the Ford 2D.app/")]
    [InlineData("Info.plist", 0, false, "В архиве обновления есть файл вне Bell at the Ford 2D.app/")]
    [InlineData(null, 0, false, "Архив обновления повреждён.")]
    public void DownloadRefusesAnArchiveThatIsNotTheRelease(string entry, int extra, bool otherSha256, string message)
    {
        var archive = entry == null ? new byte[100] : ReleaseServer.Zip(entry);
        // otherSha256 publishes 64 zeros, a hash that does not match the archive.
        server.Publish("1.1.0", archive, archive.Length + extra, otherSha256 ? new string('0', 64) : null);
        update.Check();
        Play();
        update.Download();
        Play();
        Assert.Equal(Stage.Failed, update.State);
        Assert.StartsWith(message, update.Message);
    }
}
