/*
 * Tests drive the watchdog application the way DCIHost does, watching a renamed copy of /bin/sleep
 * in its own temporary directory. Each test writes a settings file, creates the application by
 * type name, calls init() on the test thread and runs start() on a background thread. The test
 * then finds the watched program by process name and checks its process ids or the settings lines
 * read back from the file. The constructor and Dispose give every test a fresh name and directory,
 * and remove leftover processes and files afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.galretro.dds.util.watchdog.itf;
using vs.com.galretro.dds.util.watchdog.ui;
using vs.com.galretro.dds.util.wcf.itf;
using Xunit;

namespace vs.com.galretro.dds.util.watchdog.tests
{
    /// <summary>
    /// Each test runs EntryPoint_FDRWatchDog as the launcher does, watching a copy of /bin/sleep
    /// under a unique name. DDSHelper holds static state, so the tests of this one class run one
    /// after another.
    /// </summary>
    public class WatchDogTests : IDisposable
    {
        private readonly string m_sDir;
        /// <summary>
        /// The copy's file name, which is also the process name that finds, counts and kills the
        /// watched programs.
        /// </summary>
        private readonly string m_sName;
        private readonly string m_sSettings;
        /// <summary>
        /// Kept so that the last test can change the map after its application has stopped.
        /// </summary>
        private DCIConfiguration m_config;

        public WatchDogTests()
        {
            // A dot in the name, as in a.b.exe, is part of the process name.
            m_sName = "wd" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".v2";
            m_sDir = Path.Combine(Path.GetTempPath(), m_sName);
            Directory.CreateDirectory(m_sDir);
            // A separate copy under a unique name means GetProcessesByName sees only this test's
            // programs.
            File.Copy("/bin/sleep", Path.Combine(m_sDir, m_sName));
            m_sSettings = Path.Combine(m_sDir, "FDRWatchDog.settings");
        }
        public void Dispose()
        {
            // Covers the copy left running when IsProcessKilledAfterClose=0, so that the directory
            // can be deleted.
            foreach (Process p in Process.GetProcessesByName(m_sName))
            {
                try
                {
                    p.Kill();
                }
                catch (SystemException)
                {
                    // It has exited meanwhile.
                }
            }
            Directory.Delete(m_sDir, true);
        }

        /// <summary>
        /// The arguments 300,300 reach the program as two separate arguments, which the first test
        /// checks through /proc.
        /// </summary>
        private DCIApplicationBase create(string sAutoDetect, string sKilledAfterClose)
        {
            File.WriteAllLines(m_sSettings, new[]
            {
                "CONFIG.WatchedProgram.Path=" + Path.Combine(m_sDir, m_sName),
                "CONFIG.WatchedProgram.Arguments=300,300",
                "CONFIG.CheckPeriodInSecond=1",
                "CONFIG.DeadProcessFailedCount=3",
                "CONFIG.AutoDetect=" + sAutoDetect,
                "CONFIG.IsProcessKilledAfterClose=" + sKilledAfterClose,
                "IsDebug=0",
            });
            // The file is read only here; later reads and changes go through this object's map.
            m_config = new DCIConfiguration(m_sSettings);
            // With true, Type.GetType throws when the assembly or the type cannot be loaded,
            // rather than returning null.
            Type t = Type.GetType("vs.com.galretro.dds.util.watchdog.EntryPoint_FDRWatchDog, FDRWatchDog", true);
            DCIApplicationBase app = (DCIApplicationBase)Activator.CreateInstance(t, m_config, new DCIConsoleLog());
            app.init();
            return app;
        }
        private static Thread start(DCIApplicationBase app)
        {
            Thread thd = new Thread(() => app.start());
            // A background thread cannot keep the test process alive if start() never returns.
            thd.IsBackground = true;
            thd.Start();
            return thd;
        }
        private int[] watchedPids()
        {
            return Process.GetProcessesByName(m_sName).Select(p => p.Id).ToArray();
        }
        /// <summary>
        /// Waits for a watched program other than iOldPid.
        /// </summary>
        private int waitForWatched(int iOldPid)
        {
            // 100 tries at 200 ms wait about 20 seconds in all; an iOldPid of 0 excludes no
            // running program.
            for (int i = 0; i < 100; i++)
            {
                // If several copies run, the first one listed is returned.
                int[] pids = watchedPids().Where(id => id != iOldPid).ToArray();
                if (pids.Length > 0)
                    return pids[0];
                Thread.Sleep(200);
            }
            throw new TimeoutException("the watched program was not started");
        }
        private bool settingIs(string sLine)
        {
            // Matches whole lines only, so that CONFIG.AutoDetect=1 does not also match
            // CONFIG.AutoDetect=10.
            return File.ReadAllLines(m_sSettings).Contains(sLine);
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void startsTheProgramAgainAndOnStopKillsItOnlyWhenSet(string sKilledAfterClose)
        {
            DCIApplicationBase app = create("1", sKilledAfterClose);
            Thread thdStart = start(app);

            int iPid = waitForWatched(0);
            // cmdline holds NUL-separated arguments ending in a NUL; Skip(1) drops the program
            // path.
            string[] cmdline = File.ReadAllText("/proc/" + iPid + "/cmdline").TrimEnd('\0').Split('\0');
            Assert.Equal(new[] { "300", "300" }, cmdline.Skip(1));
            // Under Mono an idle program reads as not responding, so all three checks fail and
            // the watchdog kills it as hung, then starts it again.
            int iRestartedPid = waitForWatched(iPid);
            Assert.DoesNotContain(iPid, watchedPids());
            // Killing the restarted copy checks that an exited program is also started again.
            Process.GetProcessById(iRestartedPid).Kill();
            int iNewPid = waitForWatched(iRestartedPid);

            app.stop();
            // Join returns false when start() has not returned within 10 seconds.
            Assert.True(thdStart.Join(10000));
            Thread.Sleep(1000);
            // With "1" the copy must be gone; with "0" it must still run, and Dispose kills it.
            Assert.Equal(sKilledAfterClose == "0", watchedPids().Contains(iNewPid));
        }

        [Fact]
        public void stopAndStartSaveTheChoiceAndStoppedDoesNotRestart()
        {
            DCIApplicationBase app = create("1", "1");
            start(app);
            IDDSWatchDog wd = (IDDSWatchDog)app;
            int iPid = waitForWatched(0);

            wd.stopWatchDog();
            Assert.True(settingIs("CONFIG.AutoDetect=0"));
            Process.GetProcessById(iPid).Kill();
            // Three seconds with no new copy show that the stopped watchdog did not restart the
            // killed one.
            Thread.Sleep(3000);
            Assert.Empty(watchedPids());

            wd.startWatchDog();
            Assert.True(settingIs("CONFIG.AutoDetect=1"));
            // The copy with iPid was killed, so any copy found here is a new one.
            waitForWatched(iPid);
            app.stop();
        }

        [Fact]
        public void watchedProgramArgumentsAreSaved()
        {
            DCIApplicationBase app = create("0", "1");
            start(app);
            IDDSWatchDog wd = (IDDSWatchDog)app;

            wd.WatchedProgramArguments = "5,5";
            Assert.True(settingIs("CONFIG.WatchedProgram.Arguments=5,5"));
            Assert.Equal("5,5", wd.WatchedProgramArguments);
            wd.stopWatchDog();
            app.stop();
        }

        [Fact]
        public void serviceOpenedSavesTheUrlAndStartsWatching()
        {
            DCIApplicationBase app = create("0", "1");
            start(app);
            // Called as soon as the form object is set, before its window handle exists.
            FieldInfo fiForm = app.GetType().GetField("m_wdf1", BindingFlags.NonPublic | BindingFlags.Instance);
            // Spins without sleeping until the field is set.
            while (fiForm.GetValue(app) == null) { }

            ((IWCFServiceObserver)app).onServiceOpened("http://localhost:8733/dds/mex");
            // The service URL is stored as the watched program's arguments.
            Assert.True(settingIs("CONFIG.WatchedProgram.Arguments=http://localhost:8733/dds/mex"));
            Assert.True(settingIs("CONFIG.AutoDetect=1"));
            app.stop();
        }

        [Fact]
        public void aWatchedPathThatIsNoFileFailsTheForm()
        {
            DCIApplicationBase app = create("0", "0");
            start(app);
            ((IDDSWatchDog)app).stopWatchDog();
            app.stop();

            // The form is built as the application's form thread builds it, here where the
            // exception can be caught.
            m_config.GlobalParamMap["CONFIG.WatchedProgram.Path"] = Path.Combine(m_sDir, "missing");
            // Assert.Throws demands exactly Exception, not a subclass; the path change made above
            // must come before the constructor.
            Exception ex = Assert.Throws<Exception>(() => new WatchDogForm());
            Assert.StartsWith("watched program path is invalid", ex.Message);
        }
    }
}
