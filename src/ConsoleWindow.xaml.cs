/*
 * A scrolling text log window where each appended line jumps the view to the end; the clear button
 * empties it.
 */
using System.Windows;

namespace UniDown
{
	public partial class ConsoleWindow : Window
	{
		public ConsoleWindow()
		{
			InitializeComponent();
		}

		public void AppendLine(string line)
		{
			ConsoleTextBox.AppendText(line + "\n");
			ConsoleTextBox.ScrollToEnd();
		}

		public void ClearConsole()
		{
			ConsoleTextBox.Clear();
		}

		private void ClearConsole_Click(object sender, RoutedEventArgs e)
		{
			ClearConsole();
		}

	}

}
