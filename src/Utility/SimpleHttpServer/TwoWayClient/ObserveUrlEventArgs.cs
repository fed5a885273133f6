/*
 * Abstract base for event arguments that carry the url an event concerns, fixed at construction.
 */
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
}
