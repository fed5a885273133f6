/*
 * Declares the read-only profiler configuration: output and report folders, snapshot triggers,
 * handling of tiny methods, control port, runtime log level, excluded files, signing actions and
 * target assembly kind.
 */
using System;
using DALRORO.Utility.Logging;

namespace DALRORO.Profiler.Config
{
	public interface IAppConfig
    {
		string OutputFolder { get; }

		string ReportFolderNetFull { get; }
		string ReportFolderNetCF { get; }


		AutoSnapshotFlag AutoSnapshot { get; }

		MethodAction TinyMethodAction { get; }

        int ServerControlPort { get; }

        RuntimeLogLevel RuntimeModuleLogLevel { get; }

		DALRORO.AssemblyInjector.Engine.Common.ExcludeFileList ExcludeFiles { get; }

		DALRORO.SigningUtilities.SigningSettingList SignActions { get; }

		DALRORO.AssemblyInjector.Engine.Common.AssemblyType AppType { get; }

		bool InputFolderOK { get; }
	}

	/// <summary>
	/// Values are separate bits, so they combine: Main | ApplicationEnd is 0x05, and a single
	/// trigger is tested with a mask such as (flag &amp; OnStop) != 0.
	/// </summary>
	[Flags]
	public enum AutoSnapshotFlag
	{
		Main = 0x01,
		OnStop = 0x02,
		ApplicationEnd = 0x04,
	}

	public enum MethodAction
	{
		Skip, CallCount, Normal
	}

	public enum RuntimeLogLevel
	{
		Off, Errors, All
	}
}
