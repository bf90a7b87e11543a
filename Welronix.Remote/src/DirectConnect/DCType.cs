/*
 * Names the browser kinds for a direct connection, with Unknown (0) as the default.
 */
using Welronix.Common;
using Welronix.Xml;

namespace Welronix.Remote.DirectConnect
{
    public enum DCType
    {
        Unknown = 0,
        DisplayBrowser = 1,
        FileBrowser = 2,
        RegistryBrowser = 3,
        ProcessBrowser = 4,
        SystemBrowser = 5
    }
}
