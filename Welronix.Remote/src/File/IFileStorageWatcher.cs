/*
 * Contract for a file storage watcher that holds a domain, a path, lists of name endings and name
 * contents, and a FileEvents mask; Process takes each FileEvent and returns a bool, and a separate
 * callback interface receives the domain, path, name, id and event kind.
 */
using Welronix.Remote.Event;

namespace Welronix.Remote.File
{
    public interface IFileStorageWatcher
    {
        IFileStorageWatcherCallback Callback { get; set; }
        long Id { get; set; }
        string Domain { get; set; }
        string Path { get; set; }
        string[] EndsWith { get; set; }
        string[] Contains { get; set; }
        FileEvents Events { get; set; }

        bool Process(FileEvent e);
    }

    public interface IFileStorageWatcherCallback
    {
        void OnFileStorageEvent(string domain, string path, string name, string id, FileEvents e);
    }
}
