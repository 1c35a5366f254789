/*
 * Starts yt-dlp for one item in the given temp folder, with a command line built from the item's
 * format and URL, reads both output streams line by line, and reports the end from a background
 * task. Each non-blank line is checked for an ERROR: prefix, which is kept as the failure reason,
 * and for the Destination line, which sets the item's title, before it goes to onOutput. The
 * cancel flag is read only after exit, so a cancelled run reports an empty reason whatever its
 * exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace UniDown.Installer
{
	// Runs yt-dlp for one download item in its own temp folder.
	public static class DownloadService
	{
		// Returns once yt-dlp has started; its exit ends in exactly one of onCompleted or onFailed
		// (an empty reason when the item was cancelled).
		public static Task StartAsync(
			DownloadItem item,
			string tempDir,
			Action<string> onOutput,
			Action onCompleted,
			Action<string> onFailed)
		{
			string toolsDir = Path.GetDirectoryName(ToolsUpdater.YtDlpPath);

			var psi = new ProcessStartInfo
			{
				FileName = ToolsUpdater.YtDlpPath,
				ArgumentList =
				{
					"--newline",
					"--ffmpeg-location", toolsDir,
					"--downloader", Path.Combine(toolsDir, "aria2c.exe")
				},
				WorkingDirectory = tempDir,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};

			// MP4 takes the best video plus the best audio merged into mp4, falling back to the
			// best single file. Any other format only extracts audio in that format lowercased, so
			// "MP3" becomes "mp3".
			var formatArgs = item.Format == "MP4"
				? new[] { "-f", "bv*+ba/b", "--merge-output-format", "mp4" }
				: new[] { "-x", "--audio-format", item.Format.ToLowerInvariant() };

			foreach (var arg in formatArgs)
				psi.ArgumentList.Add(arg);

			psi.ArgumentList.Add("--");
			psi.ArgumentList.Add(item.Url ?? "");

			string lastError = null;
			const string destination = "[download] Destination: ";

			DataReceivedEventHandler onLine = (s, e) =>
			{
				if (string.IsNullOrWhiteSpace(e.Data))
					return;

				if (e.Data.StartsWith("ERROR:"))
					lastError = e.Data;

				if (e.Data.StartsWith(destination))
					item.Title = Path.GetFileNameWithoutExtension(e.Data.Substring(destination.Length));

				onOutput(e.Data);
			};

			var process = new Process { StartInfo = psi };
			process.OutputDataReceived += onLine;
			process.ErrorDataReceived += onLine;
			item.Process = process;

			try
			{
				process.Start();
			}
			catch (Exception ex)
			{
				item.Status = "Failed";
				onFailed(ex.Message);
				return Task.CompletedTask;
			}

			item.Status = "Downloading";
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			_ = Task.Run(async () =>
			{
				await process.WaitForExitAsync();

				if (item.CancelRequested)
				{
					onFailed("");
				}
				else if (process.ExitCode == 0)
				{
					item.Status = "Completed";
					onCompleted();
				}
				else
				{
					item.Status = "Failed";
					onFailed(lastError ?? "yt-dlp exited with code " + process.ExitCode);
				}
			});

			return Task.CompletedTask;
		}
	}
}
