/*
 * Backs up IIS-hosted application folders to Azure Blob storage and records host inventory in
 * Azure Table storage. Run first walks every site, application and virtual directory. For each
 * directory that holds the marker config file, it copies the folder to a staging folder under the
 * temp path, zips it and uploads the zip. After all sites, it deletes this machine's old zips. A
 * second pass then reads the OS, memory, IIS version and a deployed DLL's version, and inserts one
 * table row per site key that does not exist yet. Both passes use the same settings, and the
 * backup pass owns the temp folder, which the constructor resets and the backup pass deletes when
 * it finishes.
 */
using Zenlatro.Backup.Entities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.DataMovement;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Reflection;

namespace Zenlatro.Backup
{
    public class VirtualMachine : ISyncBackup
    {
        /// <summary>
        /// Ends with a separator, so plain concatenation with a file or folder name, as done for
        /// the zip path and zip source, yields a valid path; static, so every instance shares the
        /// same folder.
        /// </summary>
        private static readonly string TempFolderPath = Path.Combine(Path.GetTempPath(), "zenlatro") + Path.DirectorySeparatorChar;
        private readonly BackupSettings _settings;
        /// <summary>
        /// Throws when the storage connection string or container name is null or empty. It then
        /// deletes and recreates the temp folder, so creating an instance discards whatever an
        /// earlier run left there.
        /// </summary>
        public VirtualMachine(BackupSettings settings)
        {
            _settings = settings;

            if (string.IsNullOrEmpty(_settings.AzureStorageConnectionString))
            {
                ConsoleLogger.ShowError("Check Azure Storage Connection Configuration of Backup Settings");
                throw new Exception("Missing Configurations for Backup Settings");
            }

            if (string.IsNullOrEmpty(_settings.BackupContainerName))
            {
                ConsoleLogger.ShowError("Check Backup Container name Configuration of Backup Settings");
                throw new Exception("Missing Configurations for Backup Settings");
            }

            var tempDirectory = new DirectoryInfo(TempFolderPath);
            if (Directory.Exists(tempDirectory.FullName))
            {
                Directory.Delete(tempDirectory.FullName, true);
            }
            Directory.CreateDirectory(tempDirectory.FullName);
        }

        /// <summary>
        /// Backup runs first and removes the temp folder as it finishes; the inventory pass does
        /// not use that folder, so it still runs on an empty or failed backup.
        /// </summary>
        public void Run()
        {
            BackupAppManagerFiles();
            GetVmDetails();
        }

