/*
 * Decides whether a requesting user ID may use the master functions or a given section, and turns
 * a refusal into a sign-out plus a NotPermittedException. The master ID from AuthMasterFile passes
 * every check; for any other ID, the section definition of the keyword decides.
 */
using System;
using System.Web.Security;

namespace MagSiteLib
{
	public class NotPermittedException : ApplicationException
	{
		public NotPermittedException()
		{
		}

		public NotPermittedException(string msg)
			: base(msg)
		{
		}

		public NotPermittedException(string msg, Exception ex)
			: base(msg, ex)
		{
		}
	}

	public class Authorization
	{
		/// <summary>
		/// formsAuthenticationを呼ぶとセキュリティ例外をInitPageで取るので
		/// その場合は無視する
		/// </summary>
		private static void signOut()
		{
			try
			{
				FormsAuthentication.SignOut();
			}
			catch (NullReferenceException)
			{
			}
		}

		/// <summary>
		/// Compares without regard to case, and also accepts an ID whose part after the first
		/// backslash matches, so "DOMAIN\Administrator" passes against "administrator". A null
		/// argument throws from ToLower.
		/// </summary>
		public static bool TestAccessPermission(string requestedID, string registedID)
		{
			if (requestedID.ToLower() == registedID.ToLower())
			{
				return true;
			}

			int i = requestedID.IndexOf('\\');
			if (i < 0) return false;

			return requestedID.Substring(i + 1).ToLower() == registedID.ToLower();
		}

		public static bool HasMasterAccessPermission(string requestedID)
		{
			return TestAccessPermission(requestedID, AuthMasterFile.ID);
		}

		public static bool HasAccessPermission(string requestedID, FullKeyword keyword)
		{
			if (TestAccessPermission(requestedID, AuthMasterFile.ID))
			{
				return true;
			}

			// Only reached for IDs that are not the master ID; the section definition's own check
			// decides.
			SectionDef def = SectionDefManager.GetSectionDef(keyword);
			return def.IsGeneralAuthrizationID(requestedID);
		}

		/// <summary>
		/// 認証されたIDでアクセスが許可されないページ、情報、機能がリクエストされた場合は、
		/// NotPermittedeExceptionをスローします。
		/// </summary>
		public static void ConfirmAccessPermission(string requestedID, FullKeyword keyword)
		{
			if (HasAccessPermission(requestedID, keyword))
			{
				return;
			}

			// Signing out removes the forms authentication ticket before the refusal is thrown.
			signOut();
			throw new NotPermittedException(Messages.NotPermittedExceptionMessage);
		}

		/// <summary>
		/// 認証されたIDでアクセスが許可されないページ、情報、機能がリクエストされた場合は、
		/// NotPermittedeExceptionをスローします。
		/// </summary>
		public static void ConfirmMasterAccessPermission(string requestedID)
		{
			if (HasMasterAccessPermission(requestedID))
			{
				return;
			}

			signOut();
			throw new NotPermittedException(Messages.NotPermittedMasterExceptionMessage);
		}
	}
}
