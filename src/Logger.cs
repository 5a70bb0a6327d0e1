using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// Holds control of libraries logging. You can use this to control what is logged, and how verbosely.
    /// </summary>
    public static class Logger
    {
        private static SourceLevels sTraceSourceLevels;
        /// <summary>
        /// Runs once, on first use of Logger. The level is loaded before watching starts, so it is
        /// set before any change can be reported.
        /// </summary>
        static Logger()
        {
            LoadConfiguration();
            StartWatchingForAppConfigChanges();
        }
        private static void LoadConfiguration()
        {
            string sourceLevelText = ConfigurationManager.AppSettings["Intuit.Spc.Authorization.Logger.TraceSourceLevels"];
            // An empty or missing setting means Warning.
            if (string.IsNullOrEmpty(sourceLevelText))
            {
                sTraceSourceLevels = SourceLevels.Warning; 
                return;
            }
            // Accepts SourceLevels names, including comma-separated combinations such as "Error,
            // Warning". An unrecognised value makes Enum.Parse throw.
            sTraceSourceLevels = (SourceLevels)Enum.Parse(typeof(SourceLevels), sourceLevelText);
        }
        
        private static void StartWatchingForAppConfigChanges()
        {
            // Watches only the application's own configuration file, and only for last-write
            // changes.
            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile),
                Filter = Path.GetFileName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile),
                NotifyFilter = NotifyFilters.LastWrite
            };
            fileSystemWatcher.Changed += new FileSystemEventHandler(AppConfigChanged);
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        private static void AppConfigChanged(object sender, FileSystemEventArgs e)
        {
            // Runs on a watcher thread, where an exception would end the process: a level that
            // cannot be read, or a file still being written, keeps the current level.
            try
            {
                // Without the refresh, AppSettings would keep returning the cached values and the new
                // level would not be seen.
                ConfigurationManager.RefreshSection("appSettings");
                LoadConfiguration();
                // Resets the trace source so the reloaded level takes effect.
                CustomTraceSource.Reset();
            }
            catch (Exception exception)
            {
                CustomTraceSource.Instance.Error(exception);
            }
        }
        /// <summary>
        /// Defines the kind of logging messages to log.
        /// </summary>
        public static SourceLevels TraceSourceLevels
        {
            get { return sTraceSourceLevels; }
            // Resets the trace source on every assignment, so the new level applies immediately.
            set { sTraceSourceLevels = value; CustomTraceSource.Reset(); }            
        }
    }
}
