/*
 * One status snapshot for the tray and the panel: a headline, the service, entry and channel rows,
 * the two rates, a hint and the list of applications. Traffic and Standalone fill it, Describe
 * turns a connection stage into the rows the callers leave to it, and Rate and TrayText render it
 * for the large metrics and the tray tooltip.
 */
namespace MelraVia;

using System.Globalization;

/// <summary>
/// One status line: its text and the tone it is shown in.
/// </summary>
internal sealed class Row
{
    internal Row(string text, Tone tone)
    {
        Text = text;
        Tone = tone;
    }

    internal string Text { get; }
    internal Tone Tone { get; }
}

/// <summary>
/// One application in the clients card: its name and one line per session.
/// </summary>
internal sealed class Client
{
    internal string Title { get; set; }
    internal string Detail { get; set; }
}

internal sealed class Status
{
    static readonly Row Unknown = new("Нет данных", Tone.Quiet);
    Client[] clients = new Client[0];

    internal Row Service { get; set; } = Unknown;
    internal Row Head { get; set; } = Unknown;
    internal Row Edge { get; set; } = Unknown;
    internal Row Channel { get; set; } = Unknown;
    /// <summary>
    /// Rates in Mbit/s; null when no rate was measured.
    /// </summary>
    internal double? Down { get; set; }
    internal double? Up { get; set; }
    internal string Hint { get; set; } = "";
    internal bool Setup { get; set; }
    internal bool IsLab { get; set; }
    internal bool HasReports { get; set; }

    /// <summary>
    /// Never null, because Panel reads its Length; null is stored as an empty list.
    /// </summary>
    internal Client[] Clients
    {
        get => clients;
        set => clients = value ?? new Client[0];
    }

    /// <summary>
    /// How many applications are listed, or nothing when the list is empty.
    /// </summary>
    internal string Count => clients.Length == 0 ? "" : clients.Length.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Sets the headline, the entry and channel rows and the hint for a connection stage. moving
    /// tells an active connection with measured traffic from an idle one. The service row is left
    /// as the caller set it.
    /// </summary>
    internal void Describe(Stage stage, bool moving)
    {
        switch (stage)
        {
            case Stage.Connecting:
                Head = Edge = Channel = new("Подключение…", Tone.Pending);
                Hint = "Приложение подключается через ГудМост.";
                break;
            case Stage.Active:
                Head = new(moving ? "Идёт передача" : "Подключено", Tone.Good);
                Edge = new("На связи", Tone.Good);
                Channel = new("Открыт", Tone.Good);
                Hint = moving ? "Данные приложений идут через ГудМост." : "Соединение открыто, обмена сейчас нет.";
                break;
            case Stage.Closed:
                Head = new("Соединение закрыто", Tone.Quiet);
                Edge = Channel = Unknown;
                Hint = "Приложение закрыло соединение.";
                break;
            case Stage.Settings:
                Head = new("Ошибка настроек", Tone.Bad);
                Hint = "Проверьте настройки приложения и повторите подключение.";
                break;
            case Stage.Edge:
                Head = Edge = new("Нет связи", Tone.Bad);
                Hint = "Нет связи со входом. Повторите подключение позже.";
                break;
            case Stage.Access:
                Head = new("Нет доступа", Tone.Bad);
                Hint = "Право на подключение не подтверждено. Проверьте подписку в разделе «Оплата».";
                break;
            case Stage.Busy:
                Head = Edge = new("Вход занят", Tone.Bad);
                Hint = "Вход перегружен. Повторите подключение позже.";
                break;
            case Stage.Channel:
                Head = Channel = new("Канал недоступен", Tone.Bad);
                Hint = "Канал недоступен. Повторите подключение позже.";
                break;
            case Stage.Upgrade:
                Head = new("Нужно обновление", Tone.Bad);
                Hint = "Обновите ГудСеть, чтобы продолжить.";
                break;
            case Stage.Transfer:
                Head = Channel = new("Передача прервана", Tone.Bad);
                Hint = "Соединение прервалось. Подключитесь снова.";
                break;
            default:
                Head = Edge = Channel = Unknown;
                Hint = "Откройте приложение, которое подключается через ГудМост.";
                break;
        }
    }

    /// <summary>
    /// A rate with one decimal, or a short placeholder that Panel shows without a unit.
    /// </summary>
    internal static string Rate(double? speed) =>
        speed?.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) ?? "Нет данных";

    /// <summary>
    /// The tray tooltip: the headline and, when held, the balance. NotifyIcon refuses 64 or more
    /// characters, so the text is cut to 63.
    /// </summary>
    internal string TrayText(string balance)
    {
        var text = "ГудСеть" + (IsLab ? " · стенд" : "") + ": " + Head.Text +
            (balance == null ? "" : "\n" + balance);
        return text.Length < 64 ? text : text.Substring(0, 62) + "…";
    }
}
