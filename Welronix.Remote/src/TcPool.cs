/*
 * Runs a set of worker threads that take items from one shared queue and pass each item to a
 * single delegate, plus a controller thread that watches for workers stuck on an item. Enqueue
 * adds an item and releases one semaphore count. Each worker waits on that semaphore, marks its
 * ThreadControl active, dequeues one item, calls the delegate, then marks itself inactive. The
 * controller samples the queue length every second to set QueueState. Once five seconds have
 * passed since it started, the controller also terminates any worker that has been active past its
 * timeout on each pass, and starts a replacement under the same name. Workers find their
 * ThreadControl by looking up their own thread name, lowercased, so thread names must be unique
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Welronix.Log;

namespace Welronix.Remote
{
  using Collection;
  using Util;

  public class TcPool<T>
  {
    private Logger _log;
    private readonly Queue<T> _queue = new Queue<T>();
    private readonly Dictionary<string, ThreadControl> _threads = new Dictionary<string, ThreadControl>();
    /// <summary>
    /// Counts workers currently between taking an item and finishing it.
    /// </summary>
    private readonly SafeLong _active = new SafeLong();
    /// <summary>
    /// Incremented before the delegate runs, so items whose delegate throws are counted too.
    /// </summary>
    private readonly SafeLong _processed = new SafeLong();
    private readonly SafeLong _timeouts = new SafeLong();
    private readonly SafeLong _created = new SafeLong();
    public TcQueueState QueueState { get; private set; }
    public int GrowQueueThreshhold { get; set; } = 100;

    /// <summary>
    /// Up to ten recent queue-length samples, newest at the front, read and written only by the
    /// controller thread.
    /// </summary>
    private readonly Deque<int> _queueItemCount = new Deque<int>();
    private Thread _controlThread = null;
    /// <summary>
    /// Its count tracks items enqueued but not yet taken by a worker.
    /// </summary>
    private Semaphore _block;
    /// <summary>
    /// The controller is stopped first so it cannot create replacement workers while the workers
    /// are being terminated. Each of the first three steps has its own try, so a failure in one
    /// does not skip the others.
    /// </summary>
    public void Release()
    {
      try
      {
        if (_controlThread != null)
        {
          _controlThread.Abort();
          _controlThread = null;
        }
      }
      catch (Exception)
      {
      }
      try
      {
        lock (_threads)
        {
          foreach (var tc in _threads.Values)
            tc.Terminate();
          _threads.Clear();
        }
      }
      catch (Exception)
      {
      }
      try
      {
        _block.Close();
        _block = null;
      }
      catch (Exception)
      {
      }
      lock (_queue)
        _queue.Clear();
    }
    public int Timeout { get; set; }
    public string PoolName { get; private set; }
    public delegate void ProcessDelegate(T o);
    private ProcessDelegate _method;
    public int NumThreads { get; private set; }
    public int MaxThreads { get; set; }
    /// <summary>
    /// The constructor is protected, so this is how callers get a pool, and the pool's threads are
    /// already running when it returns.
    /// </summary>
    static public TcPool<T> Create(Logger log, string poolname, ProcessDelegate method, int stackSize, int timeoutSec, string defaultthreadname, int numThreads)
    {      
      return (new TcPool<T>()).Initialize(log, poolname, method, stackSize, timeoutSec, defaultthreadname, numThreads);
    }
    protected TcPool()
    {
    }
    /// <summary>
    /// The fields are assigned before InitializePool because CreateThread reads _stackSize and
    /// Timeout. MaxThreads starts equal to numThreads, and the controller is started after the
    /// workers exist.
    /// </summary>
    protected virtual TcPool<T> Initialize(Logger log, string poolname, ProcessDelegate method, int stackSize, int timeoutSec, string defaultthreadname, int numThreads)
    {
      _log = log;
      _defaultThreadName = defaultthreadname;
      _method = method;
      _stackSize = stackSize;
      PoolName = poolname;
      Timeout = timeoutSec;
      NumThreads = numThreads;
      MaxThreads = numThreads;
      InitializePool(numThreads, defaultthreadname);    
      Start();
      return this;
    }
    /// <summary>
    /// The semaphore is created before any worker starts, because workers wait on it as soon as
    /// they run. Threads are named like name_1 through name_n. A failed creation is logged and the
    /// loop continues, so the pool can end up with fewer threads.
    /// </summary>
    private void InitializePool(int num, string name = null)
    {
      _block = new Semaphore(0, Int32.MaxValue);
      _log.Info("TCPool.Initialize", $"Creating {num} controlled threads, pool={PoolName} name={(name ?? _defaultThreadName)}");
      for (int i = 0; i < num; i++)
      {
        try
        {
          string tname = $"{(name ?? _defaultThreadName)}_{i + 1}";
          CreateThread(tname);
        }
        catch (Exception ex)
        {
          _log.Exception("TCPool.Initialize", ex.ToString());
        }
      }
    }
    /// <summary>
    /// The key is lowercased, so the lookup ignores case. If no thread has that name, TryGetValue
    /// leaves tc null.
    /// </summary>
    public ThreadControl this[string threadname]
    {
      get
      {
        ThreadControl tc;
        lock (_threads)
        {
          _threads.TryGetValue(StringUtil.NotNull(threadname).ToLower(), out tc);
        }
        return tc;
      }
    }
    /// <summary>
    /// The thread is registered before it starts, so it can find its own entry through the indexer
    /// on its first pass. Dictionary.Add throws if the lowercased name already exists.
    /// </summary>
    void CreateThread(string tname)
    {
      _log.Debug("TCPool.CreateThread", $"Creating new thread, name={tname} stacksize={_stackSize} timeout={Timeout}");

      var thread = Welronix.Remote.ThreadControl.Create(Process, _stackSize, Timeout, tname);
      lock (_threads)
        _threads.Add(thread.Name.ToLower(), thread);
      _created.Increment();      
      thread.Start();
    }
    private void Start()
    {
      _log.Info("TCPool.Start", $"Creating thread controler, pool={PoolName}");
      _controlThread = new Thread(ControlThreads);
      _controlThread.Name = $"Thread Controller for {PoolName}";
      _controlThread.Start();
    }
    /// <summary>
    /// The item is queued before the semaphore is released, so a woken worker always finds
    /// something to dequeue.
    /// </summary>
    public virtual void Enqueue(T item)
    {
      lock (_queue)
        _queue.Enqueue(item);
      _block.Release();
    }
    /// <summary>
    /// Timeout is copied from the pool on every pass, so a change to it applies from the next item.
    /// Activate runs only after WaitOne returns, so idle waiting never counts toward the timeout.
    /// An exception from the delegate is logged and the loop goes on, while a thread abort ends the
    /// loop.
    /// </summary>
    protected virtual void Process()
    {
      bool looping = true;
      while (looping)
      {
        ThreadControl tc = this[Thread.CurrentThread.Name];
        if (tc == null)
        {
          _log.Error("TCPool.Process", $"Failed to find ThreadControl - Exiting, pool={PoolName} thread={Thread.CurrentThread.Name}");
          looping = false;
          break;
        }
        try
        {
          tc.Timeout = Timeout;
          _block.WaitOne();
          tc.Activate();
          _active.Increment();
          _processed.Increment();

          T o;
          lock (_queue)
            o = _queue.Dequeue();

          _method(o);
        }
        catch (ThreadAbortException)
        {
          _log.Debug("TCPool.Process", $"Thread aborted, name={Thread.CurrentThread.Name}");
          looping = false;
        }
        catch (Exception ex)
        {
          _log.Exception("TCPool.Process", ex);
        }
        finally
        {
          tc.DeActivate();
          _active.Decrement();
        }
      }
      _log.Info("TCPool.Process", $"Exiting thread, name={Thread.CurrentThread.Name}");
    }
    public override string ToString()
    {
      return $"{PoolName}";
    }
    public long Timeouts { get { return _timeouts.Value; } }
    public long Active { get { return _active.Value; } }
    public long Processed { get { return _processed.Value; } }

    private string _defaultThreadName;
    int _stackSize;
    private int _lastAverage;
    /// <summary>
    /// Timed-out threads are first collected under the lock, because the dictionary cannot be
    /// changed while it is being enumerated. The replacement reuses the old name, so the new thread
    /// finds its fresh entry.
    /// </summary>
    private void ControlThreads(Object state)
    {
      DateTime last = DateTime.Now;
      bool looping = true;
      while (looping)
      {
        try
        {          
          Thread.Sleep(1000);
          if (DateTime.Now.Subtract(last).TotalSeconds >= 5)
          {
            List<ThreadControl> threads = null;
            lock (_threads)
            {
              foreach (var tc in _threads)
              {
                if (tc.Value.Active && tc.Value.HasTimeout())
                {
                  if (threads == null)
                    threads = new List<ThreadControl>();

                  threads.Add(tc.Value);
                  _timeouts.Increment();
                }
              }
            }
            if (threads != null)
            {
              threads.ForEach(tc =>
              {
                _log.Error("TCPool.ControlThreads", $"Timeout occurred - terminating, pool={PoolName} tc={tc} info={tc.Info} SinceActivated={tc.GetSecondsSinceActivated()}");
                tc.Terminate();
                lock (_threads)
                {
                  _threads.Remove(tc.Name.ToLower());
                }
                CreateThread(tc.Name);
              });
              threads.Clear();
            }
          } // 5 secs
          CalculateSlidingAverage();
        }
        catch (ThreadAbortException)
        {
          looping = false;
          _log.Info("TCPool.ControlThreads", $"ControlThread aborted, pool={PoolName} name={Thread.CurrentThread.Name}");
        }
        catch (Exception ex)
        {
          _log.Exception("TCPool.ControlThreads", ex.ToString());
        }
      }
    }
    /// <summary>
    /// For example, samples 4, 6 and 8 give 18 / 3 = 6 with integer division. If the last average
    /// was 5, QueueState becomes Growing. The count is never zero at the division, because a sample
    /// was just pushed.
    /// </summary>
    private void CalculateSlidingAverage()
    {
      if (_queueItemCount.Count == 10)
        _queueItemCount.PopBack();
      int count;
      lock (_queue)
      {
        count = _queue.Count;
      }
      _queueItemCount.PushFront(count);
      int average = 0;
      foreach (var c in _queueItemCount)
      {
        average += c;
      }
      average /= _queueItemCount.Count;
      if (average > _lastAverage)
      {
        QueueState = TcQueueState.Growing;
      }
      else if (average < _lastAverage)
      {
        QueueState = TcQueueState.Shrinking;
      }
      else
        QueueState = TcQueueState.Steady;
      _lastAverage = average;
    }
    /// <summary>
    /// All keys are prefixed with PoolName. If the passed dictionary already holds one of these
    /// keys, Add throws, and the exception is logged and a partial summary is returned. The queue
    /// count is read even if TryEnter gives up after 100 ms. Per-thread seconds-to-timeout entries
    /// are added only when at most one thread is idle, for example 3 of 4 threads active.
    /// </summary>
    public Dictionary<string, long> GetDiagnostics(Dictionary<string, long> to = null)
    {
      Dictionary<string, long> summary = to == null ? new Dictionary<string, long>() : to;
      try
      {
        List<Pair<string, int>> info = new List<Pair<string, int>>();
        int actives = 0;
        int threads = 0;
        lock (_threads)
        {
          foreach (var item in _threads)
          {
            ++threads;
            if (item.Value.Active)
            {
              ++actives;
              info.Add(new Pair<string, int>($"Name:{PoolName}_{item.Value.Name} Info:{item.Value.Info}", item.Value.SecondsToTimeout()));
            }
          }
        }
        summary.Add($"{PoolName}_Threads", threads);
        summary.Add($"{PoolName}_Active", Active);
        summary.Add($"{PoolName}_Processed", Processed);
        summary.Add($"{PoolName}_Timeouts", Timeouts);
        summary.Add($"{PoolName}_¨Created", _created.Value);
        bool locked = Monitor.TryEnter(_queue, 100);
        try
        {
          summary.Add($"{PoolName}_Queue", _queue.Count);
        }
        finally
        {
          if (locked)
            Monitor.Exit(_queue);
        }
        if (actives >= (threads - 1))
        {     
          foreach (var pair in info)
            summary.Add(pair.First, pair.Second);
          info.Clear();
        }
      }
      catch(Exception ex)
      {
        _log.Exception("TcPool.GetDiagnostics", ex.ToString());
      }
      return summary;
    }
  }

  /// <summary>
  /// Wraps one Thread with its activation time and timeout, so the pool can tell how long it has
  /// been busy.
  /// </summary>
  public class ThreadControl
  {
    private DateTime _created;
    private DateTime _activated;
    private Thread _thread;
    private ThreadStart _threadStart;
    private int _stackSize;

    public int Timeout { get; set; }
    public bool Active { get; private set; }
    public string Name { get; private set; }
    public string Info { get; set; }

    private ThreadControl() { }
    /// <summary>
    /// Builds the Thread but does not start it; the pool starts it after registering it.
    /// </summary>
    public static ThreadControl Create(ThreadStart threadStart, int stackSize, int timeoutSec, string name)
    {
      var tc = new ThreadControl() { Name=name,_threadStart = threadStart, Timeout = timeoutSec ,_stackSize = stackSize};
      tc.Create();
      return tc;
    }
    public override string ToString()
    {
      return $"{Name}[{_thread?.ManagedThreadId ?? 0}]";
    }
    public void Start()
    {
      _thread.Start();
    }
    /// <summary>
    /// Clears Active and drops the thread reference, so ToString afterwards shows id 0.
    /// </summary>
    public void Terminate()
    {
      Active = false;
      if (_thread != null)
      {
        if (_thread.IsAlive)
          _thread.Abort();
        _thread = null;
      }
    }
    private Thread Create()
    {
      _created = DateTime.Now;
      // File time zero lies centuries back, so an inactive control reports a huge elapsed time.
      // The controller checks Active as well, so idle threads are not terminated.
      _activated = DateTime.FromFileTime(0);
      Active = false;
      _thread = new Thread(_threadStart, _stackSize);
      _thread.Name = Name;
      return _thread;
    }
    public void Activate()
    {
      _activated = DateTime.Now;
      Active = true;
    }
    public void DeActivate()
    {
      Active = false;
    }
    /// <summary>
    /// For example, with a timeout of 30 and activation 31 seconds ago, this returns true and
    /// SecondsToTimeout returns -1.
    /// </summary>
    public bool HasTimeout()
    {
      return GetSecondsSinceActivated() >= Timeout;
    }
    public int SecondsToTimeout()
    {
      return ((Timeout - GetSecondsSinceActivated()));
    }
    /// <summary>
    /// The cast truncates to whole seconds, so 29.9 seconds counts as 29.
    /// </summary>
    public int GetSecondsSinceActivated()
    {
      return (int)(DateTime.Now.Subtract(_activated).TotalSeconds);
    }
  }
}
