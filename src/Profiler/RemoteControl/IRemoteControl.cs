/*
 * Declares a remote-control channel that can be started and stopped, reports whether it is running
 * and connected, posts snapshot reports with completion callbacks, and posts log messages.
 */
using DALRORO.Utility.SimpleHttpServer.TwoWayClient;
using DALRORO.Utility.Logging;
using DALRORO.Utility.SimpleHttpServer.TwoWayServer;
using DALRORO.Utility.SimpleHttpServer.Server;
using DALRORO.Utility.SimpleHttpServer.Common;

namespace DALRORO.Profiler.RemoteControl
{
    interface IRemoteControl
    {
        void Start();
        void Stop();
        bool IsRunning { get; }
        bool IsConnected { get; }

		void PostSnapshot(string report, string filename, SnapshotCompletedHandler snapshotCompleted, PostSnapshotCompletedHandler postCompleted);


        void PostMessage(LogLevel level, string message);
    }

    public delegate void SnapshotCompletedHandler(string filename);
    /// <summary>
    /// Takes the post result, the filename and a SnapshotCompletedHandler that the result can be
    /// passed on to.
    /// </summary>
    public delegate void PostSnapshotCompletedHandler(bool ok, string filename, SnapshotCompletedHandler snapshotCompleted);
}
