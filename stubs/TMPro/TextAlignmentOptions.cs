// Stand-in for TextMesh Pro's TMPro.TextAlignmentOptions: the app imports the namespace, and only names Midline (in a block left out of the build).
namespace TMPro
{
	public enum TextAlignmentOptions
	{
		Midline
	}
}
