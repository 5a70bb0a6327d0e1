/*
 * Provides one shared trace source named "IntuitAuthorization" that sends each event to two
 * listeners: an in-memory queue of 200 records and a rolling log file under the user's local
 * application data folder. Callers go through Instance. The wrapper methods turn messages,
 * exceptions or method calls into TraceEvent calls, and each listener formats them with
 * TracingUtility.GetTraceRecord. Reset drops the cached instance, so the next read of Instance
 * builds a new one with the Logger.TraceSourceLevels value of that moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Intuit.Spc.Authorization.Internal.Tracing
{
  internal class CustomTraceSource : TraceSource
  {
    private static CustomTraceSource sCustomTraceSource;
    public static CustomTraceSource Instance
    {
      get
      {
        // The instance is created on first read and captures the level then, so a later change to
        // Logger.TraceSourceLevels takes effect only after Reset.
        if (sCustomTraceSource == null)
        {
          sCustomTraceSource = new CustomTraceSource("IntuitAuthorization", Logger.TraceSourceLevels);
        }
        return sCustomTraceSource;
      }
    }

    public static void Reset()
    {
      sCustomTraceSource = null;
    }

    private CustomTraceSource(string name, SourceLevels defaultLevel) : base(name, defaultLevel)
    {
      MemoryQueueTraceListener memoryTraceListener = new MemoryQueueTraceListener(200);
      RollingLogFileTraceListener rollingLogFileListener = new RollingLogFileTraceListener();
      rollingLogFileListener.Location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Intuit\Common\Authorization\v3\Logs");
      rollingLogFileListener.BaseFileName = @"IntuitAuthLog.txt";
      // If the current file plus the next record would pass 2 MB, the listener rolls the file to a
      // numbered backup first.
      rollingLogFileListener.MaxFileSizeInMB = 2;
      
      Listeners.Add(memoryTraceListener);
      Listeners.Add(rollingLogFileListener);

    }

    public void Info(string message)
    {
      this.TraceEvent(TraceEventType.Information, 0, message);
    }

    public void Warning(Exception ex)
    {
      // Warnings and errors use event id -1; informational events use 0.
      this.TraceEvent(TraceEventType.Warning, -1, ex.ToString());
    }

    public void Warning(string message)
    {
      this.TraceEvent(TraceEventType.Warning, -1, message);
    }

    public void Error(Exception ex)
    {
      this.TraceEvent(TraceEventType.Error, -1, ex.ToString());
    }

    public void Method(object thisObject, MethodBase methodBase, params object[] parameterValues)
    {
      this.TraceEvent(TraceEventType.Information, 0, TracingUtility.GetMethodInput(thisObject, methodBase, parameterValues));
    }

    public void AsyncMethod(object thisObject, object[] parameterValues, [CallerMemberName] string methodName = "")
    {
      // The caller's member name fills methodName. GetMethod(string) finds only public methods, so
      // for a private caller methodBase is null and, without a debugger, GetMethodInput returns
      // its error text.
      var methodBase = thisObject.GetType().GetMethod(methodName);
      this.TraceEvent(TraceEventType.Information, 0, TracingUtility.GetMethodInput(thisObject, methodBase, parameterValues));
    }

    public void AsyncMethod(object thisObject, [CallerMemberName] string methodName = "")
    {
      var methodBase = thisObject.GetType().GetMethod(methodName);
      var parameterValues = new object[] { };
      this.TraceEvent(TraceEventType.Information, 0, TracingUtility.GetMethodInput(thisObject, methodBase, parameterValues));
    }

  }
}
