/*
 * Tests ServiceCallbackHandler by calling its callback methods directly, with no service, and
 * watching what reaches the ApplicationContext singleton. The first test subscribes to the
 * context's state, status and byte-count events, feeds one status sequence, and checks both the
 * final properties and the full recorded history. It unsubscribes in finally because the singleton
 * outlives the test, and later tests would otherwise keep filling these lists. The second test
 * gives the handler log lines for two tokens and polls the file system, because the lines reach
 * each token's own log file asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BuddyData;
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
            // The singleton is shared with other tests, so the checks below look only at values
            // this sequence sets and at events recorded after subscribing.
            ApplicationContext context = ApplicationContext.Instance;
            ServiceCallbackHandler handler = new ServiceCallbackHandler();
            List<ApplicationContext.ConnectStates> states = new List<ApplicationContext.ConnectStates>();
            List<string> statuses = new List<string>();
            Tuple<ulong, ulong, int> counts = null;
            // Each lambda casts the event's untyped new_value to the type that event carries; a
            // wrong cast throws from within the event invocation rather than failing an assertion.
            EventHandler<ApplicationContext.ApplicationContextEventArgs> onState = (s, e) => states.Add((ApplicationContext.ConnectStates)e.new_value);
            EventHandler<ApplicationContext.ApplicationContextEventArgs> onStatus = (s, e) => statuses.Add(((ApplicationContext.ConnectStatuses)e.new_value).Status);
            // Only the latest byte counts are kept, so the assertion below sees the value of the
            // last ByteCountsUpdateEvent.
            EventHandler<ApplicationContext.ApplicationContextEventArgs> onCounts = (s, e) => counts = (Tuple<ulong, ulong, int>)e.new_value;
            context.ConnectStateEvent += onState;
            context.ConnectStatusEvent += onStatus;
            context.ByteCountsUpdateEvent += onCounts;
            try
            {
                // The sender is null in every call, so these checks also show that the status path
                // works without one.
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
                // The statuses list checked below has no assign-IP entry, so the late status
                // raised no status event either.
                Assert.Equal(BuddyUI.Properties.Resources.srvConnStatusCONNECTED, context.ConnectStatus.Status);
                // S_RECONNECTING appears in the status list below but adds nothing to the state
                // list, so a reconnect changes only the status text and the state stays Connected
                // until S_DISCONNECTED.
                handler.NewStatus(null, MessageTypes.S_RECONNECTING);

                handler.NewStatus(null, MessageTypes.S_DISCONNECTED);

                // Five statuses give three states: S_CONNECTING gives BusyConnecting, S_CONNECTED
                // gives Connected and S_DISCONNECTED gives Disconnected, while S_AUTH and
                // S_RECONNECTING change no state.
                Assert.Equal(new[] { ApplicationContext.ConnectStates.BusyConnecting, ApplicationContext.ConnectStates.Connected, ApplicationContext.ConnectStates.Disconnected }, states.ToArray());
                Assert.Equal(new[] { BuddyUI.Properties.Resources.srvConnStatusCONNECTING, BuddyUI.Properties.Resources.srvConnStatusAUTH,
                                     BuddyUI.Properties.Resources.srvConnStatusCONNECTED, BuddyUI.Properties.Resources.srvConnStatusRECONNECTING,
                                     BuddyUI.Properties.Resources.srvConnStatusDISCONNECTED }, statuses);
                // Disconnecting resets the connection index set by NewConnection(1) back to -1.
                Assert.Equal(-1, context.ConnectionIndex);
            }
            finally
            {
                context.ConnectStateEvent -= onState;
                context.ConnectStatusEvent -= onStatus;
                context.ByteCountsUpdateEvent -= onCounts;
            }
        }

        [Fact]
        public void ConnectionLogsOfTwoTokensGoEachToItsOwnFile()
        {
            ServiceCallbackHandler handler = new ServiceCallbackHandler();
            // The two tokens differ in gateway address, so each file's single line can be matched
            // to its token by the address in its text.
            ConnectionToken first = ServiceCommsTests.unlockedToken(new Connection() { GatewayAddress = "10.0.0.1" });
            ConnectionToken second = ServiceCommsTests.unlockedToken(new Connection() { GatewayAddress = "10.0.0.2" });

            // The first line is recent, so that its writer waits; the second, older, comes meanwhile
            handler.NewConnectionLog(ids(first), 0, new ConnectionLog() { LogMsgSequence = 1, LogTime = DateTime.Now, LogMsg = "first" });
            // The pause makes the second call arrive while the first writer is still waiting,
            // which is the overlap this test exercises.
            Thread.Sleep(200);
            handler.NewConnectionLog(ids(second), 0, new ConnectionLog() { LogMsgSequence = 2, LogTime = DateTime.Now.AddMinutes(-1), LogMsg = "second" });

            // Polls every 100 ms for up to 10 seconds until both files exist, and fails with
            // "timed out" once the deadline has passed.
            for (DateTime deadline = DateTime.Now.AddSeconds(10); !File.Exists(first.getLogPath()) || !File.Exists(second.getLogPath()); Thread.Sleep(100))
                Assert.True(DateTime.Now < deadline, "timed out");
            // The extra half second gives the writers time to finish after the files appear;
            // Assert.Single then requires exactly one line per file, which fails if one token's
            // line also lands in the other token's file.
            Thread.Sleep(500);
            Assert.EndsWith("10.0.0.1:1194 >  first", Assert.Single(File.ReadAllLines(first.getLogPath())));
            Assert.EndsWith("10.0.0.2:1194 >  second", Assert.Single(File.ReadAllLines(second.getLogPath())));
        }

        private static TokenIDs ids(ConnectionToken token)
        {
            // The IDs come from the token's own system, certificate and profile, so the log lines
            // are addressed to the same token whose getLogPath the test reads.
            return new TokenIDs() { SystemID = token.System.ID, CertificateID = token.Certificate.CertID, ProfileID = token.Profile.ProfileID };
        }
    }
}
