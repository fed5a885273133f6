/*
 * Disposable socket contract: send a string or a byte array, with a data receiver and a timeout.
 */
using System;

namespace DALRORO.Utility.SimpleHttpServer.Client.Net
{
	interface ISimpleSocket : IDisposable
	{		
		void SendReceive(string content, ISimpleSocketDataReceiver receiver, int timeout);
		void SendReceive(byte[] data, ISimpleSocketDataReceiver receiver, int timeout);
	}
}
