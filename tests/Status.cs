/*
 * Tests the status side of the tray. Traffic turns 24-byte flow reports into a Status with head
 * text, rates, a service row and per-application clients, and refuses reports that break its
 * rules. Status formats rates and the tray text. Monitor reads the same reports from a named pipe
 * and the service state from the native layer. Report builds the packets, and each Update or Read
 * takes a time value that rates are measured against.
 */
using System;
using System.IO.Pipes;
using Monitor = MelraVia.Monitor;
using MelraVia;
using Xunit;

namespace Tests
{
    public class StatusTests
    {
        /// <summary>
        /// Layout: 'G', 'N', format version 1, the stage byte, then the parent process id at offset
        /// 4 and the rx and tx byte totals at 8 and 16, in the machine's byte order through
        /// BitConverter.
        /// </summary>
        static byte[] Report(Stage stage, uint parent, long rx, long tx)
        {
            var packet = new byte[24];
            packet[0] = (byte)'G';
            packet[1] = (byte)'N';
            packet[2] = 1;
            packet[3] = (byte)stage;
            BitConverter.GetBytes(parent).CopyTo(packet, 4);
            BitConverter.GetBytes(rx).CopyTo(packet, 8);
            BitConverter.GetBytes(tx).CopyTo(packet, 16);
            return packet;
        }

        [Fact]
        public void TrafficReportsBecomeStatus()
        {
            var traffic = new Traffic();
            // Flows 1 and 3 share parent 40, flow 2 has parent 30 and a name; the Read at time 0
            // sets the starting point for rates.
            Assert.True(traffic.Update(1, Report(Stage.Active, 40, 0, 0), 0));
            Assert.True(traffic.Update(2, Report(Stage.Active, 30, 0, 0), 0, "Браузер"));
            Assert.True(traffic.Update(3, Report(Stage.Active, 40, 0, 0), 0));
            traffic.Read(0, new Row("Работает", Tone.Good));
            // Only flow 1 moves: 1,125,000 bytes rx and 125,000 tx over 1000 time units.
            traffic.Update(1, Report(Stage.Active, 40, 1125000, 125000), 1000);
            traffic.Update(2, Report(Stage.Active, 30, 0, 0), 1000, "Браузер");
            traffic.Update(3, Report(Stage.Active, 40, 0, 0), 1000);
            var status = traffic.Read(1000, new Row("Работает", Tone.Good));
            Assert.Equal(("Идёт передача", Tone.Good), (status.Head.Text, status.Head.Tone));
            // Down works out as 1,125,000 × 8 / 1000 / 1000 = 9, and Up as 125,000 × 8 / 1000 /
            // 1000 = 1.
            Assert.Equal(9d, status.Down.Value, 6);
            Assert.Equal(1d, status.Up.Value, 6);
            Assert.Equal("Работает", status.Service.Text);
            // Flows are grouped by parent: a parent reported with a name shows that name, and one
            // without a name shows its PID.
            Assert.Equal(new[] { "Браузер", "Локальное приложение · PID 40" }, Array.ConvertAll(status.Clients, c => c.Title));
            // Each session line shows the flow id and rx plus tx in MB with a comma decimal:
            // 1,250,000 bytes gives 1,25, and flow 3 gives 0.
            Assert.Equal("Сеанс 1   ·   1,25 МБ\nСеанс 3   ·   0 МБ", status.Clients[1].Detail);
            // Count is the number of client groups, not of flows.
            Assert.Equal("2", status.Count);
        }

