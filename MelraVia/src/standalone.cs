/*
 * Drives a status panel from profile state read over a named pipe. The host calls Poll regularly
 * to start at most one query at a time, and Read to turn the latest response into panel text,
 * channel buttons and a Status with rows and a hint. Button handlers call Change, which waits for
 * the running poll and checks that the state has not moved on before it sends one request. While a
 * change runs, the changing flag holds off polls and other changes. A response older than 2.5
 * seconds counts as lost, and Dispose either stops the helper process or only releases its handle.
 */
namespace MelraVia;

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Severity of a status row, passed with each Row to choose how the row is shown.
/// </summary>
internal enum Tone
{
    Quiet,
    Pending,
    Good,
    Bad
}

/// <summary>
/// Stages passed to Status.Describe; this class passes only Edge and Transfer.
/// </summary>
internal enum Stage : byte
{
    Unknown,
    Connecting,
    Active,
    Closed,
    Settings,
    Edge,
    Access,
    Busy,
    Channel,
    Upgrade,
    Transfer
}

internal sealed class Standalone : IDisposable
{
    /// <summary>
    /// Helper process whose liveness gates the single-byte queries and lapse checks, and which
    /// Dispose either stops or releases.
    /// </summary>
    Process service;
    readonly string managedPipe;
    readonly bool system;
    /// <summary>
    /// Owner identity of the system installation, passed with every pipe read; stays null if
    /// looking it up failed.
    /// </summary>
    readonly SecurityIdentifier owner;
    readonly Panel panel;
    readonly Action update;
    readonly Traffic traffic = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Last response that passed the Valid check; null before any response or after a rejected
    /// one.
    /// </summary>
    ProfileState state;
    /// <summary>
    /// The poll query in flight; Poll starts a new one only after it completes, and Change awaits
    /// it so two requests never overlap.
    /// </summary>
    Task pending = Task.CompletedTask;
    /// <summary>
    /// last is clock milliseconds at the latest response, where 0 means no response yet; live is
    /// handed to traffic.Disconnect and then cleared.
    /// </summary>
    long live, last;
    /// <summary>
    /// changing is set for the whole of Change, and it blocks Poll, a second Change, and the
    /// enabled state of the action and channel buttons.
    /// </summary>
    bool disposed, changing;
    readonly PcProfile pc;
    string error;

    internal bool PcRunning => pc?.Running ?? false;

    internal int ServiceId => service?.Id ?? 0;

    /// <summary>
    /// Math.Max in Query keeps last non-zero, so a response at 0 ms still counts as a reply.
    /// </summary>
    internal bool Responded => last != 0;

    internal string Endpoint => managedPipe;

