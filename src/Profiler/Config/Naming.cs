namespace DALRORO.Profiler.Config
{
    /// <summary>
    /// Provides applied file extensions 
    /// </summary>
    public class Naming
    {
        /// <summary>
        /// Extension information for the product configurations
        /// </summary>
        public static ExtensionInfo ConfigInfo = new ExtensionInfo("eqconfig", "DALRORO Profiler Configuration");

        /// <summary>
        /// Extension information for the profiling reports
        /// </summary>
        public static ExtensionInfo ReportInfo = new ExtensionInfo("eqlog", "DALRORO Profiler Report");

        /// <summary>
        /// File name extension for report used in old versions of the profiling frameworks
        /// </summary>
        public static string OldReportExtension = ".log.xml";

        /// <summary>
        /// File name of the configuration for the profiled application
        /// </summary>
        public static string AppConfigName = "app" + ConfigInfo.DotExtension;

        public class ExtensionInfo
        {
            public ExtensionInfo(string extension, string description) {
                Extension = extension;
                // Derived forms for "eqlog": ".eqlog", "*.eqlog", and the filter "DALRORO
                // Profiler Report|*.eqlog|All Files|*.*" for file dialogs.
                DotExtension = "." + extension;
                PatternExtension = "*." + extension;
                Description = description;
                DisplayFilter = string.Format("{0}|{1}|All Files|*.*", description, PatternExtension);
                 }

            public string Extension { get; private set; }

            public string DotExtension { get; private set; }

            public string PatternExtension { get; private set; }

            public string Description { get; private set; }

            public string DisplayFilter { get; private set; }

        }
    }
}
