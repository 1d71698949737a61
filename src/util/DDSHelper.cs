/*
 * Keeps the configuration and log in static fields that the entry-point constructor fills before
 * anything reads them. Every property reads the configuration's global parameter map on each
 * access, so a change shows up at once. The setters write the map and save it. The int settings
 * and the watched name throw if a key is missing, a value isn't an integer, or the path is not an
 * existing file.
 */
using System;

using System.IO;

using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;
    
namespace vs.com.galretro.dds.util.watchdog.util
{
    class DDSHelper
    {
        public static vs.com.dalbero.easbg.easbu.dci.ped.itf.IDCIConfiguration IDCIConfiguration;
        public static vs.com.dalbero.gdsbg.easbu.dci.ped.itf.IDCILog IDCILog;

        public static bool IsProcessKilledAfterClose { get { return IDCIConfiguration.compareGlobalParam<int>("CONFIG.IsProcessKilledAfterClose", 1, -1) == 0; } }
        /// <summary>
        /// int.Parse throws if the value isn't an integer, and the form reads this value on every
        /// tick where the program is running.
        /// </summary>
        public static int DeadProcessFailedCount { get { return int.Parse(IDCIConfiguration.GlobalParamMap["CONFIG.DeadProcessFailedCount"].ToString()); } }
        public static int CheckPeriodInSecond { get { return int.Parse(IDCIConfiguration.GlobalParamMap["CONFIG.CheckPeriodInSecond"].ToString()); } }
        public static bool IsInitAutoDetect { get{ return IDCIConfiguration.compareGlobalParam<int>("CONFIG.AutoDetect", 1, -1) == 0; } 
                                                // Stores "1" or "0" and saves the configuration
                                                // straight away.
                                                set { IDCIConfiguration.GlobalParamMap["CONFIG.AutoDetect"] = value ? "1" : "0";
                                                        IDCIConfiguration.save(); }    }
        public static string WatchedProcessArguments
        {
            // This value is also the one startNewTask reads on each launch.
            get { return IDCIConfiguration.GlobalParamMap["CONFIG.WatchedProgram.Arguments"].ToString(); }
            set
            {
                IDCIConfiguration.GlobalParamMap["CONFIG.WatchedProgram.Arguments"] = value;
                IDCIConfiguration.save();
            }
        }
        public static string WatchedProcessName
        {
            get
            {
                string sPath = WatchedProcessPath;
                FileInfo fi = new FileInfo(sPath);
                if (!fi.Exists)
                    throw new Exception(string.Format("watched program path is invalid: path = {0}", sPath));
                // Drops only an .exe extension, e.g. "a.b.exe" gives "a.b", which is the name
                // GetProcessesByName matches.
                return fi.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(fi.Name) : fi.Name;
            }
        }
        public static string WatchedProcessPath
        {
            get
            {
                return IDCIConfiguration.GlobalParamMap["CONFIG.WatchedProgram.Path"].ToString();
            }
        }
        public static bool IsDebug
        {
            // Only the exact text "1" turns the debug console output on.
            get { return IDCIConfiguration.GlobalParamMap["IsDebug"].ToString() == "1"; }
        }

        public static void Log(DCILogLevel LogLevel, string sMsg, object oValue = null)
        {
            IDCILog.write((int)LogLevel, sMsg, oValue);
        }

        public static void terminateDDSSystem(IDCITask idcitRoot)
        {
            // Climbs the ParentApplication links and stops the topmost task, not the one passed
            // in.
            while (idcitRoot.ParentApplication != null)
                idcitRoot = idcitRoot.ParentApplication;
            if (idcitRoot != null)
                idcitRoot.stop();
        }
    }
}
