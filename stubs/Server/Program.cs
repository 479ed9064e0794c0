// Stand-in for the app's backend (its game server; none here): on 127.0.0.1 (port 3000 unless given as the
// first argument) it answers plain HTTP and, on the same port, TLS (the first byte of a connection tells a
// handshake from a request) with the localhost certificate of the test authority in this folder. It serves the
// data files in data/; a POST is kept under data/ at its path, where a later GET finds it, and answered with
// what the app reads as success. The class-account calls answer from data/api/codes/<code>/ (students.json and
// the class password in password, never served); the activation-code check always refuses and keeps nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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

		const string Json = "application/json; charset=utf-8";
		// What the app reads as a refusal: success false with an error message ("not found" → "code incorrect").
		const string CodeRefusal = "{\"success\":false,\"error_message\":\"not found\"}";
		// What the app's POST callers read as success (Account, Feedback: error_code 0; Backend: success true).
		const string Done = "{\"success\":true,\"error_code\":0}";

		// The Firebase password handed out per login by /api/user/authenticate, the same for each later call.
		static readonly ConcurrentDictionary<string, string> passByLogin = new ConcurrentDictionary<string, string>();
		static readonly object writeGate = new object();
		static int lastId = 1000; // the last id given to a new account or student

		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 3000;
			string root = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
			root = Path.GetFullPath(root);
			string dir = AppContext.BaseDirectory;
			var cert = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "localhost.crt"), Path.Combine(dir, "localhost.key"));
			var listeners = new List<TcpListener> { new TcpListener(IPAddress.Loopback, port) };
			try { listeners[0].Start(); }
			catch (SocketException) { return 1; } // the port is taken: a server is already there
			try { var v6 = new TcpListener(IPAddress.IPv6Loopback, port); v6.Start(); listeners.Add(v6); }
			catch (SocketException) { }
			Console.WriteLine("Serving " + root + " on http://127.0.0.1:" + port + "/ and https://localhost:" + port + "/");
			foreach (var l in listeners.GetRange(1, listeners.Count - 1)) Task.Run(() => Accept(l, root, cert));
			Accept(listeners[0], root, cert);
			return 0;
		}

		static void Accept(TcpListener listener, string root, X509Certificate2 cert)
		{
			while (true)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch (SocketException) { break; }
				Task.Run(() =>
				{
					using (client)
					{
						try { Serve(client, root, cert); }
						catch (Exception e) { Console.WriteLine("error: " + e.Message); }
					}
				});
			}
		}

		/// <summary>One request a connection (answered with Connection: close), in TLS when it starts with a handshake.</summary>
		static void Serve(TcpClient client, string root, X509Certificate2 cert)
		{
			Stream stream = client.GetStream();
			var first = new byte[1];
			if (client.Client.Receive(first, SocketFlags.Peek) == 0) return;
			if (first[0] == 0x16)
			{
				var tls = new SslStream(stream);
				tls.AuthenticateAsServer(cert);
				stream = tls;
			}
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string line = ReadLine(stream);
			if (string.IsNullOrEmpty(line)) return;
			var parts = line.Split(' ');
			string method = parts[0];
			// The path only: the query string (?file_ts=...) is ignored.
			string path = Uri.UnescapeDataString(parts[1].Split('?')[0]);
			while (!string.IsNullOrEmpty(line = ReadLine(stream)))
			{
				int colon = line.IndexOf(':');
				if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
			string length;
			var body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
			for (int read = 0, n; read < body.Length; read += n)
				if ((n = stream.Read(body, read, body.Length - read)) == 0) break;
			string contentType;
			headers.TryGetValue("Content-Type", out contentType);
			Answer(stream, method, path, contentType, body, root, first[0] == 0x16 ? "https" : "http");
			stream.Flush();
			if (stream is SslStream s) s.ShutdownAsync().Wait();
		}

		static string ReadLine(Stream stream)
		{
			var sb = new StringBuilder();
			int b;
			while ((b = stream.ReadByte()) >= 0 && b != '\n')
				if (b != '\r') sb.Append((char)b);
			return b < 0 && sb.Length == 0 ? null : sb.ToString();
		}

		static void Answer(Stream res, string method, string path, string contentType, byte[] body, string root, string scheme)
		{
			string key = path.TrimEnd('/');
			string log = scheme + " " + method + " " + path;
			if (key == "/api/codes/check")
			{
				Send(res, 200, Json, Encoding.UTF8.GetBytes(CodeRefusal));
				Console.WriteLine(log + " -> 200 (refused)");
				return;
			}
			string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
			bool inside = file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
			if (inside && method == "POST")
			{
				// A password or login check is answered from the stand-in's own data and not kept.
				string answer = PostAnswer(key, Form(contentType, body), root) ?? "{\"error_message\":\"Wrong password\"}";
				if (!key.EndsWith("/authenticate", StringComparison.Ordinal))
				{
					lock (writeGate)
					{
						Directory.CreateDirectory(Path.GetDirectoryName(file));
						File.WriteAllBytes(file, body);
					}
				}
				Send(res, 200, Json, Encoding.UTF8.GetBytes(answer));
				Console.WriteLine(log + " -> 200 " + answer);
				return;
			}
			if (!inside || !File.Exists(file) || Path.GetFileName(file) == "password")
			{
				Send(res, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("404 Not Found: " + path));
				Console.WriteLine(log + " -> 404");
				return;
			}
			string type;
			if (!contentTypes.TryGetValue(Path.GetExtension(file), out type)) type = "application/octet-stream";
			Send(res, 200, type, File.ReadAllBytes(file), method != "HEAD");
			Console.WriteLine(log + " -> 200");
		}

		/// <summary>The answer to a POST (null for a refused class password): what each caller reads back.</summary>
		static string PostAnswer(string path, Dictionary<string, string> form, string root)
		{
			var seg = path.Split('/');
			// /api/codes/<code>/authenticate: the class password; the token goes back as the cookie of the class calls.
			if (seg.Length == 5 && seg[1] == "api" && seg[2] == "codes" && seg[4] == "authenticate")
			{
				string passFile = Path.Combine(root, "api", "codes", seg[3], "password");
				string pass;
				if (!File.Exists(passFile) || !form.TryGetValue("password", out pass) || pass != File.ReadAllText(passFile).Trim()) return null;
				return "{\"token\":\"" + Guid.NewGuid().ToString("N") + "\"}";
			}
			// /api/codes/<code>/classes/<id>/students/add: the new student's id.
			if (path.StartsWith("/api/codes/", StringComparison.Ordinal) && path.EndsWith("/students/add", StringComparison.Ordinal))
				return "{\"id\":" + Interlocked.Increment(ref lastId) + "}";
			switch (path)
			{
				case "/api/account/login":
					return "{\"error_code\":0,\"session_key\":\"" + Guid.NewGuid().ToString("N") + "\",\"account_id\":" + Interlocked.Increment(ref lastId) + "}";
				case "/api/user/authenticate":
					string login;
					form.TryGetValue("login", out login);
					return "{\"pass\":\"" + passByLogin.GetOrAdd(login ?? "", l => Guid.NewGuid().ToString("N")) + "\"}";
			}
			return Done;
		}

		/// <summary>The text fields of a urlencoded or multipart form body.</summary>
		static Dictionary<string, string> Form(string contentType, byte[] body)
		{
			var form = new Dictionary<string, string>();
			string text = Encoding.UTF8.GetString(body);
			if (contentType != null && contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
			{
				foreach (var pair in text.Split('&'))
				{
					int eq = pair.IndexOf('=');
					if (eq > 0) form[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
				}
			}
			else if (contentType != null && contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
			{
				string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9).Trim('"');
				foreach (var part in text.Split(boundary))
				{
					int name = part.IndexOf("name=\"", StringComparison.Ordinal), start = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
					if (name < 0 || start < 0 || part.Contains("filename=")) continue;
					name += 6;
					form[part.Substring(name, part.IndexOf('"', name) - name)] = part.Substring(start + 4).TrimEnd('\r', '\n');
				}
			}
			return form;
		}

		static void Send(Stream res, int status, string type, byte[] body, bool withBody = true)
		{
			string head = "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\nContent-Type: " + type
				+ "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
			var bytes = Encoding.ASCII.GetBytes(head);
			res.Write(bytes, 0, bytes.Length);
			if (withBody) res.Write(body, 0, body.Length);
		}
	}
}
