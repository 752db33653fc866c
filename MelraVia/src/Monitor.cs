/*
 * Feeds the service view. The apps on this PC connect to a local named pipe and write raw 24-byte
 * reports; each connection is one flow, numbered in the order the connections arrive, and its
 * reports go to Traffic.Update until it closes, which Traffic.Disconnect records. RefreshService
 * reads the billing service's state for the service row, and Read builds the Status from both on
 * one clock.
 */
namespace MelraVia;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

internal sealed class Monitor : IDisposable
{
    /// <summary>
    /// The pipe the apps write their reports to.
    /// </summary>
    internal const string Pipe = "MelraVia.Traffic.v1";
    readonly Traffic traffic = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The last service row, kept so Read does not query the service manager on every tick.
    /// </summary>
    Row service;
    long flows;

    internal Monitor()
    {
        RefreshService();
        _ = Accept();
    }

    /// <summary>
    /// State 4 is running and 2 is start pending; no status block means the service is missing.
    /// </summary>
    internal void RefreshService()
    {
        var state = Installation.MachineState();
        service = state == null ? new("Не установлена", Tone.Bad) : state[1] == 4 ? new("Работает", Tone.Good) :
            state[1] == 2 ? new("Запускается", Tone.Pending) : new("Остановлена", Tone.Bad);
    }

    internal Status Read() => traffic.Read(clock.ElapsedMilliseconds, service);

    async Task Accept()
    {
        while (!stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(Pipe, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
            {
                pipe.Dispose();
                return;
            }
            _ = Receive(pipe, ++flows);
        }
    }

    /// <summary>
    /// Hands each complete 24-byte report to Traffic; a closed or broken connection ends the flow.
    /// </summary>
    async Task Receive(NamedPipeServerStream pipe, long id)
    {
        using (pipe)
        using (stop.Token.Register(pipe.Dispose))
        {
            var packet = new byte[24];
            try
            {
                for (int n = 0, read; ; n = 0)
                {
                    while (n < packet.Length && (read = await pipe.ReadAsync(packet, n, packet.Length - n).ConfigureAwait(false)) > 0)
                        n += read;
                    if (n < packet.Length) break;
                    traffic.Update(id, packet, clock.ElapsedMilliseconds);
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
            }
            traffic.Disconnect(id, clock.ElapsedMilliseconds);
        }
    }

    public void Dispose() => stop.Cancel();
}
