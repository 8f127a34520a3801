/*
 * Checks that the hash worker lists every file with its SHA-256 and logs, rather than lists, a
 * file it cannot read. hashFolder runs the worker to its end and returns every progress state in
 * order. makeFolder builds the two-level sample folder that the signing tests also use.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BrileNoGui;
using Xunit;

namespace BrileNoTests
{
    public class HashingTests
    {
        /// <summary>
        /// Runs each posted callback at once, so the worker's states arrive in order on its own
        /// thread, as they would on the window's.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        internal static List<object> hashFolder(string dir)
        {
            var states = new List<object>();
            var done = new ManualResetEventSlim();
            var worker = Tools.mkHashWorker(dir);
            worker.ProgressChanged += (sender, e) => states.Add(e.UserState);
            worker.RunWorkerCompleted += (sender, e) => done.Set();
            var old = SynchronizationContext.Current;
            // BackgroundWorker captures the current context when RunWorkerAsync is called, so the
            // swap only has to last for that call. ProgressChanged then runs inline on the worker
            // thread, with no message loop needed.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            worker.RunWorkerAsync();
            SynchronizationContext.SetSynchronizationContext(old);
            // RunWorkerCompleted follows the last report, so once done is set every state is in
            // the list. A run longer than 30 seconds fails the test.
            Assert.True(done.Wait(30000));
            return states;
        }

        internal static string makeFolder()
        {
            string dir = Directory.CreateTempSubdirectory("brileno").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // WriteAllText without an encoding writes UTF-8 with no byte order mark, the same
            // bytes that sha256 hashes below.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "výsledek A");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "výsledek B");
            return dir;
        }

        private static string sha256(string text)
        {
            return System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void hashesEveryFileOfTheFolderAndItsSubfolders()
        {
            string dir = makeFolder();

            var states = hashFolder(dir);

            // Sorted because the enumeration order is not fixed.
            var rows = states.OfType<FileItem>().OrderBy(f => f.FileName).ToList();
            // Path.Combine gives the same separator that GetRelativePath uses.
            Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, rows.Select(f => f.FileName));
            Assert.Equal(new[] { sha256("výsledek A"), sha256("výsledek B") }, rows.Select(f => f.Hash));
            Assert.All(rows, f => Assert.True(f.Include));
            Assert.NotEmpty(states.OfType<string>());
            Assert.All(states.OfType<string>(), s => Assert.EndsWith("\n", s));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void unreadableFileIsLoggedAndTheOthersListed()
        {
            string dir = makeFolder();
            // A link to a missing target is still listed, but it fails to open.
            File.CreateSymbolicLink(Path.Combine(dir, "rozbity"), Path.Combine(dir, "neexistuje"));

            var states = hashFolder(dir);

            Assert.Equal(2, states.OfType<FileItem>().Count());
            Assert.Contains(states.OfType<string>(), s => s.Contains("rozbity"));
            Directory.Delete(dir, true);
        }
    }
}
