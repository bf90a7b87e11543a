/*
 * Returns the operating system's path for a special folder through Environment.GetFolderPath.
 */
using System;

namespace Welronix.Util
{
    public class Folders
    {
        public static string GetPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
    }

}
