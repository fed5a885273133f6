namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
    /// <summary>
    /// State for one observe loop: the url and the address generation it belongs to.
    /// </summary>
    class ObserveUrlArg
    {
        public ObserveUrlArg(string url, int freshness)
        {
            this.Url = url;
            this.Freshness = freshness;
        }

        public string Url { get; private set; }
        public int Freshness { get; private set; }
    }
}
