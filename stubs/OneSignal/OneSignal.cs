// Stand-in for the OneSignal push-notification SDK: no push service here. The permission prompt is the
// device's (stubs/Notifications): it answers as the user answers it, and settings only keep what is set.
using System.Threading.Tasks;
using Notifications;

namespace OneSignalSDK
{
	public enum NotificationPermission { Denied = 1, Authorized = 2 }

	public class OneSignal
	{
		public static OneSignal Default { get; } = new OneSignal();

		public bool RequiresPrivacyConsent { get; set; }

		public Task<NotificationPermission> PromptForPushNotificationsWithUserResponse()
		{
			var answer = new TaskCompletionSource<NotificationPermission>();
			NotificationCentre.RequestPermission(granted => answer.SetResult(granted ? NotificationPermission.Authorized : NotificationPermission.Denied));
			return answer.Task;
		}
	}
}
