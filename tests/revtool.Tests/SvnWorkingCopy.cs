/*
 * Builds a throw-away Subversion repository and its checkouts under a unique temporary folder,
 * using the svnadmin and svn command-line tools, and deletes the whole folder in Dispose. The
 * constructor's steps must run in order: create the repo, make the layout (revision 1), commit the
 * pack files (revision 2), update, then check out the branch. Start launches every child process.
 * Svn wraps it for setup and fails the fixture on any nonzero exit, while Run wraps it to start
 * the revtool under test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace revtool.Tests {
    /// <summary>
    /// A throw-away Subversion repository with a checkout of trunk, holding a committed pack.info
    /// "revtool/1.4.2-beta" and plain.info "revtool/1.4.2" at revision 2, and a checkout of a
    /// branch with an unversioned pack.info "revtool/1.4.2".
    /// </summary>
    public class SvnWorkingCopy : IDisposable {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each fixture instance gets its
        /// own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "revtool-" + Guid.NewGuid().ToString("N"));
        public string Trunk { get { return Path.Combine(Root, "wc"); } }
        public string Branch { get { return Path.Combine(Root, "bwc"); } }
        public string Outside { get { return Path.Combine(Root, "none"); } }

        public SvnWorkingCopy () {
            Directory.CreateDirectory(Outside);
            var url = "file://" + Path.Combine(Root, "repo");
            Svn(Root, "svnadmin", "create", "repo");
            Svn(Root, "svn", "mkdir", "-m", "layout", "--parents", url + "/trunk", url + "/branches/b1");
            Svn(Root, "svn", "checkout", url + "/trunk", Trunk);
            File.WriteAllText(Path.Combine(Trunk, "pack.info"), "# pacote\npack\nrevtool/1.4.2-beta\n");
            File.WriteAllText(Path.Combine(Trunk, "plain.info"), "pack\nrevtool/1.4.2\n");
            Svn(Trunk, "svn", "add", "pack.info", "plain.info");
            Svn(Trunk, "svn", "commit", "-m", "pack");
            // Update brings the whole trunk checkout to revision 2, the one the tests expect to
            // see reported.
            Svn(Trunk, "svn", "update");
            Svn(Root, "svn", "checkout", url + "/branches/b1", Branch);
            // This file is never added, so it stays unversioned in the branch checkout.
            File.WriteAllText(Path.Combine(Branch, "pack.info"), "pack\nrevtool/1.4.2\n");
        }

        static void Svn (string dir, string tool, params string[] args) {
            var r = Start(dir, tool, args);
            Assert.True(r.Code == 0, tool + " " + string.Join(" ", args) + ": " + r.Err);
        }

        static Result Start (string dir, string file, string[] args) {
            var info = new ProcessStartInfo(file) {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var a in args)
                info.ArgumentList.Add(a);
            // Forces the C locale so locale-dependent tool output does not vary between machines.
            info.Environment["LC_ALL"] = "C";
            using (var proc = Process.Start(info)) {
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe can fill and stall the child. WaitForExit comes before ExitCode is
                // read.
                var err = proc.StandardError.ReadToEndAsync();
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return new Result { Code = proc.ExitCode, Out = output, Err = err.Result };
            }
        }

        /// <summary>
        /// Starts the built revtool in the given folder, as a user would.
        /// </summary>
        public Result Run (string dir, params string[] args) {
            // Expects a built revtool executable in the test output folder.
            return Start(dir, Path.Combine(AppContext.BaseDirectory, "revtool"), args);
        }

        public void Dispose () {
            Directory.Delete(Root, true);
        }

        public class Result {
            public int Code;
            public string Out;
            public string Err;
        }
    }
}
