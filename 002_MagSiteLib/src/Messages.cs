/*
 * User-facing refusal texts; the master variant adds one sentence to the general message.
 */
namespace MagSiteLib
{
	public class Messages
	{
		public const string NotPermittedExceptionMessage = "認証されたIDでアクセスが許可されないページ、情報、機能がリクエストされました。";
		public const string NotPermittedMasterExceptionMessage = Messages.NotPermittedExceptionMessage + "マスター権限が必用です。";
	}
}
