// Stand-in for the release host (github.com), which cannot be reached here. It serves the files
// under a folder over HTTP on 127.0.0.1, and answers /{owner}/{repo}/releases/latest with a
// redirect to the newest tag folder under /{owner}/{repo}/releases/download/. Point
// UNIDOWN_RELEASES_URL at its Url.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace UniDown.Stubs
{
	public sealed class ReleaseHost : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly string _root;

		public string Url { get; }

		public ReleaseHost(string root)
		{
			_root = root;

			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			Url = $"http://127.0.0.1:{port}";
			_listener.Prefixes.Add(Url + "/");
			_listener.Start();
			_ = ServeAsync();
		}

		private async Task ServeAsync()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch
				{
					return;
				}

				_ = Task.Run(() => Answer(context));
			}
		}

		private void Answer(HttpListenerContext context)
		{
			var response = context.Response;
			string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/');
			string[] parts = path.Split('/');
			string file = Path.Combine(_root, path);

			try
			{
				if (parts.Length == 4 && parts[2] == "releases" && parts[3] == "latest")
				{
					string tags = Path.Combine(_root, parts[0], parts[1], "releases", "download");
					// Newest here is the ordinal maximum of the tag folder names; github.com uses
					// the release marked latest.
					string newest = Directory.Exists(tags)
						? Directory.GetDirectories(tags).Select(Path.GetFileName).Max(StringComparer.Ordinal)
						: null;

					if (newest != null)
						response.Redirect($"{Url}/{parts[0]}/{parts[1]}/releases/tag/{newest}");
					else
						response.StatusCode = 404;
				}
				else if (File.Exists(file))
				{
					// Sends the file directly, whereas github.com redirects release downloads to
					// separate storage.
					byte[] body = File.ReadAllBytes(file);
					response.ContentLength64 = body.Length;
					response.OutputStream.Write(body);
				}
				else
				{
					response.StatusCode = 404;
				}
			}
			finally
			{
				response.Close();
			}
		}

		public void Dispose() => _listener.Close();
	}
}
