/*
 * Uploads a file by running rundll32.exe against FileUploadClient.dll in the install directory,
 * then maps the child process's exit code to a logged message. UploadFile builds the argument
 * string and picks a rundll32 host, ExecuteUpload runs it and interprets the exit code, and
 * ExecuteCommand starts the process with redirected streams, collects its output and enforces the
 * timeout. The output and error buffers are instance fields that are only appended to, so text
 * accumulates across calls on the same object. A timeout kills the child and throws
 * TimeoutException, which neither upload method catches.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Torritix.Services.PHome.Log;


namespace Torritix.Services.PHome.Common
{
    public class FileUploader
    {

        /// <summary>
        /// Component name passed to the logger by most log calls here; the call that reports the
        /// exit code uses GetType().Name instead.
        /// </summary>
        private const string fileName = "FileUploaderUtil";
        /// <summary>
        /// Collects each stdout line from the child process; the data-received handlers append to
        /// it on background threads while the process runs.
        /// </summary>
        private StringBuilder m_OutputBuffer = new StringBuilder();
        private StringBuilder m_ErrorBuffer = new StringBuilder();
        /// <summary>
        /// Exit code of the most recent upload; 0 means success and any other value is logged as a
        /// failure.
        /// </summary>
        private int m_ErrorCode = 0;
        /// <summary>
        /// Set by UploadFile to reportsDir and used as the child process working directory.
        /// </summary>
        private string m_OutputDirectory = null;
        private static Logger log = Logger.GetInstance();

        private string GetName()
        {
            return fileName;
        }

        /// <summary>
        /// Uploads file to given location rundll32 uploadfileex utility
        /// </summary>
        /// <param name="filename">File to be uploaded</param>
        /// <returns></returns>
        public bool UploadFile(
                                string filename,
                                string installDir,
                                string reportsDir,
                                int defaultTimeOut,
                                string proxyargs)
        {
            // Example: installDir C:\App and filename report.zip give
            // "C:\App\FileUploadClient.dll",RunDllInterface report.zip,3, and the proxy arguments
            // are then appended after another comma.
            string arguments = string.Format("\"{0}\",RunDllInterface {1},3",
                                            PathCombine(installDir, "FileUploadClient.dll"),
                                            filename);
            bool result = false;
            // The proxy arguments are appended unconditionally; a null proxyargs concatenates as
            // an empty string.
            arguments = arguments + "," + proxyargs;
            m_OutputDirectory = reportsDir;

            // The SysWOW64 host is tried first, so on 64-bit Windows the DLL is loaded by the
            // 32-bit rundll32; the System32 copy is the fallback.
            if (File.Exists(@"C:\Windows\SysWOW64\rundll32.exe"))
            {
                result = ExecuteUpload(@"C:\Windows\SysWOW64\rundll32.exe", arguments, filename, defaultTimeOut);
            }
            else if (File.Exists(@"C:\Windows\System32\rundll32.exe"))
            {
                result = ExecuteUpload(@"C:\Windows\System32\rundll32.exe", arguments, filename, defaultTimeOut);
            }
            else
            {
                // With neither host present no upload is attempted and the method returns false.
                log.LogEvent(GetName(), LogLevel.Error, "rundll32.exe is missing.  Cannot upload configuration files.");
            }
            return result;
        }

        private bool ExecuteUpload(string command, string arguments, string filename, int defaultTimeout)
        {
            log.LogEvent(GetName(), LogLevel.Debug, string.Format("Starting to upload File {0}", filename));

            bool retVal = false;

            // ExecuteCommand throws TimeoutException on timeout; the exception leaves this method
            // before the assignment, so m_ErrorCode keeps its previous value.
            m_ErrorCode = ExecuteCommand(command, arguments, m_OutputDirectory, defaultTimeout);
            log.LogEvent(GetType().Name, LogLevel.Info, string.Format("Command executed {0}.  Finished with error code {1}", command, m_ErrorCode));
            // Any non-zero exit code is a failure; the switch only picks the text logged with it,
            // e.g. 25 logs a server or proxy failure and 99 falls to "Unknown error".
            if (m_ErrorCode != 0)
            {
                string errorMessage = string.Empty;

                switch (m_ErrorCode)
                {
                    case 0:
                        errorMessage = "The function invocation was successful";
                        break;
                    case 20:
                        errorMessage = "An unknown error occurred.";
                        break;
                    case 21:
                        errorMessage = "Parameter passed to the function or from RunDll32.exe is not valid.";
                        break;
                    case 22:
                        errorMessage = "File size is greater than 4GB or there is a disk error while reading the content.";
                        break;
                    case 23:
                        errorMessage = "SSL certificate is not valid";
                        break;
                    case 24:
                        errorMessage = "Not used";
                        break;
                    case 25:
                        errorMessage = "Server failure. Could be no route, proxy failure or an actual server error";
                        break;
                    case 26:
                        errorMessage = "File name /path is not valid";
                        break;
                    case 27:
                        errorMessage = "Not used";
                        break;
                    case 28:
                        errorMessage = "Initializing the module failed.";
                        break;
                    case 29:
                        errorMessage = "Proxy server requires authentication. Aborting";
                        break;
                    case 30:
                        errorMessage = "Unsupported proxy authentication is specified";
                        break;
                    case 31:
                        errorMessage = "Proxy authentication failed.";
                        break;
                    default:
                        errorMessage = "Unknown error";
                        break;
                }
                log.LogEvent(GetName(), LogLevel.Error, string.Format("Configuration File upload failed with error code {0} due to: {1}", m_ErrorCode, errorMessage));
            }
            else
            {
                // Only an exit code of exactly 0 counts as a successful upload.
                retVal = true;
                log.LogEvent(GetName(), LogLevel.Debug, "Configuration file uploaded successfully.");
            }

            return retVal;
        }

        /// <summary>
        /// Runs a command with given parameters.
        /// </summary>
        /// <param name="command">Command to run in path.</param>
        /// <param name="arguments">Command line arguments.</param>
        /// <param name="workingDir">Working directory</param>
        /// <param name="timeout">Command line timeout value in milliseconds.</param>
        private int ExecuteCommand(string command, string arguments, string workingDir, int timeout, string[] argsToInputStream = null)
        {
            // Stays 0 unless the process and both of its streams finish within the timeout, in
            // which case it takes the real exit code.
            int exitCode = 0;
            using (Process process = new Process())
            {
                // The arguments are HTML-decoded before use, so "&amp;" in a path reaches the
                // process as "&".
                process.StartInfo.FileName = command;

                // replace any HTML encoding in the arguments.
                process.StartInfo.Arguments = WebUtility.HtmlDecode(arguments);
                // UseShellExecute must be false for stdout, stderr and stdin redirection to work.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Standard input is redirected even when nothing is written; it is closed only
                // when argsToInputStream has entries.
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.CreateNoWindow = true;

                // A null or empty workingDir leaves StartInfo.WorkingDirectory unset, so the child
                // starts in this process's current directory.
                if (!string.IsNullOrEmpty(workingDir))
                {
                    process.StartInfo.WorkingDirectory = workingDir;
                }

                // Each wait handle is set when its stream's handler receives null data, which
                // marks end of stream; waiting on both ensures every line has been appended before
                // the exit code is read.
                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                {
                    using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                    {
                        process.OutputDataReceived += (sender, e) =>
                        {
                            if (e.Data == null)
                            {
                                outputWaitHandle.Set();
                            }
                            else
                            {
                                m_OutputBuffer.AppendLine(e.Data);
                            }
                        };
                        process.ErrorDataReceived += (sender, e) =>
                        {
                            if (e.Data == null)
                            {
                                errorWaitHandle.Set();
                            }
                            else
                            {
                                m_ErrorBuffer.AppendLine(e.Data);
                            }
                        };

                        process.Start();
                        // Asynchronous reads must start before waiting, otherwise a child that
                        // fills its output pipe would block and never exit.
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        if (argsToInputStream != null && argsToInputStream.Length > 0)
                        {
                            var stdIn = process.StandardInput;
                            foreach (string argToInputStream in argsToInputStream)
                            {
                                stdIn.WriteLine(argToInputStream);
                            }
                            // Closing stdin signals end of input so a child reading it can
                            // continue.
                            stdIn.Close();
                        }
                        // The three waits run in sequence, each allowed the full timeout, and
                        // short-circuit on the first failure; with timeout 60000 the worst case
                        // before success is about 180000 ms.
                        if (process.WaitForExit(timeout) && outputWaitHandle.WaitOne(timeout) && errorWaitHandle.WaitOne(timeout))
                        {
                            // Wait for timeout millisecond for exit. If a process does not respond for a timeout duration this case
                            // is handled in else block.

                            exitCode = process.ExitCode;
                            process.Close();
                            process.Dispose();
                        }
                        else
                        {
                            // Timed out or process still running
                            if (!process.HasExited)
                            {
                                // Kill followed by an unbounded WaitForExit makes sure the child
                                // has ended before the exception leaves; the exception is thrown
                                // even when the process exited but a stream wait timed out.
                                process.Kill();
                                process.WaitForExit();
                            }
                            throw new TimeoutException("Excecution timeout.  Process taking longer than " + timeout);
                        }
                    }
                }
            }
            return exitCode;
        }

        private static char GetDirectorySeparator()
        {
            return Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Accepts both the primary and alternate separators, e.g. '\\' and '/' on Windows.
        /// </summary>
        private static bool IsDirectorySeparator(char aChar)
        {
            bool bDir = false;
            if (aChar.Equals(Path.DirectorySeparatorChar) || aChar.Equals(Path.AltDirectorySeparatorChar))
            {
                bDir = true;
            }
            return bDir;
        }

        /// <summary>
        /// An empty side returns the other, a rooted path2 replaces path1, and a separator is
        /// inserted only when path1 lacks a trailing one: "C:\App" + "a.dll" gives "C:\App\a.dll",
        /// and "C:\App\" + "a.dll" adds none.
        /// </summary>
        private static string PathCombine(string path1, string path2)
        {
            if (path1 == null || path1.Length == 0)
                return path2;
            if (path2 == null || path2.Length == 0)
                return path1;
            if (Path.IsPathRooted(path2))
                return path2;

            char ch = path1[path1.Length - 1];
            StringBuilder sb = new StringBuilder();
            sb.Append(path1);
            if (path2 != null && path2.Length > 0)
            {
                if (!IsDirectorySeparator(ch))
                    sb.Append(GetDirectorySeparator());
                sb.Append(path2);
            }
            return sb.ToString();
        }

    }
}
