/*
 * Launches the tunnel executable that sits beside the service assembly, and stops earlier
 * instances through a named Windows event. StartRWInstance first signals that event, then builds a
 * RoadWarriorInstance. That instance puts the management-interface options in front of the
 * caller's config arguments and starts the process. The event name is the state shared between
 * service and tunnel, and the tunnel receives it through the --service argument. The result only
 * reports whether a process was started. Start failures are written to the Application event log.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace RoadWarriorServiceWCF
{
  internal class RoadWarriorInstance
  {
    private readonly List<string> ConfigStrings;
    private readonly string ManagementHostAddress;
    private readonly int ManagementPortNumber;

    public RoadWarriorInstance(List<string> config_strings, string management_host_address, int management_port_number)
    {
      this.ConfigStrings = config_strings;
      this.ManagementHostAddress = management_host_address;
      this.ManagementPortNumber = management_port_number;
    }

    internal bool startRoadWarrior(string stop_event_name)
    {
      // With no config arguments, nothing is launched. GenerateOvpnConfig always returns at least
      // a --config entry.
      if (ConfigStrings.Count == 0)
        return false;

      List<string> management_array = new List<string>
            {
                "--management",
                this.ManagementHostAddress,
                Convert.ToString(this.ManagementPortNumber),
                "--management-client",
                "--management-query-remote",
                "--management-hold",
                "--management-forget-disconnect",
                "--management-log-cache",
                "20",
                "--service",
                stop_event_name
            };

      management_array.AddRange(this.ConfigStrings);
      return this.runRoadWarriorProcess(management_array);
    }

    private bool runRoadWarriorProcess(List<string> arguments)
    {
      bool rw_started = false;
      // The arguments are joined with single spaces and no quoting is added. Any element
      // containing spaces, such as a file path, must carry its own quotes, as Configuration's
      // "--config \"...\"" entries do.
      var args = string.Join(" ", arguments);

      try
      {
        var codebase = Assembly.GetExecutingAssembly().Location;
        var codebase_dir = Path.GetDirectoryName(codebase);

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
          FileName = Path.Combine(codebase_dir, "RoadWarriorTunnel.exe"),
          Arguments = args,
          WorkingDirectory = codebase_dir,
          CreateNoWindow = true,
          UseShellExecute = false
        };

        // Disposing the Process object only releases the handle. The started tunnel keeps running,
        // so true means it was launched, not that it connected.
        using (Process process = Process.Start(startInfo))
        {
          rw_started = process != null;
        }
      }
      catch (Exception e)
      {
        string Class_ID = MethodBase.GetCurrentMethod().DeclaringType.ToString();
        string Module_ID = MethodBase.GetCurrentMethod().ToString();
        string exceptionMsg = e.Message + "\n" + e.StackTrace;

        string myLog = "IP-Granite Buddy Road Warrior Service";
        // Creating an event source needs elevated rights. All logging errors are swallowed, so the
        // method still returns false instead of throwing.
        try
        {
          if (!EventLog.SourceExists(myLog))
          {
            EventLog.CreateEventSource(myLog, "Application");
          }
          EventLog.WriteEntry(myLog, Class_ID + " - " + Module_ID + " > " + exceptionMsg, EventLogEntryType.Error);
        }
        catch { }

      }

      return rw_started;
    }

  }

  static class RoadWarriorInstanceWrapper
  {
    #region Methods
    private const string StopEventName = "EventStopRoadWarriorConnection";
    internal static bool StartRWInstance(List<string> config_strings, string management_host_address = "127.0.0.1", int management_port_number = 11195)
    {
      // Any running instance waiting on the shared stop event is signalled before the new process
      // starts. This call does not wait for that instance to exit.
      StopRWInstances();

      var rwInstance = new RoadWarriorInstance(config_strings, management_host_address, management_port_number);
      return rwInstance.startRoadWarrior(StopEventName);
    }

    internal static void StopRWInstances()
    {
      IntPtr StopRWEvent;

      // Tries to open the event, and executes the call if it does
      StopRWEvent = NativeMethods.CreateEvent(IntPtr.Zero, false, false, StopEventName);

      if (StopRWEvent != IntPtr.Zero)
      {
        NativeMethods.SetEvent(StopRWEvent);
        NativeMethods.CloseHandle(StopRWEvent);
      }
    }
    #endregion
    #region NativeMethods
    /// <summary>
    /// CharSet.Unicode makes the name marshal as a wide string, so the wide-character CreateEvent
    /// entry point is bound.
    /// </summary>
    internal static class NativeMethods
    {
      [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
      public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, Boolean bManualReset, Boolean bInitialState, string lpName);

      [DllImport("kernel32.dll")]
      public static extern bool SetEvent(IntPtr hEvent);

      [DllImport("kernel32.dll", SetLastError = true)]
      public static extern bool CloseHandle(IntPtr hObject);
    }
    #endregion
  }
}
