using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// ToolsUpdater and DownloadService tests share the tools folder (YtDlpPath): run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniDown.Tests
{
	internal static class TestEnvironment
	{
		// AppSettings keeps its files under the app-data folder: give this run a fresh one.
		public static readonly string ConfigHome =
			Path.Combine(Path.GetTempPath(), "UniDown.Tests", Guid.NewGuid().ToString());

		/// <summary>
		/// This runs before any test code in the assembly, so AppSettings never touches the real
		/// config folder.
		/// </summary>
		[ModuleInitializer]
		internal static void Init()
		{
			Directory.CreateDirectory(ConfigHome);
			// On Linux, .NET takes the ApplicationData folder from XDG_CONFIG_HOME.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
		}
	}
}
