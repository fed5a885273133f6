/*
 * Client side of the link between the profiled application and the profiler: log messages and
 * snapshot reports are queued and posted over HTTP by a background loop, while URL observation
 * delivers remote commands. Start creates a client for localhost at ServerPort, observes
 * "/observe-profiler" and queues the send loop on the thread pool; Stop clears the running flag
 * and drops the client, which ends the loop. Each queued item is retried every second until a post
 * returns OK, and then its OnCompleted runs, which for snapshots calls the post-completion
 * handler.
 */
using System;
using System.Text;
using DALRORO.Utility;
using DALRORO.Utility.Logging;
using DALRORO.Utility.SimpleHttpServer.Client;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.SimpleHttpServer.TwoWayClient;
using System.Threading;
using System.Net;
using DALRORO.Profiler.Common;

namespace DALRORO.Profiler.RemoteControl
{
    /// <summary>
    /// Utility shared by outbound messages between RuntimeModule and ClientProfiler.
    /// </summary>
    internal static class MessageFormatter
    {
        /// <summary>
        /// Formats a message for transfer to the profiler. XML looks similar to:
        /// "<message type='info'>This is my message.</message>"
        /// </summary>
        /// <param name="level">Log level</param>
        /// <param name="message">Message content</param>
        /// <returns>The UTF-8 encoded XML</returns>
        public static Byte[] FormatMessage(LogLevel level, string message)
        {
            // Write xml
            var levelText = string.Empty;
            // Any other level, such as Off, leaves the type attribute empty.
            switch (level)
            {
                case LogLevel.Trace: levelText = "trace"; break;
                case LogLevel.Info: levelText = "info"; break;
                case LogLevel.Warning: levelText = "warning"; break;
                case LogLevel.Error: levelText = "error"; break;
            }
            // The message text is escaped by ContentHelper before it is placed inside the element.
            var content = ContentHelper.EscapeXml(message);
            var xml = String.Format(@"<message type='{0}'>{1}</message>", levelText, content);
            return Encoding.UTF8.GetBytes(xml);
        }
    }

    /// <summary>
    /// A queued payload; the send loop calls OnCompleted once the post of Content has succeeded,
    /// and the base version does nothing.
    /// </summary>
    internal class PushedContent
    {
        public PushedContent(byte[] content)
        {
            this.Content = content;
        }

        public byte[] Content
        { get; private set; }

        public virtual void OnCompleted()
        {
        }
    }

    internal class PushedSnapshot : PushedContent
    {
        readonly string m_Filename;
        readonly SnapshotCompletedHandler m_SnapshotCompleted;
        readonly PostSnapshotCompletedHandler m_PostCompleted;

        public PushedSnapshot(Byte[] content, string filename, SnapshotCompletedHandler snapshotCompleted, PostSnapshotCompletedHandler postCompleted) : base(content)
        {
            m_Filename = filename;
            m_SnapshotCompleted = snapshotCompleted;
            m_PostCompleted = postCompleted;
        }

        /// <summary>
        /// Runs on the send-loop thread and passes true, the file name and the snapshot handler on
        /// to the post-completion handler.
        /// </summary>
        public override void OnCompleted()
        {
            m_PostCompleted(true, m_Filename, m_SnapshotCompleted);
        }
    }

    internal class RemoteControlClientImpl : IRemoteControl
    {
        bool m_running = false;

        #region OutgoingMessageQueue

        /// <summary>
        /// The dequeue waits up to 2000 ms, so the loop checks m_running at least that often.
        /// </summary>
        int m_OutgoingMessageQueueDequeueTimeout = 2000;
        int m_OutgoingMessageQueueRetryInterval = 1000;

        BlockingQueue<PushedContent> m_OutgoingMessageQueue = new BlockingQueue<PushedContent>();

        private void PostOutgoingMessage(PushedContent pc)
        {
            m_OutgoingMessageQueue.Enqueue(pc);
        }

        /// <summary>
        /// The outer loop takes one item at a time. The inner loop retries that item until a post
        /// returns OK, or until Stop has cleared the client, in which case it moves on without
        /// calling OnCompleted.
        /// </summary>
        private void ProcessMessageQueueThreadEntry(object state)
        {
            while (m_running)
            {
                var pc = m_OutgoingMessageQueue.Dequeue(m_OutgoingMessageQueueDequeueTimeout);
                if (null == pc)
                {
                    if (m_running)
                    {
                        Thread.Sleep(m_OutgoingMessageQueueRetryInterval);
                    }

                    continue;
                }

                while (true)
                {
                    // Copied to a local, so a concurrent Stop that nulls the field does not affect
                    // this attempt.
                    var client = m_client;
                    if (null == client)
                    {
                        break;
                    }
                    var address = client.Address;

                    // With no address the item is kept and tried again after the retry interval.
                    if (null == address)
                    {
                        Thread.Sleep(m_OutgoingMessageQueueRetryInterval);
                        continue;
                    }

                    try
                    {
                        // A status other than OK and any exception both lead to another try after
                        // the retry interval.
                        var statusCode = client.Post(address, "/request-to-profiler", pc.Content);
                        if (statusCode == HttpStatusCode.OK)
                        { 
                            // Success
                            pc.OnCompleted();
                            break;
                        }
                    }
                    catch
                    {}

                    Thread.Sleep(m_OutgoingMessageQueueRetryInterval);
                }
            }
            RuntimeLogger.Log.Info("ProcessMessageQueueThreadEntry done");
        }

