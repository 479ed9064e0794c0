// Stand-in for the NativeGallery plug-in (a device photo gallery): no gallery here, so every
// permission request answers Denied and nothing is saved.
using System.Threading.Tasks;
using UnityEngine;

public static class NativeGallery
{
	public enum PermissionType { Write = 1 }

	public enum Permission { Denied = 0 }

	[System.Flags]
	public enum MediaType { Image = 1 }

	public delegate void MediaSaveCallback(bool success, string path);

	public static Task<Permission> RequestPermissionAsync(PermissionType permissionType, MediaType mediaTypes)
	{
		return Task.FromResult(Permission.Denied);
	}

	// Without permission nothing is written and the callback is not called.
	public static Permission SaveImageToGallery(Texture2D image, string album, string filename, MediaSaveCallback callback = null)
	{
		return Permission.Denied;
	}

	public static Permission SaveImageToGallery(string existingMediaPath, string album, string filename, MediaSaveCallback callback = null)
	{
		return Permission.Denied;
	}

	public static Permission SaveAudioToGallery(string existingMediaPath, string album, string filename, MediaSaveCallback callback = null)
	{
		return Permission.Denied;
	}
}
