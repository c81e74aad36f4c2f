/*
 * Runs an external program without a window and captures its text output and exit code.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace JalreRio.Net
{
	internal class Shell
	{
		/// <summary>
		/// Returns true once the process has started and exited; output is standard output, or
		/// standard error when standard output is empty. Returns false if Start reports false or
		/// anything throws, with exitcode left at 0.
		/// </summary>
		internal static bool Execute(string command, string arguments, out string output, out int exitcode)
		{
			output = null;
			exitcode = 0;

			try
			{
				using (Process process = new Process())
				{
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.StartInfo.FileName = command;
					process.StartInfo.Arguments = arguments;
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.RedirectStandardOutput = true;
					process.StartInfo.RedirectStandardError = true;
					process.StartInfo.CreateNoWindow = true;

					if (process.Start())
					{
						// Reading standard error alongside standard output, both before WaitForExit,
						// keeps the child from blocking on a full pipe.
						Task<string> error = process.StandardError.ReadToEndAsync();
						output = process.StandardOutput.ReadToEnd();
						if (string.IsNullOrEmpty(output))
							output = error.Result;

						process.WaitForExit();
						exitcode = process.ExitCode;
						return true;
					}
				}
			}
			catch
			{
			}

			return false;
		}
	}
}
