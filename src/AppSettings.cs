using System;
using System.IO;

namespace UniDown
{
	public static class AppSettings
	{
		private static readonly string ConfigDir =
			Path.Combine(
				Environment.GetFolderPath(
					Environment.SpecialFolder.ApplicationData),
				"UniDown");

		private static readonly string ConfigFile =
			Path.Combine(ConfigDir, "settings.txt");

		public static void SaveFolder(string path)
		{
			// Creates the folder on first save; harmless when it already exists.
			Directory.CreateDirectory(ConfigDir);
			File.WriteAllText(ConfigFile, path);
		}

		/// <summary>
		/// Returns the saved text as is; gives the Desktop until a folder is saved.
		/// </summary>
		public static string LoadFolder()
		{
			if (File.Exists(ConfigFile))
				return File.ReadAllText(ConfigFile);

			return Environment.GetFolderPath(
				Environment.SpecialFolder.Desktop);
		}

		// ---- State (channel + selected fix) ----
		// Each value lives in its own small file next to settings.txt, so a failed
		// write or a partial file can never wipe the saved path.

		private static string StateFile(string name) => Path.Combine(ConfigDir, name);

		// "nightly" selects the nightly channel; anything else is Stable.
		public static bool LoadUseNightly() => ReadState("channel.txt") == "nightly";
		public static void SaveUseNightly(bool nightly) =>
			WriteState("channel.txt", nightly ? "nightly" : "stable");

		public static int LoadFixProfile()
		{
			int i;
			// Missing, unreadable, non-numeric or negative values all load as 0.
			return int.TryParse(ReadState("fixprofile.txt"), out i) && i >= 0 ? i : 0;
		}

		public static void SaveFixProfile(int index) =>
			WriteState("fixprofile.txt", index.ToString());

		/// <summary>
		/// Trimmed contents, or null when the file is missing or unreadable.
		/// </summary>
		private static string ReadState(string name)
		{
			try
			{
				var f = StateFile(name);
				return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Errors are swallowed, so saving state never throws to the caller.
		/// </summary>
		private static void WriteState(string name, string value)
		{
			try
			{
				Directory.CreateDirectory(ConfigDir);
				File.WriteAllText(StateFile(name), value);
			}
			catch
			{
			}
		}
	}
}
