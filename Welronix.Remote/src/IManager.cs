/*
 * A lifecycle pair: Initialize from Settings, and Release.
 */
using Welronix.Util;

namespace Welronix.Remote
{
  public interface IManager
  {
    void Initialize(Settings settings);
    void Release();
  }

}
