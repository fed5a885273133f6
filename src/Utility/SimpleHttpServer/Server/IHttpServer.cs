/*
 * Declares a server that starts with a handler and a port and stops with or without an async flag.
 * It exposes running state, the open session count, the port and a friendly name.
 */
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.Logging;

namespace DALRORO.Utility.SimpleHttpServer.Server
{
	interface IHttpServer
	{
		void Start(IHttpServerHandler handler, int listenPort);
		void Stop(bool async);
		void Stop();
		bool IsRunning { get; set; }
		int OpenSessionCount { get; }
		int ListenPort { get; set; }
		string FriendlyName { get; set; }
	}

}
