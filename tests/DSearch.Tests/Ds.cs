/*
 * Gives each test its own temporary folder for input and list files and runs the built DSearch.dll
 * there through dotnet, capturing standard output and the exit code. Write and Read take names
 * relative to that folder, and each Run overwrites Stdout and ExitCode from the previous run.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DSearch.Tests
{
    /// <summary>
    /// Runs the built DSearch.dll with dotnet in a new temporary folder, with stdin closed and the
    /// repo's stubs/ first on PATH.
    /// </summary>
    class Ds
    {
        /// <summary>
        /// Created when the Ds is constructed, one folder per instance; nothing here deletes it.
        /// </summary>
        public string Dir = Directory.CreateTempSubdirectory("ds").FullName;
        public string Stdout;
        public int ExitCode;

        public void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Dir, name), text);
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Dir, name));
        }

        public void Run(params string[] args)
        {
            string root = AppContext.BaseDirectory;
            // Climbs from the test output folder until a parent holds src/DSearch.csproj; TrimEnd
            // matters because BaseDirectory ends in '/', and GetDirectoryName of such a path
            // returns the same folder.
            while (!File.Exists(Path.Combine(root, "src", "DSearch.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));

            ProcessStartInfo si = new ProcessStartInfo("dotnet");
            si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DSearch.dll"));
            foreach (string arg in args)
                si.ArgumentList.Add(arg);
            si.WorkingDirectory = Dir;
            // Joined with ':', so any command present in stubs/ is found before a same-named one
            // later on PATH.
            si.Environment["PATH"] = Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            si.RedirectStandardInput = true;
            si.RedirectStandardOutput = true;
            si.UseShellExecute = false;

            Process p = Process.Start(si);
            p.StandardInput.Close();
            // Stdin is closed first so the program sees end of input, and stdout is drained before
            // WaitForExit so a full pipe cannot stall the child.
            Stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            ExitCode = p.ExitCode;
        }
    }
}
