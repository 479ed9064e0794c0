using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Cyvibex.Tests
{
	/// <summary>
	/// A class account through the player and the backend stand-in (over https): the app starts with the
	/// class code already stored (user_code, gift_codes; the activation-code check refuses every code, so
	/// nothing in a run stores one) and asks the class password before it shows the class.
	/// </summary>
	public class ClassSignInTests
	{
		[Fact]
		public void WrongClassPasswordIsRefusedAndTheRightOneShowsTheClass()
		{
			string refused = StartTests.Screen(RunWithClassCode("300", "tap:InputField", "type:owl-0000", "tap:OK", "300"));
			Assert.Contains("\"Wrong password\"", refused);
			Assert.DoesNotContain("\"Class 1A\"", refused);

			string screen = StartTests.Screen(RunWithClassCode("300", "tap:InputField", "type:owl-1234", "tap:OK", "300", "tap:Class 1A", "tap:OK", "120"));
			foreach (var name in new[] { "Class 1A", "Anna", "Ben" })
				Assert.Contains("\"" + name + "\"", screen);
		}

		/// <summary>StartTests.Run with a data folder whose PlayerPrefs hold the code of the stand-in's class
		/// (stubs/Server/data/api/codes/CLASS) and the language confirmed, as a device that has started before.</summary>
		static string RunWithClassCode(params string[] args)
		{
			var dataDir = Directory.CreateTempSubdirectory("class");
			try
			{
				File.WriteAllText(Path.Combine(dataDir.FullName, "playerprefs.json"),
					"{\"user_code\":{\"t\":\"s\",\"v\":\"CLASS\"},\"gift_codes\":{\"t\":\"s\",\"v\":\"CLASS\"},\"IsLanguageConfirmed\":{\"t\":\"i\",\"v\":1}}");
				var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
				psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
				foreach (var a in args) psi.ArgumentList.Add(a);
				psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataDir.FullName;
				using var player = Process.Start(psi);
				var err = player.StandardError.ReadToEndAsync();
				string output = player.StandardOutput.ReadToEnd() + err.Result;
				Assert.True(player.WaitForExit(120000), "the player did not finish");
				Assert.DoesNotContain("[Exception]", output);
				return output;
			}
			finally { dataDir.Delete(true); }
		}
	}
}
