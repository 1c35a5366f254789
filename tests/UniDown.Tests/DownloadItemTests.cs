using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace UniDown.Tests
{
	public class DownloadItemTests
	{
		// The completed history is written and read as MainWindow does it, with a live process on the item.
		[Fact]
		public void HistoryRoundTripsWithoutTheProcess()
		{
			var item = new DownloadItem { Url = "https://example.org/v", Title = "Song", Format = "M4A", SaveFolder = "/music", Status = "Completed" };
			item.Process = new Process();

			string json = JsonSerializer.Serialize(new List<DownloadItem> { item });
			var restored = Assert.Single(JsonSerializer.Deserialize<List<DownloadItem>>(json));

			Assert.Equal(("https://example.org/v", "Song", "M4A", "/music", "Completed"),
				(restored.Url, restored.Title, restored.Format, restored.SaveFolder, restored.Status));
			Assert.Null(restored.Process);
		}

		// Start runs "yt-dlp.exe" from the tools folder (found there on PATH here) until it exits;
		// a cancel while yt-dlp waits on a silent server must not end as Failed.
		[Fact]
		public async Task CancelledStartStaysCancelled()
		{
			File.Delete(ToolsUpdater.YtDlpPath);
			File.CreateSymbolicLink(ToolsUpdater.YtDlpPath, "/usr/bin/yt-dlp");
			Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			var item = new DownloadItem { Url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/clip", SaveFolder = Path.GetTempPath() };

			var run = Task.Run(item.Start);
			using var connection = await silent.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromMinutes(1));
			item.Cancel();
			await run.WaitAsync(TimeSpan.FromMinutes(1));

			Assert.Equal("Cancelled", item.Status);
			silent.Stop();
		}
	}
}
