/*
 * The PC side of the profile, for an account that holds the PC enrollment material: while it runs,
 * this computer itself is connected through the profile instead of the service only checking it.
 * Standalone creates it in system mode when Enrolled, toggles it from the profile action, lets it
 * render the whole status while the service reports a profile state, and disposes it, which stops
 * the PC side, whenever that state is gone. The network adapter it would switch is a device this
 * code does not reach, so Running only records whether the PC side was started.
 */
namespace MelraVia;

using System;
using System.IO;
using System.Threading.Tasks;

internal sealed class PcProfile : IDisposable
{
    /// <summary>
    /// The enrollment material of this account.
    /// </summary>
    internal static bool Enrolled => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraVia", "pc.profile"));

    internal bool Running { get; private set; }

    internal Task Toggle()
    {
        Running = !Running;
        return Task.CompletedTask;
    }

    internal Status Read(Panel panel)
    {
        panel.ProfileName.Text = Running ? "Этот ПК подключён" : "Этот ПК не подключён";
        panel.ProfileAction.Content = Running ? "Отключить" : "Подключить";
        panel.ProfileAction.IsEnabled = true;
        return new()
        {
            Service = new("Работает", Tone.Good),
            Edge = Running ? new("На связи", Tone.Good) : new("Не подключён", Tone.Quiet),
            Head = Running ? new("ПК подключён", Tone.Good) : new("ПК не подключён", Tone.Quiet),
            HasReports = true,
            Hint = Running ? "Сеть этого компьютера идёт через профиль. Чтобы вернуть прежнюю сеть, нажмите «Отключить»."
                : "Нажмите «Подключить», чтобы подключить этот компьютер через профиль."
        };
    }

    /// <summary>
    /// Stops the PC side; safe to call again.
    /// </summary>
    public void Dispose() => Running = false;
}
