// Stand-in for Unity's UnityEngine.Screen and SystemInfo (no display or device here): a screen size the host
// sets (default 1080x1920, portrait) and facts read from this machine.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum ScreenOrientation { Portrait = 1, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
	public enum DeviceOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, FaceUp = 5 }
	public enum DeviceType { Desktop = 3 }

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
		public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
	}

	public struct RectInt
	{
		public int x, y, width, height;
		public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	// The display the window is on (here: one display as large as the screen).
	public struct DisplayInfo
	{
		public int width, height;
		public string name;
		public RectInt workArea;
	}

	public static class Screen
	{
		public static Vector2Int mainWindowPosition { get; private set; }
		public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = width, height = height, name = "Display 1", workArea = new RectInt(0, 0, width, height) };
		/// <summary>
		/// Only the position is recorded here and the display argument is ignored, while Unity
		/// moves the main window onto that display.
		/// </summary>
		public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
		{
			mainWindowPosition = position;
			return new AsyncOperation(true);
		}

		public static int width { get; set; } = 1080;
		public static int height { get; set; } = 1920;
		public static float dpi { get; set; } = 160f;
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
		public static bool autorotateToPortrait { get; set; } = true;
		public static bool autorotateToPortraitUpsideDown { get; set; } = true;
		public static bool autorotateToLandscapeLeft { get; set; } = true;
		public static bool autorotateToLandscapeRight { get; set; } = true;
		public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };

		/// <summary>
		/// The fullscreen flag is ignored here and the size changes at once, while Unity also
		/// switches fullscreen mode and applies the new size from the next frame.
		/// </summary>
		public static void SetResolution(int w, int h, bool fullscreen)
		{
			width = w; height = h;
		}
	}

	public static class SystemInfo
	{
		static string uniqueId;

		public static string deviceModel => "PC";
		public static string deviceName => Environment.MachineName;
		public static DeviceType deviceType => DeviceType.Desktop;
		public static string operatingSystem => RuntimeInformation.OSDescription;
		public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
		/// <summary>
		/// Always 0 here, with the processor frequency below it also 0, while Unity reports the
		/// graphics memory in megabytes and the processor frequency in MHz.
		/// </summary>
		public static int graphicsMemorySize => 0;
		public static int processorCount => Environment.ProcessorCount;
		public static int processorFrequency => 0;
		public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();

		// Stable for this machine: from /etc/machine-id when present, else from the machine and user names.
		public static string deviceUniqueIdentifier
		{
			get
			{
				if (uniqueId != null) return uniqueId;
				string seed = null;
				try { if (File.Exists("/etc/machine-id")) seed = File.ReadAllText("/etc/machine-id").Trim(); } catch (IOException) { }
				if (string.IsNullOrEmpty(seed)) seed = Environment.MachineName + "/" + Environment.UserName;
				using (var sha = System.Security.Cryptography.SHA1.Create())
					uniqueId = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed))).Replace("-", "").ToLowerInvariant();
				return uniqueId;
			}
		}
	}
}
