/*
 * Checks FordRelease's helpers with fixed inputs: which server addresses UrlFile accepts and the
 * URL it builds, which manifests ReadPackage rejects, and how BaseFolder reads
 * Application.dataPath.
 */
using System.IO;
using Actor.Presentation;
using UnityEngine;
using Xunit;

public sealed class ReleaseTests
{
    /// <summary>
    /// A refused address leaves url unchanged, so the second assertion expects the input back.
    /// Plain http passes only for the loopback address.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:8000", "http://127.0.0.1:8000/macos/Bell%20at%20the%20Ford%202D.app.zip")]
    [InlineData("https://example.org/ford/", "https://example.org/ford/macos/Bell%20at%20the%20Ford%202D.app.zip")]
    [InlineData("http://example.org/ford/", null)]
    [InlineData("http://127.0.0.1:8000/#beta", null)]
    [InlineData("ftp://127.0.0.1/", null)]
    [InlineData("releases/", null)]
    [InlineData(null, null)]
    public void UrlFileGoesBelowAPlainHttpsOrLocalHttpAddressOnly(string server, string expected)
    {
        string url = server;
        Assert.Equal(expected != null, FordRelease.UrlFile(ref url, "macos/Bell at the Ford 2D.app.zip"));
        Assert.Equal(expected ?? server, url);
    }

    [Theory]
    [InlineData("{\"version\":\"1.1.0\",\"files\":[{\"name\":\"other.zip\",\"size\":1,\"sha256\":\"" + Sha + "\"}]}")]
    [InlineData("{\"version\":\"new\",\"files\":[{\"name\":\"ford.zip\",\"size\":1,\"sha256\":\"" + Sha + "\"}]}")]
    [InlineData("{\"version\":\"1.1.0\",\"files\":[{\"name\":\"ford.zip\",\"size\":0,\"sha256\":\"" + Sha + "\"}]}")]
    [InlineData("{\"version\":\"1.1.0\",\"files\":[{\"name\":\"ford.zip\",\"size\":1,\"sha256\":\"" + Sha + "x\"}]}")]
    [InlineData("{\"version\":\"1.1.0\"}")]
    public void ReadPackageRefusesAManifestWithoutAValidEntry(string json)
    {
        Assert.Throws<InvalidDataException>(() => FordRelease.ReadPackage(json, "ford.zip"));
    }
    /// <summary>
    /// A valid hash in mixed case, so in each case above only the named field is wrong.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789ABCDEF";

    [Fact]
    public void BaseFolderIsTheFolderHoldingTheAppBundle()
    {
        Application.dataPath = "/Applications/Ford/Bell at the Ford 2D.app/Contents";
        Assert.True(FordRelease.BaseFolder(out string folder));
        Assert.Equal("/Applications/Ford", folder);
        // A Contents folder that is not inside a .app bundle gives false.
        Application.dataPath = "/home/ford/Bell at the Ford 2D/Contents";
        Assert.False(FordRelease.BaseFolder(out _));
    }
}
