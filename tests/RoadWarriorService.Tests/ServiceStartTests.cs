using RoadWarriorServiceWCF;
using Xunit;

namespace RoadWarriorService.Tests
{
  [Collection("Service")]
  public class ServiceStartTests
  {
    private class NoCallbacks : IRoadWarriorServiceNotification
    {
      public void NewConnection(int index) { }
      public void NewByteCounts(ulong bytes_in, ulong bytes_out, int interval) { }
      public void NewStatus(TokenIDs ids, MessageTypes message_type) { }
      public void NewConnectionLog(TokenIDs ids, int connection_index, ConnectionLog msg) { }
    }

    [Fact]
    public void StartedServiceAnswersOverNetTcp()
    {
      IRoadWarriorService service = ServiceFixture.Connect(new NoCallbacks());

      Assert.False(service.GetConnectingOrConnected());
      Assert.Equal(-1, service.GetConnectionIndex());
    }
  }
}
