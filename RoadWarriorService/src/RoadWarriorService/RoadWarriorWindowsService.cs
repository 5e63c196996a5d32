/*
 * Hosts one RoadWarriorService instance as a Windows service: OnStart builds it and opens a
 * ServiceHost around that instance. While it runs, the system's lock, logon, remote-connect and
 * suspend events are passed to it. Stop and shutdown share one path that notifies clients before
 * closing the host.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;

namespace RoadWarriorServiceWCF
{
  /// <summary>
  /// The Windows service that hosts the one RoadWarriorService and passes the system's events on to it.
  /// </summary>
  public class RoadWarriorWindowsService : ServiceBase
  {
    internal const string Name = "IP-Granite Buddy Road Warrior Service";

    #region Private Fields
    private RoadWarriorService Service = null;
    private ServiceHost Host = null;
    #endregion

    public RoadWarriorWindowsService()
    {
      ServiceName = Name;
      CanStop = true;
      CanShutdown = true;
      CanHandlePowerEvent = true;
      CanHandleSessionChangeEvent = true;
    }

    static void Main()
    {
      ServiceBase.Run(new RoadWarriorWindowsService());
    }

    #region Methods
    protected override void OnStart(string[] args)
    {
      Service = new RoadWarriorService();
      // Hosting an instance rather than a type requires the service to run in single instance
      // mode, so every client shares this one object.
      Host = new ServiceHost(Service);
      Host.Open();
    }

    protected override void OnStop()
    {
      stopService();
    }

    protected override void OnShutdown()
    {
      stopService();
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
      switch (changeDescription.Reason)
      {
        case SessionChangeReason.SessionLock:
          Service.onSessionLockEvent();
          break;
        case SessionChangeReason.SessionLogon:
        case SessionChangeReason.RemoteConnect:
          // A new logon or remote session only matters while the service is connecting or
          // connected.
          if (Service.GetConnectingOrConnected())
          {
            Service.SetSessionCompromise(changeDescription.SessionId);
          }
          break;
      }
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
      if (powerStatus == PowerBroadcastStatus.Suspend)
      {
        Service.handlePowerEvent(true);
      }
      // Returning true lets the suspend go on.
      return true;
    }

    // Let the clients hear of the stop before the host closes their channels
    private void stopService()
    {
      Service?.notifyServiceStop();
      try
      {
        Host?.Close(TimeSpan.FromSeconds(2));
      }
      catch
      {
        Host?.Abort();
      }
    }
    #endregion
  }
}
