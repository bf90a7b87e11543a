/*
 * AcceptKey tests a key, and Process turns a key into a string result for a device and a user.
 */
using Welronix.Remote.Device;
using Welronix.Remote.User;

namespace Welronix.Remote
{
  public interface IDynamicDataProcessor
  {
    bool AcceptKey(string key);
    bool Process(string key, IDevice device, IUser user, out string result);
  }
}
