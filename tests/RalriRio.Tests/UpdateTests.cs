/*
 * Runs Update.Start against files published in the server fixture's update folder and checks its
 * result codes. It returns 0 after downloading, 1 when nothing differs, and -1 when a file cannot
 * be saved or the file list cannot be fetched. Each test gets a fresh temporary target folder and
 * fresh published lib and Plugins folders, all removed in Dispose.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ToolJNLocator;
using Xunit;

namespace RalriRio.Tests
{
    /// <summary>
    /// Placed in the Plugin collection, whose tests xUnit does not run in parallel with each other,
    /// because they share the server fixture and the process-wide UPDATE_INFO_URL.
    /// </summary>
    [Collection("Plugin")]
    public class UpdateTests : IDisposable
    {
        private readonly ServerFixture server;
        /// <summary>
        /// A unique folder per test instance keeps files left by earlier runs from looking already
        /// up to date.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ralririo-tool-" + Guid.NewGuid().ToString("N"));

        public UpdateTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(server.UpdateDir, "lib"));
            Directory.CreateDirectory(Path.Combine(server.UpdateDir, "Plugins"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            Directory.Delete(Path.Combine(server.UpdateDir, "lib"), true);
            Directory.Delete(Path.Combine(server.UpdateDir, "Plugins"), true);
        }

        private string Published(string path) => Path.Combine(server.UpdateDir, path);

        [Fact]
        public async Task StartDownloadsWhatDiffers()
        {
            File.WriteAllText(Published("lib/core.dll"), "core v2");
            File.WriteAllText(Published("Plugins/chat.dll"), "chat v1");
            Assert.Equal(0, await new Update().Start(folder));
            Assert.Equal("core v2", File.ReadAllText(Path.Combine(folder, "lib/core.dll")));
            Assert.Equal("chat v1", File.ReadAllText(Path.Combine(folder, "Plugins/chat.dll")));

            // A second run against the same published files finds nothing to replace and returns
            // 1.
            Assert.Equal(1, await new Update().Start(folder));

            // A local file that differs from the published one is replaced, not only a missing
            // one.
            File.WriteAllText(Path.Combine(folder, "Plugins/chat.dll"), "changed here");
            Assert.Equal(0, await new Update().Start(folder));
            Assert.Equal("chat v1", File.ReadAllText(Path.Combine(folder, "Plugins/chat.dll")));

            // A download that cannot be saved fails the run; the other files are still replaced.
            File.WriteAllText(Published("lib/extra.dll"), "extra v1");
            File.WriteAllText(Published("Plugins/chat.dll"), "chat v2");
            // A directory sitting at the target path makes saving lib/extra.dll fail.
            Directory.CreateDirectory(Path.Combine(folder, "lib/extra.dll"));
            Assert.Equal(-1, await new Update().Start(folder));
            Assert.Equal("chat v2", File.ReadAllText(Path.Combine(folder, "Plugins/chat.dll")));
        }

        [Fact]
        public async Task StartSkipsNamesOutsideTheirFolderAndFailsWithoutTheList()
        {
            // A published name whose path climbs out of lib is not downloaded, so the target
            // folder stays empty and the run reports nothing to do.
            File.WriteAllText(Published("lib/..\\escape.dll"), "outside");
            Assert.Equal(1, await new Update().Start(folder));
            Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));

            // With the list address pointing where the list cannot be fetched, Start returns -1.
            Environment.SetEnvironmentVariable("UPDATE_INFO_URL", "http://127.0.0.1:9/api/JNUpdateCheck/FileInfo");
            try
            {
                Assert.Equal(-1, await new Update().Start(folder));
            }
            finally
            {
                // Restoring the address in finally matters because the variable is process-wide
                // and later tests depend on it.
                Environment.SetEnvironmentVariable("UPDATE_INFO_URL", "http://127.0.0.1:5050/api/JNUpdateCheck/FileInfo");
            }
        }
    }
}
