/*
 * Appends formatted trace records to a log file and keeps up to three older copies with suffixes
 * .1 to .3. Before each append it checks whether the file plus the new record would pass
 * MaxFileSizeInMB and, if so, shifts the backups along. Appends and rolls each hold one named
 * machine-wide mutex, so processes, including those under other accounts, do not write or rename
 * at the same time. Location, BaseFileName and MaxFileSizeInMB must be set before the first event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;

namespace Intuit.Spc.Authorization.Internal.Tracing
{
  internal class RollingLogFileTraceListener : TraceListener
  {
    public RollingLogFileTraceListener()
    {
    }

    public string Location { get; set; }
    public string BaseFileName { get; set; }
    public Int64 MaxFileSizeInMB { get; set; }
    
    private static double ConvertBytesToMegabytes(long bytes)
    {
      // Divides by 1024 twice in float arithmetic, so 2,097,201 bytes gives just over 2.0.
      return (bytes / 1024f) / 1024f;
    }

    public override void TraceEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, String message)
    {
      // Any failure, including a mutex timeout, is written to the console and swallowed, so
      // tracing never throws into the caller.
      try
      {
        string record = TracingUtility.GetTraceRecord(eventCache, eventType, message);
        record += "\r\n"; // Equivalent to calling WriteLine
        string fileDestination = Path.Combine(Location, BaseFileName);

        if (!Directory.Exists(Location))
        {
          Directory.CreateDirectory(Location);
        }

        if (File.Exists(fileDestination))
        {
          FileInfo fileInfo = new FileInfo(fileDestination);

          // Example: a 2,097,000-byte file and a 200-byte record give 2,097,201 bytes, which is
          // above the 2,097,152 bytes in 2 MB, so the files roll before this record is written.
          long sizePlusNewRecord = fileInfo.Length + Encoding.UTF8.GetByteCount(record) + 1;

          if (ConvertBytesToMegabytes(sizePlusNewRecord) > MaxFileSizeInMB)
          {
            RollLogFiles();
          }
        }

        // RollLogFiles takes and releases the same mutex itself, so it is free again before this
        // acquisition.
        using (Mutex logAccessMutex = AcquireLogAccessMutex())
        {
          try
          {
            File.AppendAllText(fileDestination, record);
          }
          finally
          {
            logAccessMutex.ReleaseMutex();
          }
        }
      }
      catch (Exception e)
      {
        System.Console.WriteLine("Unable to log. Error: '" + e.Message + "'");
      }

    }

    private void RollLogFiles()
    {
      using (Mutex logAccessMutex = AcquireLogAccessMutex())
      try
      {
        var logFileLocation = Path.Combine(Location, BaseFileName);
        var logFileSuffix1Location = Path.Combine(Location, BaseFileName + ".1");
        var logFileSuffix2Location = Path.Combine(Location, BaseFileName + ".2");
        var logFileSuffix3Location = Path.Combine(Location, BaseFileName + ".3");

        // Steps run from the oldest file to the newest so that each File.Move target has already
        // been freed, since File.Move fails when the destination exists. The previous .3 file is
        // deleted.
        if (File.Exists(logFileSuffix3Location))
        {
          File.Delete(logFileSuffix3Location);
        }

        if (File.Exists(logFileSuffix2Location))
        {
          File.Move(logFileSuffix2Location, logFileSuffix3Location);
        }

        if (File.Exists(logFileSuffix1Location))
        {
          File.Move(logFileSuffix1Location, logFileSuffix2Location);
        }

        if (File.Exists(logFileLocation))
        {
          File.Move(logFileLocation, logFileSuffix1Location);
        }
      }
      finally
      {
        logAccessMutex.ReleaseMutex();
      }
    }

    /// <summary>
    /// The caller must release and dispose the mutex. Access is granted to
    /// everyone so other accounts can open it.
    /// </summary>
    private static Mutex AcquireLogAccessMutex()
    {
      // The rule grants full control to the Everyone SID, and the Global\ prefix makes the name
      // visible across sessions, so any account can open the same mutex.
      MutexAccessRule mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
      MutexSecurity mutexSecurity = new MutexSecurity();
      mutexSecurity.AddAccessRule(mutexAccessRule);
      bool ignored;
      string mutexName = "Global\\FBCE8F13-A5E9-4BD9-A30C-3E48A212B8F0";
      Mutex logAccessMutex = new Mutex(false, mutexName, out ignored, mutexSecurity);
      // Waits up to 10 seconds. On timeout it throws, and the catch in TraceEvent reports the
      // error.
      if (!logAccessMutex.WaitOne(10000 /* 10 seconds */))
      {
        throw new TimeoutException("Timed out waiting for log access mutex");
      }

      return logAccessMutex;
    }

    public override void Write(String message)
    {
      // Write and WriteLine discard plain text and throw only while a debugger is attached; only
      // TraceEvent produces records.
      if (System.Diagnostics.Debugger.IsAttached)
      {
        throw new NotImplementedException();
      }
    }

    public override void WriteLine(String message)
    {
      if(System.Diagnostics.Debugger.IsAttached)
      {
        throw new NotImplementedException();
      }
    }
  }
}
