/*
 * HTTP client that also watches urls at a settable address. It has a connect retry interval and
 * raises an event for each observation.
 */
using System;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.SimpleHttpServer.Client;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
	interface ITwoWayClient : IHttpClient
	{
		HttpAddress Address { get; set; }
		int ConnectRetryInterval { get; set; }

		void AddUrlObserver(string url);
		void RemoveUrlObserver(string url);

		event EventHandler<ObserveUrlEventArgs> ObserveUrlEvent;
	}
}
