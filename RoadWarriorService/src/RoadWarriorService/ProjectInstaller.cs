using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RoadWarriorServiceWCF
{
  /// <summary>
  /// Registers the service (installutil RoadWarriorService.exe): it runs as LocalSystem and starts with Windows.
  /// </summary>
  [RunInstaller(true)]
  public class ProjectInstaller : Installer
  {
    public ProjectInstaller()
    {
      Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
      // Name is used both as the service key and as the name shown in the Services list.
      Installers.Add(new ServiceInstaller
      {
        ServiceName = RoadWarriorWindowsService.Name,
        DisplayName = RoadWarriorWindowsService.Name,
        StartType = ServiceStartMode.Automatic
      });
    }
  }
}
