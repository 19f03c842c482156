/*
 * Hands callers a text value stored in the project's compiled resources.
 */
using System;

namespace MagSiteLib
{
    public static class PeruSearchUtil
    {
        public static String GetPeruSearchIndexes()
        {
            // Read through the generated resources class on every call, without local caching.
            return Properties.Resources.PeruSearchIndexList;
        }        
    }
}
