/*
 * Tracks live network flows by id and turns their byte counters into a connection stage, a
 * per-application session list, and download and upload rates in megabits per second. Raw 24-byte
 * reports come in through Update, which decodes them for Observe. Disconnect drops a flow
 * directly. Read prunes silent flows, samples rates and builds the Status. Every entry point holds
 * the lock on the flow dictionary, so Sample and TryTotals only run under it. Any change in the
 * set of active flows resets the sampling baseline, so no rate spans two different flow sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraVia
{
    internal sealed class Traffic
    {
        /// <summary>
        /// last and ended record the stage and time of the most recent flow ending. Read reports
        /// that stage for 3 s after a Closed ending and for 15 s after any other ending.
        /// </summary>
        Stage last;
        const long SampleMs = 900;
        /// <summary>
        /// received and sent hold the active-flow byte totals at time sampled; complete says
        /// whether that baseline was a full reading.
        /// </summary>
        long ended, sampled, received, sent;
        bool complete;
        double? down;
        double? up;
        readonly Dictionary<long, Flow> flows = new Dictionary<long, Flow>();

        /// <summary>
        /// Sums the counters of active flows. It fails when there are none, or when any active
        /// flow's last report is in the future or at least 900 ms old.
        /// </summary>
        bool TryTotals(long now, out long rx, out long tx)
        {
            rx = tx = 0;
            var any = false;
            foreach (var item in flows.Values)
                if (item.Stage == Stage.Active)
                {
                    if (item.Seen > now || now - item.Seen >= SampleMs) return false;
                    any = true;
                    rx += item.Rx;
                    tx += item.Tx;
                }

            return any;
        }

        /// <summary>
        /// A rate needs a full baseline and a full reading no more than 2.5 s apart; otherwise it
        /// becomes null. Example: 1,125,000 more bytes received over 1000 ms gives 1,125,000 × 8 /
        /// 1000 / 1000 = 9 Mbit/s.
        /// </summary>
        void Sample(long now, bool reset)
        {
            var elapsed = now - sampled;
            if (!reset && elapsed < SampleMs) return;
            long rx, tx;
            var ready = TryTotals(now, out rx, out tx);
            var valid = !reset && elapsed <= 2500 && complete && ready;
            down = valid ? (rx - received) * 8d / elapsed / 1000d : (double?)null;
            up = valid ? (tx - sent) * 8d / elapsed / 1000d : (double?)null;
            complete = ready;
            sampled = now;
            // A partial reading stores zero and clears complete, so the next sample cannot compute
            // a rate from it.
            received = ready ? rx : 0;
            sent = ready ? tx : 0;
        }

        /// <summary>
        /// Packet layout is 'G', 'N', version 1 and stage 1–10, then the parent as a uint32 at
        /// offset 4, and rx and tx as int64 at offsets 8 and 16, all in the machine's byte order.
        /// </summary>
        internal bool Update(long id, byte[] packet, long now, string name = null)
        {
            if (packet.Length != 24 || packet[0] != 'G' || packet[1] != 'N' || packet[2] != 1 ||
                packet[3] < 1 || packet[3] > 10) return false;
            var stage = (Stage)packet[3];
            var parent = BitConverter.ToUInt32(packet, 4);
            var rx = BitConverter.ToInt64(packet, 8);
            var tx = BitConverter.ToInt64(packet, 16);
            return Observe(id, stage, parent, rx, tx, now, name);
        }

        internal bool Observe(long id, Stage stage, uint parent, long rx, long tx, long now, string name)
        {
            // Each counter must lie between 0 and 2,097,152 bytes.
            if (parent == 0 || rx < 0 || tx < 0 || rx > 2097152 || tx > 2097152) return false;
            lock (flows)
            {
                Flow previous;
                var known = flows.TryGetValue(id, out previous);
                // A known flow must keep its parent, never shrink its counters and never fall back
                // from Active to Connecting.
                if (known && (parent != previous.Parent || rx < previous.Rx || tx < previous.Tx ||
                    previous.Stage == Stage.Active && stage == Stage.Connecting)) return false;
                var wasActive = known && previous.Stage == Stage.Active;
                // A baseline reset is needed when a flow enters or leaves Active, or resumes after
                // more than 2 s of silence. It runs after the dictionary update, so the new
                // baseline covers the new flow set.
                var boundary = wasActive != (stage == Stage.Active) || wasActive && now - previous.Seen > 2000;
                // Stages ordered at or after Closed end the flow.
                if (stage >= Stage.Closed)
                {
                    flows.Remove(id);
                    last = stage;
                    ended = now;
                }
                else flows[id] = new Flow { Parent = parent, Name = name, Number = id, Stage = stage, Rx = rx, Tx = tx, Seen = now };
                if (boundary) Sample(now, true);
            }
            return true;
        }

        internal void Disconnect(long id, long now)
        {
            lock (flows)
            {
                Flow flow;
                if (!flows.TryGetValue(id, out flow)) return;
                flows.Remove(id);
                if (flow.Stage == Stage.Active) Sample(now, true);
                // A disconnect is recorded as Transfer, so Read reports it within its 15 s window.
                last = Stage.Transfer;
                ended = now;
            }
        }

        sealed class Flow
        {
            internal uint Parent;
            internal string Name;
            internal long Number;
            internal Stage Stage;
            internal long Rx, Tx;
            internal long Seen;
        }

        internal Status Read(long now, Row service)
        {
            lock (flows)
            {
                var stale = false;
                // Flows unreported for more than 2 s are removed; losing an active one forces a
                // baseline reset.
                foreach (var id in flows.Where(x => now - x.Value.Seen > 2000).Select(x => x.Key).ToList())
                {
                    if (flows[id].Stage == Stage.Active) stale = true;
                    flows.Remove(id);
                }
                Sample(now, stale);
                var items = flows.Values.Where(x => x.Stage == Stage.Active).ToList();
                // Example: with no flows and a Closed ending 2 s ago the stage is Closed; 4 s ago
                // it is Unknown.
                var stage = items.Count > 0 ? Stage.Active : flows.Count > 0 ? Stage.Connecting :
                    now - ended <= (last == Stage.Closed ? 3000 : 15000) ? last : Stage.Unknown;
                var status = new Status { Service = service, HasReports = stage != Stage.Unknown };
                // Builds one client per parent id, in id order, listing each session's combined
                // traffic in decimal megabytes.
                status.Clients = items.GroupBy(x => x.Parent).OrderBy(g => g.Key).Select(g => new Client
                {
                    Title = g.First().Name ?? "Локальное приложение · PID " + g.Key,
                    Detail = string.Join("\n", g.OrderBy(x => x.Number).Select(x =>
                        string.Format(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"),
                        "Сеанс {0}   ·   {1:0.###} МБ", x.Number, (x.Rx + x.Tx) / 1000000d)))
                }).ToArray();
                // Rates are copied only while a flow is active.
                if (stage == Stage.Active)
                {
                    status.Down = down;
                    status.Up = up;
                }
                // A null rate compares as false, so motion is reported only for a measured
                // positive rate.
                status.Describe(stage, status.Down > 0 || status.Up > 0);
                return status;
            }
        }
    }
}
