/*
 * Names the synchronizer's actions; delete, rename and update each come in a local and a server
 * variant.
 */
namespace Welronix.Remote.VirtualFolders
{
  public enum FileSynchronizerAction
  {
    None,
    CheckPath,
    Create,
    DeleteLocal,
    DeleteServer,
    RenameLocal,
    RenameServer,
    UpdateLocal,
    UpdateServer
  }
}
