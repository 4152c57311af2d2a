/*
 * Runs an external command without a window, captures its standard output and error, and reports
 * success as a bool. A non-zero exit code or any exception while starting or reading is logged and
 * shown to the user in a message box.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace ServerDiagnostics.Util
{
	internal class ProcessUtil
	{
		private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

		public static async Task<bool> ExecuteAsync(string command, string arguments)
		{
			LOGGER.Debug("executing " + command + " " + arguments);
			try
			{
				ProcessStartInfo startInfo = new ProcessStartInfo(command, arguments)
				{
					CreateNoWindow = true,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				};
				using Process process = Process.Start(startInfo);
				// Starting the stderr read before awaiting stdout keeps the child from stalling on
				// a full error pipe while only stdout is being drained.
				Task<string> stdErrTask = process.StandardError.ReadToEndAsync();
				string stdOut = await process.StandardOutput.ReadToEndAsync();
				string stdErr = await stdErrTask;
				// WaitForExit runs on a pool thread so the calling thread, which also shows the
				// message boxes, is not blocked.
				await Task.Run(delegate
				{
					process.WaitForExit();
				});
				LOGGER.Debug("DONE");
				if (process.ExitCode != 0)
				{
					string msg = "The command " + command + " " + arguments + " finished with exit code " + process.ExitCode + "!";
					if (stdOut.Length != 0)
					{
						msg = msg + "\n\nOutput:\n" + stdOut;
					}
					if (stdErr.Length != 0)
					{
						msg = msg + "\n\nError output:\n" + stdErr;
					}
					LOGGER.Error(msg);
					MessageBox.Show(msg, "Command failed");
					return false;
				}
			}
			catch (Exception ex)
			{
				LOGGER.Error(ex, "unable to execute command");
				MessageBox.Show("Trying to run the command " + command + " " + arguments + " produced the following " + ex.GetType().Name + ":\n\n" + ex.Message, "Command could not be started");
				return false;
			}
			LOGGER.Trace("successfully executed " + command + " " + arguments);
			return true;
		}
	}
}
