/*
 * Callback that receives a pushed content item and a bool result.
 */
namespace DALRORO.Utility.SimpleHttpServer.Helpers
{
	delegate void PushCompletedHandler(PushedContent content, bool ok);

}