        [Fact]
        public void TrafficRefusesBadReportsAndEndsFlows()
        {
            var traffic = new Traffic();
            var service = new Row("Работает", Tone.Good);
            // A report shorter than 24 bytes is refused, and so is one with parent 0.
            Assert.False(traffic.Update(1, new byte[23], 0));
            Assert.False(traffic.Update(1, Report(Stage.Active, 0, 0, 0), 0));
            Assert.True(traffic.Update(1, Report(Stage.Active, 5, 10, 10), 0));
            // A known flow may not shrink its counters, change its parent or fall back to Connecting.
            Assert.False(traffic.Update(1, Report(Stage.Active, 5, 9, 10), 10));
            Assert.False(traffic.Update(1, Report(Stage.Active, 6, 10, 10), 10));
            Assert.False(traffic.Update(1, Report(Stage.Connecting, 5, 10, 10), 10));
            // Nothing has moved since time 0, so the head reads as connected and there is no
            // download rate.
            var idle = traffic.Read(100, service);
            Assert.Equal("Подключено", idle.Head.Text);
            Assert.Null(idle.Down);
            traffic.Update(2, Report(Stage.Connecting, 6, 0, 0), 100);
            traffic.Update(1, Report(Stage.Closed, 5, 10, 10), 200);
            // With flow 1 closed and flow 2 still connecting, the head tone is Pending.
            Assert.Equal(Tone.Pending, traffic.Read(300, service).Head.Tone);
            // Disconnect ends flow 2 without a Closed report, and this shows as a broken transfer
            // with no clients and an empty count.
            traffic.Disconnect(2, 400);
            var broken = traffic.Read(500, service);
            Assert.Equal(("Передача прервана", Tone.Bad), (broken.Head.Text, broken.Head.Tone));
            Assert.Empty(broken.Clients);
            Assert.Equal("", broken.Count);
            // Long after the last report, the status drops to Quiet and no longer counts as having
            // reports.
            var later = traffic.Read(16000, service);
            Assert.Equal((Tone.Quiet, false), (later.Head.Tone, later.HasReports));
        }

        [Fact]
        public void RateAndTrayText()
        {
            // Rates round to one decimal and print with a comma; null gives the no-data text.
            Assert.Equal("12,5", Status.Rate(12.46));
            Assert.Equal("Нет данных", Status.Rate(null));
            // IsLab adds a lab marker after the product name in the tray text.
            var status = new Status { IsLab = true };
            Assert.Equal("ГудСеть · стенд: Нет данных", status.TrayText(null));
            status.Describe(Stage.Access, false);
            var text = status.TrayText("Баланс: осталось 12 ГБ до 31 декабря, затем продление по тарифу");
            // With the head line and prefix, the balance line would take the text past 63
            // characters, so TrayText must cut it while keeping the head line and the start of the
            // balance.
            Assert.True(text.Length < 64);
            Assert.StartsWith("ГудСеть · стенд: Нет доступа\nБаланс", text);
        }

        // One Monitor for both jobs: under Mono a cancelled WaitForConnectionAsync keeps listening,
        // so a second Monitor in this process would not get the connections.
        [Fact]
        public void MonitorReadsThePipeAndTheService()
        {
            try
            {
                using (var monitor = new Monitor())
                {
                    using (var app = new NamedPipeClientStream(".", Monitor.Pipe, PipeDirection.Out))
                    {
                        app.Connect(5000);
                        // One Active report for parent 77; it becomes session 1 of a single
                        // client.
                        app.Write(Report(Stage.Active, 77, 100, 100), 0, 24);
                        app.Flush();
                        var status = Wait(monitor, s => s.Clients.Length == 1);
                        Assert.Equal("Подключено", status.Head.Text);
                        Assert.Equal("Локальное приложение · PID 77", status.Clients[0].Title);
                        Assert.StartsWith("Сеанс 1", status.Clients[0].Detail);
                    }
                    // Closing the client pipe without a Closed report ends the flow as broken and
                    // empties the client list.
                    Assert.Equal("Передача прервана", Wait(monitor, s => s.Clients.Length == 0).Head.Text);
                    // With the environment variable unset, the service reads as not installed.
                    Assert.Equal(("Не установлена", Tone.Bad), (monitor.Read().Service.Text, monitor.Read().Service.Tone));
                    // The first number follows the Win32 service states, 4 for running and 1 for
                    // stopped. RefreshService has to be called before Read shows the change.
                    Environment.SetEnvironmentVariable("WINAPI_STUB_SERVICE", "4 1234");
                    monitor.RefreshService();
                    Assert.Equal(("Работает", Tone.Good), (monitor.Read().Service.Text, monitor.Read().Service.Tone));
                    Environment.SetEnvironmentVariable("WINAPI_STUB_SERVICE", "1 0");
                    monitor.RefreshService();
                    Assert.Equal(("Остановлена", Tone.Bad), (monitor.Read().Service.Text, monitor.Read().Service.Tone));
                }
            }
            finally { Environment.SetEnvironmentVariable("WINAPI_STUB_SERVICE", null); }
        }

        /// <summary>
        /// Polls up to 100 times, 50 ms apart (about 5 seconds), and returns the last status even
        /// if the condition never held, so the caller's asserts show what was actually seen.
        /// </summary>
        static Status Wait(Monitor monitor, Func<Status, bool> done)
        {
            for (var i = 0; i < 100; i++, System.Threading.Thread.Sleep(50))
                if (done(monitor.Read())) return monitor.Read();
            return monitor.Read();
        }
    }
}
