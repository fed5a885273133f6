namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
    // arg passed to ObserveUrl and ObserveUrlFeedback
    /// <summary>
    /// State for one observe loop: the url and the address generation it belongs to.
    /// </summary>
    internal class ObserveUrlArg
    {
        public readonly string Url;
        public readonly int Freshness;

        /// <summary>
        /// Both values are fixed at construction, so one instance describes one loop start.
        /// </summary>
        public ObserveUrlArg(string url, int freshness)
        {
            Url = url;
            Freshness = freshness;
        }
    }
}