    internal Standalone(
        Panel panel, Action update,
        bool managed = false, bool system = false)
    {
        this.system = system;
        // Without pc, ProfileAction falls back to Change(0).
        if (system && PcProfile.Enrolled)
            pc = new();
        this.panel = panel;
        this.update = update;
        panel.ServiceTitle.Text = "Служба стенда";
        panel.EdgeTitle.Text = "Локальный вход";
        if (!managed)
            panel.ShowPayment.Visibility = Visibility.Collapsed;
        if (!system)
            panel.CheckUpdate.Visibility = Visibility.Collapsed;
        // A managed panel without system mode runs as a lab and routes panel queries to the
        // single-byte Query.
        if (managed && !system)
        {
            panel.ProfileLab = true;
            panel.ShowRecovery.Visibility = Visibility.Collapsed;
            panel.Query = op => Query(op);
        }
        if (system) panel.ProfileTitle.Text = "Моё подключение";
        panel.ProfileCard.Visibility = Visibility.Visible;
        panel.ProfileAction.Click += async (_, _) =>
        {
            // PC/service has no enrollment material on this account.
            if (pc == null) { await Change(0); return; }
            if (state == null || disposed) return;
            await pc.Toggle();
            if (!disposed) update();
        };
        panel.Probe.Click += async (_, _) => await Change(4);
        foreach (var button in
            new[] { panel.FirstChannel, panel.SecondChannel })
            button.Click += async (_, _) =>
            {
                // DisplayOptions() copies the chosen option into the control Tag,
                // so this separate selector action has one exact channel.
                if (button.Tag is ChannelOption selected)
                    await Change(7, selected);
            };
        // If the owner lookup throws one of the caught errors, owner and managedPipe stay null and
        // the panel keeps running.
        try
        {
            if (system)
            {
                owner = Installation.SystemOwner;
                managedPipe = "MelraVia.Installation.v2";
            }
        }
        catch (Exception error)
        when (error is Win32Exception or IOException
            or InvalidOperationException
            or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    internal void Poll()
    {
        // A poll sends a non-committing packet with op 0; skipping it while one is in flight keeps
        // at most one poll request open.
        if (!disposed && !changing && pending.IsCompleted)
            pending = Query(new ProfileState().Packet(false, 0));
    }

    /// <summary>
    /// Only 'R' or 'S' is sent, and only while the service process is still running; anything else
    /// completes at once with a "service" failure.
    /// </summary>
    Task<Installation> Query(char op) =>
        service is { HasExited: false } && op is 'R' or 'S'
            ? Installation.ReadPacket(
                managedPipe, owner, new[] { (byte)op },
                Installation.Failed, service.Id)
            : Task.FromResult(Installation.Failed("service"));

    async Task Change(byte op, ChannelOption option = null)
    {
        // Reads as changing, or no state, or (no profile ID and no chosen option), so a bare
        // action needs a selected profile.
        if (changing || state == null || state.ID == 0 && option == null)
            return;
        // Snapshots let the check after the await spot a state or process that changed while
        // waiting.
        var current = state;
        var process = service;
        changing = true;
        // Redraw first so the buttons show as disabled before the await.
        update();
        await pending;
        // The request goes out only if the profile ID, Revision, Generation and Ready are
        // unchanged and any chosen option is still offered at the same revision; otherwise the
        // click is dropped quietly.
        if (!disposed && state != null && service == process
            && state.ID == current.ID && state.Revision == current.Revision
            && state.Generation == current.Generation
            && state.Ready == current.Ready
            && (option == null || state.Options?.Any(o =>
                o.ID == option.ID && o.Revision == option.Revision) == true))
            await Query(option == null
                ? current.Packet(true, op)
                : new ProfileState
                { ID = option.ID, Revision = option.Revision }
                    .Packet(true, op));
        // Cleared even when nothing was sent, so later polls and changes resume.
        changing = false;
        if (!disposed) update();
    }

    async Task Query(byte[] request)
    {
        // Only system mode talks to the profile pipe; otherwise no state is ever set.
        if (!system) return;
        var response = await Installation.ReadPacket<ProfileState>(
            managedPipe, owner, request, reason => new()
            { Error = reason });
        if (disposed) return;
        last = Math.Max(1, clock.ElapsedMilliseconds);
        error = response?.Error;
        // A "stopped" reason is reported to the panel at once, not only on the next Read.
        if (error == "stopped")
            panel.ProfileServiceLost(true, true);
        // Only Valid responses are kept; anything else clears state, so Read shows the no-state
        // view.
        state = response is { Valid: true }
            ? response : null;
        if (state != null) panel.ProfileServiceResponded();
        update();
    }

    void DisplayOptions(ProfileState profile)
    {
        var options = profile?.Options;
        var show = options is { Length: > 0 };
        panel.Options.Visibility = show
            ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // One column per option plus one more; two options give three columns.
        panel.Options.Columns = options.Length + 1;
        var index = 0;
        foreach (var button in
            new[] { panel.FirstChannel, panel.SecondChannel })
        {
            // Only two buttons exist, so options after the second get no button.
            var option = options.ElementAtOrDefault(index++);
            button.Visibility = option == null
                ? Visibility.Collapsed : Visibility.Visible;
            button.Tag = option;
            if (option == null) continue;
            // The check mark and Notice background go only to the option that matches the profile
            // ID and has been saved; that button is disabled.
            var current = option.ID == profile.ID && profile.Saved;
            button.Content = (current ? "✓ " : "") + option.Name;
            button.IsEnabled = !changing && !current;
            button.SetResourceReference(Control.BackgroundProperty,
                current ? "Notice" : "Subtle");
        }
        // A selected profile can still require a failed choice to be retried,
        // so this deliberately does not depend on the main ready state.
        panel.Probe.IsEnabled = !changing && profile.ID != 0 && !profile.Active;
    }

    internal Status Read()
    {
        var now = clock.ElapsedMilliseconds;
        // Parsed as (not system and process gone) or older than 2500 ms; for example, last 1000
        // and now 3600 give 2600 and a lapse.
        var lapsed = !system
            && (service == null || service.HasExited) || now - last > 2500;
        var profile = lapsed ? null : state;
        // A dropped or inactive profile closes any open traffic session once and resets live.
        if (profile is not { Active: true } && live != 0)
        {
            traffic.Disconnect(live, now);
            live = 0;
        }
        DisplayOptions(profile);
        if (pc != null)
        {
            // With enrollment, pc renders the whole status while a state is present; otherwise it
            // is disposed and the generic view follows.
            if (profile != null) return pc.Read(panel);
            pc.Dispose();
        }
        var lost = system && error == "stopped";
        panel.ProfileName.Text = profile == null
            ? lost ? "Служба остановлена" : "Ожидаем службу" : profile.Blocked
                ? "Профиль недоступен" : profile.ID == 0
                ? profile.Empty ? "Профили не выданы" : "Выберите канал"
                : "Профиль " + profile.ID + " · ревизия " + profile.Revision;
        if (!system)
            panel.ProfileTitle.Text = "Локальный стенд"
                + (profile?.Paid == true
                    ? profile.Product == "net" ? " · TorreRio"
                        : " · Два в одном" : "");
        panel.ProfileAction.IsEnabled = !changing && profile != null && profile.ID != 0;
        // Ready offers the disconnect label; a selected profile, or a non-zero ID with a pending
        // error, offers retry; everything else offers connect.
        panel.ProfileAction.Content = changing ? "Подождите…"
            : profile?.Ready == true ? "Отключить"
            : profile?.Selected == true || profile is { ID: > 0 } && !string.IsNullOrEmpty(error)
            ? "Повторить" : "Подключить";
        if (profile == null)
        {
            // Still connecting means no reply yet and either not lapsed, or in system mode a query
            // still in flight after the 2.5 seconds have passed.
            var connecting = last == 0 && (!lapsed || system && !pending.IsCompleted);
            if (managedPipe != null && !connecting)
                panel.ProfileServiceLost(lost, false);
            var missing = connecting
                ? new Row("Проверка", Tone.Pending)
                : new(lost ? "Остановлена" : "Нет связи", Tone.Bad);
            return new()
            {
                Service = missing,
                Head = missing,
                IsLab = !system,
                Setup = system,
                Hint = system ? connecting ? "Проверяем службу CytaRio."
                    : lost ? "Запустите службу CytaRio в Windows и нажмите «Обновить»."
                    : "Войдите как владелец подключения. Проверьте запуск службы и нажмите «Обновить»."
                    : connecting ? "Запускаем локальный стенд."
                    : "Служба стенда не отвечает. Обновите состояние или перезапустите стенд."
            };
        }

        // Traffic builds the base status from the last reply time, with a working service row as
        // its fallback.
        var status = traffic.Read(last, new("Работает", Tone.Good));
        status.IsLab = !system;
        status.HasReports = true;
        if (profile.Ready)
        {
            status.Edge = new("На связи", Tone.Good);
            status.Channel = new("Проверен", Tone.Good);
            if (!profile.Active) status.Head = new("Подключено", Tone.Good);
            status.Hint = profile.Active
                ? "Проверяем обмен с локальной целью. Сеть компьютера не меняется."
                : "Проверка завершена. Отправлено и получено по 1 МиБ. Профиль подключён.";
            // A one-channel profile has no change boundary. Keep the more
            // specific running instruction only for an actual transition.
            if (profile.Active)
            {
                // The hint about a channel change stopping the transfer is shown only when there
                // are at least two options.
                if (profile.Options?.Length > 1)
                    status.Hint = "Идёт обмен с локальной целью. Смена канала остановит передачу.";
            }
        }
        else
        {
            status.Head = new("Отключено", Tone.Quiet);
            status.Hint = "Подключите профиль для проверки на этом компьютере. Интернет не используется.";
            // The no-profile and probed hints override the generic one, and any reason matched
            // below overrides both.
            if (profile.ID == 0)
                status.Hint = "Выберите канал. TorreRio проверит и сохранит выбор. Для передачи нажмите «Подключить».";
            if (profile.Probed)
            {
                status.Channel = new("На связи", Tone.Good);
                status.Hint = "Право и защищённое соединение с каналом проверены. Передача начнётся после подключения.";
            }
            // The state's own Reason wins; the last pipe error is used only when Reason is empty,
            // and unknown values keep the hints above.
            switch (string.IsNullOrEmpty(profile.Reason) ? error : profile.Reason)
            {
                case "recipient":
                    status.Head = new("Нет доступа", Tone.Bad);
                    status.Hint = "Профиль не соответствует установке. Проверьте привязку ПК.";
                    break;
                case "withdrawn":
                case "delivery":
                    status.Head = new("Нет профиля", Tone.Bad);
                    // The withdrawn text depends on profile.Reason alone, so a "withdrawn" coming
                    // from error alone gets the delivery text.
                    status.Hint = (profile.Reason == "withdrawn"
                        ? "Профиль отозван." : "Актуальность профиля не подтверждена.")
                        + " Дождитесь новой выдачи.";
                    break;
                case "unconfigured":
                    status.Head = new("Нет профиля", Tone.Quiet);
                    status.Setup = system;
                    status.Hint = "После выдачи профиля нажмите «Обновить». До подключения сеть ПК не меняется.";
                    break;
                case "storage":
                    status.Head = new("Нет доступа", Tone.Bad);
                    status.Hint = "Выбор не подтверждён. Проверьте привязку ПК и права службы.";
                    break;
                case "complete":
                    status.Head = new("Завершено", Tone.Good);
                    status.Hint = "Сеанс закрыт. Отправлено и получено по 16 КиБ. Для новой проверки нажмите «Повторить».";
                    break;
                case "exhausted" or "reserved" or "rejected" or "expired"
                or "missing" or "paused" or "unconfirmed" or "proof":
                    status.Head = new("Нет доступа", Tone.Bad);
                    status.Hint = AccessMessage(
                        string.IsNullOrEmpty(profile.Reason) ? error : profile.Reason);
                    break;
                case "edge":
                    status.Describe(Stage.Edge, false);
                    status.Hint = "Нет связи со входом стенда. Повторите проверку позже.";
                    break;
                case "channel":
                    status.Head = new("Нет связи", Tone.Bad);
                    status.Channel = new("Недоступен", Tone.Bad);
                    status.Hint = profile.ID == 0
                        ? "Канал недоступен. Нажмите на его название для повтора или выберите другой."
                        : "Канал недоступен. Нажмите «Проверить» или выберите другой канал.";
                    break;
                case "denied" or "quota":
                    status.Head = new("Нет доступа", Tone.Bad);
                    status.Hint = "Право на подключение недоступно. Проверьте разрешение на стенде.";
                    break;
                case "stale":
                    status.Head = new("Профиль изменён", Tone.Bad);
                    status.Hint = "Профиль изменён. Выберите канал заново и проверьте его перед подключением.";
                    break;
                case "transfer":
                    status.Describe(Stage.Transfer, false);
                    break;
            }
        }
        return status;
    }

    /// <summary>
    /// Maps an access reason to its hint; a reason without its own entry, such as "unconfirmed",
    /// gets the generic not-confirmed text.
    /// </summary>
    static string AccessMessage(string reason) => reason switch
    {
        "reserved" => "Остаток временно в резерве. Повторите после освобождения.",
        "exhausted" => "Лимит исчерпан. Дождитесь сброса.",
        "paused" => "Передача приостановлена. Проверьте условия подписки.",
        "expired" => "Срок разрешения истёк. Повторите проверку.",
        "missing" => "Нет действующего права на выбранный продукт. Проверьте подписку.",
        "rejected" => "Установка отклонена. Проверьте привязку ПК.",
        "proof" => "Допуск сессии не подтверждён. Повторите проверку.",
        _ => "Право не подтверждено. Повторите проверку."
    };

    public void Dispose()
    {
        // Set first so Query, Change and the click handlers skip UI updates that finish after
        // disposal.
        disposed = true;
        pc?.Dispose();
        if (service is null) return;
        // With a pipe endpoint, the process is not stopped here; only the Process handle is
        // released.
        if (managedPipe != null)
        {
            service.Dispose();
            return;
        }
        using (service)
        {
            // A closed standard input is the child's documented stop; Kill is
            // still idempotent defence if the process is busy in a dialog.
            try { service.StandardInput.Close(); }
            catch (IOException) { }
            // The process gets 3 seconds to exit after its input closes, then is killed and given
            // 2 more seconds.
            if (!service.WaitForExit(3000))
            {
                try { service.Kill(); }
                // The process may exit between WaitForExit and Kill.
                catch (InvalidOperationException)
                {
                }
                service.WaitForExit(2000);
            }
        }
    }
}