        public void BackupAppManagerFiles()
        {
            var stopWatch = Stopwatch.StartNew();
            var tempDirectory = new DirectoryInfo(TempFolderPath);
            try
            {
                // ServerManager reads the local IIS configuration; the using declaration disposes
                // it when the try block ends.
                using var server = new ServerManager();
                foreach (var site in server.Sites)
                {
                    var siteName = site.Name;

                    ConsoleLogger.ShowInfo($"Backup process started for \"{siteName}\"");

                    foreach (var app in site.Applications)
                    {
                        foreach (var vd in app.VirtualDirectories)
                        {
                            try
                            {
                            ConsoleLogger.ShowInfo($"Started processing \"{vd.PhysicalPath}\"");

                            // Expands environment variables such as %SystemDrive% that IIS allows
                            // in physical paths, so the directory calls below get a real path.
                            var directory = Environment.ExpandEnvironmentVariables(new DirectoryInfo(vd.PhysicalPath).ToString());

                            //Checking Files existance
                            if (!Directory.EnumerateFiles(directory).Any(f => f.IndexOf("interchange.settings.config", StringComparison.OrdinalIgnoreCase) > 0))
                            {
                                // Reached when no top-level file in the directory (EnumerateFiles
                                // is not recursive) has a full path containing
                                // interchange.settings.config, compared case-insensitively; such
                                // directories are skipped without staging.
                                ConsoleLogger.ShowWarning($"Website {siteName} / Application {vd.PhysicalPath} is not related to Zenlatro AppManager.");
                                continue;
                            }

                            ConsoleLogger.ShowInfo("Started processing Website / Application of Zenlatro AppManager");
                            var sourceDirectory = new DirectoryInfo(directory);
                            // Staging folders are named by the last path segment only, so a staging
                            // folder left by an earlier directory with the same name is emptied first.
                            var stagingPath = Path.Combine(TempFolderPath, sourceDirectory.Name);
                            if (Directory.Exists(stagingPath))
                            {
                                Directory.Delete(stagingPath, true);
                            }
                            var tempSubfolder = tempDirectory.CreateSubdirectory(sourceDirectory.Name);

                            ConsoleLogger.ShowInfo($"Copying files and folders of \"{vd.PhysicalPath}\"");

                            // Recreates the whole folder tree first, so that every File.Copy below
                            // already has its target folder.
                            foreach (var dirPath in Directory.GetDirectories(directory, "*", SearchOption.AllDirectories))
                            {
                                // Any folder named exactly "logs" below the source directory is
                                // skipped, with an ordinal, case-sensitive match.
                                if (IsInLogsFolder(directory, dirPath))
                                    continue;
                                Directory.CreateDirectory(dirPath.Replace(directory, tempSubfolder.ToString()));
                            }

                            // In test mode only the empty folder tree is staged, but the zip and
                            // upload still run, so the uploaded archive holds folders without
                            // files.
                            if (!_settings.TestMode)
                            {
                                foreach (var newPath in Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories))
                                {
                                    if (IsInLogsFolder(directory, newPath))
                                        continue;
                                    // The carriage return rewrites the same console line for each
                                    // file instead of printing one line per file.
                                    Console.Write("\rTransferrring file: {0}", newPath);
                                    File.Copy(newPath, newPath.Replace(directory, tempSubfolder.ToString()), true);
                                }
                            }

                            ConsoleLogger.ShowInfo($"Completed Copying files and folders of \"{vd.PhysicalPath}\"");

                            // Uses local time to the minute, with the hour unpadded, so 9:05
                            // yields ...905 after the day. Two directories finished within one
                            // minute get the same name, which is why an existing local zip is
                            // deleted first; their blob paths still differ by site and folder
                            // name.
                            var fileName = $"{DateTime.Now:yyyyMMddHmm}.zip";
                            var filePath = TempFolderPath + fileName;

                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }

                            ConsoleLogger.ShowInfo($"Preparing zip file \"{fileName}\"");

                            // The source equals the staging path, and includeBaseDirectory true
                            // puts a top folder named after the source directory inside the
                            // archive.
                            ZipFile.CreateFromDirectory(TempFolderPath + tempSubfolder.Name, filePath,
                                CompressionLevel.Optimal, true);

                            // Blocks until the upload finishes, so each directory's zip is on the
                            // blob store before the next directory is staged.
                            TransferLocalFileToAzureBlob(_settings.AzureStorageConnectionString, _settings.BackupContainerName, _settings.RetentionDays,
                                fileName, siteName, sourceDirectory.Name).Wait();

                            ConsoleLogger.ShowSuccess($"Completed processing \"{vd.PhysicalPath}\"");
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                                // IO and access errors end work on this one directory only; the
                                // loops go on with the next directory.
                                ConsoleLogger.ShowError($"Failed processing \"{vd.PhysicalPath}\" : " + ex.Message);
                            }
                        }
                    }

                    ConsoleLogger.ShowSuccess($"Backup process Completed for \"{siteName}\"");
                }

                // Runs once after all sites and only over blobs under this machine's name folder;
                // an access error escaping the loops skips it.
                PerformRetention(_settings.AzureStorageConnectionString, _settings.BackupContainerName, Environment.MachineName, _settings.RetentionDays);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Reached for access errors outside a single directory's processing, such as while
                // reading the site list; the temp folder is still deleted afterwards.
                ConsoleLogger.ShowError("Un Authorized error from website folder : " + ex.Message);
            }
            //To clear temp folder
            Directory.Delete(tempDirectory.FullName, true);

            stopWatch.Stop();
            // Components are printed unpadded, so 2 minutes 5.04 seconds shows as 0:2:5:40.
            ConsoleLogger.ShowInfo($"Total Duration:{stopWatch.Elapsed.Hours}:{stopWatch.Elapsed.Minutes}:{stopWatch.Elapsed.Seconds}:{stopWatch.Elapsed.Milliseconds}");

