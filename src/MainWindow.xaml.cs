/*
 * Lets the user pick a version from a fetched list and a target folder, runs
 * EnvironmentInstaller.InstallAsync, and shows its progress in the log, labels and progress bar.
 * Install reports arrive as InstallProgress values through a Progress handler and are drawn by
 * SetProgress. A report with CompletedFiles of -1 marks a failure. A non-null InstallResult is
 * kept in _installResult and enables the launch button. Install needs a selected version, so the
 * list must be refreshed first.
 */
using System.Windows;

namespace EmoDownloader;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only when InstallAsync returns a non-null result; stays null until then and keeps the
    /// last success across later failed installs.
    /// </summary>
    private InstallResult? _installResult;

    public MainWindow()
    {
        InitializeComponent();
    }

    #region 工具方法

    private void Log(string message)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss");
        TxtLog.AppendText($"[{timestamp}] {message}\n");
        LogScroll.ScrollToEnd();
    }

    /// <summary>
    /// Divides by 1024 per unit until below 1024, e.g. 1536 gives "1.5 KB" and 5,000,000 gives
    /// 4882.8 then "4.8 MB"; sizes of 1024 GB or more still end in GB, such as "2048.0 GB".
    /// </summary>
    private static string FormatSize(long size)
    {
        if (size < 1024) return $"{size} B";
        double s = size;
        string[] units = { "KB", "MB", "GB" };
        foreach (var unit in units)
        {
            s /= 1024;
            if (s < 1024) return $"{s:F1} {unit}";
        }
        return $"{s:F1} GB";
    }

    private void SetProgress(InstallProgress progress)
    {
        // A zero total means the size is unknown, so the bar spins and its Value is left as it
        // was.
        bool indeterminate = progress.TotalBytes == 0;

        LblState.Text = $"状态：{progress.Status}  {progress.Detail}".TrimEnd();
        // Per-file byte counts are shown only when the current file's size is known; otherwise
        // only the file counter is shown.
        LblFileInfo.Text = progress.CurrentFileBytes > 0
            ? $"文件：{FormatSize(progress.CurrentFileDownloadedBytes)} / {FormatSize(progress.CurrentFileBytes)}  " +
              $"({progress.CompletedFiles}/{progress.TotalFiles})"
            : $"{progress.CompletedFiles}/{progress.TotalFiles} 个文件";
        LblSpeed.Text = progress.BytesPerSecond > 0
            ? $"速度：{FormatSize((long)progress.BytesPerSecond)}/s"
            : "";

        MainProgress.IsIndeterminate = indeterminate;
        if (!indeterminate)
            MainProgress.Value = progress.TotalBytes > 0
                ? progress.CompletedBytes * 100.0 / progress.TotalBytes
                : 0;

        if (progress.LogMessage != null)
            Log(progress.LogMessage);
    }

    #endregion

    #region 事件处理

    private void CmbVersion_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Overwrites any browsed path with the default base path plus a version folder; the
        // refresh handler's SelectedIndex = 0 also triggers this.
        if (CmbVersion.SelectedItem is string ver)
        {
            TxtPath.Text = Path.Combine(EnvironmentInstaller.DefaultBasePath, $"客户端{ver}");
        }
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        Log("正在刷新版本列表...");
        // Runs synchronously on the UI thread; an empty list counts as failure and leaves the
        // previous list in place.
        var versions = VersionHelper.FetchVersions();

        if (versions.Count == 0)
        {
            Log("加载版本列表失败，请检查网络  [error]");
            return;
        }

        CmbVersion.ItemsSource = versions;
        CmbVersion.SelectedIndex = 0;
        Log($"已加载 {versions.Count} 个版本");
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择游戏目录",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtPath.Text = dialog.SelectedPath;
        }
    }

    private async void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        if (CmbVersion.SelectedItem is not string version)
        {
            System.Windows.MessageBox.Show("请先选择版本。", "提示");
            return;
        }

        string installPath = TxtPath.Text.Trim();
        if (string.IsNullOrEmpty(installPath))
        {
            System.Windows.MessageBox.Show("请选择安装路径。", "提示");
            return;
        }

        BtnInstall.IsEnabled = false;
        BtnLaunch.Visibility = Visibility.Collapsed;
        MainProgress.Value = 0;
        MainProgress.IsIndeterminate = true;
        TxtLog.Clear();

        // Progress posts each report to the context captured here, which is the UI thread.
        var progressHandler = new Progress<InstallProgress>(p =>
        {
            // A CompletedFiles of -1 is the failure signal, carrying the message in Status; it
            // re-enables the button before InstallAsync returns.
            if (p.CompletedFiles == -1)
            {
                Log($"下载失败：{p.Status}  [error]");
                Dispatcher.Invoke(() =>
                {
                    BtnInstall.IsEnabled = true;
                    MainProgress.IsIndeterminate = false;
                });
                return;
            }

            Dispatcher.Invoke(() => SetProgress(p));
        });

        var installer = new EnvironmentInstaller();
        var result = await installer.InstallAsync(version, installPath, progressHandler);

        // A null result means failure; the only UI feedback then is the failure report and the
        // re-enabled button.
        if (result != null)
        {
            _installResult = result;
            BtnLaunch.Visibility = Visibility.Visible;
            MainProgress.Value = 100;
            MainProgress.IsIndeterminate = false;
            Log("下载安装完成  [success]");

            System.Windows.MessageBox.Show(
                $"下载安装完成！\n\nClient 目录: {result.InstallerPath}\n请运行 ClientSetup.exe 进行安装。",
                "示例工作室环境安装器");
        }

        BtnInstall.IsEnabled = true;
    }

    private void BtnLaunch_Click(object sender, RoutedEventArgs e)
    {
        // Launches the last finished install, whatever the path box and selection show now; the
        // button is visible only after an install succeeded.
        EnvironmentInstaller.LaunchGame(_installResult!);
    }

    #endregion
}
