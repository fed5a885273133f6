using System;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
    abstract internal class ObserveUrlEventArgs : EventArgs
    {
        public ObserveUrlEventArgs(string url)
        {
            Url = url;
        }


        public string Url { get; private set; }
    }

    internal class ObserveUrlErrorEventArgs : ObserveUrlEventArgs
    {
        public ObserveUrlErrorEventArgs(string url, string error)
            : base(url)
        {
            Message = error;
        }
        
        public string Message {get;private set;}
    }
}
