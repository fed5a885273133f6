/*
 * Event data for a failed url observation: the url plus an error message.
 */
namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
    class ObserveUrlErrorEventArgs : ObserveUrlEventArgs
    {
        public ObserveUrlErrorEventArgs(string url, string message) : base(url)
        {
            Message = message;
        }

        public string Message { get; private set; }
     
    }
}
