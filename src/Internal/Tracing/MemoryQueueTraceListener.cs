using System;
using System.Diagnostics;
using System.Collections.Concurrent;

namespace Intuit.Spc.Authorization.Internal.Tracing
{
  /// <summary>
  /// Bounded in-memory history of formatted records. Only TraceEvent stores anything.
  /// </summary>
  internal class MemoryQueueTraceListener : TraceListener
  {
    private int mMaxRecords;

    private ConcurrentQueue<string> mQueue = new ConcurrentQueue<string>();

    public MemoryQueueTraceListener(int maxRecords)
    {
      mMaxRecords = maxRecords;
    }

    public override void TraceEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, String message)
    {
      string record = TracingUtility.GetTraceRecord(eventCache, eventType, message);

      // Count and dequeue are not atomic, so under contention the size may exceed the limit
      // briefly, as explained below.
      if(mQueue.Count >= mMaxRecords)
      {
        // Careful; TryDequeue can fail if another thread took the only entry before (and if we tried again, we'd just
        // be disallowing that other thread's entry to count toward the history, even though it helped fill the history up).
        // For this reason we allow the queue to have at most (max records + number of threads - 1) entries in it at any given time.
        string ignored;
        mQueue.TryDequeue(out ignored);
      }
      
      mQueue.Enqueue(record);
    }

    public override void Write(String message)
    {
      // Plain Write calls are dropped silently unless a debugger is attached.
      if (System.Diagnostics.Debugger.IsAttached)
      {
        throw new NotImplementedException();
      }
    }

    public override void WriteLine(String message)
    {
      if (System.Diagnostics.Debugger.IsAttached)
      {
        throw new NotImplementedException();
      }
    }
  }
}
