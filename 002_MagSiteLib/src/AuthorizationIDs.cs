/*
 * Holds the master ID that is used when the auth master file sets no other.
 */
namespace MagSiteLib
{
	public class AuthorizationIDs
	{
		public const string DefaultMasterID = "Administrator";
	}

}
