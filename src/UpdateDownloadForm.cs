/*
 * Downloads an update zip in a dialog, checks its size and SHA-256 hash, unpacks it, and hands the
 * copying to a batch script that runs after this process ends. Showing the form starts
 * DownloadAndStartUpdateAsync, which streams the package to a temp file, verifies it, extracts it
 * into UpdateDirectory and starts the script. It returns null on success and a message otherwise.
 * The cancel button and closing the form cancel one shared token, and the Shown handler turns the
 * result into the dialog result.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Diandu
{
    //// 下载便携更新包：校验大小和 SHA-256，解压后启动更新脚本 ////
    public class UpdateDownloadForm : Form
    {
        private readonly string downloadUrl;
        private readonly string sha256;
        private readonly string latestVersion;
        private readonly long packageSizeBytes;
        private readonly CancellationTokenSource downloadCancellation = new CancellationTokenSource();
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Button cancelButton;

        public UpdateDownloadForm(string downloadUrl, string sha256, string latestVersion, string packageType, string platform, long packageSizeBytes)
        {
            this.downloadUrl = downloadUrl;
            this.sha256 = sha256;
            this.latestVersion = latestVersion;
            this.packageSizeBytes = packageSizeBytes;
            // Each version unpacks into its own folder under LocalApplicationData\Diandu\Update,
            // or into "latest" when no version is given. The script goes into the parent folder.
            UpdateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diandu", "Update", latestVersion ?? "latest");

            Text = "软件更新";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 160);

            statusLabel = new Label { Left = 20, Top = 18, Width = 400, Height = 40, Text = "正在下载新版本 " + latestVersion + "（" + packageType + "，" + platform + "）……" };
            progressBar = new ProgressBar { Left = 20, Top = 64, Width = 400, Height = 22, Minimum = 0, Maximum = 100 };
            cancelButton = new Button { Left = 320, Top = 106, Width = 100, Height = 34, Text = "取消" };
            cancelButton.Click += (s, e) => downloadCancellation.Cancel();
            Controls.Add(statusLabel);
            Controls.Add(progressBar);
            Controls.Add(cancelButton);
            Shown += UpdateDownloadForm_Shown;
            FormClosing += (s, e) => downloadCancellation.Cancel();
        }

        internal string UpdateDirectory { get; }

        private async void UpdateDownloadForm_Shown(object sender, EventArgs e)
        {
            string error = await DownloadAndStartUpdateAsync();
            if (IsDisposed) return;
            // No warning is shown after a cancel. DialogResult is OK only when the script was
            // started.
            if (error != null && !downloadCancellation.IsCancellationRequested)
            {
                MessageBox.Show(error, "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            DialogResult = error == null ? DialogResult.OK : DialogResult.Cancel;
        }

        //// 成功时返回 null，否则返回要提示的信息 ////
        internal async Task<string> DownloadAndStartUpdateAsync()
        {
            // A new GUID keeps each attempt's temp file name unique. The finally block deletes the
            // file whatever the outcome and ignores errors, such as the file never having been
            // created.
            string packagePath = Path.Combine(Path.GetTempPath(), "Diandu-update-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                try
                {
                    await DownloadPackageAsync(packagePath, downloadCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    return "更新已取消。";
                }
                catch (Exception ex)
                {
                    return "更新包下载失败：" + ex.Message;
                }

                // Checked before hashing. A body cut short by the size limit in
                // DownloadPackageAsync normally fails here.
                if (new FileInfo(packagePath).Length != packageSizeBytes)
                {
                    return "更新包大小与服务器配置不一致，为了安全，已取消更新。";
                }

                // ComputeSha256 gives uppercase hex without dashes, which is compared
                // case-insensitively with the trimmed configured value. A null value becomes empty
                // and never matches.
                if (!string.Equals(ComputeSha256(packagePath), (sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return "更新包 SHA-256 校验失败，为了安全，已取消更新。";
                }

                statusLabel.Text = "正在解压更新包……";
                // Deleting an older extraction first stops ExtractToDirectory from failing on
                // existing files. Errors here fall through to the outer catch as 更新失败.
                if (Directory.Exists(UpdateDirectory)) Directory.Delete(UpdateDirectory, true);
                ZipFile.ExtractToDirectory(packagePath, UpdateDirectory);
                try
                {
                    StartUpdateScript();
                }
                catch (Exception ex)
                {
                    return "更新程序启动失败：" + ex.Message;
                }
                return null;
            }
            catch (Exception ex)
            {
                return "更新失败：" + ex.Message;
            }
            finally
            {
                try
                {
                    File.Delete(packagePath);
                }
                catch
                {
                }
            }
        }

        private async Task DownloadPackageAsync(string packagePath, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead lets the body be read as a stream in 81,920-byte chunks instead
            // of buffered whole. The 30-minute timeout bounds the whole request.
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (HttpResponseMessage response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (FileStream output = File.Create(packagePath))
                {
                    byte[] buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        total += read;
                        // 超出配置大小时不再继续下载
                        if (total > packageSizeBytes) return;
                        await output.WriteAsync(buffer, 0, read, cancellationToken);
                        // total is at most packageSizeBytes here, so the value stays in 0..100 and
                        // a zero size never reaches the division. For example, 40,000 of 160,000
                        // bytes gives 25.
                        progressBar.Value = (int)(total * 100 / packageSizeBytes);
                    }
                }
            }
        }

        private static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        //// 更新脚本：等待本程序退出，复制新文件到程序目录，再启动程序 ////
        private void StartUpdateScript()
        {
            string applicationDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string scriptPath = Path.Combine(Path.GetDirectoryName(UpdateDirectory), "update-" + latestVersion + ".cmd");
            int processId = Process.GetCurrentProcess().Id;
            string script = "@echo off\r\n"
                + ":wait\r\n"
                + "tasklist /FI \"PID eq " + processId + "\" | find \"" + processId + "\" >nul\r\n"
                + "if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)\r\n"
                + "xcopy \"" + UpdateDirectory + "\\*\" \"" + applicationDirectory + "\\\" /E /Y /I >nul\r\n"
                + "start \"\" \"" + Path.Combine(applicationDirectory, "Diandu.exe") + "\"\r\n";
            File.WriteAllText(scriptPath, script, Encoding.Default);
            // cmd.exe runs the script with no window and is not waited for, so the copy happens
            // only once this process ends.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + scriptPath + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) downloadCancellation.Dispose();
            base.Dispose(disposing);
        }
    }
}