            ConsoleLogger.ShowInfo("Completed Process of Backup.");
        }

        /// <summary>
        /// The retention argument is accepted but not read here; deletion by age happens only in
        /// PerformRetention.
        /// </summary>
        private static async Task TransferLocalFileToAzureBlob(string connection, string container, int retention,
            string fileName, string siteName, string virtualDirectoryName)
        {
            var client = GetBlobClient(connection);
            var cloudBlobContainer = client.GetContainerReference(container);
            // Access is set to private only when this call created the container; an existing
            // container keeps its current access level.
            if (await cloudBlobContainer.CreateIfNotExistsAsync())
            {
                await cloudBlobContainer.SetPermissionsAsync(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off });
            }

            var localFileFullPath = Path.Combine(TempFolderPath, fileName);
            // Blob names follow machine/site/folder/zip, and that machine prefix is what
            // PerformRetention lists and matches on.
            var blockBlob = cloudBlobContainer.GetBlockBlobReference($"{Environment.MachineName}/{siteName}/{virtualDirectoryName}/{fileName}");

            ConsoleLogger.ShowInfo($"Transfer started for \"{fileName}\" (\"{siteName}\") to \"{container}\"");
            // The DataMovement transfer manager reads the zip from the temp folder, so the file
            // must stay there until this completes.
            await TransferManager.UploadAsync(localFileFullPath, blockBlob);
            ConsoleLogger.ShowInfo($"Transfer completed for \"{fileName}\" (\"{siteName}\") to \"{container}\"");
        }

        /// <summary>
        /// Collects every blob name under the machine prefix first, then checks and deletes them
        /// one by one. This keeps the listing separate from the deletes.
        /// </summary>
        private static void PerformRetention(string connection, string container, string prefix,
            int retentionDays)
        {
            ConsoleLogger.ShowInfo($"Removing files based on Retention period of {retentionDays} days");
            // With 7 retention days, a zip last modified 8 days ago falls before the cutoff and is
            // deleted, and one from 6 days ago is kept. With 0 days the cutoff is the current
            // moment, so zips uploaded earlier in this same run also count as older.
            var cutoff = DateTime.UtcNow.AddDays(-retentionDays);

            var client = GetBlobClient(connection);
            var containerObj = client.GetContainerReference(container);
            BlobContinuationToken token = null;
            var options = new BlobRequestOptions();
            var cancellationToken = new System.Threading.CancellationToken();
            var itemToDelete = new List<string>();
            //https://docs.microsoft.com/en-us/azure/storage/blobs/storage-blob-scalability-targets
            do
            {
                // The true argument asks for a flat listing, so blobs in nested site and folder
                // paths are returned. Each segment holds at most 1000 items, and the loop repeats
                // until the service returns no continuation token.
                var resultSegment = containerObj
                    .ListBlobsSegmentedAsync(prefix + "/", true, new BlobListingDetails(), 1000, token, options,
                        null, cancellationToken).Result;

                // The URI path is /container/name, so removing the /container/ part leaves the
                // blob name that GetBlockBlobReference expects.
                itemToDelete.AddRange(resultSegment.Results.Select(item => item.Uri.AbsolutePath.Replace("/" + container + "/", "")));
                token = resultSegment.ContinuationToken;
            } while (token != null);

            foreach (var file in itemToDelete)
            {
                var myBlob = containerObj.GetBlockBlobReference(file);
                // Exists also loads the blob properties, which the LastModified check below
                // depends on; the prefix match is case-insensitive and includes the trailing
                // separator, so only this machine's folder matches.
                if (myBlob.ExistsAsync(cancellationToken).Result && myBlob.Name.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase) && myBlob.Name.EndsWith(".zip"))
                {
                    // A blob without a last-modified value is never deleted.
                    if (myBlob.Properties.LastModified != null)
                    {
                        if (myBlob.Properties.LastModified.Value < cutoff)
                        {
                            ConsoleLogger.ShowInfo("Deleting file " + myBlob.Name);
                            myBlob.Delete();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses the connection string again on each call. The full namespace is needed because
        /// the table library also defines a CloudStorageAccount.
        /// </summary>
        private static CloudBlobClient GetBlobClient(string connection) =>
            Microsoft.Azure.Storage.CloudStorageAccount.Parse(connection).CreateCloudBlobClient();

        /// <summary>
        /// Strips the root and splits on both separator kinds. For root C:\site and path
        /// C:\site\app\logs\a.txt, this gives "", "app", "logs" and "a.txt", so it matches; a file
        /// named logs would match too.
        /// </summary>
        private static bool IsInLogsFolder(string root, string path) =>
            path.Substring(root.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("logs");


        /// <summary>
        /// Any exception in this pass is caught once at the end, so a failure on one virtual
        /// directory stops the remaining ones.
        /// </summary>
        public void GetVmDetails()
        {
            try
            {
                ConsoleLogger.ShowInfo("Starting to get VM Details of \"" + Environment.MachineName + "\"");

                using var server = new ServerManager();

                int siteCount = server.Sites.Count;
                if (siteCount > 0)
                {
                    // Serializes all site names into one JSON string such as
                    // {"Websitename":["A","B"]}, and every row written in this pass stores that
                    // same string.
                    string sites = JsonConvert.SerializeObject(new
                    {
                        Websitename = server.Sites.Select(s => s.Name).ToList()
                    });

                    foreach (var site in server.Sites)
                    {
                        string siteName = site.Name;
                        foreach (var application in site.Applications)
                        {
                            foreach (var virtualDirectory in application.VirtualDirectories)
                            {
                                // Looks for zenlatro.common.dll in the bin folder of each virtual
                                // directory to stamp the row with the deployed version.
                                string commonDllPath = Path.Combine(new DirectoryInfo(Environment.ExpandEnvironmentVariables(new DirectoryInfo(virtualDirectory.PhysicalPath).ToString()) + @"\bin").FullName, "zenlatro.common.dll");
                                var fileinfo = new FileInfo(commonDllPath);
                                // Without the DLL, the key is the site name plus _00000, so every
                                // such virtual directory in one site shares a single row.
                                var rowKey = (siteName + "_00000");
                                string assemblyVersion = "00000";
                                if (fileinfo.Exists)
                                {
                                    var lastModified = fileinfo.LastWriteTime;
                                    string dateString = lastModified.ToString("u");
                                    assemblyVersion = GetVersions(commonDllPath)["ProductVersion"];
                                    // For site Shop with product version 1.2.3, the key becomes
                                    // Shop_1.2.3_ followed by the "u" sortable timestamp.
                                    // Redeploying a new version or a rewritten DLL therefore
                                    // produces a new row instead of changing the old one.
                                    rowKey = siteName + "_" + assemblyVersion + "_" + dateString;
                                }
                                // Called once per virtual directory; GetResult blocks, and any
                                // errors inside SaveVmDetails are logged there rather than thrown
                                // back here.
                                SaveVmDetails(_settings.AzureStorageConnectionString, _settings.VmHostingTable, siteCount, sites, siteName, rowKey, assemblyVersion).GetAwaiter().GetResult();
                            }
                        }
                    }

                    ConsoleLogger.ShowSuccess("Completed processing to get VM Details of \"" + Environment.MachineName + "\"");
                }
                else
                {
                    ConsoleLogger.ShowWarning("No Site available in the VM \"" + Environment.MachineName + "\"");
                }
            }
            catch (Exception e)
            {
                ConsoleLogger.ShowError("Error while updating VM Details: " + e.Message);
            }
        }


        /// <summary>
        /// Returns caption, version and architecture of the first operating system instance WMI
        /// reports, joined by commas.
        /// </summary>
        private static string GetOsInformation()
        {
            try
            {
                foreach (var mo in
                    new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get())
                    return ((string)mo["Caption"]).Trim() + ", " + (string)mo["Version"] + ", " + (string)mo["OSArchitecture"];
                // Reached only when the WMI query returns no instances.
                return "BIOS Maker: Unknown";
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("Excepption at OS Information check : " + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Sums Capacity, in bytes, over all memory modules and truncates the total to whole
        /// gibibytes. Two 8589934592-byte modules give 17179869184 bytes and thus 16GB, while 1.5
        /// GiB would show as 1GB.
        /// </summary>
        private static string GetPhysicalMemory()
        {
            try
            {
                var scope = new ManagementScope();
                var q = new ObjectQuery("SELECT Capacity FROM Win32_PhysicalMemory");
                var searcher = new ManagementObjectSearcher(scope, q);
                var coll = searcher.Get();
                long capacity = 0;
                foreach (ManagementObject memoryModule in coll)
                {
                    var memory = Convert.ToInt64(memoryModule["Capacity"]);
                    capacity = capacity + memory;
                }
                capacity = (((capacity / 1024) / 1024) / 1024);
                return capacity.ToString() + "GB";
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("Expection at Physical memory check : " + ex.Message);
                return "";
            }
        }
        private static int GetIisVersion()
        {
            try
            {
                using var registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W3SVC\Parameters");
                // A missing key or a missing value makes this line throw, and the catch then
                // returns 0.
                return (int)registryKey.GetValue("MajorVersion");
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("Expection at IIS Version check : " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Inserts a row only when no row with the same partition and row key exists, so existing
        /// rows are never overwritten; the table is created on first use.
        /// </summary>
        private static async Task SaveVmDetails(string connection, string tableName, int totalSites, string sites, string site, string rowkeyvalue, string assemblyversion)
        {
            try
            {
                var storageAccount = Microsoft.Azure.Cosmos.Table.CloudStorageAccount.Parse(connection);
                var tableClient = storageAccount.CreateCloudTableClient();
                var table = tableClient.GetTableReference(tableName);
                await table.CreateIfNotExistsAsync();

                // Built before the lookup on every call, so the WMI and registry queries run once
                // per virtual directory even when the row already exists.
                VmEntity vmdetails = new VmEntity(Environment.MachineName, rowkeyvalue)
                {
                    OSInformation = GetOsInformation(),
                    RAMinstalled = GetPhysicalMemory(),
                    IISVersion = GetIisVersion().ToString(),
                    Iiswebsite = sites,
                    Websitecount = totalSites,
                    CPU = Environment.ProcessorCount,
                    AssemblyVersion = assemblyversion,
                    Type = "VM"
                };


                // The partition key is the machine name, so all rows for one host share a
                // partition and differ by site and version key.
                var retrieveVMDetails = TableOperation.Retrieve<VmEntity>(Environment.MachineName, rowkeyvalue);
                var retrievedResult = await table.ExecuteAsync(retrieveVMDetails);
                var existingVmDetails = (VmEntity)retrievedResult.Result;
                if (existingVmDetails == null)
                {
                    var insertValue = TableOperation.Insert(vmdetails);
                    ConsoleLogger.ShowInfo($"Adding VM Hosted detail for \"{Environment.MachineName}\" - \"{site}\" ");
                    await table.ExecuteAsync(insertValue);
                }
                else
                {
                    // An existing row is left unchanged, even if memory, OS or site list now
                    // differ.
                    ConsoleLogger.ShowInfo($"No Changes to \"{Environment.MachineName}\" - \"{site}\" ");
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("Expection at Azure table storage : " + ex.Message);
            }

        }
        /// <summary>
        /// Returns ProductVersion and FileVersion entries for the given file, or for the running
        /// assembly when the path is null or empty. On error it logs and returns whatever entries
        /// were added, possibly none. GetVmDetails indexes ProductVersion directly, so an empty
        /// result there ends that pass through its handler.
        /// </summary>
        private static Dictionary<string, string> GetVersions(string file)
        {
            Dictionary<string, string> versions = new Dictionary<string, string>();
            try
            {
                string productversion;
                string fileversion;
                if (!string.IsNullOrEmpty(file))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(file);
                    productversion = versionInfo.ProductVersion;
                    fileversion = versionInfo.FileVersion;
                }
                else
                {
                    Assembly assem = Assembly.GetExecutingAssembly();

                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(assem.Location);
                    productversion = assem.GetName().Version.ToString();
                    fileversion = fileVersionInfo.FileVersion;
                }
                versions.Add("ProductVersion", productversion);
                versions.Add("FileVersion", fileversion);
            }
            catch (Exception e)
            {
                ConsoleLogger.ShowInfo(e.ToString());
            }
            return versions;
        }
    }
}
