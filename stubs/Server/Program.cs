// Stand-in for the app's backend (its game server; none here): serves the data files in data/ on
// 127.0.0.1 (port 3000 unless given as the first argument) and always refuses the activation-code check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Cyvibex.Server
{
	public static class Program
	{
		static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".json", "application/json; charset=utf-8" },
			{ ".tsv", "text/tab-separated-values; charset=utf-8" },
			{ ".txt", "text/plain; charset=utf-8" },
			{ ".png", "image/png" },
			{ ".jpg", "image/jpeg" },
			{ ".mp3", "audio/mpeg" },
			{ ".ogg", "audio/ogg" },
			{ ".zip", "application/zip" },
		};

		// What the app reads as a refusal: success false with an error message ("not found" → "code incorrect").
		const string CodeRefusal = "{\"success\":false,\"error_message\":\"not found\"}";

		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 3000;
			string root = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
			root = Path.GetFullPath(root);
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			Console.WriteLine("Serving " + root + " on http://127.0.0.1:" + port + "/");
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (HttpListenerException) { break; }
				try { Answer(ctx, root); }
				catch (Exception e) { Console.WriteLine("error: " + e.Message); }
				finally { ctx.Response.Close(); }
			}
			return 0;
		}

		static void Answer(HttpListenerContext ctx, string root)
		{
			// The path only: the query string (?file_ts=...) is ignored.
			string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
			var res = ctx.Response;
			if (path.TrimEnd('/') == "/api/codes/check")
			{
				Send(res, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(CodeRefusal));
				Console.WriteLine(ctx.Request.HttpMethod + " " + path + " -> 200 (refused)");
				return;
			}
			string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
			bool inside = file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
			if (!inside || !File.Exists(file))
			{
				Send(res, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("404 Not Found: " + path));
				Console.WriteLine(ctx.Request.HttpMethod + " " + path + " -> 404");
				return;
			}
			string type;
			if (!contentTypes.TryGetValue(Path.GetExtension(file), out type)) type = "application/octet-stream";
			Send(res, 200, type, ctx.Request.HttpMethod == "HEAD" ? null : File.ReadAllBytes(file));
			Console.WriteLine(ctx.Request.HttpMethod + " " + path + " -> 200");
		}

		static void Send(HttpListenerResponse res, int status, string type, byte[] body)
		{
			res.StatusCode = status;
			res.ContentType = type;
			if (body == null) return;
			res.ContentLength64 = body.Length;
			res.OutputStream.Write(body, 0, body.Length);
		}
	}
}
