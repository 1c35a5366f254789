/*
 * Runs DownloadService and DownloadItem against the system yt-dlp and ffmpeg linked into the tools
 * folder. ReleaseHost serves a generated clip, and plain TCP listeners that accept but never
 * answer act as a stalled server. The constructor deletes and relinks yt-dlp before every test, so
 * the deletion in MissingYtDlpFailsWithoutThrowing does not carry over. Start collects the output
 * lines and turns the two callbacks into one awaited result under a two-minute limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UniDown.Installer;
using UniDown.Stubs;
using Xunit;

namespace UniDown.Tests
{
	// Runs Debian's real yt-dlp and ffmpeg, installed where ToolsUpdater puts the tools.
	public class DownloadServiceTests
	{
		private static readonly string ToolsDir = AppContext.BaseDirectory;
		/// <summary>
		/// This is a fresh folder per test instance, and xUnit creates one instance per test, so
		/// files from one test cannot satisfy another's assertions.
		/// </summary>
		private readonly string _root = Path.Combine(Path.GetTempPath(), "UniDown.Tests", Guid.NewGuid().ToString());
		private readonly string _tempDir;

		public DownloadServiceTests()
		{
			_tempDir = Directory.CreateDirectory(Path.Combine(_root, "download")).FullName;
			File.Delete(ToolsUpdater.YtDlpPath);
			// yt-dlp.exe in the tools folder becomes a link to the system yt-dlp, so
			// DownloadService runs it under the Windows file name.
			File.CreateSymbolicLink(ToolsUpdater.YtDlpPath, "/usr/bin/yt-dlp");
			foreach (var tool in new[] { "ffmpeg", "ffprobe" })
				if (!File.Exists(Path.Combine(ToolsDir, tool)))
					File.CreateSymbolicLink(Path.Combine(ToolsDir, tool), "/usr/bin/" + tool);
		}

		// Starts the download; the outcome is null when completed, else the reason given to onFailed.
		private async Task<(Task<string> Outcome, List<string> Output)> Start(DownloadItem item)
		{
			// RunContinuationsAsynchronously keeps the awaiting test from resuming on the
			// callback's thread inside DownloadService's background task.
			var outcome = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			var output = new List<string>();
			await DownloadService.StartAsync(item, _tempDir,
				line => { lock (output) output.Add(line); },
				() => outcome.SetResult(null),
				reason => outcome.SetResult(reason));
			return (outcome.Task.WaitAsync(TimeSpan.FromMinutes(2)), output);
		}

		[Fact]
		public async Task ServedClipBecomesMp3AndMissingLinkFails()
		{
			string media = Directory.CreateDirectory(Path.Combine(_root, "media")).FullName;
			// Generates a one-second sine clip as WAV, which ReleaseHost serves under
			// /media/clip.wav.
			Process.Start("ffmpeg", new[] { "-loglevel", "error", "-f", "lavfi", "-i", "sine=duration=1", Path.Combine(media, "clip.wav") })
				.WaitForExit();
			using var host = new ReleaseHost(_root);

			var item = new DownloadItem { Url = host.Url + "/media/clip.wav", Format = "MP3" };
			var (outcome, output) = await Start(item);
			Assert.Null(await outcome);
			Assert.Equal("Completed", item.Status);
			Assert.Single(Directory.GetFiles(_tempDir, "*.mp3"));
			// The title comes from yt-dlp's Destination line.
			Assert.StartsWith("clip", item.Title);
			Assert.Contains(output, line => line.Contains("100%"));

			var missing = new DownloadItem { Url = host.Url + "/media/gone.wav", Format = "MP3" };
			(outcome, _) = await Start(missing);
			string reason = await outcome;
			Assert.StartsWith("ERROR:", reason);
			Assert.Contains("404", reason);
			Assert.Equal("Failed", missing.Status);
		}

		[Fact]
		public async Task CancelEndsWithEmptyReason()
		{
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			var item = new DownloadItem { Url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/clip", Format = "MP4" };

			var (outcome, _) = await Start(item);
			// Waiting for the connection makes sure yt-dlp is running and stalled on the silent
			// server before Cancel is called.
			using var connection = await silent.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromMinutes(1));
			item.Cancel();

			Assert.Equal("", await outcome);
			Assert.Equal("Cancelled", item.Status);
			silent.Stop();
		}

		// DownloadItem.Start runs "yt-dlp.exe" from the tools folder (found there on PATH here) until it
		// exits; a cancel while yt-dlp waits on a silent server must not end as Failed.
		[Fact]
		public async Task CancelledItemStartStaysCancelled()
		{
			// Puts the tools folder in front of PATH with the Unix ':' separator, so the
			// yt-dlp.exe link there is found by name.
			Environment.SetEnvironmentVariable("PATH", ToolsDir + ":" + Environment.GetEnvironmentVariable("PATH"));
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			var item = new DownloadItem { Url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/clip", SaveFolder = _tempDir };

			var run = Task.Run(item.Start);
			using var connection = await silent.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromMinutes(1));
			item.Cancel();
			await run.WaitAsync(TimeSpan.FromMinutes(1));

			Assert.Equal("Cancelled", item.Status);
			silent.Stop();
		}

		[Fact]
		public async Task MissingYtDlpFailsWithoutThrowing()
		{
			File.Delete(ToolsUpdater.YtDlpPath);
			var item = new DownloadItem { Url = "https://example.org/v", Format = "WAV" };

			var (outcome, _) = await Start(item);

			// With the file gone, process.Start throws, and its exception message becomes the
			// non-empty reason.
			Assert.NotEmpty(await outcome);
			Assert.Equal("Failed", item.Status);
		}
	}
}
