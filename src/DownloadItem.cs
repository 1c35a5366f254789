/*
 * Holds one download's settings and live state, raising PropertyChanged on every state change so
 * bound views refresh. Start runs yt-dlp.exe and blocks until it exits, parsing percentages from
 * its output into Progress, then picks a final Status from the cancel flag and exit code. Cancel,
 * called from another thread, sets that flag and kills the running process. Output handlers run on
 * background threads, so change notifications may arrive off the caller's thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;

namespace UniDown
{
	public class DownloadItem : INotifyPropertyChanged
	{
		public string Url { get; set; } = "";
		private string _title = "";

		public string Title
		{
			// A null or empty title shows the Url instead.
			get { return string.IsNullOrEmpty(_title) ? Url : _title; }
			set { _title = value; OnPropertyChanged(nameof(Title)); }
		}
		public string Format { get; set; } = "MP3";
		public string SaveFolder { get; set; } = "";

		private string _status = "Waiting";
		public string Status
		{
			get { return _status; }
			set { _status = value; OnPropertyChanged(nameof(Status)); }
		}

		private double _progress;
		public double Progress
		{
			get { return _progress; }
			set { _progress = value; OnPropertyChanged(nameof(Progress)); }
		}

		private string _speed = "-";
		public string Speed
		{
			get { return _speed; }
			set { _speed = value; OnPropertyChanged(nameof(Speed)); }
		}

		private string _eta = "-";
		public string ETA
		{
			get { return _eta; }
			set { _eta = value; OnPropertyChanged(nameof(ETA)); }
		}

		private string _size = "-";
		public string Size
		{
			get
			{
				return _size;
			}
			set
			{
				_size = value;
				OnPropertyChanged(nameof(Size));
			}
		}



		// ---- Transient process state (not serialized) ----
		[JsonIgnore]
		public Process Process { get; set; }

		[JsonIgnore]
		public bool CancelRequested { get; private set; }


		// ---- Actions ----
		public void Start()
		{
			try
			{
				Status = "Starting";

				// Ending options with "--" makes a Url beginning with "-" count as a URL, not an
				// option.
				var psi = new ProcessStartInfo
				{
					FileName = "yt-dlp.exe",
					ArgumentList = { "-x", "--audio-format", "mp3", "--", Url ?? "" },
					WorkingDirectory = SaveFolder,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				Process = new Process { StartInfo = psi };

				Process.OutputDataReceived += (s, e) =>
				{
					if (string.IsNullOrWhiteSpace(e.Data))
						return;

					if (e.Data.Contains("%"))
					{
						// "[download]  12.3%" – the number runs right up to the % sign, so take the
						// last few characters before that sign; if they don't parse, keep the
						// previous value.
						var head = e.Data.Split('%')[0];
						double val;
						// For "[download]  12.3% of 4MiB", head is "[download]  12.3", and the
						// last five characters " 12.3" parse to 12.3.
						int n = Math.Min(5, head.Length);
						if (double.TryParse(head.Substring(head.Length - n), NumberStyles.Float,
							CultureInfo.InvariantCulture, out val))
							Progress = val;
					}

					Status = "Downloading";
				};

				Process.ErrorDataReceived += (s, e) =>
				{
					// Any non-blank stderr line marks Error, but the final Status set after exit
					// replaces it.
					if (!string.IsNullOrWhiteSpace(e.Data))
						Status = "Error";
				};

				Process.Start();

				// Both streams are read asynchronously, so neither redirected pipe fills up and
				// stalls the child.
				Process.BeginOutputReadLine();
				Process.BeginErrorReadLine();

				Process.WaitForExit();

				// The cancel flag is checked first, so a killed process, whose exit code is
				// nonzero, reads Cancelled rather than Failed.
				Status = CancelRequested
					? "Cancelled"
					: Process.ExitCode == 0
					? "Completed"
					: "Failed";
			}
			catch
			{
				// A missing executable or a bad working folder ends here.
				Status = "Crashed";
			}
		}

		public void Cancel()
		{
			// The flag is set before the kill, so Start reports Cancelled even if the kill throws.
			CancelRequested = true;

			try
			{
				if (Process != null && !Process.HasExited)
				{
					Process.Kill();
					Status = "Cancelled";
				}
			}
			catch
			{
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this,
				new PropertyChangedEventArgs(name));
		}
	}
}
