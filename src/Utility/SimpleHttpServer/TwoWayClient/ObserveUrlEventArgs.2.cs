using System;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
    /// <summary>
    /// Base of observe results; Url says which observed url reported.
    /// </summary>
    class ObserveUrlEventArgs : EventArgs
    {
        public ObserveUrlEventArgs(string url)
        {
            this.Url = url;
        }

        public string Url { get; private set; }        
    }
}
