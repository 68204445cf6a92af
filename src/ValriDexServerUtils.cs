/*
 * Cuts a file extension at its first question mark, so 'mp3?id=4' becomes 'mp3'; other strings
 * come back unchanged.
 */
using log4net;
using System;
using System.Runtime.CompilerServices;

namespace ValriDex
{
    public static class ValriDexServerUtils
    {
        public static string RemoveQuestionFromExtension(string ext)
        {
            int index = ext.IndexOf('?');
            if (index >= 0)
            {
                ext = ext.Substring(0, index);
            }
            return ext;
        }
    }
}
