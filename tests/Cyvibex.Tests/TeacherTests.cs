using Xunit;

namespace Cyvibex.Tests
{
	/// <summary>
	/// The teacher's side of the stand-in's class (stubs/Server/data/api/codes/CLASS), in one player run, as the
	/// Firebase stand-in lives in the player's process: Anna answers lesson 2's chat task (its two questions), the
	/// teacher opens her results, the lesson map and the chat room, replies, closes the panel, adds Clara, and Anna
	/// sees the reply, with no question asked again below it.
	/// </summary>
	public class TeacherTests
	{
		[Fact]
		public void TeachersReplyReachesTheStudentsChatTask()
		{
			string[] toChat = { "tap:Button_arrowIcon1", "1000", "tap:Button_arrowIcon1", "1000", "tap:Button_arrowIcon1", "1000", "tap:Button_arrowIcon1", "1000" };
			var args = new System.Collections.Generic.List<string> { "300", "tap:InputField", "type:owl-1234", "tap:OK", "300", "tap:Class 1A", "tap:OK", "120",
				"tap:Anna", "tap:OK", "600", "tap:Colours", "600", "tap:Colours", "600" };
			args.AddRange(toChat);
			args.AddRange(new[] { "tap:SunInputText", "type:red", "tap:Button_upArrowIcon", "300",
				"tap:SunInputText", "type:I like it", "tap:Button_upArrowIcon", "300", "tap:Button_arrowIcon1", "600", "tap:Button_homeIcon", "600",
				"tap:Button_teacherIcon", "300", "tap:Teacher name", "tap:OK", "300", "tap:InputField", "type:owl-1234", "tap:OK", "600",
				"tap:Anna", "600", "tap:Btn", "600", "tap:MapItem_3", "600", "tap:SunInputText", "type:Well done", "tap:Button_upArrowIcon", "300",
				"tap:BackButton", "300", "tap:Button_closeIcon", "300", "tap:Edit", "300", "tap:AddNewUser", "300", "tap:Input", "type:Clara", "tap:Add", "300",
				"tap:Back", "300", "tap:Exit", "300", "tap:Button_1", "600", "tap:Class 1A", "tap:OK", "300", "tap:Anna", "tap:OK", "600", "tap:Colours", "600" });
			args.AddRange(toChat);
			string output = StartTests.RunWithPrefs(
				"{\"user_code\":{\"t\":\"s\",\"v\":\"CLASS\"},\"gift_codes\":{\"t\":\"s\",\"v\":\"CLASS\"},\"IsLanguageConfirmed\":{\"t\":\"i\",\"v\":1}}", args.ToArray());
			Assert.DoesNotContain("tap: nothing", output);
			Assert.Contains("CLASS/classes/1/students/add", output);
			string screen = StartTests.Screen(output);
			Assert.Contains("TaskChat", screen);
			Assert.Contains("\"Well done\"", screen);
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(screen, "\"Why do you like it\\?\""));
		}
	}
}
