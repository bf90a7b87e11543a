/*
 * Flags backed by short whose powers of two combine, so 1 | 4 gives 5.
 */
using System;

namespace Galnelor.ValneLix.Domain
{
    [Flags]
    public enum OptionsSources : short
    {
        PowershellWebservice = 1,
        Webservice = 2,
        StaticValueList = 4
    }
}
