// Stand-in for TextMesh Pro's TMPro.TextAlignmentOptions: the app only names Midline (passed on to its own label helper).
namespace TMPro
{
	public enum TextAlignmentOptions
	{
		Midline
	}
}
