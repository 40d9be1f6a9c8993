using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace EmoDownloader;

/// <summary>
/// Downloads a version's files from the download server and launches the installed client.
/// </summary>
public class EnvironmentInstaller
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One entry of a version's files.json: a '/' separated path under Client and its size.
    /// </summary>
    private sealed record RemoteFile(string Path, long Size);

    /// <summary>
    /// The per-user folder under which each version is installed by default.
    /// </summary>
    public static string DefaultBasePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EmoDownloader");

    /// <summary>
    /// Downloads every file that the version's files.json lists into installPath\Client and
    /// reports the progress. Never throws: on any failure it reports once with CompletedFiles
    /// = -1 and the error in Status, and returns null.
    /// </summary>
    public async Task<InstallResult?> InstallAsync(string version, string installPath, IProgress<InstallProgress> progress)
    {
        string clientDir = Path.Combine(installPath, "Client");
        string baseUrl = $"{VersionHelper.ServerUrl}{version}/";
        try
        {
            progress.Report(new InstallProgress("正在获取文件列表", version, 0, 0, 0, 0, 0, 0, 0));
            using var client = new HttpClient();
            var files = JsonSerializer.Deserialize<List<RemoteFile>>(
                await client.GetStringAsync(baseUrl + "files.json"), JsonOptions) ?? new List<RemoteFile>();
            long totalBytes = files.Sum(f => f.Size);
            long completedBytes = 0;
            var watch = Stopwatch.StartNew();
            double Speed() => completedBytes / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
            progress.Report(new InstallProgress("正在下载", "", 0, totalBytes, 0, 0, 0, files.Count, 0,
                $"版本 {version}：共 {files.Count} 个文件，{totalBytes} 字节"));

            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                string target = Path.Combine(clientDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                progress.Report(new InstallProgress("正在下载", file.Path, completedBytes, totalBytes, 0, file.Size,
                    i, files.Count, Speed(), $"开始下载：{file.Path}"));

                using var response = await client.GetAsync(baseUrl + file.Path, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(target, 81920, FileOptions.Asynchronous);
                var buffer = new byte[81920];
                long fileBytes = 0;
                var lastReport = watch.Elapsed;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    fileBytes += read;
                    completedBytes += read;
                    if (watch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(100))
                    {
                        lastReport = watch.Elapsed;
                        progress.Report(new InstallProgress("正在下载", file.Path, completedBytes, totalBytes,
                            fileBytes, file.Size, i, files.Count, Speed()));
                    }
                }
            }

            progress.Report(new InstallProgress("下载完成", "", completedBytes, totalBytes, 0, 0,
                files.Count, files.Count, Speed(), $"全部 {files.Count} 个文件下载完成"));
            return new InstallResult(version, installPath, clientDir);
        }
        catch (Exception ex)
        {
            progress.Report(new InstallProgress(ex.Message, "", 0, 0, 0, 0, -1, 0, 0));
            return null;
        }
    }

    /// <summary>
    /// Starts ClientSetup.exe in the installed Client folder, with that folder as working directory.
    /// </summary>
    public static void LaunchGame(InstallResult result)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(result.InstallerPath, "ClientSetup.exe"),
            WorkingDirectory = result.InstallerPath,
            UseShellExecute = true
        });
    }
}
