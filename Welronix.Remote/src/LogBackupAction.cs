/*
 * Backup action codes in the 1300 block: profiles in 1300–1303, backups in 1311–1315, restores in
 * 1320–1322, and General at 1399.
 */
namespace Welronix.Remote
{
  public enum LogBackupAction
  {
    NotUsed = 0,
    BackupProfileCreate = 1300,
    BackupProfileDelete = 1301,
    BackupProfileModify = 1302,
    BackupProfileBackupCreate = 1303,

    BackupCreate = 1311,
    BackupModify = 1312,
    BackupDelete = 1313,
    BackupFinished = 1314,
    BackupError = 1315,

    BackupRestore = 1320,
    BackupRestoreError = 1321,
    BackupRestoreFinished = 1322,

    General = 1399
  }
}
