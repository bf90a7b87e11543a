/*
 * Keeps folders under one local location in step with matching folders on a remote server, in both
 * directions. Start queues Index on the thread pool, which compares each local index with the
 * server's file list and queues actions. When the first pass finishes, Index subscribes to server
 * file events, starts a directory watcher and starts two threads: one that runs queued actions in
 * order and one that periodically rescans the disk. Server events, watcher callbacks and the
 * rescan all feed the same queue, guarded by its own lock and paired with a semaphore. Start must
 * run before anything is queued, because it creates that semaphore.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Welronix.Checksum;
using Welronix.Common.File;
using Welronix.Log;
using Welronix.Remote.Event;
using Welronix.Remote.File;
using Welronix.Remote.Session;
using Welronix.Util;
using FileInfo = Welronix.Remote.File.FileInfo;

#endregion

namespace Welronix.Remote.VirtualFolders
{
	/// <summary>
	/// Server file events arrive through OnEvent and local changes through the four watcher
	/// callbacks; every route ends in EnqueueAction or a direct enqueue in CheckLocalPath.
	/// </summary>
	public class FileSynchronizer : IMessageCallback, IDirectoryWatcher
	{
		private DirectoryWatcher watcher;
		private Logger log;
		private Connection connection;
		/// <summary>
		/// Applies only to DeleteServerFile; local files removed because of server events are
		/// deleted without this check.
		/// </summary>
		private bool allowDelete;
		/// <summary>
		/// Root of all mapped folders; GetServerPath strips exactly this many characters and
		/// GetLocalPath combines onto it, so every local path handled must start with it.
		/// </summary>
		private string location;
		/// <summary>
		/// False until the first full Index pass and again after Stop; AcceptEntity and AcceptPath
		/// return false while it is false, so most watcher and server events are dropped then.
		/// </summary>
		private bool indexed;

		/// <summary>
		/// Keyed by full local folder. Locking this dictionary also serialises index lookups
		/// against a running Index pass.
		/// </summary>
		private Dictionary<string, VFIndex> indices = new Dictionary<string, VFIndex>();
		/// <summary>
		/// Each item pairs a target with an action: a server path for UpdateLocal, a local path for
		/// every other action. Each enqueue releases actionBlock once, so the semaphore count
		/// follows the queue length.
		/// </summary>
		private Queue<KeyValuePair<object, FileSynchronizerAction>> actionQueue =
			new Queue<KeyValuePair<object, FileSynchronizerAction>>();
		private Semaphore actionBlock;
		private Thread actionThread;

		private Thread checkThread;
		private List<String> checkPaths = new List<string>();
		/// <summary>
		/// MaxValue keeps CheckFileSystem idle; a scan starts only once DateTime.Now passes this
		/// value.
		/// </summary>
		private DateTime nextCheckTime = DateTime.MaxValue;


		public FileSynchronizer(Connection c, Logger log, String location, String[] paths, Boolean allowdelete)
		{
			this.log = log;
			this.location = location;
			this.allowDelete = allowdelete;
			this.connection = c;

			foreach (String path in paths) {
				// Strips a leading "root/" in any case, so "root/Docs" and "Docs" both become
				// location\Docs; the VFIndex still receives the unmodified path.
				String p = path.StartsWith("root/", StringComparison.CurrentCultureIgnoreCase) ? path.Substring("root/".Length) : path;
				String fullpath = Path.Combine(location, p);

				// Dictionary.Add throws on a duplicate key, so two configured paths that map to
				// the same folder, such as "root/Docs" and "Docs", make the constructor throw.
				this.indices.Add(fullpath, new VFIndex(log, path, fullpath));
			}
		}

		public void Stop()
		{
			try {
				// Cleared first so AcceptEntity and AcceptPath start rejecting events while the
				// rest shuts down.
				this.indexed = false;
				this.nextCheckTime = DateTime.MaxValue;

				if (this.watcher != null) this.watcher.StopWatch();

				lock (this.actionQueue) this.actionQueue.Clear();

				this.actionBlock.Close();
				this.actionBlock = null;

				// Abort raises ThreadAbortException inside each loop; the matching catch in
				// Process and CheckFileSystem sets run to false, which ends the thread.
				if (this.actionThread != null) this.actionThread.Abort();
				if (this.checkThread != null) this.checkThread.Abort();
			} catch (Exception e) {
				this.log.Exception("FileSynchronizer.Stop", e.Message);
			} finally {

				// Runs even when an earlier step threw, so the watcher reference is always
				// dropped.
				if (this.watcher != null) this.watcher = null;
			}
		}

		public void Start()
		{
			try {
				this.log.Info("FileSynchronizer.Start", "Starting synchronizer, paths=" + this.indices.Values.ToString(','));

				// The watcher created in Index is rooted here, so the folder must exist first.
				if (!Directory.Exists(this.location)) Directory.CreateDirectory(this.location);

				// Starts at zero so Process blocks until the first EnqueueAction; it must exist
				// before Index runs because ProcessIndex already enqueues.
				this.actionBlock = new Semaphore(0, Int32.MaxValue);

				// Start returns as soon as indexing is queued, not when it has finished.
				ThreadPool.QueueUserWorkItem(this.Index);
			} catch (Exception e) {
				this.log.Exception("FileSynchronizer.Start", e.Message);
			}
		}

		/// <summary>
		/// Runs every index under the indices lock, so GetIndex calls on other threads wait until
		/// the whole pass is done.
		/// </summary>
		public void Index(Object state)
		{
			lock (this.indices) {
				foreach (var idx in this.indices.Values) this.Index(idx, idx.LocalPath);

				// Only the first completed pass starts the services; a later call re-indexes
				// without adding a second watcher or second threads.
				if (!this.indexed) {
					this.log.Info("FileSynchronizer.Index", "Finished - Staring service");

					this.indexed = true;

					this.connection.AddEventListener(EventGroup.File);

					this.connection.RegisterListener(this, EventGroup.File);

					this.watcher = new DirectoryWatcher(this.location, "*", NotifyFilters.LastWrite |
						NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size, true, this);

					this.watcher.StartWatch();

					// The action thread starts after the watcher exists because UpdateFromServer
					// calls watcher.DisableEvents and EnableEvents.
					this.actionThread = new Thread(this.Process);

					this.actionThread.Start();

					// Sets the first check time to the present, rounded to the second, so the
					// first full scan runs on a checker tick soon after, once the other conditions
					// in CheckFileSystem hold.
					this.nextCheckTime = DateTimeUtil.Round(DateTime.Now, DateTimeUtil.RoundTo.Second);

					this.checkThread = new Thread(this.CheckFileSystem);

					this.checkThread.Start();
				}
			}
		}

		/// <summary>
		/// Rebuilds the local index for path first, then asks the server for the folder that
		/// GetServerPath maps it to, so both sides are compared against fresh local data.
		/// </summary>
		public void Index(VFIndex idx, String path)
		{
			this.log.Info("FileSynchronizer.Index", "Indexing, idx=" + idx + " path=" + path.NotNull());

			idx.Index(path);

			var flist = this.GetServerFiles(this.GetServerPath(path));

			// Null means the server answered with a non-Ok result or the request failed. Only
			// then is the index disabled.
			if (flist != null) {
				this.ProcessIndex(idx, path, flist);
			} else {
				idx.Enabled = false;
			}
		}

		/// <summary>
		/// Server files with no local entry are downloaded; matched entries keep existing metadata
		/// and only fill empty fields; a checksum mismatch is resolved in favour of the server
		/// copy; entries in Error state are skipped. Afterwards, local entries still in Unknown
		/// state were not matched to any server file and are queued for upload.
		/// </summary>
		private void ProcessIndex(VFIndex idx, String path, List<FileInfo> flist)
		{
			foreach (var i in flist) {
				if (i.Path.HasContent()) {
					// For example, Path "root/Docs" with NodeName "a.txt" gives "root/Docs/a.txt",
					// which GetLocalPath maps to location\Docs\a.txt.
					var serverpath = String.Format("{0}/{1}", i.Path, i.NodeName);
					var localpath = this.GetLocalPath(serverpath);

					var entry = idx.Find(localpath);

					if (entry == null) {

						this.EnqueueAction(serverpath, FileSynchronizerAction.UpdateLocal);
					} else {

						if (entry.State == VFIndexEntryState.Error) {
							this.log.Warning("FileSynchronizer.ProcessIndex", "File has error state and will not be processed, localpath=" +
								localpath + " serverpath=" + serverpath);
							continue;
						}

						// Existing values are never overwritten here; Created below 1, empty
						// FileId and NodeAttribute.None count as unset.
						if (!entry.ServerPath.HasContent()) {
							entry.ServerPath = serverpath;
						}

						if (entry.Created < 1) entry.Created = i.Created;
						if (!entry.FileId.HasContent()) entry.FileId = i.NodeId;
						if (entry.NodeAttributes == NodeAttribute.None) entry.NodeAttributes = i.NodeAttributes;

						// Runs before the checksum test, so the read-only flag is applied even to
						// files that are about to be replaced.
						this.SetAttributes(localpath, i);

						// State Get marks the entry as waiting for the download that
						// UpdateFromServer performs; equal checksums mark it Ok.
						if (entry.Checksum != i.Checksum) {
							entry.State = VFIndexEntryState.Get;
							this.EnqueueAction(entry.ServerPath, FileSynchronizerAction.UpdateLocal);
						} else {
							entry.State = VFIndexEntryState.Ok;
						}
					}
				} else {
					this.log.Error("FileSynchronizer.ProcessIndex", "Received fileinfo from server without path, fi=" + i);
				}
			}

			// Matched entries were set to Get or Ok above, so only entries the server list did not
			// touch are still Unknown here.
			foreach (var u in idx.GetEntries(VFIndexEntryState.Unknown, path))
			{
				u.State = VFIndexEntryState.Send;
				this.EnqueueAction(u.LocalPath, FileSynchronizerAction.Create);
			}
		}

		/// <summary>
		/// Release is called inside the lock so a consumer never sees a count without its queued
		/// item; actionBlock must already have been created by Start.
		/// </summary>
		private void EnqueueAction(Object o, FileSynchronizerAction action)
		{
			lock (this.actionQueue) {
				this.actionQueue.Enqueue(new KeyValuePair<Object, FileSynchronizerAction>(o, action));
				this.actionBlock.Release();
			}
		}

		/// <summary>
		/// The only consumer of the queue: actions run one at a time in queue order on this thread.
		/// Any other exception is logged and the loop continues; only a thread abort ends it.
		/// </summary>
		private void Process()
		{
			Boolean run = true;

			while (run) {
				try {
					this.actionBlock.WaitOne();
					KeyValuePair<Object, FileSynchronizerAction> p;

					lock (this.actionQueue) p = this.actionQueue.Dequeue();

					// The target is read back with ToString, so the same object type is used for
					// both server and local paths.
					switch (p.Value) {
					case FileSynchronizerAction.CheckPath:
						this.AddCheckPath(p.Key.ToString());
						break;

					case FileSynchronizerAction.Create:
						this.CreateServerFile(p.Key.ToString());
						break;

					case FileSynchronizerAction.DeleteLocal:
						this.DeleteLocalFile(p.Key.ToString());
						break;

					case FileSynchronizerAction.DeleteServer:
						this.DeleteServerFile(p.Key.ToString());
						break;

					case FileSynchronizerAction.UpdateLocal:
						this.UpdateFromServer(p.Key.ToString());
						break;

					// Same upload as Create, but with overwrite set to true in SendAddFile.
					case FileSynchronizerAction.UpdateServer:
						this.CreateServerFile(p.Key.ToString(), true);
						break;

					default:
						break;
					}
				} catch (ThreadAbortException) {
					this.log.Debug("FileSynchronizer.Process", "Thread aborted, name=" + Thread.CurrentThread.Name);
					run = false;
				} catch (Exception e) {
					this.log.Exception("FileSynchronizer.Process", e.ToString());
				}
			}
		}

		/// <summary>
		/// Wakes each second and scans only when nextCheckTime has passed, the watcher has been
		/// quiet for more than 3 seconds and the queue is empty. Pending check paths are scanned
		/// when there are any; otherwise every index root is. A completed scan pushes the next full
		/// scan about a day ahead, rounded to the hour.
		/// </summary>
		private void CheckFileSystem()
		{
			Boolean run = true;

			while (run) {
				try {
					Thread.Sleep(1000);

					if (DateTime.Now <= this.nextCheckTime) continue;

					// wait 3 sec since last event
					if (DateTime.Now.Subtract(this.watcher.LastEvent).TotalSeconds <= 3) continue;

					// are there any pedning actions? 
					lock (this.actionQueue) if (this.actionQueue.Count != 0) continue;

					// get paths
					List<String> paths;

					lock (this.checkPaths) {
						if (this.checkPaths.Count == 0) {
							paths = new List<String>();

							lock (this.indices) {
								foreach (var idx in this.indices.Values) paths.Add(idx.LocalPath);
							}
						} else {
							// Copied and cleared inside the lock so AddCheckPath can record new
							// paths while this scan runs.
							paths = new List<String>(this.checkPaths);
							this.checkPaths.Clear();
						}
					}

					// Scans run on this thread; they only queue actions, which the Process thread
					// carries out later.
					foreach (var path in paths) this.CheckLocalPath(path);

					// reset timer
					this.nextCheckTime = DateTimeUtil.Round(DateTime.Now.AddDays(1), DateTimeUtil.RoundTo.Hour);
				} catch (ThreadAbortException) {
					this.log.Debug("FileSynchronizer.CheckFileSystem", "Thread aborted, name=" + Thread.CurrentThread.Name);
					run = false;
				} catch (Exception e) {
					this.log.Exception("FileSynchronizer.CheckFileSystem", e.ToString());
				}
			}
		}

		private void AddCheckPath(String checkpath)
		{
			// The tests below ignore case and match whole folders. A path under an already
			// listed one is dropped, and a listed path under the new one is replaced by it. For
			// example, with "c:\a" listed, "c:\a\b" is ignored but "c:\ab" is added. With
			// "c:\a\b" listed, adding "c:\a" replaces it.
			var path = checkpath;

			lock (this.checkPaths) {
				for (int i = 0; i < this.checkPaths.Count; i++)
				{
					String p = this.checkPaths[i];

					if (IsInsideFolder(path, p)) return;

					if (IsInsideFolder(p, path)) {
						this.checkPaths[i] = path;
						return;
					}
				}

				this.checkPaths.Add(path);
			}

			// Pulls the check forward to three seconds from now, overriding the daily schedule;
			// the watcher-quiet and empty-queue conditions in CheckFileSystem can delay it
			// further.
			this.nextCheckTime = DateTime.Now.AddSeconds(3);
		}

		/// <summary>
		/// A directory is expanded to every file beneath it, recursively, while a single file is
		/// checked alone. The actionQueue lock is held for the whole scan, so EnqueueAction on
		/// other threads waits until it finishes. GetAttributes throws for a path that no longer
		/// exists, and the exception reaches the catch in CheckFileSystem.
		/// </summary>
		private void CheckLocalPath(String localpath)
		{
			var idx = this.GetIndex(localpath);

			if (idx != null) {
				this.log.Info("FileSynchronizer.CheckLocalPath", "Checking, path=" + localpath + " Index=" + idx);

				lock (this.actionQueue) {
					if ((System.IO.File.GetAttributes(localpath) & FileAttributes.Directory) == FileAttributes.Directory) {
						var files = Directory.GetFiles(localpath, "*", SearchOption.AllDirectories);

						if (files != null && files.Length > 0) {
							foreach (var file in files) {
								FileSynchronizerAction a = this.CheckFile(file);

								if (a != FileSynchronizerAction.None) {
									// The paired Enqueue and Release mirror EnqueueAction, keeping
									// the semaphore count equal to the queue length.
									this.actionQueue.Enqueue(new KeyValuePair<object, FileSynchronizerAction>(file, a));
									this.actionBlock.Release();
								}
							}
						} else {
							this.log.Debug("FileSynchronizer.CheckLocalPath", "No local files, path=" + localpath);
						}
					} else {
						FileSynchronizerAction a = this.CheckFile(localpath);

						if (a != FileSynchronizerAction.None) {
							this.actionQueue.Enqueue(new KeyValuePair<object, FileSynchronizerAction>(localpath, a));
							this.actionBlock.Release();
						}
					}
				}
			} else {
				this.log.Error("FileSynchronizer.CheckLocalPath", "Path is not inside an index, path=" + localpath);
			}
		}

		/// <summary>
		/// No index entry means Create; a changed checksum means Create when the entry has no
		/// ServerPath, otherwise UpdateServer; an unchanged checksum means None.
		/// </summary>
		private FileSynchronizerAction CheckFile(String localpath)
		{
			var entry = this.GetIndexEntry(localpath);

			if (entry == null) return FileSynchronizerAction.Create;

			var data = SafeFileStreamHelper.ReadFile(localpath, TimeSpan.FromSeconds(30));
			// A file that cannot be read within 30 seconds counts as checksum 0, which differs
			// from any stored non-zero checksum.
			var crc32 = data != null ? Crc32.GetBytesCRC32(data) : 0;

			if (crc32 != entry.Checksum) {
				if (!entry.ServerPath.HasContent()) return FileSynchronizerAction.Create;

				return FileSynchronizerAction.UpdateServer;
			}

			return FileSynchronizerAction.None;
		}

		/// <summary>
		/// Files outside every index are left alone. If File.Delete throws, idx.Delete is skipped
		/// and Process logs the exception.
		/// </summary>
		private void DeleteLocalFile(String localpath)
		{
			this.log.Info("FileSynchronizer.DeleteLocalFile", "Deleting local file, localpath=" + localpath);

			var idx = this.GetIndex(localpath);

			if (idx != null) {
				System.IO.File.Delete(localpath);
				idx.Delete(localpath);
			}
		}

		private void DeleteServerFile(String localpath)
		{
			// find server path and fileid for localpath
			String serverpath = this.GetServerPath(localpath);
			var idx = this.GetIndex(localpath);

			if (idx != null) {
				var entry = idx.Find(localpath, true);

				if (entry != null && entry.FileId.HasContent()) {
					// The index entry is removed before the permission test, so it is dropped even
					// when the server file is kept.
					idx.Delete(localpath);

					// check if file is allowed to delete on server
					if (this.allowDelete && ((entry.NodeAttributes & NodeAttribute.Global) != NodeAttribute.Global) &&
						((entry.NodeAttributes & NodeAttribute.NoDelete) != NodeAttribute.NoDelete)) {
						// delete file on server
						this.log.Info("FileSynchronizer.DeleteServerFile", "Deleting server file, serverpath=" + serverpath);

						// The response is awaited but its result is not inspected.
						this.connection.SyncHandler.WaitForResponse(
							this.connection.MessageHandler.SendRemoveFile(this.connection.SyncHandler, entry.FileId));
					} else {
						this.log.Warning("FileSynchronizer.DeleteServerFile", "Cannot delete file on server due to restrictions, serverpath=" +
							serverpath + " AllowDelete=" + this.allowDelete + " NodeAttributes=" + entry.NodeAttributes);
					}
				} else {
					this.log.Warning("FileSynchronizer.DeleteServerFile", "Cannot delete file on server since it does not exists in index, serverpath=" +
						serverpath);
				}
			}
		}

		/// <summary>
		/// Returns a list that may be empty when the server answers Ok, or null on any failure.
		/// Each node under payload/path becomes one FileInfo; an Ok reply with no such nodes gives
		/// an empty list, so ProcessIndex then treats every local entry as unmatched.
		/// </summary>
		private List<FileInfo> GetServerFiles(String serverPath)
		{
			var ret = new List<FileInfo>();

			try {
				this.log.Debug("FileSynchronizer.GetServerFiles", "Requesting filelist, path=" + serverPath);

				var msg = this.connection.SyncHandler.WaitForResponse(
					this.connection.MessageHandler.SendGetFileList(this.connection.SyncHandler, serverPath, true, false));

				// A null response is turned into a timeout. It is caught below, so the caller gets
				// null.
				if (msg == null) throw new TimeoutException("SendGetFileList server timeout");

				var xd = new XmlDocument();
				xd.LoadXml(msg.Data);

				var result = WelronixMessage.GetResult(xd);

				if (result == RemoteResult.Ok) {
					var nlist = xd.SelectNodes("payload/path/" + FileInfo.XMLNODENAME);

					if (nlist != null && nlist.Count > 0) {
						foreach (XmlNode n in nlist) ret.Add(new FileInfo(n));
					}
				} else {
					this.log.Error("FileSynchronizer.GetServerFiles", "Failed retrieving filelist, path=" + serverPath + " result=" + result);
					// Null is returned here and on a failed request, so callers can tell a server
					// failure from an empty folder.
					return null;
				}

			} catch (Exception e) {
				this.log.Exception("FileSynchronizer.GetServerFiles", e);
				return null;
			}

			return ret;
		}

		private void CreateServerFile(String localpath)
		{
			this.CreateServerFile(localpath, false);
		}

		/// <summary>
		/// Directories, temporary files and hidden files are skipped. The file is read and
		/// checksummed, and its index entry is set to Send with the new checksum before the upload.
		/// An Ok reply then records the server node id and attributes and sets the entry to Ok. A
		/// failed reply leaves it in Send; exceptions are logged.
		/// </summary>
		private void CreateServerFile(String localpath, Boolean overwrite)
		{
			try {
				String serverpath = this.GetServerPath(localpath);

				String path, name;
				// For example, "root/Docs/a.txt" splits into "root/Docs" and "a.txt", and a file
				// directly under location gives "root" and "a.txt"; the boolean result is not used
				// here.
				this.SplitServerPath(serverpath, out path, out name);

				var fa = System.IO.File.GetAttributes(localpath);

				if ((fa & FileAttributes.Directory) != FileAttributes.Directory &&
					(fa & FileAttributes.Temporary) != FileAttributes.Temporary &&
					(fa & FileAttributes.Hidden) != FileAttributes.Hidden) {
					var data = SafeFileStreamHelper.ReadFile(localpath, TimeSpan.FromSeconds(30));
					var crc32 = Crc32.GetBytesCRC32(data);

					var idx = this.GetIndex(localpath);
					var entry = this.GetIndexEntry(localpath);

					// A new entry starts with Created 0; ProcessIndex fills Created from the
					// server later because it treats values below 1 as unset.
					if (entry == null) entry = new VFIndexEntry(localpath, serverpath, 0, data.Length, crc32, VFIndexEntryState.Send);
					else {
						entry.State = VFIndexEntryState.Send;
						entry.Checksum = crc32;
						entry.ServerPath = serverpath;
					}

					idx.Set(entry);

					var msg = this.connection.SyncHandler.WaitForResponse(
					this.connection.MessageHandler.SendAddFile(this.connection.SyncHandler, path, name, data, overwrite, true));

					if (msg == null) throw new TimeoutException("SendAddFile server timeout");

					var xd = new XmlDocument();
					xd.LoadXml(msg.Data);

					var result = WelronixMessage.GetResult(xd);

					if (result == RemoteResult.Ok) {
						var fi = new FileInfo(xd.SelectSingleNode("payload/" + FileInfo.XMLNODENAME));
						this.log.Info("FileSynchronizer.CreateServerFile", "Ok, localpath=" + localpath + " fileinfo=" + fi);

						// Looks the entry up again by path through SetIndexEntryInfo rather than
						// using the local variable.
						this.SetIndexEntryInfo(localpath, VFIndexEntryState.Ok, fi.NodeId, fi.NodeAttributes);
					} else {
						this.log.Error("FileSynchronizer.CreateServerFile", "Failed, localpath=" + localpath + " result=" + result);
					}
				}
			} catch (Exception e) {
				this.log.Exception("FileSynchronizer.CreateServerFile", e);
			}
		}

		/// <summary>
		/// Downloads through FileHelper.GetFile. A Timeout result becomes an exception that is
		/// logged below, and other non-Ok results are logged. On Ok, the file is written with
		/// watcher events for its folder disabled, and the index entry is created, or refreshed
		/// with the server's metadata, in state Ok.
		/// </summary>
		private void UpdateFromServer(String serverpath)
		{
			try {

				this.log.Info("FileSynchronizer.UpdateFromServer", "Requesting server update, path=" + serverpath);

				RemoteResult result;
				FileInfo fi;

				var data = FileHelper.GetFile(this.connection, serverpath, out fi, out result);

				if (result == RemoteResult.Timeout) throw new TimeoutException("SendGetFileByPath server timeout");

				if (result == RemoteResult.Ok) {
					String localpath = this.GetLocalPath(serverpath);
					var idx = this.GetIndex(localpath);

					if (idx != null) {
						var path = Path.GetDirectoryName(localpath);

						try {
							// Inside try/finally so EnableEvents always runs, even when the write
							// or the index update throws.
							this.watcher.DisableEvents(path);

							var entry = idx.Find(localpath, true);

							if (entry == null) {
								this.log.Info("FileSynchronizer.UpdateFromServer", "New file, serverpath=" + serverpath + " localpath=" + localpath);

								if (!Directory.Exists(path)) Directory.CreateDirectory(path);
								SafeFileStreamHelper.WriteFile(localpath, data, TimeSpan.FromSeconds(30));

								this.SetAttributes(localpath, fi);

								idx.Set(new VFIndexEntry(localpath, serverpath, fi.Created, fi.Size, fi.Checksum, VFIndexEntryState.Ok,
									fi.NodeId, fi.NodeAttributes));

								// Keeps events for the folder disabled for another 500 ms after a
								// new file is written, before the finally block re-enables them.
								Thread.Sleep(500);

							} else {
								this.log.Info("FileSynchronizer.UpdateFromServer", "Updating file, serverpath=" + serverpath + " localpath=" + localpath);
								// Clears ReadOnly, which SetAttributes may have set during an
								// earlier sync, before overwriting; SetAttributes below sets it
								// again if the server attributes call for it.
								if (System.IO.File.Exists(localpath)) System.IO.File.SetAttributes(localpath, System.IO.File.GetAttributes(localpath) & ~FileAttributes.ReadOnly);
								SafeFileStreamHelper.WriteFile(localpath, data, TimeSpan.FromSeconds(30));

								this.SetAttributes(localpath, fi);

								entry.Created = fi.Created;
								entry.Checksum = fi.Checksum;
								entry.Size = fi.Size;
								entry.FileId = fi.NodeId;
								entry.NodeAttributes = fi.NodeAttributes;

								entry.State = VFIndexEntryState.Ok;

								idx.Set(entry);
							}
						} finally {
							this.watcher.EnableEvents(path);
						}
					} else {
						this.log.Error("FileSynchronizer.UpdateFromServer", "Failed to find index for file, serverpath=" + serverpath + " localpath=" + localpath);
					}
				} else {
					this.log.Error("FileSynchronizer.UpdateFromServer", "Failed, serverpath=" + serverpath + " result=" + result);
				}
			} catch (Exception e) {
				this.log.Exception("FileSynchronizer.UpdateFromServer", e.ToString());
			}
		}

		/// <summary>
		/// Only ever adds ReadOnly, never removes it: a Global, NoDelete or ReadOnly node attribute
		/// marks a file that is not yet read-only. Errors, such as a missing file, are logged and
		/// ignored.
		/// </summary>
		private void SetAttributes(String fulllocalpath, FileInfo fi)
		{
			try {
				var attr = System.IO.File.GetAttributes(fulllocalpath);

				if ((attr & FileAttributes.ReadOnly) != FileAttributes.ReadOnly) {
					if (fi.HasNodeAttribute(NodeAttribute.Global) || fi.HasNodeAttribute(NodeAttribute.NoDelete) ||
										fi.HasNodeAttribute(NodeAttribute.ReadOnly)) {
						attr = attr | FileAttributes.ReadOnly;
						System.IO.File.SetAttributes(fulllocalpath, attr);
					}
				}
			} catch (Exception e) {
				this.log.Exception("FileSynchronizer.SetReadOnly", e);
			}
		}

		/// <summary>
		/// Unlike GetIndex, this tests a plain case-insensitive string prefix and tries each
		/// matching index until one holds the entry; it returns false when none does.
		/// </summary>
		private Boolean SetIndexEntryState(String fulllocalpath, VFIndexEntryState state)
		{
			lock (this.indices) {
				foreach (var kv in this.indices) {
					if (fulllocalpath.StartsWith(kv.Key, StringComparison.CurrentCultureIgnoreCase)) {
						var entry = kv.Value.Find(fulllocalpath);
						if (entry != null) {
							entry.State = state;
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Same prefix search as SetIndexEntryState; CreateServerFile uses it to store the id and
		/// attributes from the server's reply.
		/// </summary>
		private Boolean SetIndexEntryInfo(String fulllocalpath, VFIndexEntryState state, String fileid, NodeAttribute attributes)
		{
			lock (this.indices) {
				foreach (var kv in this.indices) {
					if (fulllocalpath.StartsWith(kv.Key, StringComparison.CurrentCultureIgnoreCase)) {
						var entry = kv.Value.Find(fulllocalpath);
						if (entry != null) {
							entry.State = state;
							entry.FileId = fileid;
							entry.NodeAttributes = attributes;
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Normalises the path with Path.GetFullPath, then returns the first index whose folder
		/// contains it, or null when none does.
		/// </summary>
		private VFIndex GetIndex(String fulllocalpath)
		{
			VFIndex ret = null;

			var fullpath = Path.GetFullPath(fulllocalpath);

			lock (this.indices) {
				foreach (var kv in this.indices) {
					if (IsInsideFolder(fullpath, kv.Key)) {
						ret = kv.Value;
						break;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Only folder is normalised with GetFullPath; fullpath must already be full. For example,
		/// with folder "C:\Sync\Docs\", both "C:\Sync\Docs" and "C:\Sync\Docs\a.txt" match, but
		/// "C:\Sync\Docs2\a.txt" does not, because the match requires a separator after the base.
		/// </summary>
		private static Boolean IsInsideFolder(String fullpath, String folder)
		{
			var basepath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			var trimmed = fullpath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			return trimmed.Equals(basepath, StringComparison.CurrentCultureIgnoreCase) ||
				fullpath.StartsWith(basepath + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase);
		}

		private Boolean HasIndexEntry(String fulllocalpath)
		{
			return this.GetIndexEntry(fulllocalpath) != null;
		}

		private VFIndexEntry GetIndexEntry(String fulllocalpath)
		{
			VFIndexEntry ret = null;

			var idx = this.GetIndex(fulllocalpath);

			if (idx != null) {
				ret = idx.Find(fulllocalpath, true);
			}

			return ret;
		}

		private List<VFIndexEntry> GetIndexEntries(String fulllocalpath)
		{
			List<VFIndexEntry> ret = null;

			var idx = this.GetIndex(fulllocalpath);

			if (idx != null) {
				ret = idx.GetEntries(fulllocalpath, true);
			}

			return ret;
		}

		private Boolean IsInPaths(String fulllocalpath)
		{
			return this.GetIndex(fulllocalpath) != null;
		}

		/// <summary>
		/// Splits at the last "/" only when it is not the first character; otherwise both outputs
		/// are null and false is returned. A trailing slash gives an empty name.
		/// </summary>
		private Boolean SplitServerPath(String serverPath, out String path, out String name)
		{
			var p = serverPath.LastIndexOf("/");

			if (p > 0) {
				path = serverPath.Substring(0, p);
				name = serverPath.Substring(p + 1);

				return true;
			}

			path = name = null;

			return false;
		}

		/// <summary>
		/// Assumes fullpath starts with location and compares only by length. For example, with
		/// location "C:\Sync", "C:\Sync\Docs\a.txt" becomes "\Docs\a.txt", then "/Docs/a.txt", then
		/// "Docs/a.txt", and the result is "root/Docs/a.txt".
		/// </summary>
		private String GetServerPath(String fullpath)
		{
			var serverpath = fullpath.Substring(this.location.Length).Replace('\\', '/');

			if (serverpath.StartsWith("/")) serverpath = serverpath.Substring(1);

			return "root/" + serverpath;
		}

		private String GetLocalPath(String serverpath)
		{
			// This is the inverse of GetServerPath and requires the "root/" prefix:
			// "root/Docs/a.txt" becomes "C:\Sync\Docs\a.txt" (with this system's separator).
			var localpath = serverpath.Substring("root/".Length).Replace('/', Path.DirectorySeparatorChar);

			// The first five characters are removed without being checked, so callers must pass
			// server paths that begin with "root/".
			return Path.Combine(this.location, localpath);
		}

		/// <summary>
		/// Direct messages are ignored; this class acts only on events.
		/// </summary>
		public void OnMessage(IDeviceSession deviceSession, IMessage message)
		{
			return;
		}

		/// <summary>
		/// OnFileEvent runs on a thread-pool thread, not on the thread that delivers the event.
		/// </summary>
		public void OnEvent(IEvent e)
		{
			if (e.EventGroup == EventGroup.File) ThreadPool.QueueUserWorkItem(this.OnFileEvent, e);
		}

		/// <summary>
		/// Directory events are ignored. File events are mapped to a local path and kept only if
		/// AcceptPath accepts it. An add downloads only files with no local entry; a modification
		/// downloads when there is no entry, a zero stored checksum or a different checksum; a
		/// removal deletes the local copy only when it is indexed.
		/// </summary>
		protected void OnFileEvent(Object o)
		{
			try {
				var fe = o as FileEvent;

				if (fe.Path.HasContent() && fe.NodeName.HasContent()) {
					switch ((FileEvents)fe.EventId) {
					case FileEvents.DirectoryAdded:
					case FileEvents.DirectoryModified:
					case FileEvents.DirectoryRemoved:
						break;
					case FileEvents.FileAdded:
					case FileEvents.FileModified:
					case FileEvents.FileRemoved:
						String serverpath = fe.Path + "/" + fe.NodeName;
						String localpath = this.GetLocalPath(serverpath);

						if (this.AcceptPath(localpath)) {
							if ((FileEvents)fe.EventId == FileEvents.FileAdded) {
								if (!this.HasIndexEntry(localpath)) this.EnqueueAction(serverpath, FileSynchronizerAction.UpdateLocal);
							} else if ((FileEvents)fe.EventId == FileEvents.FileModified) {
								var entry = this.GetIndexEntry(localpath);
								// A stored checksum of 0 is treated as unknown, so the file is
								// downloaded even if the event's checksum is also 0.
								if (entry == null || entry.Checksum == 0 || entry.Checksum != fe.Checksum)
									this.EnqueueAction(serverpath, FileSynchronizerAction.UpdateLocal);
							} else if ((FileEvents)fe.EventId == FileEvents.FileRemoved) {
								if (this.HasIndexEntry(localpath)) this.EnqueueAction(localpath, FileSynchronizerAction.DeleteLocal);
							}
						}

						break;
					default:
						break;
					}
				}
			} catch (Exception e) {
				this.log.Exception("FileSynchronizer.OnFileEvent", e);
			}
		}

		/// <summary>
		/// Only accepted files that already have an index entry are considered, and then only if
		/// the entry was created more than 5 seconds ago; the change is queued as a CheckPath so
		/// the later scan decides by checksum.
		/// </summary>
		public void OnChangedEvent(FileSystemEventArgs e)
		{
			this.log.Debug("OnChangedEvent", e.FullPath);

			try {
				FileAttributes attr;
	
				if (this.AcceptEntity(e.FullPath, out attr)) {
					var entry = this.GetIndexEntry(e.FullPath);

					if (entry != null) {
						if (DateTime.Now.Subtract(entry.IdxCreated).TotalSeconds > 5) this.EnqueueAction(e.FullPath, FileSynchronizerAction.CheckPath);
					}
				}
			} catch (Exception ex) {
				this.log.Exception("FileSynchronizer.OnChangedEvent", ex);
			}
		}

		public void OnCreatedEvent(FileSystemEventArgs e)
		{
			this.log.Debug("OnCreatedEvent", e.FullPath);

			try {
				FileAttributes attr;

				if (this.AcceptEntity(e.FullPath, out attr)) {
					// check if it was created because we made changes
					if (this.HasIndexEntry(e.FullPath)) return;

					this.EnqueueAction(e.FullPath, FileSynchronizerAction.Create);
				} else if ((attr & FileAttributes.Directory) == FileAttributes.Directory && (attr & FileAttributes.Hidden) != FileAttributes.Hidden &&
					(attr & FileAttributes.Temporary) != FileAttributes.Temporary) {
					this.EnqueueAction(e.FullPath, FileSynchronizerAction.CheckPath);
				}
			} catch (Exception ex) {
				this.log.Exception("FileSynchronizer.OnCreatedEvent", ex);
			}
		}

		/// <summary>
		/// Attributes of a deleted path cannot be read, so the decision uses the index alone: an
		/// entry for the exact path means one server delete, otherwise the path is treated as a
		/// folder and each entry below it is queued. This handler does not check indexed.
		/// </summary>
		public void OnDeletedEvent(FileSystemEventArgs e)
		{
			this.log.Debug("OnDeletedEvent", e.FullPath);

			try {
				var idx = this.GetIndex(e.FullPath);

				if (idx != null) {
					if (idx.Find(e.FullPath) != null) {
						this.EnqueueAction(e.FullPath, FileSynchronizerAction.DeleteServer);
					} else {
						var entries = this.GetIndexEntries(e.FullPath);

						if (entries != null) {
							foreach (var entry in entries) {
								this.EnqueueAction(entry.LocalPath, FileSynchronizerAction.DeleteServer);
							}
						}
					}
				}
			} catch (Exception ex) {
				this.log.Exception("FileSynchronizer.OnDeletedEvent", ex);
			}
		}

		public void OnRenamedEvent(FileSystemEventArgs e)
		{
			this.log.Debug("OnRenamedEvent", e.FullPath);

			try {
				if (this.AcceptEntity(e.FullPath) && this.HasIndexEntry(e.FullPath))
					this.EnqueueAction(e.FullPath, FileSynchronizerAction.RenameServer);
			} catch (Exception ex) {
				this.log.Exception("FileSynchronizer.OnRenamedEvent", ex);
			}
		}

		private Boolean AcceptEntity(String localpath)
		{
			FileAttributes attr;
			return this.AcceptEntity(localpath, out attr);
		}

		/// <summary>
		/// GetAttributes throws when the path no longer exists. The attributes are returned even
		/// when the entry is rejected, so callers such as OnCreatedEvent can still test for a
		/// directory.
		/// </summary>
		private Boolean AcceptEntity(String localpath, out FileAttributes fat)
		{
			var ret = false;

			fat = System.IO.File.GetAttributes(localpath);

			if (this.indexed) ret = ((fat & FileAttributes.Directory) != FileAttributes.Directory && (fat & FileAttributes.Temporary) != FileAttributes.Temporary &&
				(fat & FileAttributes.Hidden) != FileAttributes.Hidden);

			return ret;
		}

		/// <summary>
		/// True only after indexing and only for paths inside a configured index.
		/// </summary>
		private Boolean AcceptPath(String localpath)
		{
			var ret = false;

			if (this.indexed) ret = this.IsInPaths(localpath);

			return ret;
		}
	}
}
