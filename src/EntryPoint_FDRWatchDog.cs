/*
 * Runs a process watchdog inside the DCI application framework. The constructor hands the
 * configuration and log to DDSHelper, then starts an STA thread that builds WatchDogForm and runs
 * its message loop. start() blocks and sends heartbeats until the task is stopped. startWatchDog,
 * stopWatchDog and onServiceOpened wait for the form and then act on it through Invoke. stop() may
 * kill the watched program, turns watching off, closes the form, and then hands over to the base
 * class.
 */
using System;

using System.Windows.Forms;
using System.Threading;

using Spring.Context.Support;
using Spring.Context;
using Spring.Objects.Factory;
  
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;

using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;
using vs.com.galretro.dds.util.watchdog.ui;
using vs.com.galretro.dds.util.watchdog.util;
using vs.com.galretro.dds.util.wcf.itf;
using vs.com.galretro.dds.util.watchdog.itf;
using System.Reflection;


namespace vs.com.galretro.dds.util.watchdog
{
    class EntryPoint_FDRWatchDog :    DCIApplicationBase
                                                , IDDSWatchDog
                                                , IWCFServiceObserver
    {
        public EntryPoint_FDRWatchDog(IDCIConfiguration idcic, IDCILog idcil)
            : base(idcic, idcil)
        {
            // DDSHelper must hold these before the form thread starts, because the WatchDogForm
            // constructor reads its settings through them.
            DDSHelper.IDCIConfiguration = idcic;
            DDSHelper.IDCILog = idcil;
            m_thdWatchDogForm = new Thread(o =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                m_wdf1 = new WatchDogForm();
                Application.Run(m_wdf1);
            });
            m_thdWatchDogForm.Name = "WatchDogForm1";
            // The form's message loop needs a single-threaded apartment, and the apartment has to
            // be set before Start.
            m_thdWatchDogForm.ApartmentState = ApartmentState.STA;
            // m_wdf1 stays null until this thread has built the form, and its window handle comes
            // later, in Application.Run, so startWatchDog and stopWatchDog spin until both exist.
            m_thdWatchDogForm.Start(this);
        }
        public override bool init()
        {
            base.init();
            Console.Out.WriteLine("{0}: init() is called.", Assembly.GetExecutingAssembly().FullName);
            return true;
        }
        public override bool start()
        {
            base.start();
            Console.Out.WriteLine("{0}: start() is called.", Assembly.GetExecutingAssembly().FullName);

            ContextRegistry.GetContext();
            // This loop blocks the caller and sends a heartbeat every 3 seconds until IsStopped
            // turns true, so stop has to come from another thread.
            while (!this.IsStopped)
            {
                try
                {
                    this.DCIProcessLife.onHeartBeating();
                }
                catch (System.Exception ex)
                {
                    // A failed heartbeat is logged at level 5 and the loop goes on.
                    log(5, "Intertimer_Tick(): DCIProcessLife.onHeartBeating(): is failed.\n" + ex);
                }

                Thread.Sleep(3 * 1000);
            }
            Console.WriteLine("EntryPoint.Intertimer_Tick(): down.");
            return true;
        }
        public override void stop()
        {
            // The IsTaskDisposing flag lets the body run only once, even if stop is called again.
            if (IsTaskDisposing) return;
            IsTaskDisposing = true;
            if (DDSHelper.IsProcessKilledAfterClose)
            {
                WatchDogForm.endTask(DDSHelper.WatchedProcessName);
            }
            if (m_wdf1 != null)
            {
                while (!m_wdf1.IsHandleCreated && !m_wdf1.IsDisposed) Thread.Sleep(300);
                // Turning watching off first keeps a late tick from relaunching the program. Close
                // then ends Application.Run, and with it the form thread.
                m_wdf1.disableWatch();
                m_wdf1.Invoke(new Action(() => { m_wdf1.Close(); }));
            }
            
            base.stop();
        }
        public string WatchedProgramArguments
        {
            get
            {
                return DDSHelper.WatchedProcessArguments;
            }
            set
            {
                DDSHelper.WatchedProcessArguments = value;
            }
        }

        private volatile WatchDogForm m_wdf1;
        private Thread m_thdWatchDogForm;

        /// <summary>
        /// Blocks the caller until the form and its window handle exist, then presses Start on the
        /// form's own thread.
        /// </summary>
        public void startWatchDog()
        {
            while (m_wdf1 == null || !m_wdf1.IsHandleCreated && !m_wdf1.IsDisposed) Thread.Sleep(300);
            m_wdf1.Invoke(new Action(() =>
            {
                m_wdf1.btnStartWatch_Click(null, null);
            }));
        }
        /// <summary>
        /// Waits the same way as startWatchDog, then presses Stop on the form thread. Stop also
        /// unchecks the checkbox, which saves auto-detect as off.
        /// </summary>
        public void stopWatchDog()
        {
            while (m_wdf1 == null || !m_wdf1.IsHandleCreated && !m_wdf1.IsDisposed) Thread.Sleep(300);
            m_wdf1.Invoke(new Action(() =>
            {
                m_wdf1.btnStopWatch_Click(null, null);
            }));
        }

        public void onServiceOpened(string sServiceMetaURL)
        {
            // The metadata URL becomes the watched program's saved arguments, so they take effect
            // on the next launch.
            DDSHelper.WatchedProcessArguments = sServiceMetaURL;
            startWatchDog();
        }
    }
}
