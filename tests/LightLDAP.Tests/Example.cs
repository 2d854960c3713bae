using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LightLDAP.Tests
{
    /// <summary>
    /// The example program in its standard-input mode, as the host runs the providers: System.Web
    /// reads the providers from the program's own .exe.config. A changed configuration runs a copy
    /// of the program in a folder of its own.
    /// </summary>
    public sealed class Example : IDisposable
    {
        private readonly Process process;

        /// <summary>
        /// What the program wrote to standard error: the host's log.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Log = new System.Collections.Concurrent.ConcurrentQueue<string>();

        public Example(Func<string, string> changeConfig = null)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "LightLDAP.Tests"), "example");
            if (changeConfig != null)
            {
                var copy = Path.Combine(Path.GetTempPath(), Dc.Unique("lightldap-example"));
                Directory.CreateDirectory(copy);
                foreach (var file in Directory.GetFiles(folder))
                    File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                var config = Path.Combine(copy, "LightLDAP.Example.exe.config");
                File.WriteAllText(config, changeConfig(File.ReadAllText(config)));
                folder = copy;
            }
            process = Process.Start(new ProcessStartInfo("mono", "LightLDAP.Example.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.ErrorDataReceived += (s, e) => Log.Enqueue(e.Data);
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// The lines one job printed.
        /// </summary>
        public string[] Run(string job)
        {
            process.StandardInput.WriteLine(job);
            process.StandardInput.Flush();
            var lines = new List<string>();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != ".")
                lines.Add(line ?? throw new InvalidOperationException("The example ended during " + job + ":\n" + string.Join("\n", Log.Reverse().Take(20).Reverse())));
            return lines.ToArray();
        }

        /// <summary>
        /// The one line a job printed.
        /// </summary>
        public string One(string job) => Run(job).Single();

        /// <summary>
        /// The fields of the user that get-user prints: name, email, comment, approved=, locked=,
        /// created, password set, locked out since, key.
        /// </summary>
        public string[] User(string name) => One("get-user " + name).Split(new[] { " | " }, StringSplitOptions.None);

        /// <summary>
        /// Waits up to 30 s for the condition, as a change takes a few seconds to be reported.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                System.Threading.Thread.Sleep(500);
            }
            return true;
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(20000))
                process.Kill();
        }
    }
}
