// Stand-in for the DCI host framework, the program that loads this application: only the
// members that FDRWatchDog calls, with a plain key=value settings file as its configuration
// and the console as its log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.dalbero.easbg.easbu.dci.ped.itf
{
    public interface IDCIConfiguration
    {
        IDictionary<string, object> GlobalParamMap { get; }

        /// <summary>
        /// 0 when the stored value, read as T, equals value; resultWhenMissing when the key is
        /// not there.
        /// </summary>
        int compareGlobalParam<T>(string key, T value, int resultWhenMissing);

        /// <summary>
        /// Writes the whole map back.
        /// </summary>
        void save();
    }

    public interface IDCITask
    {
        /// <summary>
        /// null at the top of the chain.
        /// </summary>
        IDCITask ParentApplication { get; }
        void stop();
    }
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.itf
{
    public interface IDCILog
    {
        void write(int level, string message, object value);
    }

    /// <summary>
    /// Log levels; the log takes them as ints.
    /// </summary>
    public enum DCILogLevel
    {
    }
}

namespace vs.com.dalbero.easbg.easbu.dci.ped.impl
{
    /// <summary>
    /// The configuration as a settings file, one key=value a line.
    /// </summary>
    public class DCIConfiguration : IDCIConfiguration
    {
        private readonly string m_sPath;
        private readonly Dictionary<string, object> m_map = new Dictionary<string, object>();

        public DCIConfiguration(string sPath)
        {
            m_sPath = sPath;
            foreach (string sLine in File.ReadAllLines(sPath))
            {
                int i = sLine.IndexOf('=');
                if (i > 0)
                    m_map[sLine.Substring(0, i).Trim()] = sLine.Substring(i + 1).Trim();
            }
        }
        public IDictionary<string, object> GlobalParamMap { get { return m_map; } }

        public int compareGlobalParam<T>(string key, T value, int resultWhenMissing)
        {
            object o;
            if (!m_map.TryGetValue(key, out o))
                return resultWhenMissing;
            T stored = (T)Convert.ChangeType(o, typeof(T), CultureInfo.InvariantCulture);
            return Comparer<T>.Default.Compare(stored, value);
        }
        public void save()
        {
            File.WriteAllLines(m_sPath, m_map.Select(kv => kv.Key + "=" + kv.Value).ToArray());
        }
    }

    public class DCIConsoleLog : IDCILog
    {
        public void write(int level, string message, object value)
        {
            Console.Out.WriteLine("[DCI {0}] {1}{2}", level, message, value == null ? "" : ": " + value);
        }
    }

    public class DCIProcessLife
    {
        private readonly IDCILog m_idcil;

        public DCIProcessLife(IDCILog idcil)
        {
            m_idcil = idcil;
        }
        public void onHeartBeating()
        {
            m_idcil.write(0, "heartbeat", DateTime.Now);
        }
    }

    public abstract class DCIApplicationBase : IDCITask
    {
        private readonly IDCILog m_idcil;
        private volatile bool m_bStopped;

        public DCIApplicationBase(IDCIConfiguration idcic, IDCILog idcil)
        {
            m_idcil = idcil;
            DCIProcessLife = new DCIProcessLife(idcil);
        }
        /// <summary>
        /// This host runs one application, at the top.
        /// </summary>
        public IDCITask ParentApplication { get { return null; } }
        public bool IsStopped { get { return m_bStopped; } }
        public bool IsTaskDisposing { get; set; }
        public DCIProcessLife DCIProcessLife { get; private set; }

        public virtual bool init()
        {
            return true;
        }
        public virtual bool start()
        {
            return true;
        }
        public virtual void stop()
        {
            m_bStopped = true;
        }
        public void log(int level, string message)
        {
            m_idcil.write(level, message, null);
        }
    }
}
