/*
 * Runs the real updater.exe against scratch installations and checks what app/ holds afterwards.
 * Three paths are covered: recovery when the version argument is missing or not numeric, a
 * successful update, and recovery after a failed update. In every case the program must end up
 * installed and started. The shared collection keeps tests from running at the same time on port
 * 803.
 */
using System.IO;
using Xunit;

namespace BrivoBex.Tests
{
    /// <summary>updater.exe run as its users run it: under Mono with MONO_IOMAP=all, in the program's folder. One at a time: the stand-in server takes port 803.</summary>
    [Collection("UpdateServer")]
    public class UpdaterTests
    {
        /// <summary>
        /// app/ holds the old program plus a BrivoBex/ folder with the new one, a BrivoBex0/ copy
        /// of the old one and an empty zip. After the version error, the root program must still be
        /// the old one, it must have been started, and all extra entries must be gone.
        /// </summary>
        [Theory]
        [InlineData("", "No version...")]
        [InlineData("abc", "Wrong version: abc")]
        public void RecoverStartsInstalledProgramAndRemovesLeftovers(string args, string message)
        {
            using (var s = new Scratch())
            {
                Scratch.Program(s.App(""), "old");
                Scratch.Program(s.App("BrivoBex"), "new");
                Scratch.Program(s.App("BrivoBex0"), "old");
                File.WriteAllText(s.App("BrivoBex.zip"), "");
                Assert.Contains(message, s.Updater(args));
                s.AssertInstalled("old");
            }
        }

        /// <summary>
        /// The "9.999" to "10.000" case passes only if versions are compared as numbers.
        /// </summary>
        [Theory]
        [InlineData("1.000", "1.001")]
        [InlineData("9.999", "10.000")] // newer as a number, though not as text
        public void UpdateReplacesProgramWithNewerPackage(string installed, string served)
        {
            using (var s = new Scratch())
            {
                Scratch.Program(s.App(""), "old");
                s.Package("new");
                s.Serve(served);
                Assert.Contains("Program update success!", s.Updater(installed));
                s.AssertInstalled("new");
            }
        }

        /// <summary>
        /// Each fault keeps the old program. The md5 case replaces the zip after the server hashed
        /// it. The version case serves "1.000", equal to the installed version. The unreachable
        /// case starts no server, so nothing listens on port 803.
        /// </summary>
        [Theory]
        [InlineData("md5 mismatch")]
        [InlineData("version not newer")]
        [InlineData("server unreachable")]
        public void UpdateFailureRecoversInstalledProgram(string fault)
        {
            using (var s = new Scratch())
            {
                Scratch.Program(s.App(""), "old");
                s.Package("new");
                if (fault != "server unreachable")
                {
                    s.Serve(fault == "version not newer" ? "1.000" : "1.001");
                }
                if (fault == "md5 mismatch")
                {
                    s.Package("changed"); // the package changes after the server took its MD5
                }
                Assert.Contains("Program update failure!", s.Updater("1.000"));
                s.AssertInstalled("old");
            }
        }
    }
}
