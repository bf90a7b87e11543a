/*
 * Named request values that PerformCommand serializes as JSON fields.
 */
using System.Collections.Generic;

namespace Welronix.Remote.Apple.Vpp
{
  public class VppParameters : Dictionary<string, object> { }
}
