/*
 * Builds the product name at compile time, so FullName reads "MagSite2 Version 0.31 (Alpha-Test)"
 * and PoweredByFullName puts "Powered by " in front of it.
 */
using System;

namespace MagSiteLib
{
	public class Version
	{
		public const string Number = "0.31";
		public const string MyName = "MagSite2";
		public const string State = "Alpha-Test";
		public const string FullName = MyName + " Version " + Number + " (" + State + ")";

		public const string PoweredBy = "Powered by ";
		public const string PoweredByFullName = "Powered by " + FullName;
	}
}
