/*
 * Hashes a folder tree off the calling thread and writes the results as a text protocol.
 * mkHashWorker only builds the BackgroundWorker; the caller subscribes to ProgressChanged, starts
 * it and collects the FileItem states, which, after filtering by Include, are passed to
 * mkProtocol.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrileNoGui
{
    static class Tools
    {
        /// <summary>
        /// Hashes every file of dir and its subfolders with SHA-256. Progress states are strings
        /// for the log and a FileItem for each file.
        /// </summary>
        public static BackgroundWorker mkHashWorker(string dir)
        {
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += (object sender, DoWorkEventArgs e) =>
            {
                worker.ReportProgress(0, string.Format("Počítají se otisky souborů v adresáři '{0}' ...\n", dir));
                int count = 0;
                // Only errors while opening or reading one file are caught below. An error while
                // listing the folders ends DoWork, and BackgroundWorker hands it to
                // RunWorkerCompleted as Error.
                foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // For dir/sub/b.txt this gives sub/b.txt, with the platform's own separator.
                    var name = Path.GetRelativePath(dir, path);
                    try
                    {
                        using (var stream = File.OpenRead(path))
                        {
                            // Uppercase hex, 64 characters for the 32-byte SHA-256 digest.
                            var hash = Convert.ToHexString(SHA256.HashData(stream));
                            worker.ReportProgress(0, new FileItem { FileName = name, Include = true, Hash = hash });
                        }
                        // count holds only files that were hashed. With three files and one
                        // unreadable, two FileItems arrive and the final message reports 2.
                        count++;
                    }
                    catch (Exception exc)
                    {
                        worker.ReportProgress(0, string.Format("Soubor '{0}' nelze přečíst: {1}\n", name, exc.Message));
                    }
                }
                // Every report is at 0 percent except this last one.
                worker.ReportProgress(100, string.Format("Hotovo, souborů: {0}\n", count));
            };
            return worker;
        }

        /// <summary>
        /// Writes the protocol of the included files into dir and returns its path.
        /// </summary>
        public static string mkProtocol(FileItem[] files, string dir, string signer, string evidenceNumber, DateTime date)
        {
            var text = new StringBuilder();
            text.AppendFormat("Číslo z evidence výsledků: {0}\n", evidenceNumber);
            text.AppendFormat("Datum: {0:dd.MM.yyyy}\n", date);
            text.AppendFormat("Podepsal: {0}\n\n", signer);
            // Every item is written as given; Include is not checked here.
            foreach (var file in files)
            {
                text.AppendFormat("{0}  {1}\n", file.Hash, file.FileName);
            }
            // protokol.txt is written inside the hashed folder and replaces any earlier one.
            // File.WriteAllText with Encoding.UTF8 writes a byte order mark first.
            var path = Path.Combine(dir, "protokol.txt");
            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
            return path;
        }
    }
}
