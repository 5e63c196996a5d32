/*
 * Writes two kinds of local text log and passes event-log entries on to the service. ConnectionLog
 * puts each connection message in a shared queue, along with its target file and a gateway:port
 * source. The first caller starts a single background writer. The writer sorts the queue by
 * message sequence, appends each entry once it is more than 1.2 seconds old, and ends when the
 * queue is empty. Application messages go straight to the application log with a level tag,
 * CleanupAppLog trims that file, and the EventLog methods hand their text to ServiceComms.
 */
using System;
using BuddyData;
using BuddyUI;
using System.IO;
using BuddyUI.RoadWarriorService;
using System.Collections.Generic;
using BuddyData.PKI;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace BuddyOperation
{
    static class Logging
    {
        private const string sSource = "IP-Granite Buddy";
        private const string sLog = "Application";

        /// <summary>
        /// Pending connection entries, shared between callers and the writer; every read or change
        /// of this list happens under a lock on the list itself.
        /// </summary>
        private static readonly List<Tuple<string, string, ConnectionLog>> ConnectionLogList = new List<Tuple<string, string, ConnectionLog>>();   // log path, source, entry
        /// <summary>
        /// True while a writer task is running or about to start. ConnectionLog sets it, and it is
        /// cleared when the writer finds the queue empty or fails. Both happen under the list lock,
        /// so an entry added after the writer's last check starts a new writer.
        /// </summary>
        private static bool waiting = false;

        /// <summary>
        /// Looks up the token for the given IDs and the connection at connection_index in the
        /// profile's ordered list, then queues the message. A lookup failure, an unusable token or
        /// an out-of-range index drops the message silently. Being async void, it does not make the
        /// caller wait for the write.
        /// </summary>
        public static async void ConnectionLog(TokenIDs ids, int connection_index, ConnectionLog log)
        {
            ConnectionToken token = null;
            try
            {
                token = IPGSystemCollection.Instance.getConnectionToken(ids.SystemID, ids.CertificateID, ids.ProfileID);
            }
            catch
            {
                return;
            }
            if (token == null || !token.isUsable())
                return;

            var connections = token.Profile.getOrderedConnections();
            if (connection_index < 0 || connection_index >= connections.Count)
                return;
            
            var path = string.Copy(token.getLogPath());
            var source = string.Copy(connections[connection_index].GatewayAddress + ":" + connections[connection_index].PortString);
            // Queuing the entry and checking the flag in one lock means either the running writer
            // will see this entry or this caller starts a new writer.
            lock (ConnectionLogList)
            {
                ConnectionLogList.Add(new Tuple<string, string, ConnectionLog>(path, source, log));
                if (waiting)
                    return;
                waiting = true;
            }

            // The writer runs on the thread pool, so the caller's thread never blocks on file I/O
            // or on the sleeps below.
            await Task.Run(() => WriteConnectionLog());
        }

        private static void WriteConnectionLog()
        {
            try
            { 
                while (ConnectionLogsWaiting())
                {
                    string line = null;
                    string path = null;
                    lock (ConnectionLogList)
                    {
                        // Sorting on every pass moves an entry that arrived late but has a lower
                        // LogMsgSequence ahead of entries queued before it.
                        ConnectionLogList.Sort((x, y) => x.Item3.LogMsgSequence.CompareTo(y.Item3.LogMsgSequence));
                        // The head entry is written only when its LogTime is more than 1.2 seconds
                        // from now, which gives out-of-order entries that long to arrive. For
                        // example, an entry stamped 10:00:00.0 and checked at 10:00:00.5 waits
                        // while the loop sleeps 1200 ms; at 10:00:01.7 the 1.7 second gap lets it
                        // through.
                        if (Math.Abs((DateTime.Now - ConnectionLogList[0].Item3.LogTime).TotalSeconds) > 1.2)
                        {
                            path = ConnectionLogList[0].Item1;
                            line = ConnectionLogList[0].Item3.LogTime.ToString("yyyy/MM/dd HH:mm:ss (zzz)") + "  " + ConnectionLogList[0].Item2 + " >  " + ConnectionLogList[0].Item3.LogMsg;
                            ConnectionLogList.RemoveAt(0);
                        }
                    }
                    if (line != null)
                    {
                        StreamWriter sw = null;
                        try
                        {
                            // The file is opened in append mode for each line and closed in
                            // finally. A failed write is ignored, and because the entry was
                            // already removed from the queue, it is lost.
                            sw = new StreamWriter(path, true);
                            sw.WriteLine(line);
                        }
                        catch 
                        { }
                        finally
                        {
                            sw?.Close();
                        }
                    }
                    else
                    {
                        Thread.Sleep(1200);
                    }
                }
            }
            catch
            {
                // An unexpected error ends the writer; clearing the flag lets the next
                // ConnectionLog call start a fresh writer for the entries still queued.
                lock (ConnectionLogList)
                {
                    waiting = false;
                }
            }
        }

        /// <summary>
        /// Whether entries wait to be written; when none do, the writer ends under the lock, so that the next entry starts another.
        /// </summary>
        private static bool ConnectionLogsWaiting()
        {
            lock (ConnectionLogList)
            {
                waiting = ConnectionLogList.Count > 0;
                return waiting;
            }
        }

        /// <summary>
        /// Deletes the token's connection log file if it exists; any error is ignored.
        /// </summary>
        public static void ClearConnectionLog(ConnectionToken token)
        {
            var path = string.Copy(token.getLogPath());
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        private static void AppLog(string log_description, string log_level)
        {
            var timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss (zzz)");
            // All three level tags are nine characters wide, so descriptions line up after the
            // timestamp.
            var line = timestamp + log_level + log_description;
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(UtilityFunctions.GetAppLogPath(), true);
                sw.WriteLine(line);
            }
            catch 
            { }
            finally
            {
                sw?.Close();
            }
        }

        public static void AppLogError(string log_description)
        {
            AppLog(log_description, "   ERR:  ");
        }

        public static void AppLogWarning(string log_description)
        {
            AppLog(log_description, "  WARN:  ");
        }

        public static void AppLogInformation(string log_description)
        {
            AppLog(log_description, "  INFO:  ");
        }

        /// <summary>
        /// Keeps only the last 1000 lines of the application log by copying them into a .new file
        /// and swapping it in. A file with fewer than 1000 lines makes the method return before the
        /// swap, leaving the original as it is.
        /// </summary>
        public static void CleanupAppLog()
        {
            var path = UtilityFunctions.GetAppLogPath();
            var temppath = path + ".new";
            var N = 1000;
            try
            {
                using (var sr = new StreamReader(path))
                {
                    var lines = File.ReadAllLines(path).Length;
                    if (N > lines)
                        return;
                    var start = lines - N;
                    var p = 0;
                    string line = null;
                    using (var sw = new StreamWriter(temppath, false))
                    {
                        while (p < start && (line = sr.ReadLine()) != null)
                        {
                            ++p;
                        }
                        while ((line = sr.ReadLine()) != null)
                        {
                            sw.WriteLine(line);
                        }
                    }
                }
            }
            catch 
            { }
            // The swap runs only when a .new file exists. The original is deleted first because
            // File.Move does not overwrite an existing target.
            try
            {
                if (File.Exists(temppath))
                {
                    File.Delete(path);
                    File.Move(temppath, path);
                }
            }
            catch 
            { }
        }

        /// <summary>
        /// The three EventLog methods only choose the entry type and pass the text to
        /// ServiceComms.NewEventLog, which sends it through the service client.
        /// </summary>
        public static void EventLogError(string class_id, string function_id, string event_description)
        {
            ServiceComms.NewEventLog(EventLogEntryType.Error, class_id, function_id, event_description);
        }
        public static void EventLogWarning(string class_id, string function_id, string event_description)
        {
            ServiceComms.NewEventLog(EventLogEntryType.Warning, class_id, function_id, event_description);
        }
        public static void EventLogInformation(string class_id, string function_id, string event_description)
        {
            ServiceComms.NewEventLog(EventLogEntryType.Information, class_id, function_id, event_description);
        }
    }
}
