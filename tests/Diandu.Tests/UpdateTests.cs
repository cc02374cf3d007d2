/*
 * Runs UpdateDownloadForm's download-and-update path against the update the server announces. It
 * tries the correct values, then a wrong size and a wrong hash.
 */
using System;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Diandu.Tests.TestSupport;

namespace Diandu.Tests
{
    public class UpdateTests
    {
        private static JToken Announced()
        {
            // Reads the update section of the server's desktop app config, which supplies the
            // package URL, SHA-256 and size.
            using (HttpClient client = new HttpClient())
                return JToken.Parse(client.GetStringAsync(ServerRoot + "/api/desktop/app-config").Result)["update"];
        }

        [Fact]
        public void PackageIsDownloadedVerifiedExtractedAndTheScriptIsStarted()
        {
            UseFormsContext();
            JToken update = Announced();
            // The hash is passed upper-cased, and the run still succeeds, so the comparison
            // ignores letter case.
            using (UpdateDownloadForm form = new UpdateDownloadForm((string)update["downloadUrl"], ((string)update["sha256"]).ToUpperInvariant(), "9.9.1", "zip", "win-x64", (long)update["packageSizeBytes"]))
            {
                string message = Await<string>(form.DownloadAndStartUpdateAsync());

                // The package is extracted into UpdateDirectory, where version.txt reads 1.1.0.
                Assert.True(File.Exists(Path.Combine(form.UpdateDirectory, "readme.txt")));
                Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(form.UpdateDirectory, "version.txt")).Trim());
                // No Windows cmd here: the start of the update script fails and says so.
                Assert.StartsWith("更新程序启动失败", message);
            }
        }

        [Theory]
        [InlineData(1, false, "更新包大小")]
        [InlineData(0, true, "SHA-256")]
        public void PackageWithWrongSizeOrHashIsNotExtracted(int extraBytes, bool wrongHash, string expected)
        {
            UseFormsContext();
            JToken update = Announced();
            // The hash case uses 64 zeros, which does not match the package. The size case instead
            // declares one byte more than the announced size.
            string sha = wrongHash ? new string('0', 64) : (string)update["sha256"];
            using (UpdateDownloadForm form = new UpdateDownloadForm((string)update["downloadUrl"], sha, "9.9." + (2 + extraBytes), "zip", "win-x64", (long)update["packageSizeBytes"] + extraBytes))
            {
                string message = Await<string>(form.DownloadAndStartUpdateAsync());

                Assert.Contains(expected, message);
                // A rejected package must not leave an extraction folder behind.
                Assert.False(Directory.Exists(form.UpdateDirectory));
            }
        }
    }
}
