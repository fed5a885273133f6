/*
 * Lazily creates one shared Logger named "DefaultLogger"; the nested static constructor runs on
 * the first read of Instance.
 */
namespace DALRORO.Utility.Logging
{
    internal class DefaultLogger
    {
		private class Nested
		{
		    internal static readonly Logger Instance;
		    static Nested()
		    {
				Instance = LogManager.Instance.CreateLogger("DefaultLogger");
		    }
		}

        private DefaultLogger() {}

        public static Logger Instance
        {
			get
			{
				return Nested.Instance;
			}
        }
    }
}
