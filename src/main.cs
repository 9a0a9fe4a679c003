/*
 * A TCP server with a window that accepts socket clients, logs what they send, extracts
 * temperature readings and plots the newest one every second. Pressing Start parses and saves the
 * port, then runs Listen on a new thread; Listen binds, begins an asynchronous accept and returns.
 * Each accepted client is served by OnConnectRequest, which re-arms the accept and then blocks in
 * its own receive loop. Readings go through array_push into the twenty-slot temperature buffer and
 * into a text box, and timer1_Tick samples the newest slot into the chart. Both array_push and
 * timer1_Tick lock on the form, so the timer never reads the buffer while it is being shifted;
 * _sessionTable holds the open client sockets so Stop can close them.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ZedGraph;
using GarlaNor.Properties;

namespace GarlaNor
{
    public class main:Form
    {
        public Thread socketThread;
        public Socket newsock;
        public IPEndPoint localEP;
        public int localPort;
        /// <summary>
        /// Open client sockets keyed by remote endpoint; the synchronized wrapper is needed because
        /// accept callbacks run on pool threads.
        /// </summary>
        public Hashtable _sessionTable;
        public delegate void MyInvoke (string str);
        public bool m_Listening = false;
        public int setPort = 0;
        /// <summary>
        /// Fills front to back until full, then shifts left so the newest reading is always in the
        /// last slot.
        /// </summary>
        public string[] temperature = new string[20];
        /// <summary>
        /// Number of filled slots, capped at 20; pushtop - 1 is the newest index both while filling
        /// and once full (19).
        /// </summary>
        public int pushtop = 0;
        private Random ran = new Random();
        private PointPairList list = new PointPairList(); 

        private System.Windows.Forms.TextBox detail;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox LocalIp;
        private System.Windows.Forms.TextBox Port;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button ServerStart;
        private System.Windows.Forms.NotifyIcon notify;
        private System.Windows.Forms.Button ServerStop;
        private System.Windows.Forms.TextBox mylist;
        private ZedGraph.ZedGraphControl zedGraphControl1;
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.IContainer components = null;

        public main()
        {
            InitializeComponent();
            Initnotify();
            // An empty saved port becomes 0, which on bind lets the OS choose a port.
            if(Settings.Default.Port=="")
            {
                setPort=0;
            }
            else
            {
                setPort = int.Parse(Settings.Default.Port);
            }
            zedset();
            Port.Text = Settings.Default.Port;
            
            IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());
            // Shows whichever address the resolver lists first, which may be IPv6.
            string strLocalIP = ipEntry.AddressList[0].ToString();
            LocalIp.Text=strLocalIP;
        }

        private void Initnotify()
        {
            notify.Click += new EventHandler(notify_click);
            this.SizeChanged += new EventHandler(main_SizeChanged);
            ServerStart.Enabled = true;
            ServerStop.Enabled = false;
        }

        public void notify_click(object sender, EventArgs e)
        {
            // Under Mono, showing a window hidden while minimized raises SizeChanged while it still
            // reads as minimized, which would hide it again; the handler waits until it is restored.
            this.SizeChanged -= new EventHandler(main_SizeChanged);
            this.Visible = true;
            WindowState = FormWindowState.Normal;
            this.SizeChanged += new EventHandler(main_SizeChanged);
        }

        private void main_SizeChanged(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }
        public void showClientMsg(string msg)
        {
            // Socket threads call this too; Invoke runs the append on the UI thread and waits for
            // it.
            if(detail.InvokeRequired)
            {
                MyInvoke my = new MyInvoke(showClientMsg);
                this.detail.Invoke(my, new object[] { msg });
            }
            else
            {
                detail.AppendText(msg);
            }
        }

        public void zedset()
        {
            zedGraphControl1.GraphPane.Title.Text = "Fabrikam网络热敏模块";
            zedGraphControl1.GraphPane.XAxis.Title.Text = "时间";
            zedGraphControl1.GraphPane.YAxis.Title.Text = "温度";
            zedGraphControl1.GraphPane.XAxis.Type = AxisType.DateAsOrdinal;
            zedGraphControl1.GraphPane.AddCurve("温度统计图",
                list, Color.DarkGreen, SymbolType.None);
            
        }
        /// <summary>
        /// Runs on socketThread and returns right after BeginAccept; later accepts continue as
        /// callbacks, not on this thread.
        /// </summary>
        public void Listen()
        {
            newsock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            newsock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            try {
                // Created on each start, so a restart begins with an empty table; 53 is only the
                // initial capacity.
                _sessionTable = Hashtable.Synchronized(new Hashtable(53));
                localEP = new IPEndPoint(IPAddress.Any, setPort);
                newsock.Bind(localEP);
                newsock.Listen(10);
                newsock.BeginAccept(new AsyncCallback(OnConnectRequest), newsock);
            }
            catch(Exception ex)
            {
                showClientMsg(ex.Message);
            }
        }

        public void OnConnectRequest(IAsyncResult ar)
        {
            // Each accepted connection keeps its own socket and endpoint in locals, so its loop
            // never reads or names another client's.
            Socket server = (Socket)ar.AsyncState;
            Socket Client;
            try
            {
                Client = server.EndAccept(ar);
            }
            catch
            {
                // Stopping the service closes the listening socket, which ends the pending accept.
                return;
            }
            string welmsg = "ok,sir,we are online,battle control on line";
            DateTimeOffset times = DateTimeOffset.Now;
            // The same 43-byte array later serves as the receive buffer, so each Receive returns
            // at most 43 bytes.
            byte[] msg = System.Text.Encoding.UTF8.GetBytes(welmsg); 
            EndPoint remote = Client.RemoteEndPoint;
            showClientMsg(remote.ToString() + "连接成功。" + times.ToString("G") + "\r\n");
            try
            {
                // Add throws on a duplicate endpoint key; that is swallowed and the client is
                // still served.
                _sessionTable.Add(remote, Client);
            }
            catch
            {
            }
            // Re-armed before the blocking loop so further clients can connect while this callback
            // waits in Receive.
            server.BeginAccept(new AsyncCallback(OnConnectRequest), server);
            while (true)
            {
                try
                {
                    int recv = Client.Receive(msg);
                    // Zero bytes means the peer closed its side.
                    if (recv == 0)
                    {
                        _sessionTable.Remove(remote);
                        break;
                    }
                    string datain = System.Text.Encoding.UTF8.GetString(msg, 0, recv);
                    string ip = Client.RemoteEndPoint.ToString();
                    showClientMsg(ip + "  "+DateTimeOffset.Now.ToString("G")+"   " + datain + "\r\n");
                    // Both the marker and a "#" must appear; for "temperature:23.5#" the start
                    // index plus 12, the marker length, yields the four characters "23.5".
                    if(datain.IndexOf("temperature:")!=-1&&datain.IndexOf("#")!=-1)
                    {
                        string reading = datain.Substring(datain.IndexOf("temperature:") + 12, 4);
                        double parsed;
                        // Only numeric text is stored, which keeps the double.Parse in timer1_Tick
                        // from failing.
                        if (double.TryParse(reading, out parsed))
                        {
                            array_push(reading, temperature);
                            showlist(reading);
                        }

                    }
                }
                catch
                {
                    // Any receive error, including the socket being closed by Stop, drops the
                    // client from the table and ends its loop.
                    _sessionTable.Remove(remote);
                    break;
                }
                
            }
            Client.Close();
        }

        private void main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Yes lets the close go ahead; No hides the form to the tray and cancels the close.
            DialogResult id = MessageBox.Show(this, "确定退出？选择是退出，选择否最小化到托盘", "提示 ",MessageBoxButtons.YesNo);
            if (id == DialogResult.Yes)
            {
                if (socketThread != null)
                {
                    socketThread.Abort();
                }
            }
            else
            {
                this.Visible = false;
                // Reset so that showing it again from the tray opens a normal window.
                WindowState = FormWindowState.Normal;
                e.Cancel = true;
            }
        }

        private void ServerStart_Click_1(object sender, EventArgs e)
        {
            // On bad text nothing starts; on success the out argument has already set setPort for
            // Listen.
            if (!int.TryParse(Port.Text, out setPort))
            {
                showClientMsg("端口无效\r\n");
                return;
            }
            Settings.Default.Port = Port.Text;
            Settings.Default.Save();
            ThreadStart threadStart = new ThreadStart(this.Listen);
            socketThread = new Thread(threadStart);
            socketThread.Start();
            detail.Text="服务已启动，等待客户端连接";
            // Stop is only enabled after a start, since it relies on newsock and _sessionTable
            // created by Listen.
            ServerStart.Enabled = false;
            ServerStop.Enabled = true;

        }
        private void ServerStop_Click_1(object sender, EventArgs e)
        {
            socketThread.Interrupt();
            socketThread.Abort();
            // Closing the listener ends the pending accept, which OnConnectRequest catches and
            // returns from.
            newsock.Close();
            // Holding SyncRoot makes concurrent Remove calls from the receive loops wait until the
            // enumeration finishes.
            lock (_sessionTable.SyncRoot)
            {
                foreach (Socket s in _sessionTable.Values)
                {
                    s.Close();
                }
            }
            detail.Text="服务已停止，客户端连接已断开";
            ServerStart.Enabled = true;
            ServerStop.Enabled = false;
        }
        /// <summary>
        /// Locks the form instance, the same lock timer1_Tick takes. Example: the 21st push shifts
        /// slots 1–19 down to 0–18 and writes the new reading into slot 19.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void array_push(string pushin,string[] pushlist)
        {
            if(pushtop<temperature.Length)
            {
                temperature[pushtop] = pushin;
                pushtop += 1;
            }
            else
            {
                temperature = unshift(temperature);
                temperature[temperature.Length - 1] = pushin;
            }
        }
        public void showlist(string str)
        {
            if(mylist.InvokeRequired)
            {
                MyInvoke my = new MyInvoke(showlist);
                this.mylist.Invoke(my, new object[] { str+"\r\n" });
            }
            else
            {
                mylist.AppendText(str + "\r\n");
            }
        }

        /// <summary>
        /// Returns a new array with each element one index lower and the last slot null: [a, b, c]
        /// becomes [b, c, null].
        /// </summary>
        public string[] unshift(string[] arr)
        {
            string[] newlist = new string[arr.Length];
            for (int i = arr.Length - 1; i > 0; i--)
            {
                newlist[i - 1] = arr[i];
            }
            return newlist;
        }

        private void test_Click(object sender, EventArgs e)
        {

        }

        private void testtest_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs on the UI thread every 1000 ms, even before the server starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void timer1_Tick(object sender, EventArgs e)
        {
            zedGraphControl1.GraphPane.XAxis.Scale.MaxAuto=true;
            double x = new XDate(DateTime.Now);
            double y = 0;
            int topid=0;
            // With no readings yet, index 0 is used; that slot is null, so 0 is plotted.
            if (pushtop != 0) { topid = pushtop - 1; }
             if (temperature[topid] == null)
            {
                y = 0;
            }
            else
            {
                y = double.Parse(temperature[topid]); 
            }
            
            // X is the current time as an XDate; with DateAsOrdinal the points are spaced by
            // order, not by elapsed time.
            list.Add(x, y);
            zedGraphControl1.AxisChange();
            zedGraphControl1.Refresh();
            // Trimming after the add keeps the list at 99 points between ticks, so at most 100 are
            // drawn.
            if (list.Count >= 100)
            {
                list.RemoveAt(0);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                // Mono's NotifyIcon does not join the container it is given, so it is disposed here;
                // left to its finalizer, it fails at exit.
                notify.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls; timer1 is enabled here, so plotting starts as soon as
        /// the form exists.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.detail = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.LocalIp = new System.Windows.Forms.TextBox();
            this.Port = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.ServerStart = new System.Windows.Forms.Button();
            this.notify = new System.Windows.Forms.NotifyIcon(this.components);
            this.ServerStop = new System.Windows.Forms.Button();
            this.mylist = new System.Windows.Forms.TextBox();
            this.zedGraphControl1 = new ZedGraph.ZedGraphControl();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // detail
            // 
            this.detail.Location = new System.Drawing.Point(12, 4);
            this.detail.Multiline = true;
            this.detail.Name = "detail";
            this.detail.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.detail.Size = new System.Drawing.Size(241, 417);
            this.detail.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(266, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(89, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "本地服务器地址";
            // 
            // LocalIp
            // 
            this.LocalIp.Location = new System.Drawing.Point(361, 6);
            this.LocalIp.Name = "LocalIp";
            this.LocalIp.ReadOnly = true;
            this.LocalIp.Size = new System.Drawing.Size(81, 21);
            this.LocalIp.TabIndex = 2;
            // 
            // Port
            // 
            this.Port.Location = new System.Drawing.Point(361, 33);
            this.Port.Name = "Port";
            this.Port.Size = new System.Drawing.Size(81, 21);
            this.Port.TabIndex = 4;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(266, 38);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "服务端口";
            // 
            // ServerStart
            // 
            this.ServerStart.Location = new System.Drawing.Point(268, 73);
            this.ServerStart.Name = "ServerStart";
            this.ServerStart.Size = new System.Drawing.Size(75, 23);
            this.ServerStart.TabIndex = 5;
            this.ServerStart.Text = "启动服务";
            this.ServerStart.UseVisualStyleBackColor = true;
            this.ServerStart.Click += new System.EventHandler(this.ServerStart_Click_1);
            // 
            // notify
            // 
            this.notify.Icon = this.Icon;
            this.notify.Text = "notifyIcon1";
            this.notify.Visible = true;
            // 
            // ServerStop
            // 
            this.ServerStop.Location = new System.Drawing.Point(361, 73);
            this.ServerStop.Name = "ServerStop";
            this.ServerStop.Size = new System.Drawing.Size(75, 23);
            this.ServerStop.TabIndex = 6;
            this.ServerStop.Text = "停止服务";
            this.ServerStop.UseVisualStyleBackColor = true;
            this.ServerStop.Click += new System.EventHandler(this.ServerStop_Click_1);
            // 
            // mylist
            // 
            this.mylist.Location = new System.Drawing.Point(259, 102);
            this.mylist.Multiline = true;
            this.mylist.Name = "mylist";
            this.mylist.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.mylist.Size = new System.Drawing.Size(183, 319);
            this.mylist.TabIndex = 9;
            // 
            // zedGraphControl1
            // 
            this.zedGraphControl1.Location = new System.Drawing.Point(480, 33);
            this.zedGraphControl1.Name = "zedGraphControl1";
            this.zedGraphControl1.ScrollGrace = 0D;
            this.zedGraphControl1.ScrollMaxX = 0D;
            this.zedGraphControl1.ScrollMaxY = 0D;
            this.zedGraphControl1.ScrollMaxY2 = 0D;
            this.zedGraphControl1.ScrollMinX = 0D;
            this.zedGraphControl1.ScrollMinY = 0D;
            this.zedGraphControl1.ScrollMinY2 = 0D;
            this.zedGraphControl1.Size = new System.Drawing.Size(577, 356);
            this.zedGraphControl1.TabIndex = 10;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1069, 437);
            this.Controls.Add(this.zedGraphControl1);
            this.Controls.Add(this.mylist);
            this.Controls.Add(this.ServerStop);
            this.Controls.Add(this.ServerStart);
            this.Controls.Add(this.Port);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.LocalIp);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.detail);
            this.Name = "main";
            this.Text = "Contoso Telecom http://contoso.example/ ";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.main_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
