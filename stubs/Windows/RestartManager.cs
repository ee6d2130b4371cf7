// Stands in for the Windows Restart Manager (rstrtmgr.dll): it finds the processes that hold files
// open, shuts them down and starts them again with the same command line. It is a stand-in because
// Windows isn't available here: it reads Linux's /proc and uses the .NET Process API.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Intuit.Jalrato.Esd.Stubs.Windows
{
    /// <summary>
    /// One Restart Manager session: the processes registered with it, shut down and restarted
    /// together.
    /// </summary>
    internal class ProcessRestartManager
    {
        private readonly List<Entry> mEntries = new List<Entry>();

        /// <summary>
        /// Finds the processes, other than this one, that hold one of the files open.
        /// </summary>
        internal static Collection<Process> GetProcessesUsingFiles(IEnumerable<string> files)
        {
            var wanted = new HashSet<string>(files.Select(Path.GetFullPath));
            var processes = new Collection<Process>();
            int self = Process.GetCurrentProcess().Id;
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(directory), out id) || id == self)
                {
                    continue;
                }
                try
                {
                    if (Directory.GetFileSystemEntries(Path.Combine(directory, "fd")).Any(fd => wanted.Contains(ReadLink(fd))))
                    {
                        processes.Add(Process.GetProcessById(id));
                    }
                }
                catch (Exception)
                {
                    // The process has ended, or its descriptors may not be read: it holds nothing we know of.
                }
            }
            return processes;
        }

        /// <summary>
        /// Registers a running process, noting its command line and working directory so that it
        /// can be started again.
        /// </summary>
        internal void Register(Process process)
        {
            string directory = "/proc/" + process.Id + "/";
            string[] commandLine = File.ReadAllText(directory + "cmdline").TrimEnd('\0').Split('\0');
            mEntries.Add(new Entry { Process = process, CommandLine = commandLine, WorkingDirectory = ReadLink(directory + "cwd") });
        }

        /// <summary>
        /// Shuts the registered processes down: asks each to close its main window, and kills it
        /// when it has none or does not exit within five seconds; returns once they have ended.
        /// </summary>
        internal void Shutdown()
        {
            foreach (Entry entry in mEntries)
            {
                if (IsRunning(entry.Process.Id) && !(entry.Process.CloseMainWindow() && WaitForExit(entry.Process.Id)))
                {
                    entry.Process.Kill();
                    WaitForExit(entry.Process.Id);
                }
                entry.ShutDown = true;
            }
        }

        /// <summary>
        /// Waits up to five seconds for the process to end. Mono's Process.WaitForExit and
        /// HasExited do not follow a process that it did not start, so /proc is read instead.
        /// </summary>
        private static bool WaitForExit(int id)
        {
            for (int i = 0; i < 50 && IsRunning(id); i++)
            {
                Thread.Sleep(100);
            }
            return !IsRunning(id);
        }

        /// <summary>
        /// Tells whether the process exists and is not a zombie (state Z or X in /proc/&lt;id&gt;/stat).
        /// </summary>
        private static bool IsRunning(int id)
        {
            try
            {
                string stat = File.ReadAllText("/proc/" + id + "/stat");
                return "ZX".IndexOf(stat[stat.LastIndexOf(')') + 2]) < 0;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts again each process that <see cref="Shutdown"/> shut down.
        /// </summary>
        /// <returns>True when every one of them was started.</returns>
        internal bool Restart()
        {
            bool allStarted = true;
            foreach (Entry entry in mEntries.Where(e => e.ShutDown))
            {
                try
                {
                    // Mono splits the arguments as a POSIX shell would, so each is single-quoted.
                    string program = entry.CommandLine[0];
                    if (program.Contains("/") && !Path.IsPathRooted(program))
                    {
                        program = Path.Combine(entry.WorkingDirectory, program);
                    }
                    string arguments = string.Join(" ", entry.CommandLine.Skip(1).Select(a => "'" + a.Replace("'", "'\\''") + "'"));
                    Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = entry.WorkingDirectory }).Dispose();
                    entry.ShutDown = false;
                }
                catch (Exception)
                {
                    allStarted = false;
                }
            }
            return allStarted;
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private class Entry
        {
            public Process Process;
            public string[] CommandLine;
            public string WorkingDirectory;
            public bool ShutDown;
        }
    }
}
