using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using Xunit;

namespace BrivoBex.Tests
{
    /// <summary>A scratch folder with an installed program (app/), a package folder (server/), the stand-in update server and updater.exe run under Mono.</summary>
    public sealed class Scratch : IDisposable
    {
        /// <summary>
        /// A GUID-named root keeps parallel or leftover runs from sharing files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "brivobex-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Held so Dispose can stop the server even when a test fails.
        /// </summary>
        private Process server;

        public Scratch()
        {
            Directory.CreateDirectory(App(""));
            Directory.CreateDirectory(Server(""));
        }

        public string App(string name) => Path.Combine(root, "app", name);

        private string Server(string name) => Path.Combine(root, "server", name);

        /// <summary>Writes a BrivoBex.exe that, when started, writes <paramref name="label"/> to started.txt, and a data.txt holding the label.</summary>
        public static void Program(string dir, string label)
        {
            Directory.CreateDirectory(dir);
            // AssemblyBuilderAccess.Save lets the emitted assembly be written to disk as a real
            // executable in dir.
            var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("BrivoBex"), AssemblyBuilderAccess.Save, dir);
            var type = asm.DefineDynamicModule("BrivoBex", "BrivoBex.exe").DefineType("Program");
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            var il = main.GetILGenerator();
            // The relative path "started.txt" resolves against the process's working directory, so
            // a program started in app/ writes app/started.txt.
            il.Emit(OpCodes.Ldstr, "started.txt");
            il.Emit(OpCodes.Ldstr, label);
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ret);
            type.CreateType();
            asm.SetEntryPoint(main);
            // The label is baked into the executable, so started.txt shows which build actually
            // ran, not just which files are present.
            asm.Save("BrivoBex.exe");
            File.WriteAllText(Path.Combine(dir, "data.txt"), label);
        }

        /// <summary>Puts server/BrivoBex.zip: a BrivoBex/ folder holding the program labelled <paramref name="label"/>.</summary>
        public void Package(string label)
        {
            string pkg = Path.Combine(root, "pkg", label);
            Program(Path.Combine(pkg, "BrivoBex"), label);
            // CreateFromDirectory throws if the zip already exists, so the old one is removed
            // first. File.Delete does nothing when the file is absent.
            File.Delete(Server("BrivoBex.zip"));
            // Passing true keeps the BrivoBex/ folder as the top level inside the zip.
            ZipFile.CreateFromDirectory(Path.Combine(pkg, "BrivoBex"), Server("BrivoBex.zip"), CompressionLevel.Optimal, true);
        }

        /// <summary>Starts the stand-in update server on server/ with <paramref name="version"/> and waits until it answers.</summary>
        public void Serve(string version)
        {
            // The server DLL's path comes from an assembly metadata entry keyed "UpdateServer".
            // Single throws if that entry is absent or appears twice.
            string dll = typeof(Scratch).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "UpdateServer").Value;
            var output = new StringBuilder();
            server = Start("dotnet", $"\"{dll}\" \"{Server("")}\" {version}", Server(""), output);
            // Polls every 200 ms. The first filter retries only while the server is still running
            // and under 30 seconds have passed; otherwise the second catch reports everything the
            // server printed.
            for (var time = Stopwatch.StartNew(); ; Thread.Sleep(200))
            {
                try
                {
                    using (var web = new WebClient())
                    {
                        web.DownloadString("http://127.0.0.1:803/UMServer");
                        return;
                    }
                }
                catch (WebException) when (!server.HasExited && time.Elapsed.TotalSeconds < 30)
                {
                }
                catch (WebException)
                {
                    throw new Exception("update server did not start: " + output);
                }
            }
        }

        /// <summary>Runs updater.exe under Mono in app/ with <paramref name="args"/>, presses a key and returns what it printed.</summary>
        public string Updater(string args)
        {
            var output = new StringBuilder();
            // The build output, not the shadow copy that xunit runs the tests from.
            using (var p = Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe")}\" {args}", App(""), output))
            {
                // A line is written and stdin is closed, so any further read by the updater gets
                // end-of-stream instead of blocking the test.
                p.StandardInput.WriteLine();
                p.StandardInput.Close();
                // A hung updater is killed after 60 seconds, and its captured output goes into the
                // exception.
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException("updater.exe: " + output);
                }
                // The parameterless WaitForExit also waits for the asynchronous output handlers to
                // finish, so the returned text is complete.
                p.WaitForExit();
            }
            return output.ToString();
        }

        /// <summary>Asserts that app/ holds just the program labelled <paramref name="label"/>, and that it was started.</summary>
        public void AssertInstalled(string label)
        {
            // The updater may start the program only as it exits, so this waits up to 20 seconds
            // for started.txt to appear.
            for (var time = Stopwatch.StartNew(); !File.Exists(App("started.txt")) && time.Elapsed.TotalSeconds < 20;)
            {
                Thread.Sleep(100);
            }
            // Gives the program time to finish writing before the file is read.
            Thread.Sleep(200);
            Assert.Equal(label, File.ReadAllText(App("started.txt")));
            Assert.Equal(label, File.ReadAllText(App("data.txt")));
            // An exact listing, so any leftover BrivoBex/, BrivoBex0/ or zip in app/ fails the
            // test.
            Assert.Equal(new[] { "BrivoBex.exe", "data.txt", "started.txt" }, Directory.GetFileSystemEntries(App("")).Select(Path.GetFileName).OrderBy(n => n));
        }

        public void Dispose()
        {
            if (server != null)
            {
                if (!server.HasExited)
                {
                    server.Kill();
                }
                // Waiting after Kill lets the process release port 803 before the next test starts
                // its own server.
                server.WaitForExit(10000);
                server.Dispose();
            }
            Directory.Delete(root, true);
        }

        private static Process Start(string file, string args, string dir, StringBuilder output)
        {
            // All three streams are redirected: input for the keypress, output and error for the
            // failure messages.
            var p = new Process { StartInfo = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            // MONO_IOMAP=all makes Mono map paths without regard to case and separator style; the
            // child process inherits it.
            p.StartInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Output and error events arrive on different threads, so appends are locked.
            DataReceivedEventHandler add = (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.OutputDataReceived += add;
            p.ErrorDataReceived += add;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
    }
}
