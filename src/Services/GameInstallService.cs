/*
 * Finds installed game builds and installs new ones. ScanInstalledVersions looks in a game folder
 * for subfolders named "v" plus four dot-separated numbers that hold the given executable, and
 * returns them newest first, using VersionToInt as the sort key. DownloadAndExtractAsync streams a
 * ZIP to a temporary file, extracts it into a destination folder, then runs StripMarkOfTheWeb over
 * the result. DeleteVersion removes one version folder. The only state kept between calls is the
 * compiled version pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VeldaTec.Services
{
    public sealed class InstalledVersionInfo
    {
        public string Version { get; set; } = string.Empty;
        public string FolderPath { get; set; } = string.Empty;
        public long VersionValue { get; set; } = 0;
    }

    public sealed class GameInstallService
    {
        private static readonly Regex _versionPattern = new Regex(@"^\d+\.\d+\.\d+\.\d+$", RegexOptions.Compiled);

        public List<InstalledVersionInfo> ScanInstalledVersions(string gameFolder, string executableFilename)
        {
            var results = new List<InstalledVersionInfo>();

            // A missing game folder gives an empty list rather than an exception.
            if (!Directory.Exists(gameFolder))
                return results;

            var directories = Directory.GetDirectories(gameFolder, "v*");

            foreach (var dir in directories)
            {
                var folderName = Path.GetFileName(dir);
                // The search pattern already filters on "v", but this check confirms the prefix
                // before Substring(1) drops its first character.
                if (!folderName.StartsWith("v", StringComparison.OrdinalIgnoreCase)) continue;

                var versionText = folderName.Substring(1);
                if (!_versionPattern.IsMatch(versionText)) continue;

                var exePath = Path.Combine(dir, executableFilename);
                // A folder with a valid name but no executable inside is skipped, so incomplete
                // installs are not listed.
                if (!File.Exists(exePath)) continue;

                results.Add(new InstalledVersionInfo
                {
                    Version = versionText,
                    FolderPath = dir,
                    VersionValue = VersionToInt(versionText)
                });
            }

            return results
                .OrderByDescending(v => v.VersionValue)
                .ToList();
        }

        public async Task<bool> DownloadAndExtractAsync(string installerUrl, string destinationFolder, IProgress<(double Percentage, long BytesRead, long TotalBytes)> progress, CancellationToken cancellationToken = default)
        {
            // A new GUID per call keeps downloads that run at the same time from sharing a
            // temporary file.
            string tempZipPath = Path.Combine(Path.GetTempPath(), $"almasim_{Guid.NewGuid():N}.zip");
            // This is recorded before the folder is created, so the catch block deletes only a
            // folder that this call made and never one that already existed.
            bool createdFolder = !Directory.Exists(destinationFolder);

            try
            {
                if (createdFolder)
                    Directory.CreateDirectory(destinationFolder);

                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    // ResponseHeadersRead returns once the headers arrive, so the body is copied
                    // to disk in chunks instead of being buffered in memory.
                    // EnsureSuccessStatusCode turns a non-success reply into an exception that
                    // reaches the catch below.
                    using (var response = await httpClient.GetAsync(installerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();

                        // Without a Content-Length header the total is -1 and no progress is
                        // reported, but the download still runs to the end.
                        var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                        using (var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var fileStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            var buffer = new byte[81920];
                            long totalRead = 0;
                            int bytesRead;

                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                                totalRead += bytesRead;

                                if (totalBytes > 0 && progress != null)
                                {
                                    // For example, 40960 bytes read of 163840 gives 25.0.
                                    double percentage = ((double)totalRead / totalBytes) * 100.0;
                                    progress.Report((percentage, totalRead, totalBytes));
                                }
                            }
                        }
                    }
                }

                // Extract ZIP file
                ZipFile.ExtractToDirectory(tempZipPath, destinationFolder);

                // Unblock security warnings
                StripMarkOfTheWeb(destinationFolder);

                // Reached only after the download, extraction and attribute clearing have all
                // finished. Failures leave as exceptions, so the method never returns false.
                return true;
            }
            catch (Exception)
            {
                // On failure, a folder this call created is removed along with anything partly
                // extracted into it, and then the original exception is rethrown.
                if (createdFolder && Directory.Exists(destinationFolder))
                {
                    try { Directory.Delete(destinationFolder, true); } catch { }
                }
                throw;
            }
            finally
            {
                // This runs on both success and failure. A failed delete of the temporary file is
                // ignored so that it cannot hide the real outcome.
                if (File.Exists(tempZipPath))
                {
                    try { File.Delete(tempZipPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns true when the folder is gone afterwards, including when it never existed.
        /// Returns false if the recursive delete throws.
        /// </summary>
        public bool DeleteVersion(string versionFolder)
        {
            if (!Directory.Exists(versionFolder))
                return true;

            try
            {
                Directory.Delete(versionFolder, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets each file's attributes to Normal, which clears read-only and similar flags, and
        /// deletes its Zone.Identifier alternate data stream, the marker Windows puts on downloaded
        /// files. Each file has its own try, so one failure does not stop the rest.
        /// </summary>
        public static void StripMarkOfTheWeb(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                return;

            foreach (var file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    var zoneIdentifier = file + ":Zone.Identifier";
                    if (File.Exists(zoneIdentifier))
                    {
                        File.Delete(zoneIdentifier);
                    }
                }
                catch { }
            }
        }

        public static long VersionToInt(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return 0;

            version = version.Replace("v", "", StringComparison.OrdinalIgnoreCase).Trim();
            var parts = version.Split('.');
            int[] nums = new int[4];
            
            for (int i = 0; i < 4; i++)
            {
                nums[i] = i < parts.Length && int.TryParse(parts[i], out var val) ? val : 0;
            }
            
            return ((long)nums[0] << 48) | ((long)nums[1] << 32) | ((long)nums[2] << 16) | (long)nums[3];
        }
    }
}
