using System;
using System.Collections.Generic;
using System.Linq;
using BuddyUI;
using BuddyUI.RoadWarriorService;
using Xunit;

namespace IPGraniteBuddy.Tests
{
    public class ServiceCallbackHandlerTests
    {
        [Fact]
        public void StatusSequenceDrivesTheConnectState()
        {
            ApplicationContext context = ApplicationContext.Instance;
            ServiceCallbackHandler handler = new ServiceCallbackHandler();
            List<ApplicationContext.ConnectStates> states = new List<ApplicationContext.ConnectStates>();
            List<string> statuses = new List<string>();
            Tuple<ulong, ulong, int> counts = null;
            EventHandler<ApplicationContext.ApplicationContextEventArgs> onState = (s, e) => states.Add((ApplicationContext.ConnectStates)e.new_value);
            EventHandler<ApplicationContext.ApplicationContextEventArgs> onStatus = (s, e) => statuses.Add(((ApplicationContext.ConnectStatuses)e.new_value).Status);
            EventHandler<ApplicationContext.ApplicationContextEventArgs> onCounts = (s, e) => counts = (Tuple<ulong, ulong, int>)e.new_value;
            context.ConnectStateEvent += onState;
            context.ConnectStatusEvent += onStatus;
            context.ByteCountsUpdateEvent += onCounts;
            try
            {
                handler.NewStatus(null, MessageTypes.S_CONNECTING);
                handler.NewConnection(1);
                handler.NewStatus(null, MessageTypes.S_AUTH);
                handler.NewStatus(null, MessageTypes.S_CONNECTED);
                handler.NewByteCounts(100, 200, 2);

                Assert.Equal(ApplicationContext.ConnectStates.Connected, context.ConnectState);
                Assert.Equal(1, context.ConnectionIndex);
                Assert.Equal(Tuple.Create(100UL, 200UL, 2), counts);

                // A progress status that comes late is not shown over "Connected"; a reconnect is
                handler.NewStatus(null, MessageTypes.S_ASSIGN_IP);
                Assert.Equal(BuddyUI.Properties.Resources.srvConnStatusCONNECTED, context.ConnectStatus.Status);
                handler.NewStatus(null, MessageTypes.S_RECONNECTING);

                handler.NewStatus(null, MessageTypes.S_DISCONNECTED);

                Assert.Equal(new[] { ApplicationContext.ConnectStates.BusyConnecting, ApplicationContext.ConnectStates.Connected, ApplicationContext.ConnectStates.Disconnected }, states.ToArray());
                Assert.Equal(new[] { BuddyUI.Properties.Resources.srvConnStatusCONNECTING, BuddyUI.Properties.Resources.srvConnStatusAUTH,
                                     BuddyUI.Properties.Resources.srvConnStatusCONNECTED, BuddyUI.Properties.Resources.srvConnStatusRECONNECTING,
                                     BuddyUI.Properties.Resources.srvConnStatusDISCONNECTED }, statuses);
                Assert.Equal(-1, context.ConnectionIndex);
            }
            finally
            {
                context.ConnectStateEvent -= onState;
                context.ConnectStatusEvent -= onStatus;
                context.ByteCountsUpdateEvent -= onCounts;
            }
        }
    }
}
