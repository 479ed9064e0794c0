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

		// The teacher signs in on Anna's device (teacher mode gets 50000 diamonds) and leaves; Anna signs in again with her own diamonds.
		[Fact]
		public void TeachersSignInLeavesTheStudentHerOwnDiamonds()
		{
			string output = RunWithClassCode("300", "tap:InputField", "type:owl-1234", "tap:OK", "300", "tap:Class 1A", "tap:OK", "120", "tap:Anna", "tap:OK", "600",
				"tap:Button_teacherIcon", "300", "tap:Teacher name", "tap:OK", "300", "tap:InputField", "type:owl-1234", "tap:OK", "600",
				"tap:Exit", "300", "tap:Button_1", "600", "tap:Class 1A", "tap:OK", "300", "tap:Anna", "tap:OK", "600");
			Assert.DoesNotContain("tap: nothing", output);
			Assert.Contains("diamond_score\n      Text: \"0\"", StartTests.Screen(output));
		}

		/// <summary>StartTests.Run with PlayerPrefs holding the code of the stand-in's class
		/// (stubs/Server/data/api/codes/CLASS) and the language confirmed, as a device that has started before.</summary>
		static string RunWithClassCode(params string[] args) => StartTests.RunWithPrefs(
			"{\"user_code\":{\"t\":\"s\",\"v\":\"CLASS\"},\"gift_codes\":{\"t\":\"s\",\"v\":\"CLASS\"},\"IsLanguageConfirmed\":{\"t\":\"i\",\"v\":1}}", args);
	}
}
