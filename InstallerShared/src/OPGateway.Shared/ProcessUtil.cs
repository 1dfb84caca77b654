/*
 * Runs external command lines as hidden child processes and shows or hides a top-level window by
 * its exact title. CreateStartInfo splits a command line into executable and arguments for the two
 * command-line runners. ExecuteCommand captures both output streams, while the other two runners
 * only wait, and RunProcessCommandWaitForExit also returns the exit code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Galbemex.Services.OPGateway.Shared
{
    public static class ProcessUtil
    {
        /// <summary>
        /// 5 × 60 × 1000 = 300000 ms.
        /// </summary>
        private const int CommandTimeoutMs = 5 * 60 * 1000;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void SetConsoleWindowVisibility(bool visible, string title)
        {
            // A null class name matches any window class. IntPtr.Zero means no window with exactly
            // this title exists, and then nothing happens.
            IntPtr hWnd = FindWindow(null, title);
            if (hWnd != IntPtr.Zero)
            {
                ShowWindow(hWnd, visible ? SW_SHOW : SW_HIDE);
            }
        }

        /// <summary>
        /// Runs the command line (the exe is its first token, quoted when it holds spaces) and returns
        /// what it wrote to its output and error streams, waiting at most five minutes for it.
        /// </summary>
        public static string ExecuteCommand(string commandLine)
        {
            var output = new StringBuilder();
            using (var process = new Process { StartInfo = CreateStartInfo(commandLine) })
            {
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Both streams share this handler. Their events arrive on separate threads, so
                // appends are locked, and a null Data only marks the end of a stream.
                DataReceivedEventHandler append = (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (output)
                        {
                            output.AppendLine(e.Data);
                        }
                    }
                };
                process.OutputDataReceived += append;
                process.ErrorDataReceived += append;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // If the timeout passes first, the process is left running and only what was
                // captured so far is returned.
                if (process.WaitForExit(CommandTimeoutMs))
                {
                    // Without a timeout this waits until the output streams are read to their end.
                    process.WaitForExit();
                }
            }
            // Locked because a late event may still be appending.
            lock (output)
            {
                return output.ToString();
            }
        }

        public static void ExecuteCommandNoTimeout(string commandLine)
        {
            using (var process = Process.Start(CreateStartInfo(commandLine)))
            {
                process.WaitForExit();
            }
        }

        public static int RunProcessCommandWaitForExit(string fileName, string arguments)
        {
            // Unlike the other runners, fileName and arguments are passed separately here, so
            // nothing is split.
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static ProcessStartInfo CreateStartInfo(string commandLine)
        {
            string line = commandLine.Trim();
            // For "\"C:\Program Files\a.exe\" -q", IndexOf finds the closing quote at 22, so end
            // is 23, giving file C:\Program Files\a.exe and args -q. With no space or no closing
            // quote, end falls to 0 or -1 and the whole line becomes the file name.
            int end = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
            if (end <= 0)
            {
                end = line.Length;
            }
            return new ProcessStartInfo(line.Substring(0, end).Trim('"'), line.Substring(end).Trim())
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }
    }
}
