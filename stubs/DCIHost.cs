// Stand-in for the DCI host's launcher: loads the settings, makes the log, creates the named
// application with them, calls init() and start(), and stop() when Enter is pressed or input ends.
// Usage: DCIHost.exe "<application type>, <assembly>" <settings file>
using System;
using System.Diagnostics;
using System.Threading;

using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.dalbero.easbg.easbu.dci.ped.impl
{
    static class DCIHost
    {
        static void Main(string[] args)
        {
            IDCIConfiguration idcic = new DCIConfiguration(args[1]);
            IDCILog idcil = new DCIConsoleLog();
            DCIApplicationBase app = (DCIApplicationBase)Activator.CreateInstance(Type.GetType(args[0], true), idcic, idcil);
            app.init();
            Thread thdStart = new Thread(() => app.start());
            thdStart.Start();

            Console.ReadLine();
            app.stop();
            thdStart.Join();
            // Ends the process even while a program that the application started still runs.
            // Not Environment.Exit: under Mono it runs the finalizer of the form's tray icon, which
            // the form's container does not dispose there, and that finalizer fails or hangs.
            Process.GetCurrentProcess().Kill();
        }
    }
}
