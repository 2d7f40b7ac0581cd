/*
 * Tests update checking and package download against a local HTTP update server. The class fixture
 * rebuilds a temporary packages folder with stable, beta and legacy zips, starts the server on
 * DbFixture's update port, and creates one UpdateService that all tests here share. The tests
 * check that the newest stable package is reported and downloaded with a matching hash, that wrong
 * or missing hashes throw, and that CheckAsync returns null when no server answers.
 */
using System.Security.Cryptography;
using FenteRia.Services;
using Microsoft.AspNetCore.Builder;

namespace FenteRia.Tests;

/// <summary>The update server stand-in on [UPDATE] SERVER's port, with a packages folder of its own.</summary>
public sealed class UpdateStub : IAsyncLifetime
{
    /// <summary>
    /// These are the expected bytes of the newest stable package; the download and its SHA-256 are
    /// checked against them.
    /// </summary>
    public static readonly byte[] Newest = "FenteRia 2026.11.1 package"u8.ToArray();
    public UpdateService Service { get; private set; } = null!;
    WebApplication? _app;

    public async Task InitializeAsync()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fenteria_packages");
        // Deleting the folder first keeps zips left from earlier runs out of the server's listing.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        foreach (var (file, bytes) in new[] { ("stable/2026.9.1.zip", "old"u8.ToArray()), ("stable/2026.11.1.zip", Newest),
                                              ("beta/2026.12.1.zip", "beta"u8.ToArray()), ("legacy/2025.1.1.zip", "legacy"u8.ToArray()) })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllBytes(Path.Combine(dir, file), bytes);
        }
        _app = UpdateServer.UpdateServerApp.Create($"http://127.0.0.1:{DbFixture.UpdatePort}", dir, "YOUR_API_SECRET");
        await _app.StartAsync();
        Service = new UpdateService();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

[Collection("db")]
public class UpdateTests(UpdateStub stub) : IClassFixture<UpdateStub>
{
    [Fact]
    public async Task ChecksAndDownloadsTheNewerPackage()
    {
        var check = await stub.Service.CheckAsync();
        Assert.Equal((true, "2026.11.1"), (check!.HasUpdate, check.LatestVersion));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(UpdateStub.Newest)).ToLower(), check.Sha256);

        var seen = new List<double>();
        // The hash is passed uppercased while Sha256 is lowercase, so the download must accept
        // either case.
        string path = await stub.Service.DownloadAsync(check.PackageId, check.Sha256.ToUpper(), new SyncProgress(seen.Add));
        Assert.Equal(UpdateStub.Newest, File.ReadAllBytes(path));
        Assert.Equal(1.0, seen.Last());
    }

    [Fact]
    public async Task AWrongHashIsRefused()
    {
        var check = await stub.Service.CheckAsync();
        // Both a non-matching hash and a null one must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => stub.Service.DownloadAsync(check!.PackageId, new string('0', 64), new SyncProgress(_ => { })));
        await Assert.ThrowsAsync<InvalidDataException>(() => stub.Service.DownloadAsync(check!.PackageId, null, new SyncProgress(_ => { })));
    }

    [Fact]
    public async Task NoNewerPackageOrNoServer()
    {
        Assert.False((await stub.Service.CheckAsync("legacy"))!.HasUpdate);
        // Nothing listens on a free port, so the check must return null; the finally block
        // restores the ini for the other tests.
        DbFixture.WriteIni($"http://127.0.0.1:{DbFixture.FreePort()}/");
        try { Assert.Null(await new UpdateService().CheckAsync()); }
        finally { DbFixture.WriteIni($"http://127.0.0.1:{DbFixture.UpdatePort}/"); }
    }

    /// <summary>
    /// Calls report directly on the reporting thread, unlike Progress&lt;T&gt;, so seen is complete
    /// when DownloadAsync returns.
    /// </summary>
    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
