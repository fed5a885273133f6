namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
    // arg passed to ObserveUrl and ObserveUrlFeedback
    internal class ObserveUrlArg
    {
        public readonly string Url;
        public readonly int Freshness;

        public ObserveUrlArg(string url, int freshness)
        {
            Url = url;
            Freshness = freshness;
        }
    }
}
