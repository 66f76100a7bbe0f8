/*
 * Starts a Windows service by running net start with no window and both output streams redirected.
 * Both streams are read in full before waiting, and the result is true when the exit code is zero
 * or the text shows the service was already running.
 */
using System.Diagnostics;

namespace lanrirex.utils
{
    /// <summary>
    /// Windows 服务工具类
    /// </summary>
    public static class WinServiceUtils
    {
        /// <summary>
        /// 启动服务（net start 在服务运行后才返回；服务已在运行时返回 NET HELPMSG 2182）
        /// </summary>
        /// <returns>服务已运行为 true，无法启动为 false</returns>
        public static bool Startup(string serviceName)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("net", "start " + serviceName);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                // Reading to end before WaitForExit keeps the child from stalling on a full stdout
                // pipe; the two streams are joined so the code can be found in either one.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A second call for a service that is already running exits nonzero, yet still
                // returns true through the code check.
                return process.ExitCode == 0 || output.Contains("2182");
            }
        }
    }
}
