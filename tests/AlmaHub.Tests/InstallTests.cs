/*
 * Tests GameInstallService against the game folder that HubLicenseService finds under the temp
 * profile: scanning version folders, downloading and unpacking a zip served by a local
 * HttpListener, and deleting a version. Each test makes its own folders through AddVersionFolder,
 * so a scan sees only what that test created.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using VeldaTec.Services;
using Xunit;

namespace VeldaTec.Tests
{
    public class InstallTests : TempProfile
    {
        private readonly HubLicenseService _licenseService;
        private readonly GameInstallService _installService = new GameInstallService();

        public InstallTests()
        {
            // This is built in the constructor body, which runs after TempProfile has pointed the
            // environment variables at the temp folder; a field initializer would run before the
            // base constructor.
            _licenseService = new HubLicenseService();
        }

        /// <summary>
        /// With withExe false the folder has no AlmaSim.exe, which the scan is expected to skip.
        /// </summary>
        private string AddVersionFolder(string name, bool withExe)
        {
            string folder = Path.Combine(_licenseService.GameFolder, name);
            Directory.CreateDirectory(folder);
            if (withExe) File.WriteAllText(Path.Combine(folder, "AlmaSim.exe"), "exe");
            return folder;
        }

        [Fact]
        public void ScanListsRealVersionsHighestFirst()
        {
            AddVersionFolder("v1.2.0.0", true);
            AddVersionFolder("v1.10.0.0", true);
            AddVersionFolder("v1.2.0.300", true);
            AddVersionFolder("v1.2.1.0", true);
            AddVersionFolder("v2.0.0.0", false);
            AddVersionFolder("vNext", true);

            var versions = _installService.ScanInstalledVersions(_licenseService.GameFolder, "AlmaSim.exe");

            Assert.Equal(new[] { "1.10.0.0", "1.2.1.0", "1.2.0.300", "1.2.0.0" }, versions.Select(v => v.Version));
            // The case of the leading v must not change the number.
            Assert.Equal(GameInstallService.VersionToInt("v1.2.0.0"), GameInstallService.VersionToInt("V1.2.0.0"));
        }

        [Fact]
        public async Task InstallDownloadsAndExtracts()
        {
            byte[] zip;
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("AlmaSim.exe").Open()))
                    writer.Write(new string('x', 300000));
                // The archive writes its closing directory only when it is disposed, so the bytes
                // are copied after its using block ends.
                zip = memory.ToArray();
            }
            int port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serving = Task.Run(async () =>
            {
                // The server answers exactly three requests, one download and two misses, and the
                // test awaits it at the end, so each of the three calls below must reach it.
                for (int i = 0; i < 3; i++)
                {
                    var context = await listener.GetContextAsync();
                    if (context.Request.Url.AbsolutePath == "/AlmaSim_v1.3.0.0.zip")
                    {
                        // Declares the body's length in Content-Length before writing it.
                        context.Response.ContentLength64 = zip.Length;
                        context.Response.OutputStream.Write(zip, 0, zip.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });

            string target = Path.Combine(_licenseService.GameFolder, "v1.3.0.0");
            var progress = new LastProgress();
            // The last progress report must reach 100 percent, and the scan must then find the
            // single new version.
            Assert.True(await _installService.DownloadAndExtractAsync($"http://127.0.0.1:{port}/AlmaSim_v1.3.0.0.zip", target, progress));
            Assert.Equal(100.0, progress.Last.Percentage);
            Assert.Equal("1.3.0.0", _installService.ScanInstalledVersions(_licenseService.GameFolder, "AlmaSim.exe").Single().Version);

            string missing = Path.Combine(_licenseService.GameFolder, "v9.9.9.9");
            // A 404 must surface as HttpRequestException and leave no new target folder behind.
            await Assert.ThrowsAsync<HttpRequestException>(() => _installService.DownloadAndExtractAsync($"http://127.0.0.1:{port}/none.zip", missing, progress));
            Assert.False(Directory.Exists(missing));

            string existing = AddVersionFolder("v1.4.0.0", false);
            File.WriteAllText(Path.Combine(existing, "notes.txt"), "keep");
            // When the target already exists, a failed download must keep the files already in it.
            await Assert.ThrowsAsync<HttpRequestException>(() => _installService.DownloadAndExtractAsync($"http://127.0.0.1:{port}/none.zip", existing, progress));
            Assert.True(File.Exists(Path.Combine(existing, "notes.txt")));
            await serving;
        }

        [Fact]
        public void DeleteRemovesVersion()
        {
            string folder = AddVersionFolder("v1.2.0.0", true);

            Assert.True(_installService.DeleteVersion(folder));
            Assert.Empty(_installService.ScanInstalledVersions(_licenseService.GameFolder, "AlmaSim.exe"));
            // Deleting a folder that is already gone still reports true.
            Assert.True(_installService.DeleteVersion(folder));
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private sealed class LastProgress : IProgress<(double Percentage, long BytesRead, long TotalBytes)>
        {
            /// <summary>
            /// Only the most recent report is kept, because the test checks where progress ended.
            /// </summary>
            public (double Percentage, long BytesRead, long TotalBytes) Last;
            public void Report((double Percentage, long BytesRead, long TotalBytes) value) => Last = value;
        }
    }
}
