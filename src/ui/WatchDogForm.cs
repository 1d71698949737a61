/*
 * Watches one external program by process name from a WinForms form that runs on its own thread.
 * On each timer tick it launches the program if no process has that name. If the program is
 * running, it samples CPU load, responsiveness and private memory, and keeps a consecutive-failure
 * count for each. A disabled Start button is the only "watching" flag. The button handlers set it,
 * whether they are clicked, called by the constructor or called through Invoke. The hidden
 * checkbox they set saves that state as the initial auto-detect setting. The form hides to a tray
 * icon when it is shown or minimized.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using vs.com.galretro.dds.util.watchdog.util;

namespace vs.com.galretro.dds.util.watchdog.ui
{
    public class WatchDogForm : Form
    {
        public WatchDogForm()
        {
            InitializeComponent();

            // The period comes from the configuration in seconds and replaces the designer's 5000
            // ms; for example, 10 gives 10000 ms.
            tmrCheckProcess.Interval = DDSHelper.CheckPeriodInSecond * 1000;
            // WatchedProcessName throws if the configured path is not an existing file, and then
            // the form is never built.
            lbWatchedProcessName.Text = DDSHelper.WatchedProcessName;
            this.Text = "FDRWatchDog_" + DDSHelper.WatchedProcessName;

            // Setting the checkbox here raises CheckedChanged only when the value actually
            // changes. Since the designer default is unchecked, only the start path saves the
            // configuration.
            if (DDSHelper.IsInitAutoDetect)
            {
                btnStartWatch_Click(null, null);
            }
            else
            {
                btnStopWatch_Click(null, null);
            }
        }
        private int DeadProcessFailedCount { get { return DDSHelper.DeadProcessFailedCount; } }
        /// <summary>
        /// Disabling this button is what lets tmrCheckProcess_Tick do its work.
        /// </summary>
        public void btnStartWatch_Click(object sender, EventArgs e)
        {
            cbDefaultToCheckProcess.Checked = true;
            btnStartWatch.Enabled = false;
            btnStartWatch.BackColor = Color.LightGray;
            btnStopWatch.Enabled = true;
            btnStopWatch.BackColor = Color.Red;
        }
        public void btnStopWatch_Click(object sender, EventArgs e)
        {
            cbDefaultToCheckProcess.Checked = false;
            btnStartWatch.Enabled = true;
            btnStartWatch.BackColor = Color.LightGreen;
            btnStopWatch.Enabled = false;
            btnStopWatch.BackColor = Color.LightGray;
            // Clears the readouts so that stale counts aren't shown while watching is off.
            tbCPU.Text = tbRAM.Text = tbResponse.Text = "(n/a)";
        }
        /// <summary>
        /// Can be called from any thread: the body runs on the form thread, and the caller waits
        /// through its 1-second sleep. Unlike Stop, it leaves the checkbox alone, so the saved
        /// auto-detect value does not change.
        /// </summary>
        public void disableWatch()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                btnStartWatch.Enabled = true;
                btnStartWatch.BackColor = Color.LightGreen;
                btnStopWatch.Enabled = false;
                btnStopWatch.BackColor = Color.LightGray;
                tbCPU.Text = tbRAM.Text = tbResponse.Text = "(n/a)";
                Thread.Sleep(1000);
            }));
        }

        /// <summary>
        /// Starts at 0, so the first memory sample normally differs, gets stored, and counts as a
        /// pass.
        /// </summary>
        private long m_MemoryUseLast = 0;
        private int m_MemoryFailedCount = 0;
        private int m_ResponseFailedCount = 0;
        private int m_CpuFailedCount = 0;
        /// <summary>
        /// No second launch is made while this thread is alive. Because startNewTask waits for the
        /// child to exit, the thread lives as long as the instance it started.
        /// </summary>
        private Thread m_thdStartProcess;
        private void tmrCheckProcess_Tick(object sender, EventArgs e)
        {
            // The timer is always enabled, so this check is what makes the tick do nothing while
            // watching is off.
            if (btnStartWatch.Enabled) return;

            var processes = Process.GetProcessesByName(DDSHelper.WatchedProcessName);
            if (processes.Length == 0)
            {
                if (m_thdStartProcess == null || !m_thdStartProcess.IsAlive)
                {
                    m_thdStartProcess = new Thread(() => startNewTask(DDSHelper.WatchedProcessPath));
                    m_thdStartProcess.IsBackground = true;
                    m_thdStartProcess.Start();
                }
                // When no process has the name, the counters are reset, so a freshly started
                // instance begins from zero.
                m_CpuFailedCount = m_ResponseFailedCount = m_MemoryFailedCount = 0;
                return;

            }
            else
            {
                // Only the first process with the name is sampled.
                Process p = processes[0];
                int iErrorStatus = 0;

                //check CPU
                double cpu = getCPU(p.ProcessName);
                // A check fails when CPU is below 1.0 percent. A counter trips only when it goes
                // past the limit, e.g. with a limit of 3 it trips on the 4th failure in a row and on
                // each one after it, so checks that fail together trip together.
                if (cpu < 1.0)
                {
                    if (++m_CpuFailedCount > DeadProcessFailedCount)
                    {
                        if (DDSHelper.IsDebug) Console.WriteLine("tmrCheckProcess_Tick(): CPU failed-cou is reached: value = {0}", m_CpuFailedCount);
                        ++iErrorStatus;
                    }
                }
                else
                {
                    m_CpuFailedCount = 0;
                }
                ////check Response
                if (!p.Responding)
                {
                    if (++m_ResponseFailedCount > DeadProcessFailedCount)
                    {
                        if (DDSHelper.IsDebug) Console.WriteLine("tmrCheckProcess_Tick(): Response failed-cou is reached: value = {0}", m_ResponseFailedCount);
                        ++iErrorStatus;
                    }
                }
                else
                {
                    m_ResponseFailedCount = 0;
                }
                ////check RAM
                long lMemoryUsed = p.PrivateMemorySize64;
                // A check fails when private memory is exactly the same as at the last sample. For
                // example, readings of 120000000 and then 120000000 give a count of 1, while any
                // change stores the new value and resets the count.
                if (lMemoryUsed == m_MemoryUseLast)
                {
                    if (++m_MemoryFailedCount > DeadProcessFailedCount)
                    {
                        if (DDSHelper.IsDebug) Console.WriteLine("tmrCheckProcess_Tick(): RAM failed-cou is reached: value = {0}", m_MemoryFailedCount);
                        ++iErrorStatus;
                    }
                }
                else
                {
                    m_MemoryUseLast = lMemoryUsed;
                    m_MemoryFailedCount = 0;
                }

                // The CPU box shows the count and the load, for example "2/0.4".
                tbCPU.Text = m_CpuFailedCount.ToString() + '/' + cpu;
                tbRAM.Text = m_MemoryFailedCount.ToString();
                tbResponse.Text = m_ResponseFailedCount.ToString();

                //if detect the error of STATUS: kill it
                if (iErrorStatus == 3)
                {
                    // Only when all three counters are past the limit in the same tick. For
                    // example, with a limit of 3 and a 5-second period, that takes at least 4 bad
                    // ticks in a row, about 20 seconds.
                    endTask(DDSHelper.WatchedProcessName);
                }
            }
        }

        public static double getCPU(string ProcessName)
        {
            try
            {
                using (PerformanceCounter PerfCounter = new PerformanceCounter("Process", "% Processor Time", ProcessName))
                {
                    // A rate counter's first read only sets a baseline. The second read, 100 ms
                    // later, gives the load over that gap, and the tick waits for it.
                    PerfCounter.NextValue();
                    System.Threading.Thread.Sleep(100);
                    // The per-process value can exceed 100 on several cores, so it is divided down
                    // to a share of the whole machine; for example, 50 on 4 cores gives 12.5.
                    double result = PerfCounter.NextValue() / Environment.ProcessorCount;
                    return Math.Round(result, 1);
                }
            }
            catch (Exception)
            {
                // Any failure reads as 0.0 load, which the tick counts as a low-CPU failure.
                return 0.0;
            }
        }

        /// <summary>
        /// 终止给定名称的pro
        /// </summary>
        /// <param name="processName"></param>
        public static void endTask(string processName)
        {
            // The call removes ".exe" wherever it appears, so a full file name or a bare process
            // name both work. Every matching process is killed.
            Process[] processes = Process.GetProcessesByName(processName.Replace(".exe", ""));
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// 开启一个给定路径的应用程序
        /// </summary>
        /// <param name="processPath"></param>
        private static void startNewTask(string processPath)
        {
            Process newProcess = new Process()
            {
                StartInfo = new ProcessStartInfo()
                            {
                                UseShellExecute = true,
                                RedirectStandardOutput = false,
                                RedirectStandardError = false,
                                CreateNoWindow = true,
                                FileName = processPath,
                                Arguments = DDSHelper.WatchedProcessArguments.Replace(',', ' '),
                            }
            };
            newProcess.Start();
            // The wait keeps the launcher thread alive until the child exits.
            newProcess.WaitForExit();
            newProcess.Dispose();
        }

        private void cbDefaultToCheckProcess_CheckedChanged(object sender, EventArgs e)
        {
            // The checkbox is hidden and disabled, so only the button handlers change it, and each
            // change saves the configuration.
            DDSHelper.IsInitAutoDetect = cbDefaultToCheckProcess.Checked;
        }

        /// <summary>
        /// A double-click on the tray icon toggles the window between shown and hidden.
        /// </summary>
        private void ni1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
            }
            else
            {
                this.Hide();
                this.WindowState = FormWindowState.Minimized;
                ni1.Visible = true;
            }
        }
        private void WatchDogForm_Shown(object sender, EventArgs e)
        {
            // The window is hidden as soon as it first appears, so the form starts out in the
            // tray.
            this.Hide();
            this.WindowState = FormWindowState.Minimized;
            ni1.Visible = true;
        }

        private void WatchDogForm_SizeChanged(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                this.Hide();
                ni1.Visible = true;
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WatchDogForm));
            this.cbDefaultToCheckProcess = new System.Windows.Forms.CheckBox();
            this.btnStartWatch = new System.Windows.Forms.Button();
            this.btnStopWatch = new System.Windows.Forms.Button();
            this.tmrCheckProcess = new System.Windows.Forms.Timer(this.components);
            this.pbWatchedProcessStatus = new System.Windows.Forms.PictureBox();
            this.lbWatchedProcessName = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tbCPU = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tbRAM = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tbResponse = new System.Windows.Forms.TextBox();
            this.ni1 = new System.Windows.Forms.NotifyIcon(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pbWatchedProcessStatus)).BeginInit();
            this.SuspendLayout();
            // 
            // cbDefaultToCheckProcess
            // 
            this.cbDefaultToCheckProcess.AutoSize = true;
            this.cbDefaultToCheckProcess.Enabled = false;
            this.cbDefaultToCheckProcess.Font = new System.Drawing.Font("Microsoft JhengHei", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.cbDefaultToCheckProcess.Location = new System.Drawing.Point(234, 2);
            this.cbDefaultToCheckProcess.Name = "cbDefaultToCheckProcess";
            this.cbDefaultToCheckProcess.Size = new System.Drawing.Size(143, 28);
            this.cbDefaultToCheckProcess.TabIndex = 0;
            this.cbDefaultToCheckProcess.Text = "初始啟用監控";
            this.cbDefaultToCheckProcess.UseVisualStyleBackColor = true;
            this.cbDefaultToCheckProcess.Visible = false;
            this.cbDefaultToCheckProcess.CheckedChanged += new System.EventHandler(this.cbDefaultToCheckProcess_CheckedChanged);
            // 
            // btnStartWatch
            // 
            this.btnStartWatch.BackColor = System.Drawing.Color.LimeGreen;
            this.btnStartWatch.Font = new System.Drawing.Font("Microsoft JhengHei", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.btnStartWatch.Location = new System.Drawing.Point(40, 182);
            this.btnStartWatch.Name = "btnStartWatch";
            this.btnStartWatch.Size = new System.Drawing.Size(272, 67);
            this.btnStartWatch.TabIndex = 1;
            this.btnStartWatch.Text = "啟動WatchDog";
            this.btnStartWatch.UseVisualStyleBackColor = false;
            this.btnStartWatch.Click += new System.EventHandler(this.btnStartWatch_Click);
            // 
            // btnStopWatch
            // 
            this.btnStopWatch.BackColor = System.Drawing.Color.IndianRed;
            this.btnStopWatch.Font = new System.Drawing.Font("Microsoft JhengHei", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.btnStopWatch.Location = new System.Drawing.Point(40, 255);
            this.btnStopWatch.Name = "btnStopWatch";
            this.btnStopWatch.Size = new System.Drawing.Size(272, 67);
            this.btnStopWatch.TabIndex = 1;
            this.btnStopWatch.Text = "停止WatchDog";
            this.btnStopWatch.UseVisualStyleBackColor = false;
            this.btnStopWatch.Click += new System.EventHandler(this.btnStopWatch_Click);
            // 
            // tmrCheckProcess
            // 
            this.tmrCheckProcess.Enabled = true;
            this.tmrCheckProcess.Interval = 5000;
            this.tmrCheckProcess.Tick += new System.EventHandler(this.tmrCheckProcess_Tick);
            // 
            // pbWatchedProcessStatus
            // 
            this.pbWatchedProcessStatus.Location = new System.Drawing.Point(12, 12);
            this.pbWatchedProcessStatus.Name = "pbWatchedProcessStatus";
            this.pbWatchedProcessStatus.Size = new System.Drawing.Size(27, 28);
            this.pbWatchedProcessStatus.TabIndex = 2;
            this.pbWatchedProcessStatus.TabStop = false;
            // 
            // lbWatchedProcessName
            // 
            this.lbWatchedProcessName.AutoSize = true;
            this.lbWatchedProcessName.Font = new System.Drawing.Font("Microsoft JhengHei", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.lbWatchedProcessName.Location = new System.Drawing.Point(15, 59);
            this.lbWatchedProcessName.Name = "lbWatchedProcessName";
            this.lbWatchedProcessName.Size = new System.Drawing.Size(330, 35);
            this.lbWatchedProcessName.TabIndex = 3;
            this.lbWatchedProcessName.Text = "(watched process name)";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(42, 113);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(116, 12);
            this.label1.TabIndex = 4;
            this.label1.Text = "CPU(累計/平均負荷) :";
            // 
            // tbCPU
            // 
            this.tbCPU.Location = new System.Drawing.Point(159, 110);
            this.tbCPU.Name = "tbCPU";
            this.tbCPU.ReadOnly = true;
            this.tbCPU.Size = new System.Drawing.Size(51, 22);
            this.tbCPU.TabIndex = 5;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(216, 113);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(69, 12);
            this.label2.TabIndex = 4;
            this.label2.Text = "RAM(累計) :";
            // 
            // tbRAM
            // 
            this.tbRAM.Location = new System.Drawing.Point(291, 110);
            this.tbRAM.Name = "tbRAM";
            this.tbRAM.ReadOnly = true;
            this.tbRAM.Size = new System.Drawing.Size(53, 22);
            this.tbRAM.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(42, 142);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(87, 12);
            this.label3.TabIndex = 4;
            this.label3.Text = "Response(累計) :";
            // 
            // tbResponse
            // 
            this.tbResponse.Location = new System.Drawing.Point(135, 139);
            this.tbResponse.Name = "tbResponse";
            this.tbResponse.ReadOnly = true;
            this.tbResponse.Size = new System.Drawing.Size(51, 22);
            this.tbResponse.TabIndex = 5;
            // 
            // ni1
            // 
            this.ni1.Icon = ((System.Drawing.Icon)(resources.GetObject("ni1.Icon")));
            this.ni1.Text = "notifyIcon2";
            this.ni1.Visible = true;
            this.ni1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.ni1_MouseDoubleClick);
            // 
            // WatchDogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(378, 330);
            this.Controls.Add(this.tbResponse);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbRAM);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbCPU);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lbWatchedProcessName);
            this.Controls.Add(this.pbWatchedProcessStatus);
            this.Controls.Add(this.btnStopWatch);
            this.Controls.Add(this.btnStartWatch);
            this.Controls.Add(this.cbDefaultToCheckProcess);
            this.Name = "WatchDogForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WatchDogForm";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.WatchDogForm_Shown);
            this.SizeChanged += new System.EventHandler(this.WatchDogForm_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.pbWatchedProcessStatus)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private CheckBox cbDefaultToCheckProcess;
        private System.Windows.Forms.Button btnStartWatch;
        private System.Windows.Forms.Button btnStopWatch;
        /// <summary>
        /// The designer enables this timer, so it ticks from the moment the message loop runs.
        /// </summary>
        private System.Windows.Forms.Timer tmrCheckProcess;
        private System.Windows.Forms.PictureBox pbWatchedProcessStatus;
        private System.Windows.Forms.Label lbWatchedProcessName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbCPU;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbRAM;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbResponse;
        private NotifyIcon ni1;

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
    }
}
