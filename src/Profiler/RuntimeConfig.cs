/*
 * Holds the profiler's fixed settings in static fields and exposes them read-only through a single
 * IAppConfig instance, which is created lazily. Each instance property returns its static field,
 * except ExcludeFiles and SignActions, which build a new empty list on every read.
 */
using DALRORO.AssemblyInjector.Engine.Common;
using DALRORO.Profiler.Config;
using DALRORO.SigningUtilities;
using System;

namespace DALRORO.Profiler
{
    public class RuntimeConfig : IAppConfig
    {

        #region Build settings

        /// <summary>
        /// Public static fields, so they can be reassigned at runtime, unlike the private settings
        /// below, which are read only through the instance.
        /// </summary>
        public static String RemoteAgentRequestID     = "04895AC7-8C91-4f0d-8B63-42C69774EFB0";
        public static String RemoteAgentObserveID     = "BBE1AEBF-04E6-434b-9963-FFADE29C6D96";
        private static string s_OutputFolder          = "C:\\Users\\SampleUser\\Documents\\Visual Studio 2008\\Projects\\SampleApp\\45\\SampleApp\\bin\\x86\\Debug";
        private static string s_ReportFolderNetFull   = "C:\\Windows\\Temp\\DALROROProfilerLogs";
        private static string s_ReportFolderNetCF     = "\\Temp\\DALROROProfilerLogs";
        /// <summary>
        /// Three flags combined with bitwise OR.
        /// </summary>
        private  static AutoSnapshotFlag s_AutoSnapshot = AutoSnapshotFlag.Main | AutoSnapshotFlag.OnStop | AutoSnapshotFlag.ApplicationEnd;
        private static MethodAction s_TinyMethodAction = MethodAction.Skip;
        private static int s_ServerControlPort        = 4515;
        private static RuntimeLogLevel s_RuntimeModuleLogLevel    = RuntimeLogLevel.Errors;
        private  static AssemblyType s_AppType        = AssemblyType.FullNet;
        private  static bool s_InputFolderOK = true;

        #endregion

        #region Singleton instance

        /// <summary>
        /// The static constructor runs once, on first access to Instance. The runtime's
        /// type-initialisation guarantee makes creation lazy and single.
        /// </summary>
        private class Nested
        {
        internal static readonly IAppConfig Instance;
            static Nested()
            {
            Instance = new RuntimeConfig();
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get a RuntimeConfig.
        /// </summary>
        private RuntimeConfig() {}

        public static IAppConfig Instance
        {
			get
			{
				return Nested.Instance;
			}
        }

        #endregion

        #region Instance members

        public string OutputFolder
        {
			get
			{
				return s_OutputFolder;
			}
        }

        public string ReportFolderNetFull
        {
			get
			{
				return s_ReportFolderNetFull;
			}
        }

        public string ReportFolderNetCF
        {
			get
			{
				return s_ReportFolderNetCF;
			}
        }

        public AutoSnapshotFlag AutoSnapshot
        {
			get
			{
				return s_AutoSnapshot;
			}
        }

        public MethodAction TinyMethodAction
        {
			get
			{
				return s_TinyMethodAction;
			}
        }

        public int ServerControlPort
        {
			get
			{
				return s_ServerControlPort;
			}
        }

        public RuntimeLogLevel RuntimeModuleLogLevel
        {
			get
			{
				return s_RuntimeModuleLogLevel;
			}
        }

        public ExcludeFileList ExcludeFiles
        {
			get
			{
				// A new list on each read, so changes made by a caller are not kept.
				return new ExcludeFileList();
			}
        }

        public SigningSettingList SignActions
        {
			get
			{
				return new SigningSettingList();
			}
        }

        public AssemblyType AppType
        {
			get
			{
				return s_AppType;
			}
        }

        public bool InputFolderOK
        {
			get
			{
				return s_InputFolderOK;
			}
        }

        #endregion
        
        #region Constants

        /// <summary>
        /// Written into the version attribute of every snapshot report.
        /// </summary>
        public static int ReportVersion = 3;

        #endregion

    }
}
