using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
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
			// An unstarted Process is enough to show that the property is skipped.
			item.Process = new Process();

			string json = JsonSerializer.Serialize(new List<DownloadItem> { item });
			var restored = Assert.Single(JsonSerializer.Deserialize<List<DownloadItem>>(json));

			Assert.Equal(("https://example.org/v", "Song", "M4A", "/music", "Completed"),
				(restored.Url, restored.Title, restored.Format, restored.SaveFolder, restored.Status));
			// The Process is not carried through JSON, while every other field survives the round
			// trip.
			Assert.Null(restored.Process);
		}
	}
}
