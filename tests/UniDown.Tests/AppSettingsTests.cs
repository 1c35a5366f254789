/*
 * Checks in order that each AppSettings value falls back to its default in the fresh config folder
 * TestEnvironment sets, then reads back what was saved. The folder defaults to the Desktop and
 * nightly to false, and the fix profile loads as 0 when saved as -1 or when its file holds "two".
 */
using System;
using System.IO;
using Xunit;

namespace UniDown.Tests
{
	public class AppSettingsTests
	{
		[Fact]
		public void SettingsFallBackUntilSavedThenReadBack()
		{
			Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), AppSettings.LoadFolder());
			string folder = Path.Combine(TestEnvironment.ConfigHome, "Music");
			AppSettings.SaveFolder(folder);
			Assert.Equal(folder, AppSettings.LoadFolder());

			Assert.False(AppSettings.LoadUseNightly());
			AppSettings.SaveUseNightly(true);
			Assert.True(AppSettings.LoadUseNightly());
			AppSettings.SaveUseNightly(false);
			Assert.False(AppSettings.LoadUseNightly());

			AppSettings.SaveFixProfile(2);
			Assert.Equal(2, AppSettings.LoadFixProfile());
			AppSettings.SaveFixProfile(-1);
			Assert.Equal(0, AppSettings.LoadFixProfile());
			File.WriteAllText(Path.Combine(TestEnvironment.ConfigHome, "UniDown", "fixprofile.txt"), "two");
			Assert.Equal(0, AppSettings.LoadFixProfile());
		}
	}
}
