namespace EmoDownloader;

/// <summary>
/// 下载/安装进度信息。
/// </summary>
public sealed record InstallProgress(
    string Status,
    string Detail,
    long CompletedBytes,
    long TotalBytes,
    long CurrentFileDownloadedBytes,
    long CurrentFileBytes,
    int CompletedFiles,
    int TotalFiles,
    double BytesPerSecond,
    string? LogMessage = null);

/// <summary>
/// 安装完成结果。
/// </summary>
public sealed record InstallResult(
    string Version,
    string InstallDir,
    string InstallerPath);
