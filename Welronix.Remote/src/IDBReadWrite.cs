/*
 * A pair of methods, GetObjectData and SetObjectData, each taking a DataRow.
 */
using System.Data;

namespace Welronix.Remote
{
  public interface IDBReadWrite
  {
    void GetObjectData(DataRow row);
    void SetObjectData(DataRow row);
  }
}
