/*
 * Runs VersionHelper and EnvironmentInstaller end to end against the StubServer fixture, which is
 * created once for this class and points EMO_SERVER_URL at a local listener serving files from the
 * output folder's server directory. The version tests read versions.json through FetchVersions.
 * The install tests download into folders under the fixture's TempDir and check the result against
 * the server's own files.json and file bytes. The launch test runs the downloaded ClientSetup.exe
 * and waits for setup.log to appear.
 */
using System.Text.Json;
using Xunit;

namespace EmoDownloader.Tests;

/// <summary>
/// Drives VersionHelper and EnvironmentInstaller against the stand-in server. One class, so the
/// test that changes EMO_SERVER_URL never runs beside the others.
/// </summary>
public class DownloaderTests : IClassFixture<StubServer>
{
    private readonly StubServer _server;

    public DownloaderTests(StubServer server) => _server = server;

    /// <summary>
    /// Keeps every report in order, on the reporting thread.
    /// </summary>
    private sealed class Reports : List<InstallProgress>, IProgress<InstallProgress>
    {
        /// <summary>
        /// Report adds to the list at once. Progress&lt;T&gt; can post reports later, but this list
        /// already holds the final report when InstallAsync returns, so reports[^1] can be read
        /// right away.
        /// </summary>
        public void Report(InstallProgress value) => Add(value);
    }

    [Fact]
    public void FetchVersions_ReturnsServerVersionsNewestFirst()
    {
        // The expected order is the order in the server's versions.json, which FetchVersions
        // keeps.
        Assert.Equal(new[] { "1.0.1", "1.0.0" }, VersionHelper.FetchVersions());
    }

    [Fact]
    public void FetchVersions_ReturnsEmptyListWhenServerIsDown()
    {
        // The fixture's URL is saved here and restored in finally so that later tests still reach
        // the listener.
        string? url = Environment.GetEnvironmentVariable("EMO_SERVER_URL");
        // FreePort gives a port that has just been released, so the request fails and
        // FetchVersions returns its empty list.
        Environment.SetEnvironmentVariable("EMO_SERVER_URL", $"http://127.0.0.1:{StubServer.FreePort()}/");
        try { Assert.Empty(VersionHelper.FetchVersions()); }
        finally { Environment.SetEnvironmentVariable("EMO_SERVER_URL", url); }
    }

    [Fact]
    public async Task InstallAsync_DownloadsEveryListedFileIntoClient()
    {
        string installPath = Path.Combine(_server.TempDir, "install");
        var reports = new Reports();

        var result = await new EnvironmentInstaller().InstallAsync("1.0.1", installPath, reports);

        // Record equality compares all three values, and InstallerPath must be installPath\Client.
        Assert.Equal(new InstallResult("1.0.1", installPath, Path.Combine(installPath, "Client")), result);
        string versionDir = Path.Combine(_server.Root, "1.0.1");
        var listed = JsonDocument.Parse(File.ReadAllText(Path.Combine(versionDir, "files.json"))).RootElement;
        long total = 0;
        foreach (var file in listed.EnumerateArray())
        {
            // files.json uses lowercase names, which InstallAsync matches through the
            // case-insensitive web defaults.
            string path = file.GetProperty("path").GetString()!;
            Assert.Equal(File.ReadAllBytes(Path.Combine(versionDir, path)),
                File.ReadAllBytes(Path.Combine(result!.InstallerPath, path)));
            total += file.GetProperty("size").GetInt64();
        }
        // The first report goes out before files.json is read, so its TotalBytes is 0.
        Assert.Equal(0, reports[0].TotalBytes);
        var last = reports[^1];
        // The last report is the completion one. It must count every listed file and total exactly
        // the declared sizes, so it also checks that the served bytes match those sizes.
        Assert.Equal((listed.GetArrayLength(), listed.GetArrayLength()), (last.CompletedFiles, last.TotalFiles));
        Assert.Equal((total, total), (last.CompletedBytes, last.TotalBytes));
    }

    [Fact]
    public async Task InstallAsync_UnknownVersionReportsFailureAndReturnsNull()
    {
        var reports = new Reports();

        // The server has no 9.9.9 folder, so files.json returns 404. GetStringAsync then throws,
        // and InstallAsync reports -1 with the exception message.
        var result = await new EnvironmentInstaller().InstallAsync("9.9.9", Path.Combine(_server.TempDir, "none"), reports);

        Assert.Null(result);
        Assert.Equal(-1, reports[^1].CompletedFiles);
        Assert.NotEmpty(reports[^1].Status);
    }

    [Fact]
    public async Task LaunchGame_RunsClientSetupInClientFolder()
    {
        var result = await new EnvironmentInstaller().InstallAsync("1.0.0", Path.Combine(_server.TempDir, "launch"), new Reports());
        string setup = Path.Combine(result!.InstallerPath, "ClientSetup.exe");
        // On Unix the downloaded file needs the user execute bit before it can be started.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(setup, File.GetUnixFileMode(setup) | UnixFileMode.UserExecute);

        EnvironmentInstaller.LaunchGame(result);

        string log = Path.Combine(result.InstallerPath, "setup.log");
        // This polls up to 100 times, 100 ms apart, for about 10 seconds, because LaunchGame
        // returns without waiting for the process.
        for (int i = 0; i < 100 && !File.Exists(log); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(log));
    }
}