        #endregion

        ITwoWayClient m_client;

        public RemoteControlClientImpl()
        {
        }

        public int ServerPort
        { get; set; }

        /// <summary>
        /// Each start creates a new client, observes the command URL and starts a new send loop.
        /// </summary>
        void IRemoteControl.Start()
        {
            // Stop drops the client, so each start begins with a new one.
            m_client = new TwoWayClient();
            m_client.Address = new HttpAddress("localhost", ServerPort);

            m_client.ObserveUrlEvent += OnObserveUrlEvent;

            m_client.AddUrlObserver("/observe-profiler");

            m_running = true;
            ThreadPool.QueueUserWorkItem(ProcessMessageQueueThreadEntry);
        }

        /// <summary>
        /// Clearing the address and the client ends the send loop's inner retries; the outer loop
        /// exits once its dequeue times out.
        /// </summary>
        void IRemoteControl.Stop()
        {
            m_running = false;
            if (null == m_client)
            {
                return;
            }
            m_client.Address = null;
            m_client = null; // Become null => disconnect
        }

        bool IRemoteControl.IsRunning
        {
            get { return m_running; }
        }

        /// <summary>
        /// True only while the service is running and a client exists; no request is made to check
        /// the server.
        /// </summary>
        bool IRemoteControl.IsConnected
        {
            get { return null != m_client && m_running; }
        }

        /// <summary>
        /// The report is sent as UTF-8, and the completion handlers run later on the send-loop
        /// thread.
        /// </summary>
        void IRemoteControl.PostSnapshot(string report, string filename, SnapshotCompletedHandler snapshotCompleted, PostSnapshotCompletedHandler postCompleted)
        {
            var bytes = Encoding.UTF8.GetBytes(report);
            PushedContent pc = new PushedSnapshot(bytes, filename, snapshotCompleted, postCompleted);
            PostOutgoingMessage(pc);
        }

        void IRemoteControl.PostMessage(LogLevel level, string message)
        {
            var content = MessageFormatter.FormatMessage(level, message);
            PushedContent pc = new PushedContent(content);
            PostOutgoingMessage(pc);
        }

        #region ObserveUrlEvent

        /// <summary>
        /// OK events carry a command as UTF-8 text, error events are logged as warnings, and any
        /// other event type throws.
        /// </summary>
        void OnObserveUrlEvent(object sender, ObserveUrlEventArgs ebase)
        {
            if (null == ebase)
            {
                return;
            }

            if (ebase is ObserveUrlOKEventArgs)
            {
                var e = ebase as ObserveUrlOKEventArgs;

                var command = Encoding.UTF8.GetString(e.Content, 0, e.Content.Length);
                switch (command)
                {
                    case "<takesnapshot/>":
                        // A remote snapshot uses the same file name generator but passes no
                        // callback, so nothing waits for it to finish.
                        var filename = Private.GenerateUniqueReportFilename();
                        RuntimeLogger.Log.Info("TakeProfileSnapshot");
                        Runtime.TakeProfileSnapshot(filename, true, "DALRORO Profiler remote", null);
                        return;

                    case "<clearcounters/>":
                        RuntimeLogger.Log.Info("ClearProfileSnapshot");
                        Runtime.ClearProfileSnapshot();
                        return;
                }

                // Unknown command text is logged and ignored.
                RuntimeLogger.Log.Warning("Unknown remote command: '{0}'", command);
                return;
            }

            if (ebase is ObserveUrlErrorEventArgs)
            {
                var e = ebase as ObserveUrlErrorEventArgs;

                RuntimeLogger.Log.Warning("Unhandled remote command: {0}", e.Message);
                return;
            }
            else
            {
                throw new RuntimeException("Unknown url-observation {0}", ebase.GetType().ToString());
            }
        }

        #endregion
    }

    public static class RemoteControlPolicy
    {
        internal static IRemoteControl CreateRemoteControl()
        {
            // The port comes from the runtime configuration each time a control is created.
            return new RemoteControlClientImpl { ServerPort = RuntimeConfig.Instance.ServerControlPort };
        }
    }

    class SnapshotContext
    {
        public string Filename { get; set; }
        public SnapshotCompletedHandler SnapshotCompleted { get; set; }
        public PostSnapshotCompletedHandler PostSnapshotCompleted { get; set; }
    }
}
