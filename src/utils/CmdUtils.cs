/*
 * Runs a shell command through cmd.exe in a chosen working folder with no window, and blocks until
 * it ends. Output is not captured and the exit code is ignored, so callers learn nothing about
 * whether the command succeeded.
 */
using System.Diagnostics;

namespace lanrirex.utils
{
    /// <summary>
    /// 命令行工具类
    /// </summary>
    public static class CmdUtils
    {
        /// <summary>
        /// 在指定工作目录下通过 cmd.exe 执行命令，并等待其结束
        /// </summary>
        public static void Cmd(string workingDirectory, string command)
        {
            // The /c switch makes cmd.exe exit once the command ends, which is what lets
            // WaitForExit return.
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/c " + command);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }
    }
}
