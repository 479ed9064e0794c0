using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Cyvibex.Tests
{
	/// <summary>A lesson played through the player, as a child plays it after the first start.</summary>
	public class LessonPlayTests
	{
		[Fact]
		public void RightAnswerOnTheFirstTaskOpensTheNextWithTheScoreInTheTopBar()
		{
			// Close the level bubble, open lesson 1 and its task 1, answer right, go forward.
			string screen = StartTests.Screen(StartTests.Run(StartTests.FirstStart.Concat(new[] {
				"tap:Button_closeIcon", "60", "tap:Animals", "600", "tap:Button_arrowIcon1", "300",
				"tap:Cat", "900", "tap:Button_arrowIcon1", "300" }).ToArray()));
			Assert.Contains("\"Which animals can fly?\"", screen);
			Assert.Matches(new Regex("star_score\\s+Text: \"10\""), screen);
		}
	}
}
