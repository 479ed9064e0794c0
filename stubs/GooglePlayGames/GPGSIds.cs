// Stand-in for GPGSIds, the constants file the Google Play Games plug-in generates into a project:
// the achievement names the app uses, each valued with its own name (no real ids here).
public static class GPGSIds
{
	public const string achievement_another_story = "achievement_another_story";
	public const string achievement_another_music = "achievement_another_music";
	public const string achievement_good_listener = "achievement_good_listener";
	public const string achievement_good_music_list = "achievement_good_music_list";
	public const string achievement_story_collection = "achievement_story_collection";
	public const string achievement_music_lover = "achievement_music_lover";
}
