/*
 * Compares the version in the install folder's CurrentVersion.json with the newest release row in
 * a MySQL table and, when the release is newer and the user agrees, downloads its zip. The
 * downloaded zip is checked against the row's SHA-2 value, extracted, running SOLRENIX processes
 * are stopped, the installed files are moved into an OLD backup, and the new files are moved into
 * their place. The constructor sets the three folder paths and clears the Update folder before it
 * starts the check. CheckVersions stores latestversion and checksum, which Download and the
 * completion handler later read, so it has to run first.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using AlteRel;
using Newtonsoft.Json;

namespace FuelDirectUpdater
{
    public class Updater
    {
        /// <summary>
        /// Set by GetSoftwareDirectories from the folder holding the running assembly; empty until
        /// then.
        /// </summary>
        public string UpdateDirPath { get; private set; } = string.Empty;
        public string DirPath { get; private set; } = string.Empty;
        public string OLDDirPath { get; private set; } = string.Empty;
        /// <summary>
        /// The release version and a fixed file name are appended to this base to form the download
        /// address.
        /// </summary>
        private string UpdateUrl = General.ReadSetting("SOLRENIX_UPDATER_URL", "https://update-server.example/prisma/update/solrenix/");
        /// <summary>
        /// Every log call in this class writes to this file name.
        /// </summary>
        private string LOGFILE = "manualupdatedownload.txt";
        /// <summary>
        /// Holds two-digit parts such as 01.02.13, or "0" when no Version could be read.
        /// </summary>
        string currentversion = string.Empty;
        /// <summary>
        /// Filled together with checksum from the newest release row; both stay empty if the query
        /// returns no rows.
        /// </summary>
        string latestversion = string.Empty;
        string checksum = string.Empty;
        /// <summary>
        /// Finishes once the check, and a download the user accepted, have run.
        /// </summary>
        public Task Completion { get; } = Task.CompletedTask;
        public Updater()
        {
            // If the Update folder cannot be prepared, no check starts and Completion keeps its
            // already finished task.
            if (GetSoftwareDirectories())
            {
                Completion = CheckVersions();
            }
            
        }

        /// <summary>
        /// The constructor does not wait for it but keeps its task in Completion; errors only reach
        /// the catch below.
        /// </summary>
        private async Task CheckVersions()
        {
            try
            {
                // If CurrentVersion.json is missing, this throws and the outer catch ends the
                // check before the database is queried.
                using (StreamReader reader = new StreamReader(DirPath + Path.DirectorySeparatorChar + "CurrentVersion.json"))
                {
                    dynamic item = JsonConvert.DeserializeObject<dynamic>(reader.ReadToEnd());
                    if (item != null)
                    {
                        try
                        {
                            // Any failure reading Version, such as a missing key, falls back to
                            // "0" below.
                            currentversion = item["Version"].Value.ToString();
                        }
                        catch
                        {
                            currentversion = "0";
                        }

                        if(currentversion != "0")
                        {
                            string[] versions = currentversion.Split('.');
                            // For example, 1.2.13 becomes 01.02.13. Fewer than three parts, or a
                            // part that is not a number, throws and ends the check in the outer
                            // catch.
                            currentversion = string.Format("{0:00}.{1:00}.{2:00}", int.Parse(versions[0]), int.Parse(versions[1]), int.Parse(versions[2]));

                        }
                            
                    }
                }

                // The newest row is chosen by id, not by the highest version number.
                string query = "SELECT version, sha2 FROM releasedversions WHERE software = 36 ORDER BY id DESC LIMIT 1";
                DataTable dataTable = await DataAccess.FillDataTable(query, General.UpdateConnectionString, DBTypes.MySQL);
                if (dataTable != null)
                {
                    // With LIMIT 1 the loop body runs at most once.
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        latestversion = dataRow["version"].ToString();
                        checksum = dataRow["sha2"].ToString();
                    }
                }

                // Both strings lose their dots and are compared as integers. For example, 01.02.13
                // against 01.03.00 gives 10213 < 10300, so an update is offered. The database
                // value is not reformatted first.
                int current = Utils.ParseInt(currentversion.Replace(".", ""));
                int latest = Utils.ParseInt(latestversion.Replace(".", ""));

                if (current < latest)
                {
                    Console.WriteLine("Latest Version available for FuelDirect 2 is : v" + latestversion + " Current installed Version is : v" + currentversion);
                    Console.WriteLine("Would you like to update now [y/n]");
                    var pressedKey = new ConsoleKeyInfo();
                    // Any key other than Y or N is read again. A newline follows every key except
                    // Enter, so the next read starts on a fresh line.
                    while (pressedKey.Key != ConsoleKey.Y && pressedKey.Key != ConsoleKey.N)
                    {
                        pressedKey = Console.ReadKey();
                        if (pressedKey.Key != ConsoleKey.Enter)
                        {
                            Console.WriteLine();
                        }
                    }
                    if (pressedKey.Key == ConsoleKey.Y)
                    {
                        // Returns once the download and its completion handler have run, unless
                        // the install has already ended the process.
                        await Download();
                    }
                    else if (pressedKey.Key == ConsoleKey.N)
                    {
                        // Declining quits straight away.
                        Environment.Exit(0);
                    }
                }
                else
                {
                    Console.WriteLine("Software is up to date.");
                }


            }
            catch (Exception ex)
            {
                // An error in the check only prints its message, so Completion still finishes
                // normally.
                Console.Write(ex.Message);
            }
        }

        private bool GetSoftwareDirectories()
        {
            try
            {
                DirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                UpdateDirPath = DirPath + Path.DirectorySeparatorChar + "Update";
                OLDDirPath = DirPath + Path.DirectorySeparatorChar + "OLD";
                // Removes any Update folder left by an earlier run. Its result is not used, and
                // the Exists check below recreates the folder when it is gone.
                Utils.DeleteDirectory(UpdateDirPath, LOGFILE);
                if (!Directory.Exists(UpdateDirPath))
                {
                    try
                    {
                        Directory.CreateDirectory(UpdateDirPath);
                    }
                    catch (Exception e)
                    {
                        Utils.LogMsg("GetSoftwareDirectories", LOGFILE, e);
                        // Returning false stops the constructor from starting the check.
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Utils.LogMsg("Initializing Dirs for Updater", LOGFILE, e);
                return false;
            }
        }

        /// <summary>
        /// The completion event goes on to verify and install the release; it runs before the
        /// await returns.
        /// </summary>
        async Task Download()
        {
            try
            {
                // For release 01.03.00 this gives Update/Update01.03.00.zip. A file left with that
                // name is deleted first.
                string localPath = UpdateDirPath + Path.DirectorySeparatorChar + "Update" + latestversion + ".zip";
                if (File.Exists(localPath))
                    File.Delete(localPath);
                using (WebClient client = new WebClient())
                {
                    
                    using (AutoResetEvent waiter = new AutoResetEvent(false))
                    {
                        // For example, the base URL followed by 01.03.00/SOLRENIX.zip.
                        string downloadUrl = UpdateUrl + latestversion + "/SOLRENIX.zip";
                        // Both handlers are attached before the download starts, so progress and
                        // completion reach them.
                        client.DownloadProgressChanged += (s, e) => client_DownloadProgressChanged(s, e);
                        client.DownloadFileCompleted += (s, e) => client_DownloadFileCompleted(s, e);

                        await client.DownloadFileTaskAsync(new Uri(downloadUrl), localPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
        }

        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                double bytesIn = e.BytesReceived;
                double totalBytes = e.TotalBytesToReceive;
                // For example, 5,242,880 of 10,485,760 bytes gives 50%.
                double percentage = bytesIn / totalBytes * 100;
                // The leading \r returns to the start of the line, so each update overwrites the
                // last one.
                Console.Write("\r Downloaded " + e.BytesReceived.ToString() + " of " + e.TotalBytesToReceive.ToString() + " - " + Math.Round(percentage, 2).ToString() + "%");
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
        }

        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // A missing zip means the download did not produce a file, and nothing is
                // installed.
                if (!File.Exists(UpdateDirPath + Path.DirectorySeparatorChar + "Update" + latestversion + ".zip"))
                {
                    Utils.LogMsg("Unable to download FuelDirect2 to " + UpdateDirPath, LOGFILE, null);
                    Console.Write("Unable to download FuelDirect2");
                    return;
                }

                Console.WriteLine("Validating Files...");
                // The computed hash is compared as a plain string with the sha2 value from the
                // database, so case and format have to match.
                if (Utils.FileCheckSumSHA2(UpdateDirPath + Path.DirectorySeparatorChar + "Update" + latestversion + ".zip") == checksum)
                {
                    // Extracts beside the zip into Update. ExtractToDirectory throws if a target
                    // file already exists, which ends the handler in the catch.
                    ZipFile.ExtractToDirectory(UpdateDirPath + Path.DirectorySeparatorChar + "Update" + latestversion + ".zip", UpdateDirPath);
                    Utils.LogMsg("FuelDirect2 v. " + latestversion + " download successful.", LOGFILE, null);
                    Console.WriteLine("Files extracted successfully");
                    //kill all related software
                    Process[] processes = Process.GetProcesses();
                    foreach (Process proc in processes)
                    {
                        // SOLRENIX is stopped only after a good extraction, so a failed download leaves
                        // it running.
                        if (proc.ProcessName == "SOLRENIX")
                            proc.Kill();
                    }
                    //create .OLD dir and move all old files to old dir

                    try
                    {
                        if (Directory.Exists(OLDDirPath))
                        {
                            // Only one backup is kept; the one from the previous update is
                            // removed, and the install stops if it cannot be.
                            if (!Utils.DeleteDirectory(OLDDirPath, LOGFILE))
                                return;
                        }
                        // OLD is created empty to receive the current install below.
                        Directory.CreateDirectory(OLDDirPath);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogMsg("Deleting .OLD", LOGFILE, ex);
                        return;
                    }

                    // Moves the installed files into OLD, leaving OLD, Update and PIE_Data where
                    // they are; if this fails, what was moved goes back and the new files are not
                    // moved in.
                    if (!Utils.MoveDirContents(DirPath, OLDDirPath, LOGFILE, OLDDirPath, UpdateDirPath, DirPath + Path.DirectorySeparatorChar + "PIE_Data"))
                    {
                        // Rollback: whatever reached OLD is moved back into the install folder.
                        Utils.MoveDirContents(OLDDirPath, DirPath, LOGFILE, OLDDirPath, UpdateDirPath);
                        return;
                    }

                    //move all new files out (if something goes wrong move back)
                    if (!Utils.MoveDirContents(UpdateDirPath, DirPath, LOGFILE, OLDDirPath, UpdateDirPath))
                    {
                        // If moving the new files in fails, the backed-up files are moved back;
                        // the process still exits below.
                        Utils.MoveDirContents(OLDDirPath, DirPath, LOGFILE, OLDDirPath, UpdateDirPath);
                    }
                    // A download error is only logged here, after the install steps, to its own
                    // log file.
                    if (e.Error != null)
                    {
                        if (e.Error.Message.Length > 0)
                        {
                            if (e.Error.InnerException != null)
                            {
                                Console.WriteLine("Error" + e.Error.InnerException.Message);
                            }
                            Utils.LogMsg(e.Error.Message, "ErrorDownloadFile.txt", e.Error);
                        }
                    }
                    // Exiting here ends the process, so Main's wait on Completion never returns.
                    Environment.Exit(0);
                }
                else
                {
                    // On a mismatch the zip stays in Update, nothing is installed, and the method
                    // returns.
                    Console.WriteLine("Invalid Checksum");
                }


            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
        }

    }
}
