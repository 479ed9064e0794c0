// Stand-in for the OneSignal push-notification SDK: no push service here. The permission prompt
// answers Denied (nobody can accept it), and settings only keep what is set.
using System.Threading.Tasks;

namespace OneSignalSDK
{
	public enum NotificationPermission { Denied = 1, Authorized = 2 }

	public class OneSignal
	{
		public static OneSignal Default { get; } = new OneSignal();

		public bool RequiresPrivacyConsent { get; set; }

		public Task<NotificationPermission> PromptForPushNotificationsWithUserResponse()
		{
			return Task.FromResult(NotificationPermission.Denied);
		}
	}
}
