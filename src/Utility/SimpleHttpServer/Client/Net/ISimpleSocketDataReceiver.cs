/*
 * Callback that takes a byte range of a buffer and returns a bool.
 */
namespace DALRORO.Utility.SimpleHttpServer.Client.Net
{
	interface ISimpleSocketDataReceiver
	{
		bool OnDataReceived(byte[] buffer, int offset, int length);
	}
}
