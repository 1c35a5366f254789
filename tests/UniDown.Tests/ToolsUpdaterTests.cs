/*
 * Tests ToolsUpdater against ReleaseHost serving a release tree built under a fresh folder.
 * yt-dlp.exe is published for both channels as a shell script that echoes its tag, and each zip
 * holds text files named after its tools, inside subfolders. The constructor deletes every
 * installed tool and resets the nightly setting, so each test starts with nothing installed.
 * Dispose clears UNIDOWN_RELEASES_URL so that later tests use the default host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UniDown.Stubs;
using Xunit;

namespace UniDown.Tests
{
	public class ToolsUpdaterTests : IDisposable
	{
		private static readonly string[] Tools = { "yt-dlp.exe", "ffmpeg.exe", "ffprobe.exe", "aria2c.exe" };
		private readonly string _root = Path.Combine(Path.GetTempPath(), "UniDown.Tests", Guid.NewGuid().ToString());
		private readonly List<string> _log = new List<string>();

		public ToolsUpdaterTests()
		{
			foreach (var tool in Tools)
				File.Delete(ToolPath(tool));

			AppSettings.SaveUseNightly(false);
			Publish("yt-dlp/yt-dlp", "2025.01.01");
			Publish("yt-dlp/yt-dlp-nightly-builds", "2025.01.05.010203");
			Zip("yt-dlp/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip",
				"ffmpeg-master-latest-win64-gpl/bin/ffmpeg.exe", "ffmpeg-master-latest-win64-gpl/bin/ffprobe.exe");
			Zip("aria2/aria2/releases/download/release-1.37.0/aria2-1.37.0-win-64bit-build1.zip",
				"aria2-1.37.0-win-64bit-build1/aria2c.exe");
		}

		public void Dispose() => Environment.SetEnvironmentVariable("UNIDOWN_RELEASES_URL", null);

		private static string ToolPath(string name) => Path.Combine(AppContext.BaseDirectory, name);

		/// <summary>
		/// The script prints the tag it was given, so once it is executable
		/// GetInstalledYtDlpVersionAsync reads back exactly the published version.
		/// </summary>
		private static string Script(string version) => $"#!/bin/sh\necho {version}\n";

		private void Publish(string repo, string tag)
		{
			string file = Path.Combine(_root, repo, "releases", "download", tag, "yt-dlp.exe");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, Script(tag));
		}

		private void Zip(string path, params string[] entries)
		{
			string file = Path.Combine(_root, path);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
			foreach (var entry in entries)
			{
				using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
				writer.Write(Path.GetFileName(entry));
			}
		}

		[Fact]
		public async Task InstallsMissingToolsThenFollowsTheChannel()
		{
			using var host = new ReleaseHost(_root);
			Environment.SetEnvironmentVariable("UNIDOWN_RELEASES_URL", host.Url);

			string report = await ToolsUpdater.UpdateAllAsync(_log.Add);

			foreach (var tool in Tools)
				Assert.True(File.Exists(ToolPath(tool)), tool);
			Assert.Contains("yt-dlp updated to 2025.01.01", report);
			Assert.Contains("ffmpeg installed", report);
			Assert.Contains("aria2c installed", report);
			Assert.Equal("ffprobe.exe", File.ReadAllText(ToolPath("ffprobe.exe")));

			// Written bytes carry no execute bit on Unix; without it the script cannot run, and
			// the version would come back null.
			if (!OperatingSystem.IsWindows())
				File.SetUnixFileMode(ToolsUpdater.YtDlpPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			Assert.Equal("2025.01.01", await ToolsUpdater.GetInstalledYtDlpVersionAsync());

			var current = await ToolsUpdater.UpdateYtDlpAsync(_log.Add, nightly: false, force: false);
			Assert.False(current.Changed, current.Message);
			// The ffmpeg and aria2c files now exist, so UpdateAllAsync reports them as already
			// installed without downloading.
			Assert.Contains("already installed", await ToolsUpdater.UpdateAllAsync(_log.Add));

			Publish("yt-dlp/yt-dlp", "2025.02.01");
			var newer = await ToolsUpdater.UpdateYtDlpAsync(_log.Add, nightly: false, force: false);
			Assert.True(newer.Changed, newer.Message);
			Assert.Contains("2025.02.01", newer.Message);
			Assert.Equal(Script("2025.02.01"), File.ReadAllText(ToolsUpdater.YtDlpPath));

			// Installed and latest are only compared for equality, not order. 2025.02.01 is newer
			// than 2025.01.05.010203, yet the differing nightly tag still replaces it.
			var nightly = await ToolsUpdater.UpdateYtDlpAsync(_log.Add, nightly: true, force: false);
			Assert.True(nightly.Changed, nightly.Message);
			Assert.Equal(Script("2025.01.05.010203"), File.ReadAllText(ToolsUpdater.YtDlpPath));
		}

		[Fact]
		public async Task UnreachableHostIsReportedNotThrown()
		{
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			// The port is taken and then freed, so connections to it are refused and every request
			// fails quickly.
			Environment.SetEnvironmentVariable("UNIDOWN_RELEASES_URL", $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}");
			closed.Stop();

			var result = await ToolsUpdater.UpdateYtDlpAsync(_log.Add, nightly: false, force: true);
			Assert.False(result.Changed);
			Assert.Contains("failed", result.Message);

			string report = await ToolsUpdater.UpdateAllAsync(_log.Add);
			// This counts three failures, for yt-dlp, ffmpeg and aria2c: the constructor removed
			// the zip tools, so none is skipped as already installed.
			Assert.Equal(3, report.Split("failed").Length - 1);
			// The forced update failed before writing anything, and the constructor deleted
			// yt-dlp.exe, so no version is found.
			Assert.Null(await ToolsUpdater.GetInstalledYtDlpVersionAsync());
		}
	}
}
