/*
 * Parses dotted version strings into major, minor and patch numbers and checks ordering, equality,
 * and how short or malformed input is handled.
 */
using Cyvibex.Models.LessonParts;
using Xunit;

namespace Cyvibex.Tests
{
    // A lesson is updated when the server's version is newer than the one kept locally.
    public class LessonVersionTests
    {
        [Fact]
        public void VersionsCompareByMajorThenMinorThenPatch()
        {
            Assert.True(new LessonVersion("1.2.9").EqualsOrLessThan(new LessonVersion("1.3.0")));
            Assert.False(new LessonVersion("2.0.0").EqualsOrLessThan(new LessonVersion("1.9.9")));
            Assert.True(new LessonVersion("1.2.3").Equals(new LessonVersion(1, 2, 3)));
        }

        [Fact]
        public void MissingAndBrokenPartsKeepTheirValues()
        {
            // A missing part becomes 0 and the non-numeric part of "1.x.5" becomes 0, yet "1..2"
            // with an empty part is reported invalid.
            Assert.Equal("2.0.0", new LessonVersion("2").ToString());
            Assert.Equal("1.0.5", new LessonVersion("1.x.5").ToString());
            Assert.False(LessonVersion.IsVersionStringValid("1..2"));
            Assert.True(LessonVersion.IsVersionStringValid("1.2.3"));
        }
    }
}
