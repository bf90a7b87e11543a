/*
 * Flags where Visible equals 7, the first three bits together, and DefaultValue 8 stays separate
 * from it.
 */
using System;

namespace Galnelor.ValneLix.Domain
{
    [Flags]
    public enum ParameterVisibility
    {
        None = 0,
        Checkout = 1,
        MyTasks = 2,
        MyRequest = 4,
        Visible = Checkout | MyTasks | MyRequest,
        DefaultValue = 8
    }
}
