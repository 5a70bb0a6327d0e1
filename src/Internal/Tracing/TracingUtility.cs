/*
 * Formats trace output. GetTraceRecord builds one tab-separated line per event, and GetMethodInput
 * renders a method call with its argument values. The process name and main module file version
 * are read once in the static constructor and reused for every record. GetCallingType walks the
 * current stack to name the first application type outside the tracing namespace, so each record
 * shows where the event came from rather than the tracing code.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Intuit.Spc.Authorization.Internal.Tracing
{
  internal static class TracingUtility
  {
    // This pulls out the C# Namespace.Class of the parent method that the Custom Event Source is logging in, it can search nested 
    // debug calls thus searching for the first Intuit declared class this is hit.
    private static string GetCallingType()
    {
      StackTrace stackTrace = new StackTrace();
      var callingTypeFullName = "";
      // Frame 0 is this method. The loop stops at the first type whose name contains "Intuit." but
      // not ".Tracing"; if no type matches, the last frame's type is used.
      for (var i = 0; i < stackTrace.FrameCount; i++)
      {
        callingTypeFullName = stackTrace.GetFrame(i).GetMethod().ReflectedType.FullName;
        if (callingTypeFullName.Contains("Intuit.") && !(callingTypeFullName.Contains(".Tracing")))
        {
          break;
        }
      }

      // Keeps only the part before any '+', so "Intuit.Spc.Foo+<Run>d__3" becomes "Intuit.Spc.Foo"
      // and nested types, such as those behind async methods, report their outer class.
      return callingTypeFullName.Split('+')[0];
    }

    private static string sProcessName;
    private static string sMainModuleFileVersionText;
    static TracingUtility()
    {
      var process = Process.GetCurrentProcess();
      sProcessName = process.ProcessName;
      sMainModuleFileVersionText = process.MainModule.FileVersionInfo.FileVersion;
    }

    public static string GetTraceRecord(TraceEventCache eventCache, TraceEventType eventType, string message)
    {
      string eventTypeString;
      // Information is shortened to INFO; every other type uses its upper-cased enum name, so
      // Warning becomes WARNING.
      if (eventType == TraceEventType.Information)
      {
        eventTypeString = "INFO";
      }
      else
      {
        eventTypeString = Enum.GetName(typeof(TraceEventType), eventType).ToUpperInvariant();
      }
      CultureInfo culture = CultureInfo.InvariantCulture;
      // Fields are process, PID, TID, file version, local time, event type, calling type and the
      // quoted message. Tabs in the message become a literal \t and double quotes become single
      // quotes, so the message stays one field between its quotes.
      string result = String.Format(culture, "{0}\tPID({1})\tTID({2})\t{3}\t{4}\t{5}\t{6}\t{7}",
        sProcessName,
        eventCache.ProcessId,
        eventCache.ThreadId,
        sMainModuleFileVersionText,
        eventCache.DateTime.ToLocalTime().ToString("M/d/yy h:mm:ss:fff tt", CultureInfo.InvariantCulture),
        eventTypeString,
        GetCallingType(),
        "\"" + message.Replace("\t", "\\t").Replace("\"", "'") + "\"");

      return result;
    }

    public static string GetMethodInput(object thisObject, System.Reflection.MethodBase methodBase, params object[] parameterValues)
    {
      try
      {
        var sb = new StringBuilder();
        if (thisObject != null)
        {
          sb.Append("OID(");
          sb.Append(thisObject.GetHashCode());
          sb.Append(") ");
        }
        sb.Append(methodBase.Name);

        var parameterInfos = methodBase.GetParameters();
        // Out parameters have no entry in parameterValues, so outCount shifts the index. For (int
        // a, out string b, string c) with values [1, "x"], c reads index 2 - 1 = 1 and the text is
        // "Name a: '1' c: 'x'", prefixed with OID(hash) when thisObject is given.
        int outCount = 0;
        for (short i = 0; i < parameterInfos.Length; i++)
        {
          var parameterInfo = parameterInfos[i];
          if (parameterInfo.IsOut) { outCount++; continue; }

          sb.Append(" ");
          sb.Append(parameterInfo.Name);
          sb.Append(": '");

          int parameterIndex = i - outCount;
          if (parameterIndex >= parameterValues.Length) { throw new ArgumentException("Not enough parameter values provided"); }
          var parameterValue = parameterValues[parameterIndex];

          // Verify no type mismatch
          if (parameterValue != null &&
              !parameterInfo.ParameterType.IsAssignableFrom(parameterValue.GetType()) && // Skip this check for subclasses/interfaces
              parameterValue.GetType() != parameterInfo.ParameterType.GetElementType() && // Skip this check for array conversion to IEnumerable
              !parameterValue.GetType().IsCOMObject) // Skip this check for new/undocumented COM interface stuff
          {
            throw new ArgumentOutOfRangeException("For parameter '" + parameterInfo.Name + "', expected parameter type: '" + parameterInfo.ParameterType.FullName + "', but found parameter type: '" + parameterValue.GetType().FullName);
          }

          string parameterValueString;
          if (parameterValue == null)
          {
            parameterValueString = "<null>";
          }
          else if (parameterValue.GetType().IsArray)
          {
            // For a string[] with 5 elements the text becomes "System.String[5]".
            var typePrefix = parameterValue.ToString(); // "System.Type.[]" or "System.Type.[][][][]" or whatever
            var arraySize = ((Array)parameterValue).Length;
            parameterValueString = typePrefix.Replace("[]", "[" + arraySize + "]"); // "System.Type.[5]" or "System.Type.[5][][][]"
          }
          else if (parameterValue is NameValueCollection)
          {
            var collection = parameterValue as NameValueCollection;
            var parameterValuesSB = new StringBuilder();
            parameterValuesSB.Append("[");
            for (int j = 0; j < collection.Count; j++)
            {
              // Each pair is rendered as 'key': 'value', with the pairs comma-separated inside
              // square brackets.
              parameterValuesSB.Append("'" + collection.Keys[j] + "': '" + collection[j] + "'");
              if (j < collection.Count - 1)
              {
                parameterValuesSB.Append(", ");
              }
            }
            parameterValuesSB.Append("]");
            parameterValueString = parameterValuesSB.ToString();
          }
          else
          {
            parameterValueString = parameterValue.ToString();
          }

          sb.Append(parameterValueString);
          sb.Append("'");
        }

        // Too few values throw inside the loop; too many are found only here, after every
        // parameter has been read.
        if (parameterValues.Length > (parameterInfos.Length - outCount))
        {
          throw new Exception("Too many parameter values provided");
        }

        return sb.ToString();
      }
      catch (Exception ex)
      {
        // Outside a debugger the error is printed and returned as the message text, so tracing a
        // method call never throws at its caller.
        if (Debugger.IsAttached) { throw; }
        System.Console.WriteLine(ex.ToString());
        return "Error extracting method input. Details: '" + ex.Message + "'";
      }
    }
  }
}
