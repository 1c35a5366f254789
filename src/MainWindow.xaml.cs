/*
 * Runs the main window of a downloader that hands pasted links to Installer.DownloadService and
 * tracks each job as a DownloadItem in two bound collections, active and completed. The
 * constructor loads completed history from a JSON file under the user's application data folder
 * and applies the theme brushes. It then starts a ToolsUpdater check in the background, which arms
 * a three-hour update timer when it finishes. Download_Click validates the folder and URL, queues
 * the item, and supplies output, completion and failure callbacks. Those callbacks update
 * progress, move files out of a per-item temp folder and save history. Console output reaches
 * ConsoleWindow only while one is open, and UI changes from callbacks go through
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;



namespace UniDown
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolves to a UniDown folder under the roaming application data directory. Using
        /// CompletedFile before its declaration works because a const is substituted at compile
        /// time, so declaration order cannot matter here.
        /// </summary>
        private static readonly string CompletedPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "UniDown",
                CompletedFile);

        /// <summary>
        /// Set while Download_Click is between its checks and its finally block. A second click or
        /// Enter press during that span returns at once.
        /// </summary>
        private bool _isDownloading;
        /// <summary>
        /// Null until the user opens the console. Every writer uses ?., so output produced while no
        /// console is open is discarded.
        /// </summary>
        private ConsoleWindow _consoleWindow;




        /// <summary>
        /// Bound from the window's XAML through DataContext. Executing it flips the console menu
        /// item's visibility.
        /// </summary>
        public ICommand ToggleConsoleMenuCommand { get; }

        private const string CompletedFile = "completed.json";
        /// <summary>
        /// Filled by Download_Click. Each item is removed again by the completion or failure
        /// callback passed to StartAsync.
        /// </summary>
        public ObservableCollection<DownloadItem> ActiveDownloads { get; }
            = new();

        /// <summary>
        /// Persisted history. Every change after startup loading is followed by
        /// SaveCompletedDownloads.
        /// </summary>
        public ObservableCollection<DownloadItem> CompletedDownloads { get; }
            = new();

        /// <summary>
        /// Starts true, so the ApplyTheme call in the constructor installs the dark palette first.
        /// </summary>
        private bool _isDarkTheme = true;

        // Background timer that silently checks for yt-dlp updates while the app is open.
        private readonly DispatcherTimer _autoUpdateTimer =
             new DispatcherTimer { Interval = TimeSpan.FromHours(3) };

        public MainWindow()
        {
            // Must run first so that named elements such as StatusText and UrlBox exist before
            // anything below touches them.
            InitializeComponent();
			// Assigned before DataContext is set, so the binding finds the command on its first
			// evaluation. The property has only a getter.
			ToggleConsoleMenuCommand = new RelayCommand(ToggleConsoleMenu);
            // Makes the window its own binding source, so XAML paths such as ActiveDownloads and
            // CompletedDownloads resolve against these properties.
            DataContext = this; // IMPORTANT
			// History is read synchronously in the constructor, so the completed list is already
			// populated when the window first appears.
			LoadCompletedDownloads();
            ApplyTheme();
            // Started without awaiting so the constructor returns immediately. The tool check
            // continues while the window is already usable.
            _ = InitializeToolsAsync();
        }
        private async Task InitializeToolsAsync()
        {
            // busy: true paints the chip dot with AccentBrush until RefreshToolsChipAsync sets the
            // final state.
            SetToolsChip("Checking tools...", busy: true);
            SetStatus("Checking tools (yt-dlp, ffmpeg, aria2c)...");

            // Progress lines are marshalled to the UI thread as they arrive. The returned report
            // is written to the console only after the whole check completes.
            string report = await ToolsUpdater.UpdateAllAsync(line =>
                Dispatcher.Invoke(() => _consoleWindow?.AppendLine(line)));

            await RefreshToolsChipAsync();
            // The status depends only on whether the yt-dlp executable exists, not on the contents
            // of the report.
            SetStatus(File.Exists(ToolsUpdater.YtDlpPath) ? "Tools ready." : "yt-dlp is missing - UniDown will retry automatically.");

            _consoleWindow?.AppendLine("---- Tool check complete ----");
            _consoleWindow?.AppendLine(report);

            // Silently check for yt-dlp updates every 3 hours while the app is open.
            _autoUpdateTimer.Tick += async (_, _) =>
            {
                // Each tick rereads the nightly preference, so a changed setting takes effect at
                // the next check without a restart.
                var result = await ToolsUpdater.UpdateYtDlpAsync(
                    line => Dispatcher.Invoke(() => _consoleWindow?.AppendLine(line)),
                    AppSettings.LoadUseNightly(),
                    force: false);

                // Unchanged results leave the status bar alone, which keeps periodic checks
                // silent.
                if (result.Changed)
                    SetStatus(result.Message);

                await RefreshToolsChipAsync();
            };
            // The handler is attached and the timer started only after the first full check. The
            // first periodic check therefore comes three hours after the startup check finishes.
            _autoUpdateTimer.Start();
        }

        private async Task RefreshToolsChipAsync()
        {
            // A null version shows as missing with the busy colour. Otherwise, with the version
            // string v and nightly enabled, the chip reads "yt-dlp v (nightly)".
            string? version = await ToolsUpdater.GetInstalledYtDlpVersionAsync();
            if (version == null)
                SetToolsChip("yt-dlp missing", busy: true);
            else
                SetToolsChip(
                    $"yt-dlp {version}" + (AppSettings.LoadUseNightly() ? " (nightly)" : ""),
                    busy: false);
        }

        private void SetToolsChip(string text, bool busy)
        {
            // Dispatched because callers include timer ticks and download callbacks. busy selects
            // the AccentBrush resource key and idle selects OkBrush.
            Dispatcher.Invoke(() =>
            {
                ToolsText.Text = text;
                ToolsDot.Fill = (Brush)Application.Current.Resources[busy ? "AccentBrush" : "OkBrush"];
            });
        }

        private async void UpdateTools_Click(object sender, RoutedEventArgs e)
        {
            // The console is opened first so the update's progress lines have somewhere to go. The
            // final report is then also shown in a modal box.
            EnsureConsoleWindowOpen();
            SetStatus("Updating tools...");
            string report = await ToolsUpdater.UpdateAllAsync(line =>
                Dispatcher.Invoke(() => _consoleWindow?.AppendLine(line)));
            await RefreshToolsChipAsync();
            SetStatus("Tool update finished.");
            System.Windows.MessageBox.Show(report, "Tool Update Report",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SetStatus(string text)
        {
            Dispatcher.Invoke(() =>
            {
                // Tolerates calls that arrive before the status element has been created.
                if (StatusText != null)
                    StatusText.Text = text;
            });
        }

        private void ToggleConsoleMenu()
        {
            // Collapsed, unlike Hidden, also removes the menu item from layout.
            ConsoleMenuItem.Visibility =
                ConsoleMenuItem.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void EnsureConsoleWindowOpen()
        {
            // A window the user has closed is no longer visible, so a new one is created instead
            // of reusing it. An open window is just brought to the front. Owner ties the console
            // to the main window, so it stays above the main window and closes with it.
            if (_consoleWindow == null || !_consoleWindow.IsVisible)
            {
                _consoleWindow = new ConsoleWindow { Owner = this };
                _consoleWindow.Show();
            }
            else
            {
                _consoleWindow.Activate();
            }
        }

        private void OpenConsoleWindow_Click(object sender, RoutedEventArgs e)
        {
            EnsureConsoleWindowOpen();
        }

		private void LoadCompletedDownloads()
        {
            try
            {
                // A missing file simply means an empty history.
                if (!File.Exists(CompletedPath))
                    return;

                var json = File.ReadAllText(CompletedPath);
                // A file containing the JSON literal null yields null and is handled next.
                // Malformed JSON throws before any item is added, so the catch leaves the list
                // empty.
                var items = JsonSerializer.Deserialize<List<DownloadItem>>(json);

                if (items == null)
                    return;

                foreach (var item in items)
                {
                    // Completed items no longer have a live process handle.
                    item.Process = null;
                    CompletedDownloads.Add(item);
                }
            }
            catch
            {
                // Ignore corrupt history.
            }
        }

        private void SaveCompletedDownloads()
        {
            try
            {
                // The folder is created on every save so the very first save works. CompletedPath
                // always has a parent directory, which justifies the null-forgiving operator.
                Directory.CreateDirectory(Path.GetDirectoryName(CompletedPath)!);

                // The whole collection is rewritten each time, with ToList taking a snapshot for
                // the serializer.
                var json = JsonSerializer.Serialize(CompletedDownloads.ToList());
                File.WriteAllText(CompletedPath, json);
            }
            catch
            {
                // Ignore persistence errors.
            }
        }



        private void ApplyTheme()
        {
            // Local helper that turns a hex colour string into a new brush. Entries are replaced
            // with new brushes rather than existing brushes being modified.
            SolidColorBrush B(string hex) =>
                new(
                    (Color)ColorConverter.ConvertFromString(hex)
                );

            // Entries are overwritten by key in the application-wide dictionary. Both branches set
            // the same seven keys, so toggling never leaves a key from the other palette behind.
            var r = Application.Current.Resources;

            if (_isDarkTheme)
            {
                r["BgBrush"] = B("#16161C");
                r["SurfaceBrush"] = B("#20202A");
                r["SurfaceHoverBrush"] = B("#2B2B38");
                r["BorderBrushX"] = B("#32323F");
                r["TextBrush"] = B("#F2F2F7");
                r["MutedBrush"] = B("#9A9AAE");
                r["TrackBrush"] = B("#33333F");
            }
            else
            {
                r["BgBrush"] = B("#F4F4F8");
                r["SurfaceBrush"] = B("#FFFFFF");
                r["SurfaceHoverBrush"] = B("#ECECF3");
                r["BorderBrushX"] = B("#DCDCE6");
                r["TextBrush"] = B("#1B1B22");
                r["MutedBrush"] = B("#6B6B80");
                r["TrackBrush"] = B("#E1E1EA");
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each matching child before its own
        /// descendants. Recursion also continues into children that matched. Enumeration is lazy,
        /// so the tree is read only as the caller iterates.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(
            DependencyObject obj)
            where T : DependencyObject
        {
            for (int i = 0;
                 i < VisualTreeHelper.GetChildrenCount(obj);
                 i++)
            {
                DependencyObject child =
                    VisualTreeHelper.GetChild(obj, i);

                if (child is T match)
                    yield return match;

                foreach (var desc in
                    FindVisualChildren<T>(child))
                {
                    yield return desc;
                }
            }
        }

        /// <summary>
        /// Extracts a clean, absolute http/https URL from whatever the user pasted.
        /// Guards against someone pasting whole console/log lines instead of just the URL.
        /// Returns null if no valid URL can be found.
        /// </summary>
        private static string? ExtractUrl(string input)
        {
            // Null, empty or whitespace-only input returns null.
            if (string.IsNullOrWhiteSpace(input))
                return null;

            // Already a clean URL?
            if (Uri.TryCreate(input, UriKind.Absolute, out var direct))
            {
                // An absolute URI with any other scheme, such as file or ftp, falls through to the
                // regex search instead of being returned.
                if (direct.Scheme == Uri.UriSchemeHttp || direct.Scheme == Uri.UriSchemeHttps)
                    return input;
            }

            // Otherwise pull the first http/https URL out of the text.
            var match = Regex.Match(input, @"https?://\S+");
            // The pattern takes the first http or https run up to the next whitespace. In a pasted
            // log line with a tag, then a link, then a space and a percentage, only the link text
            // is returned. Punctuation glued to the end of the link stays in the match.
            if (match.Success && Uri.TryCreate(match.Value, UriKind.Absolute, out var found))
            {
                if (found.Scheme == Uri.UriSchemeHttp || found.Scheme == Uri.UriSchemeHttps)
                    return match.Value;
            }

            return null;
        }

        private void UrlBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the button handler with fresh event args, which Download_Click never
            // reads.
            if (e.Key == Key.Enter)
            {
                Download_Click(sender, new RoutedEventArgs());
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
			// Checks run in a fixed order: an empty box, a download already in progress, then the
			// save folder. The first two return without touching the flag.
			if (string.IsNullOrWhiteSpace(UrlBox.Text))
				return;

			if (_isDownloading)
				return;

			_isDownloading = true;

			// Read on each click, so a folder chosen in Settings applies to the next download
			// immediately.
			string saveFolder = AppSettings.LoadFolder();

			if (string.IsNullOrWhiteSpace(saveFolder) ||
				!Directory.Exists(saveFolder))
			{
				// A folder that was saved but later deleted is treated the same as one never set.
				Dispatcher.Invoke(() =>
				{
					System.Windows.MessageBox.Show(
						"Please choose a download folder in Settings first.",
						"Save folder not set",
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
				});

				// Reset by hand because this return comes before the try block whose finally would
				// otherwise do it.
				_isDownloading = false;
				return;
			}

            try
            {

                // Sanitize whatever the user pasted before using it, so a pasted
                // console/log line is not passed straight to the downloader.
                string? cleanUrl = ExtractUrl(UrlBox.Text.Trim());
                // An invalid URL returns from inside the try, so the finally block still clears
                // the box and the flag.
                if (cleanUrl == null)
                {
                    System.Windows.MessageBox.Show(
                        "That doesn't look like a valid link. Paste the URL from your browser's address bar, " +
                        "not text copied from the console.",
                        "Invalid URL",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

				// The radio buttons are checked in order MP4, WAV, M4A. If none of those three is
				// checked, the format is MP3.
				string format =
                    FmtMp4.IsChecked == true ? "MP4" :
                    FmtWav.IsChecked == true ? "WAV" :
                    FmtM4a.IsChecked == true ? "M4A" :
                    "MP3";

                var item = new DownloadItem
                {
                    Url = cleanUrl,
                    Format = format,
                    SaveFolder = AppSettings.LoadFolder(),
                    Status = "Waiting"
                };

                // Added before the download starts, so the row appears at once with status
                // Waiting.
                ActiveDownloads.Add(item);

                SetStatus("Downloading " + cleanUrl + "...");

                // Download into a private temp subfolder per item, so concurrent
                // downloads can safely rename/move files afterward.
                string tempDir = Path.Combine(
                    Path.GetTempPath(),
                    "UniDown",
                    Guid.NewGuid().ToString());

                // Each item gets its own GUID-named folder under the system temp path, so two
                // items never share one.
                Directory.CreateDirectory(tempDir);

                // Awaited, so the finally block below, which clears the box and the flag, runs
                // only once the task from StartAsync finishes.
                await Installer.DownloadService.StartAsync(
                    item,
                    tempDir,
                    line =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _consoleWindow?.AppendLine(line);

                            // Takes the first number followed by a percent sign in each output
                            // line. For example, a line containing 42.5% sets Progress to 42.5.
                            // Lines without a percentage leave Progress unchanged.
                            var m =
                                Regex.Match(
                                    line,
                                    @"(\d+(\.\d+)?)%");

                            if (m.Success &&
                                double.TryParse(
                                    m.Groups[1].Value,
                                    out double percent))
                            {
                                item.Progress = percent;
                            }
                        });
                    },
                    () =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // The tools chip refresh is started without waiting for it.
                            _ = RefreshToolsChipAsync();
                            // The list move and the save happen before the file move. History is
                            // therefore recorded even when moving fails and MoveFilesAndOpenFolder
                            // reports an error.
                            ActiveDownloads.Remove(item);
                            CompletedDownloads.Add(item);
							SaveCompletedDownloads();

							SetStatus("Finished: " + item.Title);

							MoveFilesAndOpenFolder(tempDir, item.SaveFolder);
                        });
                    },
                    reason =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            ActiveDownloads.Remove(item);

                            // A null or empty reason counts as a cancellation and shows no dialog.
                            // Any other text is shown as the failure message.
                            if (string.IsNullOrEmpty(reason))
                            {
								SetStatus("Cancelled: " + item.Title);
                            }
                            else
                            {
								SetStatus("Failed: " + item.Title);

                                System.Windows.MessageBox.Show(
                                    reason,
                                    "Download Failed",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                            }

                            try
                            {
                                // The per-item temp folder is discarded on cancel or failure.
                                // Errors deleting it, such as a file still in use, are ignored.
                                Directory.Delete(tempDir, recursive: true);
                            }
                            catch { }
                        });
                    });
            }
			finally
			{
				_isDownloading = false;
				UrlBox.Clear();
			}
        }

        private void MoveFilesAndOpenFolder(
            string tempDir,
            string saveFolder)
        {
            try
            {
                foreach (var file in
                    Directory.GetFiles(tempDir))
                {
                    string fileName =
                        Path.GetFileName(file);

                    string destination =
                        Path.Combine(saveFolder, fileName);

                    // When a name is taken, a counter is inserted before the extension. For
                    // example, song.mp3 becomes song (1).mp3, then song (2).mp3 if that also
                    // exists.
                    int counter = 1;

                    while (File.Exists(destination))
                    {
                        destination =
                            Path.Combine(
                                saveFolder,
                                $"{Path.GetFileNameWithoutExtension(fileName)} ({counter++}){Path.GetExtension(fileName)}");
                    }

                    // Only top-level files are moved. Anything in subfolders of tempDir is removed
                    // by the recursive delete below.
                    File.Move(file, destination);
                }

                Directory.Delete(
                    tempDir,
                    recursive: true);

                // Explorer opens only after every file has moved and the temp folder is gone. Any
                // exception skips the remaining steps and shows its message, leaving already-moved
                // files in place.
                Process.Start(
                    "explorer.exe",
                    saveFolder);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        private void ToggleTheme_Click(
            object sender,
            RoutedEventArgs e)
        {
            _isDarkTheme = !_isDarkTheme;
            // Reapplies the brushes for the new value, so the UI switches without a restart.
            ApplyTheme();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog is disposed by the using block. Cancelling leaves the saved
            // folder unchanged.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    AppSettings.SaveFolder(dlg.SelectedPath);
                    SetStatus("Save folder set to " + dlg.SelectedPath);
                }
            }
        }

        private void RemoveActiveButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Row buttons carry their DownloadItem in Tag. A sender that is not a Button, or a Tag
            // of another type, gives null and the click does nothing.
            var item =
                (sender as Button)?.Tag as DownloadItem;

            item?.Cancel();
        }

        private void RemoveCompletedButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var item =
                (sender as Button)?.Tag as DownloadItem;

            if (item != null)
            {
                // Saved immediately, so the removed entry does not come back on the next start.
                CompletedDownloads.Remove(item);
                SaveCompletedDownloads();
            }
        }

        private void OpenFolder_Click(
            object sender,
            RoutedEventArgs e)
        {
            var item =
                (sender as Button)?.Tag as DownloadItem;

            // Nothing happens if the folder has been moved or deleted since the download.
            if (item != null &&
                Directory.Exists(item.SaveFolder))
            {
                Process.Start(
                    "explorer.exe",
                    item.SaveFolder);
            }
        }

        private void CopyUrl_Click(
            object sender,
            RoutedEventArgs e)
        {
            var item = (sender as Button)?.Tag as DownloadItem;

            if (item != null)
            {
                System.Windows.Clipboard.SetText(item.Url);
                SetStatus("URL copied to clipboard.");
            }
        }

        private void ClearCompleted_Click(
            object sender,
            RoutedEventArgs e)
        {
            // An empty history skips the confirmation prompt entirely.
            if (CompletedDownloads.Count == 0)
                return;

            var result =
                System.Windows.MessageBox.Show(
                "Clear the entire completed downloads history?",
                "Clear History",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                CompletedDownloads.Clear();
                SaveCompletedDownloads();
                SetStatus("Completed history cleared.");
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show(
                "Hey 👋\n" +
                "Just a heads up — UniDown has a built-in console.\n" +
                "Press F5 to reveal it in the menu if you're interested.",
                "Debug Tips",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // =========================
        // MENU / MISC EVENTS
        // =========================
        private void NewDownload_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Routes through the same handler, so the menu command shares every guard of the
            // button and Enter key.
            Download_Click(sender, e);
        }

        private void Exit_Click(
            object sender,
            RoutedEventArgs e)
        {
            // History is saved before shutdown is requested. OnClosed saves again when the window
            // closes.
            SaveCompletedDownloads();
            Application.Current.Shutdown();
        }

        // =========================
        // CLOSE
        // =========================
        protected override void OnClosed(EventArgs e)
        {
            // Covers close paths other than the Exit menu, so history is written whenever the
            // window closes normally.
            SaveCompletedDownloads();
            base.OnClosed(e);
        }
    }

    /// <summary>
    /// Minimal ICommand wrapper around a parameterless action. CanExecute always returns true and
    /// the command parameter is ignored, so controls bound to it are never disabled by the command.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly System.Action _execute;

        public RelayCommand(System.Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
