/*
 * Exercises the main window end to end through reflection on its private fields, real loopback TCP
 * clients and a pumped WinForms message loop. Each test gets a fresh shown form, and Dispose stops
 * any service still running so later tests can bind again. The helpers chain together: Start types
 * a port and clicks start, Connect waits for a new session entry, Send writes bytes and waits for
 * them in the log, and NewestPoint waits for a new chart point. Every wait pumps events with
 * DoEvents so queued UI work can run while the test thread waits.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GarlaNor;
using GarlaNor.Properties;
using Xunit;
using ZedGraph;

// Drives the window as a user does: its controls, their click handlers, its timer and TCP clients.
public class MainTests : IDisposable
{
    /// <summary>
    /// xUnit constructs this class anew for each Fact, so every test gets its own window; the field
    /// reads below go through reflection on it.
    /// </summary>
    main form = new main();

    /// <summary>
    /// PerformClick only acts on a visible, enabled button, so the form must be shown before any
    /// click.
    /// </summary>
    public MainTests()
    {
        form.Show();
    }

    public void Dispose()
    {
        // Clicks stop only while a service is still running, because clicking a disabled button
        // does nothing.
        if (Get<Button>("ServerStop").Enabled)
        {
            Get<Button>("ServerStop").PerformClick();
        }
        form.Dispose();
    }

    T Get<T>(string name)
    {
        // Reads a private instance field of main by name; a wrong name makes GetField return null,
        // and the call then throws NullReferenceException.
        return (T)typeof(main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    // The text of a box, with Mono's line ends made plain.
    string Text(string box)
    {
        return Get<TextBox>(box).Text.Replace("\r", "");
    }

    // The readings in the list, in order.
    string Listed()
    {
        // Splits on newlines and drops empty entries, so a trailing line end adds nothing; for
        // example "23.5\n30.0\n" becomes "23.5 30.0".
        return string.Join(" ", Text("mylist").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    static void PumpUntil(Func<bool> done)
    {
        // Gives up after ten seconds, and the final assert then fails the test instead of letting
        // it hang.
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < end)
        {
            // Lets queued messages, timer ticks and posted invokes run on this thread between
            // checks.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    static int FreePort()
    {
        // Port 0 asks the OS for any free loopback port; the listener is stopped at once so the
        // form can bind the number returned.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Types the port (a free one unless given), clicks 启动服务 and waits until it listens.
    int Start(int port = 0)
    {
        // Zero means pick a free port, while an explicit port is used as given, even an
        // out-of-range one such as 70000.
        port = port == 0 ? FreePort() : port;
        Get<TextBox>("Port").Text = port.ToString();
        Get<Button>("ServerStart").PerformClick();
        // Relies on the click having set socketThread; the thread's end marks the finished start
        // attempt, whether the bind worked or its error was logged.
        PumpUntil(() => !form.socketThread.IsAlive);
        return port;
    }

    TcpClient Connect(int port)
    {
        // Counts sessions before connecting, so the wait below looks for exactly one new entry for
        // this client.
        int clients = form._sessionTable.Count;
        TcpClient c = new TcpClient("127.0.0.1", port);
        PumpUntil(() => form._sessionTable.Count == clients + 1);
        return c;
    }

    // Sends one message and returns its line in the log.
    string Send(TcpClient c, string text)
    {
        // Counts log lines first, because the wait needs both a new line and a log ending in three
        // spaces, the text and a line end.
        int lines = Text("detail").Split('\n').Length;
        byte[] data = Encoding.UTF8.GetBytes(text);
        c.GetStream().Write(data, 0, data.Length);
        PumpUntil(() => Text("detail").Split('\n').Length > lines && Text("detail").EndsWith("   " + text + "\n"));
        string[] log = Text("detail").Split('\n');
        // The last element after splitting is the empty string after the final newline, so the
        // message's line is second from the end.
        return log[log.Length - 2];
    }

    double NewestPoint()
    {
        // Waits for one point more than there are now, for example 20 to 21, and returns the Y of
        // the last point.
        PointPairList list = Get<PointPairList>("list");
        int count = list.Count;
        PumpUntil(() => list.Count > count);
        return list[list.Count - 1].Y;
    }

    // Answers the next message box with the button of that name, from inside its modal loop.
    static void Answer(DialogResult answer)
    {
        // A WinForms timer ticks on this thread's message loop, which keeps running inside the
        // message box's modal loop, so the click lands while Close is blocked waiting.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += delegate
        {
            foreach (Form box in Application.OpenForms)
            {
                foreach (Control c in box.Controls)
                {
                    // Matches the button text against the enum name, "No" or "Yes", so this
                    // depends on the box showing English captions.
                    if (c is Button && c.Text == answer.ToString())
                    {
                        // The timer is disposed before the click so a later tick cannot answer the
                        // next box too.
                        t.Dispose();
                        ((Button)c).PerformClick();
                        return;
                    }
                }
            }
        };
        t.Start();
    }

    [Fact]
    public void Start_ShowsAddressSavedPortAndChart()
    {
        // Saves the port before a separate window is built, so that window must load it back; this
        // second window is never shown.
        Settings.Default.Port = "4321";
        using (main f = new main())
        {
            Assert.Equal("4321", ((TextBox)f.Controls["Port"]).Text);
            // Expects the first address the host name resolves to.
            Assert.Equal(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString(), ((TextBox)f.Controls["LocalIp"]).Text);
            ZedGraphControl chart = (ZedGraphControl)f.Controls["zedGraphControl1"];
            Assert.Equal("Fabrikam网络热敏模块", chart.GraphPane.Title.Text);
            Assert.Equal("温度统计图", chart.GraphPane.CurveList[0].Label.Text);
        }
    }

    [Fact]
    public void StartService_SavesPortListensAndSwapsButtons()
    {
        int port = Start();
        Assert.StartsWith("服务已启动，等待客户端连接", Text("detail"));
        Assert.False(Get<Button>("ServerStart").Enabled);
        Assert.True(Get<Button>("ServerStop").Enabled);
        // Reload rereads the stored config, which proves the port was saved and not only held in
        // memory.
        Settings.Default.Reload();
        Assert.Equal(port.ToString(), Settings.Default.Port);
        using (TcpClient c = Connect(port))
        {
            // The connect message is polled for rather than asserted at once.
            PumpUntil(() => Text("detail").Contains("连接成功。"));
        }
    }

    [Fact]
    public void StartService_BadPortOrBindErrorIsLogged()
    {
        Settings.Default.Reload();
        string saved = Settings.Default.Port;
        // A non-numeric port is rejected at the click: one line is logged, the start button stays
        // enabled and the saved port is unchanged.
        Get<TextBox>("Port").Text = "abc";
        Get<Button>("ServerStart").PerformClick();
        Assert.Equal("端口无效\n", Text("detail"));
        Assert.True(Get<Button>("ServerStart").Enabled);
        Settings.Default.Reload();
        Assert.Equal(saved, Settings.Default.Port);
        // Out of range: the error is logged, not thrown on the listener thread.
        Start(70000);
        // Waits for anything appended after the started message, which is the error text.
        PumpUntil(() => Text("detail").Length > "服务已启动，等待客户端连接".Length);
        Get<Button>("ServerStop").PerformClick();
        // Occupies a port on all interfaces, so the form's bind to the same port fails and is
        // logged.
        TcpListener taken = new TcpListener(IPAddress.Any, FreePort());
        taken.Start();
        try
        {
            Start(((IPEndPoint)taken.LocalEndpoint).Port);
            PumpUntil(() => Text("detail").Length > "服务已启动，等待客户端连接".Length);
        }
        finally
        {
            // Released in finally, so a failed wait still frees the port.
            taken.Stop();
        }
    }

    [Fact]
    public void Readings_ReachListAndChart()
    {
        // Before any service runs, the first new chart point is 0.
        Assert.Equal(0, NewestPoint());
        using (TcpClient c = Connect(Start()))
        {
            // Log lines start with the client's endpoint as the server sees it, followed by two
            // spaces.
            Assert.StartsWith(c.Client.LocalEndPoint + "  ", Send(c, "temperature:23.5#"));
            PumpUntil(() => Listed() == "23.5");
            Assert.Equal(23.5, NewestPoint());
        }
    }

    [Fact]
    public void Readings_LastTwentyKeepNewest()
    {
        using (TcpClient c = Connect(Start()))
        {
            // Sends twenty-one readings, 10.0 to 30.0, one more than the twenty that are kept.
            for (int i = 10; i <= 30; i++)
            {
                Send(c, "temperature:" + i + ".0#");
            }
            PumpUntil(() => Listed().EndsWith("30.0"));
        }
        // The oldest reading, 10.0, was dropped and the rest shifted down, so index 0 holds 11.0
        // and index 19 holds 30.0.
        Assert.Equal("11.0", form.temperature[0]);
        Assert.Equal("30.0", form.temperature[19]);
        Assert.Equal(30.0, NewestPoint());
    }

    [Fact]
    public void Readings_OthersOnlyLoggedAndShortOneEndsSession()
    {
        int port = Start();
        using (TcpClient c = Connect(port))
        {
            // Each of these lacks the prefix, the closing # or a parseable number, so it is logged
            // but never listed.
            Send(c, "hello");
            Send(c, "temperature:23.5");
            Send(c, "23.5#");
            Send(c, "temperature:abcd#");
            Assert.Equal("", Listed());
            // A reading this short ends the session instead of being listed, and the session table
            // then empties.
            Send(c, "temperature:1#");
            PumpUntil(() => form._sessionTable.Count == 0);
            // Bytes sent after the session ended must not show up in the log.
            byte[] late = Encoding.UTF8.GetBytes("temperature:22.0#");
            c.GetStream().Write(late, 0, late.Length);
            using (TcpClient other = Connect(port))
            {
                // A fresh client shows that the server still accepts connections after one session
                // has ended.
                Send(other, "temperature:33.3#");
                PumpUntil(() => Listed() == "33.3");
            }
            Assert.DoesNotContain("22.0", Text("detail"));
        }
    }

    [Fact]
    public void Clients_EachNamedAndRemovedByItsOwnAddress()
    {
        int port = Start();
        TcpClient a = Connect(port);
        using (TcpClient b = Connect(port))
        {
            IPEndPoint aEnd = (IPEndPoint)a.Client.LocalEndPoint, bEnd = (IPEndPoint)b.Client.LocalEndPoint;
            string log = Text("detail"), connected = aEnd + "连接成功。";
            // Takes the rest of a's connect line, which is the time stamp written when a
            // connected.
            string connectedAt = log.Substring(log.IndexOf(connected) + connected.Length).Split('\n')[0];
            // Waits a full second so the message's time stamp cannot equal the connect time.
            Thread.Sleep(1000);
            // A message carries its own arrival time, not the time its client connected.
            Assert.DoesNotContain(connectedAt, Send(a, "temperature:29.0#"));
            Assert.StartsWith(aEnd + "  ", Send(a, "temperature:30.0#"));
            Assert.StartsWith(bEnd + "  ", Send(b, "temperature:21.5#"));
            Assert.StartsWith(aEnd + "  ", Send(a, "temperature:31.0#"));
            PumpUntil(() => Listed() == "29.0 30.0 21.5 31.0");
            // Closing a removes only the session keyed by its own endpoint, so b's entry stays.
            a.Close();
            PumpUntil(() => !form._sessionTable.ContainsKey(aEnd));
            Assert.True(form._sessionTable.ContainsKey(bEnd));
        }
    }

    [Fact]
    public void StopService_ClosesListenerAndClientsThenStartsAnew()
    {
        int port = Start();
        using (TcpClient c = Connect(port))
        {
            // Stopping replaces the log with a single message and swaps the buttons back.
            Get<Button>("ServerStop").PerformClick();
            Assert.Equal("服务已停止，客户端连接已断开", Text("detail"));
            Assert.True(Get<Button>("ServerStart").Enabled);
            Assert.False(Get<Button>("ServerStop").Enabled);
            c.ReceiveTimeout = 5000;
            // A Read that returns 0 means the server closed the connection, and the five-second
            // timeout keeps a missed close from hanging the test.
            Assert.Equal(0, c.GetStream().Read(new byte[8], 0, 8));
            // Nothing listens anymore, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }
        // Restarting on the same port must work, which shows the old listener released it.
        using (TcpClient c = Connect(Start(port)))
        {
            Send(c, "temperature:19.0#");
            PumpUntil(() => Listed() == "19.0");
        }
    }

    [Fact]
    public void Tray_MinimizeHidesAndIconClickRestores()
    {
        form.WindowState = FormWindowState.Minimized;
        PumpUntil(() => !form.Visible);
        NotifyIcon notify = Get<NotifyIcon>("notify");
        Assert.NotNull(notify.Icon);
        // NotifyIcon has no public way to raise Click, so its protected OnClick is invoked through
        // reflection.
        typeof(NotifyIcon).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(notify, new object[] { EventArgs.Empty });
        PumpUntil(() => form.Visible && form.WindowState == FormWindowState.Normal);
    }

    [Fact]
    public void Close_AsksNoHidesToTrayYesEnds()
    {
        // Queues the No answer before Close, whose confirmation box blocks inside that call.
        Answer(DialogResult.No);
        form.Close();
        PumpUntil(() => !form.Visible);
        // Answering No keeps the form alive but hidden.
        Assert.False(form.IsDisposed);
        Answer(DialogResult.Yes);
        form.Close();
        PumpUntil(() => form.IsDisposed);
        // The tray icon goes with the window; left to its finalizer under Mono, it fails at exit.
        Assert.Null(Get<NotifyIcon>("notify").Icon);
    }
}
