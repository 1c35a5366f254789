using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UniDown
{
	// Installs and updates the tools UniDown runs (yt-dlp, ffmpeg, aria2c) next to UniDown.exe,
	// from their release pages. Nothing here throws: every failure becomes a message.
	public static class ToolsUpdater
	{
		public static string YtDlpPath => ToolPath("yt-dlp.exe");

		// The tools live next to UniDown.exe.
		private static string ToolPath(string name) => Path.Combine(AppContext.BaseDirectory, name);

		/// <summary>
		/// The limit covers the whole body, because GetByteArrayAsync reads all of it.
		/// </summary>
		private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

		// Reads where releases/latest points without following it.
		private static readonly HttpClient NoRedirect =
			new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

		// The release host; UNIDOWN_RELEASES_URL points it elsewhere.
		private static string Host =>
			(Environment.GetEnvironmentVariable("UNIDOWN_RELEASES_URL") ?? "https://github.com").TrimEnd('/');

		// The installed yt-dlp's version, or null when it is missing or does not run.
		public static async Task<string> GetInstalledYtDlpVersionAsync()
		{
			try
			{
				var psi = new ProcessStartInfo
				{
					FileName = YtDlpPath,
					ArgumentList = { "--version" },
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using var process = Process.Start(psi);
				// Standard output is read to the end before waiting, because waiting first could
				// block once the pipe buffer is full.
				string version = (await process.StandardOutput.ReadToEndAsync()).Trim();
				await process.WaitForExitAsync();

				return process.ExitCode == 0 && version != "" ? version : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Changed is true only when a new yt-dlp.exe was written. force downloads even when the
		/// installed version equals the tag.
		/// </summary>
		public static async Task<(bool Changed, string Message)> UpdateYtDlpAsync(
			Action<string> log, bool nightly, bool force)
		{
			string repo = nightly ? "yt-dlp/yt-dlp-nightly-builds" : "yt-dlp/yt-dlp";

			try
			{
				log($"Checking the latest yt-dlp release ({repo})...");
				using var latest = await NoRedirect.GetAsync($"{Host}/{repo}/releases/latest");
				var location = latest.Headers.Location
					?? throw new HttpRequestException($"releases/latest answered {(int)latest.StatusCode}, not a redirect");
				// For example, ".../releases/tag/2025.01.01/" gives the tag "2025.01.01".
				string tag = location.OriginalString.TrimEnd('/').Split('/').Last();

				string installed = await GetInstalledYtDlpVersionAsync();
				log($"yt-dlp installed: {installed ?? "none"}, latest: {tag}");

				// The check is plain string equality with the --version output, not an ordering. A
				// missing install (null) or any older or newer tag downloads.
				if (installed == tag && !force)
					return (false, $"yt-dlp {tag} is up to date.");

				string url = $"{Host}/{repo}/releases/download/{tag}/yt-dlp.exe";
				log("Downloading " + url);
				byte[] exe = await Http.GetByteArrayAsync(url);
				await File.WriteAllBytesAsync(YtDlpPath, exe);

				log("yt-dlp installed: " + tag);
				return (true, $"yt-dlp updated to {tag}.");
			}
			catch (Exception ex)
			{
				log("yt-dlp update failed: " + ex.Message);
				return (false, "yt-dlp update failed: " + ex.Message);
			}
		}

		// Brings every tool in; returns a line per tool for the report.
		public static async Task<string> UpdateAllAsync(Action<string> log)
		{
			// Each tool is tried even when an earlier one failed, so the report always has three
			// lines.
			var ytDlp = await UpdateYtDlpAsync(log, AppSettings.LoadUseNightly(), force: false);

			string ffmpeg = await InstallFromZipAsync(log, "ffmpeg",
				$"{Host}/yt-dlp/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip",
				"ffmpeg.exe", "ffprobe.exe");

			string aria2 = await InstallFromZipAsync(log, "aria2c",
				$"{Host}/aria2/aria2/releases/download/release-1.37.0/aria2-1.37.0-win-64bit-build1.zip",
				"aria2c.exe");

			return string.Join(Environment.NewLine, ytDlp.Message, ffmpeg, aria2);
		}

		// Installs the named files out of a release zip, unless they are all there already.
		private static async Task<string> InstallFromZipAsync(
			Action<string> log, string tool, string url, params string[] files)
		{
			// One missing file is enough to fetch the whole zip, and then every named file is
			// overwritten.
			if (files.All(f => File.Exists(ToolPath(f))))
				return tool + " is already installed.";

			try
			{
				log("Downloading " + url);
				using var zip = new ZipArchive(new MemoryStream(await Http.GetByteArrayAsync(url)));

				// Matching is on entry.Name, which drops the folder path, so "x/bin/ffmpeg.exe"
				// lands next to UniDown.exe.
				foreach (var entry in zip.Entries.Where(e => files.Contains(e.Name)))
					entry.ExtractToFile(ToolPath(entry.Name), overwrite: true);

				// A zip that lacks a named file is reported as a failure rather than as installed.
				string missing = files.FirstOrDefault(f => !File.Exists(ToolPath(f)));
				if (missing != null)
					throw new InvalidDataException(missing + " is not in the archive");

				log(tool + " installed.");
				return tool + " installed.";
			}
			catch (Exception ex)
			{
				log(tool + " install failed: " + ex.Message);
				return tool + " install failed: " + ex.Message;
			}
		}
	}
}
