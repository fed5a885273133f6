using DALRORO.AssemblyInjector.Engine.Common;
using DALRORO.SigningUtilities;

namespace DALRORO.Profiler.Config
{
    /// <summary>
    /// AppConfig contain a mirror of the configuration that profiling server send when applications starts.
    /// It can be used in the application to check if the profiling is enabled and if the application folder has been configured to be profiled.
    /// All propertys can be null or "".
    /// </summary>
    public class AppConfig : IAppConfig
    {
        /// <summary>
        /// Stays 0 when the stored data carries no Version, which marks it as pre-version-1 data.
        /// </summary>
        private int SerializedVersion;

        /// <summary>
        /// Initializes a new instance of the AppConfig class.
        /// </summary>
        public AppConfig()
        {
        }

        /// <summary>
        /// Gets or sets the version number of the AppConfig class.
        /// </summary>
        public int Version
        {
            // The getter always reports the current class version; the setter records the version
            // that was read, so Sanitize can tell older data apart.
            get { return 1; }
            set { SerializedVersion = value; }
        }

        /// <summary>
        /// Gets or sets the path to where the profiled application should be stored.
        /// May contain references to $(AppDir) used to define output relative to the input.
        /// </summary>
        public string OutputFolder { get; set; }

        /// <summary>
        /// Gets or sets the path on the device where the usage report should be stored.
        /// </summary>
        public string ReportFolderNetFull { get; set; }

        /// <summary>
        /// Gets or sets the path on the device where the usage report should be stored.
        /// </summary>
        public string ReportFolderNetCF { get; set; }

        /// <summary>
        /// Gets or sets how the application deals with auto-snapshot.
        /// </summary>
        public AutoSnapshotFlag AutoSnapshot { get; set; }

        /// <summary>
        /// Gets or sets how the application deals with methods that are considered small. 
        /// </summary>
        public MethodAction TinyMethodAction { get; set; }

        /// <summary>
        /// Gets or sets the port that the profiled application connects to.
        /// </summary>
        public int ServerControlPort { get; set; }

        /// <summary>
        /// Gets or sets the logging level used by the runtime module 
        /// </summary>
        public RuntimeLogLevel RuntimeModuleLogLevel { get; set; }

        /// <summary>
        /// Gets or sets patterns that indicate which files in the input directory to skip during injection and signing.
        /// </summary>
        public ExcludeFileList ExcludeFiles { get; set; }

        /// <summary>
        /// Gets or sets actions to be performed on the application after profile injection, but before output
        /// </summary>
        public SigningSettingList SignActions { get; set; }

        /// <summary>
        /// Gets or sets the type of the application folder AnyClr, Compact or FullClr
        /// </summary>
        public AssemblyType AppType { get; set; }

        /// <summary>
        /// Gets or sets whether the application folder is OK, in the sense that the expected main entry-point has been found.
        /// </summary>
        public bool InputFolderOK { get; set; }

        /// <summary>
        /// Copies the source to the destination object
        /// </summary>
        /// <param name="src">Source</param>
        /// <param name="dst">Destination object</param>
        public static void Copy(IAppConfig src, AppConfig dst)
        {
            dst.OutputFolder = src.OutputFolder;
            dst.ReportFolderNetFull = src.ReportFolderNetFull;
            dst.ReportFolderNetCF = src.ReportFolderNetCF;
            dst.AutoSnapshot = src.AutoSnapshot;
            dst.TinyMethodAction = src.TinyMethodAction;
            dst.ServerControlPort = src.ServerControlPort;
            dst.RuntimeModuleLogLevel = src.RuntimeModuleLogLevel;
            // The lists are cloned so that later edits to dst never change src; a null list in src
            // throws here.
            dst.ExcludeFiles = src.ExcludeFiles.Clone();
            dst.SignActions = src.SignActions.Clone();
            dst.AppType = src.AppType;
            dst.InputFolderOK = src.InputFolderOK;
        }

        /// <summary>
        /// Upgrades old data and fills empty values from RuntimeConfig defaults; must run after
        /// deserialization and before the config is used or compared.
        /// </summary>
        public static void Sanitize(AppConfig config)
        {
            // Do we have an old version which previously only had OutputFolder?
            if (config.SerializedVersion < config.Version)
            {
                // Version 1 (and previous) used OutputFolder "$(AppDir)-Profiled"
                // It has since been changed, so that if we find this exact pattern, we change it to $(AppDir) instead
                if (config.SerializedVersion == 0 && config.OutputFolder == "$(AppDir)-Profiled")
                    config.OutputFolder = "$(AppDir)";

                // Marks the config as upgraded so that calling Sanitize again does not repeat the
                // migration.
                config.SerializedVersion = config.Version;
            }

            // Config is not deserialized to all defaults is properties
            // But for now we supplement with all our defaults if a property is empty
            // This way we make sure the format is updated, e.g. when the client
            // suppies only OutputFolder or TinyMethodAction
            if (string.IsNullOrEmpty(config.OutputFolder))
                config.OutputFolder = RuntimeConfig.Instance.OutputFolder;

            if (string.IsNullOrEmpty(config.ReportFolderNetFull))
                config.ReportFolderNetFull = RuntimeConfig.Instance.ReportFolderNetFull;

            if (string.IsNullOrEmpty(config.ReportFolderNetCF))
                config.ReportFolderNetCF = RuntimeConfig.Instance.ReportFolderNetCF;

            // Port 0 counts as unset and is replaced with the default port.
            if (config.ServerControlPort == 0)
                config.ServerControlPort = RuntimeConfig.Instance.ServerControlPort;

            if (config.ExcludeFiles == null)
                config.ExcludeFiles = RuntimeConfig.Instance.ExcludeFiles;

            if (config.SignActions == null)
                config.SignActions = RuntimeConfig.Instance.SignActions;
        }

        public override bool Equals(object obj)
        {
            // Automatic checks
            if (obj == null)
                return false;
            // Objects that are not configurations fall back to reference equality.
            if (!(obj is IAppConfig))
                return base.Equals(obj);

            // Manual comparison
            IAppConfig c = obj as IAppConfig;

            // Compare same type members
            if (!(OutputFolder.Equals(c.OutputFolder)))
                return false;
            if (!(ReportFolderNetFull.Equals(c.ReportFolderNetFull)))
                return false;
            if (!(ReportFolderNetCF.Equals(c.ReportFolderNetCF)))
                return false;
            if (!(AutoSnapshot.Equals(c.AutoSnapshot)))
                return false;
            if (!(TinyMethodAction.Equals(c.TinyMethodAction)))
                return false;
            if (!(ServerControlPort.Equals(c.ServerControlPort)))
                return false;
            if (!(RuntimeModuleLogLevel.Equals((c.RuntimeModuleLogLevel))))
                return false;
            // Uses ExcludeFileList's content comparison, which ignores the order of the file
            // names.
            if (!(ExcludeFiles.Equals(c.ExcludeFiles)))
                return false;
            if (!(SignActions.Equals(c.SignActions)))
                return false;
            if (!(AppType.Equals(c.AppType)))
                return false;
            if (!(InputFolderOK.Equals(c.InputFolderOK)))
                return false;

            // If we get this far they must be equal
            return true;
        }

        public override int GetHashCode()
        {
            // Built from members that Equals compares, so equal configs hash alike.
            return (OutputFolder ?? "").GetHashCode() ^ ServerControlPort;
        }
    }
}
