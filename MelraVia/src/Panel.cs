/*
 * Drives a tray flyout window with three stacked screens, Dashboard, Billing and Restore, which
 * are switched by toggling their Visibility. Status snapshots from the tray arrive through Reveal
 * and Update and repaint the dashboard. The billing and transfer screens run async checks (Lookup,
 * LookupCase, ReadAccount) that read the installation code with a five-second limit and then ask
 * the service. Each check captures a counter (request or accountRequest), so any answer that
 * arrives after Back, a screen change or a newer check is dropped. Loading holds the running
 * billing or transfer check, and the Retry, Free, Pay and transfer handlers act only once it has
 * completed. Update checks run separately through Check, and Theme swaps brushes in the window
 * resources, which DynamicResource and SetResourceReference bindings pick up.
 */
namespace MelraVia;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading;
using System.Net.Http;
using System.Reflection;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

// Реализует окно состояния ГудМоста в области уведомлений Windows.
// Панель следит за состоянием и позволяет открыть дополнительные параметры.
public partial class Panel : Window {
    // Отключает скрытие перед явным выходом из приложения.
    internal bool CanClose;
    // Включает локальный стенд без реальных платежей.
    internal bool ProfileLab;
    /// <summary>
    /// Supplies the installation code reader and the copy and send actions used by the account,
    /// billing and transfer screens.
    /// </summary>
    private readonly Payment payment;
    // Сохраняет последний прочитанный код установки.
    private string? code;
    // Сохраняет метку ПК, для которой выбран бесплатный тариф.
    private string? freeMark;
    // Отменяет ответы устаревших обращений к API.
    private int request;
    // Разрешает отменить проверку, если служба остановится.
    private bool cancelOnStop;
    /// <summary>
    /// Set by RetryClick when a check is already running. Lookup reads it to repeat an offline
    /// background query with 'S' and to return focus to Retry afterwards.
    /// </summary>
    private bool retryRequested;
    /// <summary>
    /// Lookup compares PaymentNote against this text so that a background re-check does not erase
    /// the copy confirmation.
    /// </summary>
    private const string CodeCopied = "Код скопирован.";
    // Содержит последний ответ внутреннего API.
    private Installation? result;
    // Хранит краткую сводку тарифа и срок её актуальности.
    private string? balance;
    /// <summary>
    /// Unix seconds after which Balance returns null. ShowBalance sets it, and ClearBalance resets
    /// it to 0.
    /// </summary>
    private long balanceUntil;
    // Возвращает сводку тарифа, пока она не устарела.
    internal string? Balance => balance != null &&
        DateTimeOffset.UtcNow.ToUnixTimeSeconds() < balanceUntil ? balance : null;
    // Хранит ручной выбор темы на текущий запуск.
    private bool? chosenTheme;
    // Сохраняет последнее состояние для перерисовки после смены темы.
    private Status? currentStatus;
    // Отменяет ответы устаревших обращений к номеру счёта.
    private int accountRequest;
    // Позволяет дождаться проверок в тестах.
    internal Task Loading { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Task of the latest ReadAccount, started by Reveal and BackClick.
    /// </summary>
    internal Task AccountRead { get; private set; } = Task.CompletedTask;
    // Просит трей перечитать состояние.
    internal event System.Action? Refresh;
    // Сообщает трею, что нужно сразу обновить заголовок.
    internal event System.Action? BalanceChanged;
    // Позволяет подставить проверку установки в тестах.
    internal Func<char, Task<Installation>> Query = Installation.Query;
    // Позволяет подставить поиск обновления в тестах.
    internal Func<CancellationToken, Task<Release?>> FetchRelease = Release.Latest;
    // Позволяет подставить проверку заявки на перенос в тестах.
    internal Func<char, string, Task<Recovery>> RequestCase = (op, ticket) =>
        Recovery.Read("MelraVia.Installation.v2", Installation.SystemOwner, op, ticket, 0);
    internal static readonly Version Installed =
        new(typeof(Panel).Assembly.GetName().Version!.ToString(3));
    /// <summary>
    /// After StartUpdates, runs Check(true) every five minutes until StopUpdates stops it.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Cancelled by StopUpdates. Check then refuses to start, a running check ends silently, and
    /// download tokens are linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null only while a download runs. CheckUpdateClick cancels it instead of starting a
    /// check, and the catch block uses it to choose the failure text.
    /// </summary>
    private CancellationTokenSource? download;
    /// <summary>
    /// The newer release last found by Check, or null when there is none.
    /// </summary>
    private Release? offer;
    /// <summary>
    /// busy keeps Check from overlapping itself. ready records whether the offered package can be
    /// installed without another download.
    /// </summary>
    private bool busy, ready;
    // Текущая заявка на перенос и право её открыть.
    private Recovery? restore;
    /// <summary>
    /// Computed when ShowRecovery is clicked: true when there is no paid active plan. It is cleared
    /// when the server reports a paid plan, a refresh or a completed transfer, and it gates the
    /// open and accept actions.
    /// </summary>
    private bool canTransfer;
    /// <summary>
    /// Keeps the window alive as a flyout. Escape, losing focus and a close request all hide the
    /// window unless CanClose is set. Hiding calls Back, so the next Reveal starts on the dashboard
    /// with no billing data left over.
    /// </summary>
    internal Panel(Payment payment) {
        this.payment = payment;
        InitializeComponent();
        // Whether the meter is shown depends on the pixel width of the fill, so a width change has
        // to re-evaluate it.
        PlanInfo.SizeChanged += (_, _) => FitMeter();
        // Показывает карточку тарифа, когда на неё переходит фокус.
        BalanceTitle.GotKeyboardFocus += (_, _) => {
            // Scrolls the balance card into the viewport so a keyboard user can see what got
            // focus.
            BalanceCard.BringIntoView();
        };
        BuildLabel.Text = $"ГудСеть {Installed}";
        // Brush resources must exist before the first Update, because ColorFor and Update index
        // Resources directly.
        Theme(SystemDark());
        PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Escape) {
                Hide();
            }
        };
        // Window.Close from the title bar or the system menu is turned into Hide; only an explicit
        // exit with CanClose set really closes the window.
        Closing += (_, e) => {
            if (!CanClose) {
                e.Cancel = true;
                Hide();
            }
        };
        // Clicking anywhere outside the window dismisses it.
        Deactivated += (_, _) => Hide();
        // With SizeToContent set to Height, content changes resize the window, so it is
        // re-anchored to the corner after each change.
        SizeChanged += (_, _) => Position();
        // Any hide resets the billing and transfer screens through Back and bumps request, which
        // abandons a check that is still running.
        IsVisibleChanged += (_, _) => {
            if (!IsVisible) {
                Back();
            }
        };
    }

    // Читает тему приложений из раздела Personalize.
    internal static bool SystemDark() => Equals(
        Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows" +
            @"\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 1), 0);
    // Перерисовывает графику и цвета без отдельного набора словарей.
    internal void Theme(bool dark) {
        // Builds a frozen brush for the active theme and replaces the resource entry. Every
        // DynamicResource and SetResourceReference that uses the key then switches to it, while
        // brushes copied earlier by ColorFor keep the old colour until Update runs again.
        void Set(string key, string light, string night) {
            var color = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(dark ? night : light)!);
            color.Freeze();
            Resources[key] = color;
        }
        // В тёмной теме значок показывает солнце, в светлой — луну.
        ThemeIcon.Data = Geometry.Parse(dark ?
            "M8,4 A4,4 0 1 1 7.99,4 M8,0 V1 M8,15 V16 M0,8 H1 M15,8 H16 M2,2 L3,3 M13,13 L14,14 M2,14 L3,13 M13,3 L14,2" :
            "M15,13 A8,8 0 1 1 5,2 A8,8 0 0 0 15,13Z");
        // These keys are the names used in the XAML, in SetResourceReference calls and in
        // ColorFor. Renaming one means changing all of these places.
        Set("Base", "#faf8f5", "#101010");
        Set("Surface", "#fffdfa", "#202020");
        Set("Dim", "#60574f", "#bcb8b2");
        Set("Ink", "#241e19", "#f6f5f3");
        Set("Line", "#16201609", "#10ffffff");
        Set("Subtle", "#f2efeb", "#202020");
        Set("Accent", "#a04206", "#ff9a40");
        Set("Hover", "#26ff7a00", "#24ff7a00");
        Set("Notice", "#ffe7ce", "#382719");
        Set("Failure", "#fbe4e9", "#3b222b");
        Set("Good", "#176d4b", "#7cdeaf");
        Set("Bad", "#a22946", "#ff9aab");
    }

    /// <summary>
    /// Maps a tone to a theme brush; Pending uses Accent, and any tone not listed falls back to
    /// Dim. The brush is copied, not referenced, so a theme change needs Update to repaint it.
    /// </summary>
    private Brush ColorFor(Tone tone) => (Brush)Resources[tone switch {
        Tone.Bad => "Bad",
        Tone.Good => "Good",
        Tone.Pending => "Accent",
        _ => "Dim"
    }];
    // Выводит строку состояния её цветом.
    private void SetRow(TextBlock text, Row row) {
        // Text and colour come together from one Row, so a status line never shows one state's
        // text in another state's colour.
        text.Text = row.Text;
        text.Foreground = ColorFor(row.Tone);
    }
    // Показывает скорость и прячет единицу, если данных нет.
    private static void Metric(TextBlock text, TextBlock unit, double? speed) {
        // A number gets the large 26 size; the placeholder text that Status.Rate gives for null
        // gets 17, so it fits on one line without a unit.
        text.Text = Status.Rate(speed);
        text.FontSize = speed != null ? 26 : 17;
        unit.Visibility = speed != null ? Visibility.Visible : Visibility.Collapsed;
    }

    // Перерисовывает строки по снимку состояния, выбранному телом трея.
    internal void Update(Status state) {
        // Checked on every snapshot, so a tariff summary that has expired disappears on the next
        // tray refresh even if no billing check runs.
        ExpireBalance();
        // Kept so that ToggleTheme can repaint the directly assigned brushes.
        currentStatus = state;
        Dot.Fill = ColorFor(state.Head.Tone);
        Headline.Text = state.Head.Text;
        SetRow(Service, state.Service);
        SetRow(Edge, state.Edge);
        SetRow(Channel, state.Channel);
        Metric(Down, DownUnit, state.Down);
        Metric(Up, UpUnit, state.Up);
        // The notice box turns to the Failure background only for a Bad headline; every other tone
        // uses Notice.
        Notice.Background = (Brush)Resources[state.Head.Tone == Tone.Bad ?
            "Failure" : "Notice"];
        Hint.Text = state.Hint;
        // In setup mode the hint moves from the Notice box into FirstStep next to the Check
        // button. The profile action, notice and Refresh button are hidden, and the two groups of
        // controls are always swapped together.
        CheckProfile.Visibility = FirstStep.Visibility = state.Setup ?
            Visibility.Visible : Visibility.Collapsed;
        ProfileAction.Visibility = Notice.Visibility = RefreshButton.Visibility =
            state.Setup ? Visibility.Collapsed : Visibility.Visible;
        FirstStep.Text = state.Setup ? state.Hint : "";
        FirstStep.Foreground = state.Head.Tone == Tone.Bad ?
            (Brush)Resources["Bad"] : (Brush)Resources["Dim"];
        Count.Text = state.Count;
        // The list is rebuilt from scratch with two TextBlocks per client: a bold title and a
        // muted detail line.
        Clients.Children.Clear();
        foreach (var client in state.Clients) {
            Clients.Children.Add(new TextBlock {
                Text = client.Title, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            Clients.Children.Add(new TextBlock { Text = client.Detail,
                Style = (Style)Resources["Muted"], TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3) });
        }
        // Empty is visible only when there are no clients. Its text says whether reports exist at
        // all, or whether the apps have not reported yet.
        Empty.Visibility = state.Clients.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Требующее подтверждения состояние должно отличаться от пустого списка.
        Empty.Text = state.HasReports ?
            "Сейчас нет активных соединений." :
            "От приложений пока нет сведений.";
        // Local wall-clock time of this snapshot, shown next to "Обновлено".
        Updated.Text = DateTime.Now.ToString("HH:mm:ss");
        // Сбрасывает просроченную заявку на экране восстановления.
        if (Restore.IsVisible && restore?.Expires > 0 &&
                DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= restore.Expires) {
            ResetRecovery("Срок подтверждения истёк. Нажмите «Обновить».");
        }
        // Повторяет проверку, когда срок данных истёк или регистрация не завершена.
        if (Billing.IsVisible && Loading.IsCompleted && result != null) {
            if (result.Next > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= result.Next) {
                Loading = Lookup('R', scheduled: true);
            } else if (result.Confirmed && !result.Current) {
                Loading = Lookup('S');
            }
        }
    }
    // Прижимает окно к правому нижнему углу рабочей области.
    private void Position() {
        // MaxHeight matches the work area, so tall content scrolls inside Viewport instead of
        // running off screen.
        var area = SystemParameters.WorkArea;
        MaxHeight = area.Height;
        // Anchors the window 3 px from the right and bottom edges. Math.Max keeps the left and top
        // edges inside the work area when the window is larger.
        Left = Math.Max(area.Left, area.Right - Width - 3);
        Top = Math.Max(area.Top, area.Bottom - ActualHeight - 3);
    }
    // Увеличивает содержимое по масштабу текста Windows, не выходя за ширину экрана.
    internal void TextScale(int percent) {
        // The base width is 408 at 100 % and 428 above it. The scale is clamped to the range 1 to
        // 2.25 and capped so the window fits the work area minus 6 px. For example, 150 % on a
        // 1280-wide area gives min(1.5, 1274/428 ≈ 2.98) = 1.5, so Width = 642. At 225 % on an
        // 800-wide area the cap 794/428 wins, so Width = 794.
        double width = percent > 100 ? 428 : 408;
        var scale = Math.Min(Math.Max(1, Math.Min(225, percent) / 100d),
            (SystemParameters.WorkArea.Width - 6) / width);
        Width = Math.Ceiling(width * scale);
        ContentArea.LayoutTransform = new ScaleTransform(scale, scale);
    }
    // Показывает панель с актуальной темой, масштабом и состоянием.
    internal void Reveal(Status status) {
        // A theme chosen by hand in this run wins. Otherwise the Windows setting is read again on
        // every reveal, so a system change is picked up.
        Theme(chosenTheme ?? SystemDark());
        var factor = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility",
            "TextScaleFactor", 100);
        // If the value is missing or not a DWORD, the scale falls back to 100 %.
        TextScale(factor is int percent ? percent : 100);
        Update(status);
        Position();
        Show();
        Activate();
        if (Dashboard.IsVisible) {
            // The account number is read only when the dashboard is the screen being shown.
            AccountRead = ReadAccount();
        }
        Viewport.ScrollToTop();
        // Focus goes to the first useful control of whichever screen is visible, so keyboard users
        // start in a sensible place.
        if (Billing.IsVisible) {
            ToDashboard.Focus();
        } else if (Restore.IsVisible) {
            ToPayment.Focus();
        } else if (CheckProfile.IsVisible) {
            CheckProfile.Focus();
        } else {
            CloseButton.Focus();
        }
    }
    internal void ProfileServiceLost(bool stopped, bool fresh = false) {
        // The tariff summary is dropped on any service loss, even when the billing screen is not
        // open.
        ClearBalance();
        if (!Billing.IsVisible) {
            return;
        }
        // This handles a fresh stop while a check is running that allows cancellation. Bumping
        // request abandons that Lookup, clearing Loading lets Retry start a new one, and the
        // stopped state is then shown.
        if (fresh && stopped && cancelOnStop) {
            request++;
            cancelOnStop = false;
            Loading = Task.CompletedTask;
            Retry.IsEnabled = true;
        } else if (result?.Confirmed != true && result?.Error != "resumed" &&
                (!fresh || !stopped || result == null || result.Error == "stopped" || code == null)) {
            return;
        }
        // stopped selects the "stopped" text; any other loss selects the "service" text.
        result = Installation.Failed(stopped ? "stopped" : "service");
        PaymentNote.Text = "";
        DisplayPayment();
    }
    internal void ProfileServiceResponded() {
        // Acts only while the billing screen shows a "stopped" or "service" failure; the && is
        // evaluated before the ||.
        if (!Billing.IsVisible || result?.Error != "stopped" && result?.Error != "service") {
            return;
        }
        // The "resumed" marker shows that a check is needed. ProfileServiceLost treats it as
        // replaceable if the service drops again.
        result = Installation.Failed("resumed");
        DisplayPayment();
    }
    // Показывает экран оплаты в состоянии проверки.
    private void BeginPaymentCheck(char op) {
        // The action buttons stay hidden and Retry stays disabled until DisplayPayment shows the
        // new result, so no action can run on stale data.
        Retry.IsEnabled = false;
        Pay.Visibility = Free.Visibility = CopyIdentity.Visibility = CopyPayment.Visibility =
            Meter.Visibility = Visibility.Collapsed;
        ShowRecovery.Visibility = Recipient.Visibility = Visibility.Collapsed;
        // A zero scale empties the usage bar.
        Remaining.ScaleX = 0;
        KeyWarning(false);
        Registration.Text = "Проверка…";
        Registration.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        PaymentCode.Text = Identity.Text = "Проверка…";
        // 'F' is the free-tariff choice, which gets its own progress text.
        PaymentInfo.Text = op == 'F' ?
            "Проверяем выбор тарифа." : "Проверяем установку на этом компьютере.";
        PaymentNote.Text = PlanInfo.Text = PlanTime.Text = PlanSpeed.Text = "";
        PlanTitle.Text = "Подписка";
    }
    private void KeyWarning(bool show) {
        // The padding exists only while the warning background is shown, so in the normal state
        // the plain text lines up with the card content.
        PaymentNotice.Padding = new Thickness(show ? 10 : 0);
        // Ссылки на ресурсы следуют за сменой темы.
        PaymentNotice.SetResourceReference(Border.BackgroundProperty, show ? "Failure" : "Surface");
        PaymentInfo.SetResourceReference(TextBlock.ForegroundProperty, show ? "Ink" : "Dim");
    }
    // Убирает сводку тарифа, когда её срок истёк.
    internal void ExpireBalance() {
        // balance is set but Balance is null only after balanceUntil has passed.
        if (balance != null && Balance == null) {
            ClearBalance();
        }
    }
    private void ClearBalance() {
        // The early return means a repeated clear does not raise BalanceChanged again.
        if (balance == null) {
            return;
        }
        balance = null;
        balanceUntil = 0;
        BalanceTitle.Text = BalanceAdvice.Text = BalancePreview.Text = "";
        BalanceCard.Visibility = BalancePreview.Visibility = Visibility.Collapsed;
        AutomationProperties.SetHelpText(BalanceTitle, "");
        AutomationProperties.SetHelpText(ShowPayment, "");
        // Lets the tray update its title at once instead of waiting for the next snapshot.
        BalanceChanged?.Invoke();
    }
    private void FitMeter() {
        // The fill width is ScaleX times the width of PlanInfo. For example, 0.002 × 300 = 0.6 px
        // hides the meter, and 0.01 × 300 = 3 px shows it.
        Meter.Visibility = Remaining.ScaleX * PlanInfo.ActualWidth >= 1 ?
            Visibility.Visible : Visibility.Collapsed;
    }
    private void ShowBalance(Plan plan) {
        // Сводка действует до ближайшего окончания или сброса тарифа.
        balanceUntil = result!.Next;
        foreach (var option in result.Access) {
            if (!option.Free.GetValueOrDefault()) {
                balanceUntil = Math.Min(balanceUntil, option.Ends!.Value);
            }
            if (option.Metered.GetValueOrDefault()) {
                balanceUntil = Math.Min(balanceUntil, option.Reset!.Value);
            }
        }
        // Exposed to the tray through Balance until balanceUntil.
        balance = plan.TraySummary;
        // Exhausted or Paused plans use Bad on Failure, Reserved uses Accent on Notice, and any
        // other state uses Ink on Subtle.
        var alert = plan.State == Plan.Balance.Exhausted || plan.State == Plan.Balance.Paused;
        var key = alert ? "Bad" : plan.State == Plan.Balance.Reserved ? "Accent" : "Ink";
        BalanceCard.SetResourceReference(Border.BackgroundProperty,
            alert ? "Failure" : plan.State == Plan.Balance.Reserved ? "Notice" : "Subtle");
        BalanceTitle.SetResourceReference(TextBlock.ForegroundProperty, key);
        BalancePreview.SetResourceReference(TextBlock.ForegroundProperty, key);
        BalanceTitle.Text = plan.Summary;
        BalanceAdvice.Text = plan.Advice;
        BalanceAdvice.Visibility = plan.Advice.Length == 0 ?
            Visibility.Collapsed : Visibility.Visible;
        // Name and summary appear together on the dashboard; the same text becomes the help text
        // of the Оплата button.
        BalancePreview.Text = string.Concat(plan.Name, " · ", plan.Summary);
        AutomationProperties.SetHelpText(ShowPayment, BalancePreview.Text);
        AutomationProperties.SetHelpText(BalanceTitle, plan.Advice);
        BalanceCard.Visibility = BalancePreview.Visibility = Visibility.Visible;
        BalanceChanged?.Invoke();
    }

    // Показывает результат проверки на экране оплаты.
    private void DisplayPayment() {
        // Nearly every visible element depends on current. Without it there are no plan details,
        // no mark and no pay or copy-mark buttons.
        var current = result!.Current;
        var storage = result!.Error == "storage";
        // A plan is shown only for a current result, so stale data never shows a tariff as active.
        var active = current ? result!.Active : null;
        PlanTime.Text = PlanSpeed.Text = "";
        Meter.Visibility = Visibility.Collapsed;
        Remaining.ScaleX = 0;
        // The code from the last read is shown even when the check failed, so the user can still
        // copy it.
        PaymentCode.Text = code ?? "Нет данных";
        Recipient.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
        ShowRecovery.Visibility = current && !ProfileLab ? Visibility.Visible : Visibility.Collapsed;
        // A paid active plan turns this into a check of an existing transfer request; otherwise it
        // offers to restore paid access.
        ShowRecovery.Content = active is { Free: false } ? "Проверить заявку на перенос" : "Восстановить оплаченный доступ";
        // Groups the mark in fours from the right end, so earlier positions do not shift. For
        // example, "ABCDEFGHIJKLMNOP" becomes "ABCD EFGH IJKL MNOP". The mark must have at least
        // 12 characters.
        Identity.Text = !current ? "Нет данных" :
            result!.Mark.Insert(12, " ").Insert(8, " ").Insert(4, " ");
        // The first matching case wins. "offline" with Checked 0 gives the server-not-responding
        // text, but with an earlier check it falls through to the stale-status text, the same as
        // any other error with Checked above 0.
        Registration.Text = current ? "Готово к оплате" :
            result!.Error == "rejected" ? "Запрос отклонён" :
            storage ? "Общий ключ недоступен" :
            result!.Error == "conflict" ? "Нужна сверка" :
            result!.Error == "upgrade" ? "Нужно обновление" :
            result!.Error == "resumed" ? "Нужна проверка" :
            result!.Error == "stopped" ? "Служба остановлена" :
            result!.Error == "service" || result!.Error == "untrusted" ? "Служба недоступна" :
            result!.Error == "offline" && result!.Checked == 0 ? "Сервер не отвечает" :
            result!.Checked > 0 ? "Статус устарел" : "Ожидание регистрации";
        Registration.SetResourceReference(TextBlock.ForegroundProperty,
            current ? "Good" : storage ? "Bad" : "Accent");
        // The copy button depends only on having read a code, not on the result being current.
        CopyPayment.Visibility = code != null ? Visibility.Visible : Visibility.Collapsed;
        CopyIdentity.Visibility = Pay.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
        PaymentInfo.Text = result!.Message;
        // Без платной подписки напоминает о восстановлении до повторной оплаты.
        if (current && active is not { Free: false } && !ProfileLab) {
            PaymentInfo.Text = "Уже платили на другом ПК? До повторной оплаты выберите «Восстановить оплаченный доступ».\n" + result!.Message;
        }
        // The warning box is highlighted only for a missing shared key or a rejected request.
        KeyWarning(storage || result!.Error == "rejected");
        PlanTitle.Text = active?.Name ?? "Подписка";
        if (storage) {
            PlanInfo.Text = "Проверить подписку пока нельзя. После восстановления ключа нажмите «Обновить».";
        } else if (active == null) {
            PlanInfo.Text = current ?
                "Активной подписки нет. Бесплатно доступны 10 Мбит/с и 10 ГБ в сутки." :
                "Нет подтверждённых данных.";
        } else {
            PlanSpeed.Text = $"Лимит {active.Speed} Мбит/с";
            PlanInfo.Text = active.Description;
            ShowBalance(active);
            if (active.State == Plan.Balance.Available) {
                // The bar shows the share left. For example, 2 GB left of 10 GB gives 0.2. It is
                // set only for the Available state, so other states keep the empty bar from above.
                Remaining.ScaleX = (double)active.Left!.Value / active.Bytes!.Value;
                FitMeter();
            }
        }
        // Checked of 0 means no server time is known, so no timestamp is shown.
        if (result!.Checked > 0) {
            PlanTime.Text = (current ? "Проверено " : "Последние данные от ") +
                Plan.Stamp(result!.Checked);
        }
        Free.Content = active == null ? "Выбрать бесплатный тариф" :
            "Сохранить бесплатный тариф на будущее";
        // The free choice is offered only for a current result with no plan or a paid one, and
        // only if this PC mark has not already had its free choice confirmed in freeMark.
        Free.Visibility = current && (active == null || !active.Free.GetValueOrDefault()) &&
            freeMark != result!.Mark ?
            Visibility.Visible : Visibility.Collapsed;
        // The local test stand hides free and restore actions and disables pay and copy, whatever
        // the result says.
        if (ProfileLab) {
            Free.Visibility = ShowRecovery.Visibility = Visibility.Collapsed;
            PaymentNote.Text = "Локальный стенд. Реальные платежи отключены.";
            Pay.IsEnabled = CopyIdentity.IsEnabled = CopyPayment.IsEnabled = false;
        }
    }
    // Сбрасывает поле счёта и отменяет его чтение.
    private void ClearAccount() {
        // Bumping the counter makes any ReadAccount still waiting discard its answer.
        accountRequest++;
        AccountNumber.Text = CopyResult.Text = "";
        CopyResult.Visibility = Visibility.Collapsed;
        CopyAccount.IsEnabled = false;
    }
    // Читает номер счёта, ожидая ответа не дольше пяти секунд.
    private async Task ReadAccount() {
        // Clearing first also bumps accountRequest, so only the latest call can fill the field.
        ClearAccount();
        if (ProfileLab) {
            return;
        }
        var id = accountRequest;
        AccountNumber.Text = "Проверка…";
        // The read runs on the thread pool. After the five-second limit it is not cancelled; its
        // answer is simply ignored, and "Нет данных" is shown.
        var read = Task.Run(payment.ReadCode);
        var text = await Task.WhenAny(read, Task.Delay(5000)) == read ? await read : null;
        // The answer is dropped if a newer read or ClearAccount came in between, or if the user
        // has left the dashboard.
        if (id != accountRequest || !Dashboard.IsVisible) {
            return;
        }
        AccountNumber.Text = text ?? "Нет данных";
        CopyAccount.IsEnabled = text != null;
    }
    // Копирует номер счёта и показывает результат под полем.
    private void CopyAccountClick(object sender, RoutedEventArgs e) {
        // These checks also block keyboard or automation invocation of a hidden or disabled
        // button.
        if (ProfileLab || !CopyAccount.IsVisible || !CopyAccount.IsEnabled) {
            return;
        }
        CopyResult.Visibility = Visibility.Visible;
        // Send's result picks between the success text and the manual-copy hint.
        CopyResult.Text = payment.Send(AccountNumber.Text, false) ?
            "Счёт скопирован." : "Не удалось скопировать. Выделите номер и нажмите Ctrl+C.";
    }
    // Запускает периодическую проверку обновлений.
    internal void StartUpdates() {
        // Each call adds another Tick handler and power subscription. StopUpdates removes the
        // power handler but leaves the Tick handler attached.
        updateTimer.Tick += (_, _) => Check(true);
        SystemEvents.PowerModeChanged += OnPower;
        updateTimer.Start();
        // The cache cleanup runs in the background without being awaited.
        _ = Task.Run(Release.ClearCache);
        Check(true);
    }
    private void OnPower(object sender, PowerModeChangedEventArgs args) {
        if (args.Mode == PowerModes.Resume) {
            // SystemEvents can raise PowerModeChanged off the UI thread, so the check is queued on
            // the Dispatcher.
            _ = Dispatcher.InvokeAsync(() => Check(true));
        }
    }
    /// <summary>
    /// Cancelling lifetime also ends a running download through the linked token and blocks later
    /// checks.
    /// </summary>
    internal void StopUpdates() { updateTimer.Stop(); SystemEvents.PowerModeChanged -= OnPower; lifetime.Cancel(); }
    private void CheckUpdateClick(object sender, RoutedEventArgs e) {
        // While a download runs, this button reads "Приостановить" and only cancels the download.
        if (download != null) { download.Cancel(); return; }
        Check(false);
    }
    private void Note(string text) {
        UpdateNote.Text = text;
        UpdateNote.Visibility = string.IsNullOrEmpty(text) ?
            Visibility.Collapsed : Visibility.Visible;
    }
    private async void Check(bool background) {
        // Не запускает проверку параллельно с уже идущей.
        if (ProfileLab || busy || lifetime.IsCancellationRequested) {
            return;
        }
        busy = true;
        var token = lifetime.Token;
        var previous = offer;
        CheckUpdate.IsEnabled = false;
        // Фоновая проверка идёт без сообщения.
        if (!background) {
            Note("Проверяем версию Windows x64…");
        }
        try {
            // The thrown cancellation goes to the catch block, which returns silently because
            // token is cancelled.
            var next = await FetchRelease(token);
            token.ThrowIfCancellationRequested();
            // Clears any earlier offer; a background check stays silent.
            if (next == null || next.Version <= Installed) {
                offer = null;
                ready = false;
                Note(background ? "" :
                    next == null ? "Для Windows пока нет опубликованной версии." :
                    "Более новой версии для Windows нет.");
                return;
            }
            // Consent needs a manual click on the same release that was offered before, with equal
            // version, digest and size. The first manual click only records the offer, and the
            // second one downloads or installs. Background checks never count as consent.
            var consent = !background && previous != null &&
                previous.Version == next.Version && previous.Digest == next.Digest &&
                previous.Size == next.Size;
            if (!consent) {
                // Проверка и повторная выдача адреса не равны новому согласию.
                ready = false;
            }
            offer = next;
            if (consent && ready) {
                // Installing ends the app right after Install returns.
                await next.Install(token);
                Application.Current.Shutdown();
                return;
            }
            // Checks off the UI thread whether the package is already available locally.
            ready = await Task.Run(() => next.Ready(), token);
            if (consent && !ready) {
                CheckUpdate.IsEnabled = true;
                CheckUpdate.Content = "Приостановить";
                Note("Загрузка обновления…");
                // Связанный источник отменяет задачу по кнопке, закрытию и таймауту.
                using var active = CancellationTokenSource.CreateLinkedTokenSource(token);
                download = active;
                // A download that does not finish within 15 minutes is cancelled, just like
                // pressing the pause button.
                active.CancelAfter(TimeSpan.FromMinutes(15));
                // Progress<T> reports on the UI thread. The comparison ignores reports that arrive
                // after finally has cleared download.
                var progress = new Progress<int>(p => {
                    if (download == active) {
                        Note($"Загрузка обновления · {p} %");
                    }
                });
                await Task.Run(() => next.Download(progress, active.Token), active.Token);
                ready = true;
            }
            // Shows whether the release is ready to install, followed by its change notes.
            Note($"ГудСеть {next.Version}{(ready ? " готова к установке. " : ". ")}{next.Changes}");
        } catch (Exception ex) {
            // Cancellation through lifetime means the app is stopping, so nothing is shown.
            if (token.IsCancellationRequested) {
                return;
            }
            if (download != null) {
                // A button press and the 15-minute timeout both cancel download, so both show the
                // paused text.
                Note(download.IsCancellationRequested ?
                    "Загрузка приостановлена." :
                    "Не удалось загрузить обновление. Повторите попытку.");
            } else if (ex is Win32Exception { NativeErrorCode: 1223 }) {
                Note("Установка отменена.");
            } else if (!background) {
                ready = false;
                offer = null;
                Note("Не удалось проверить обновление. Повторите попытку.");
            }
        } finally {
            download = null;
            busy = false;
            CheckUpdate.IsEnabled = true;
            // The label is rebuilt from offer and ready after every outcome: check, download or
            // install.
            CheckUpdate.Content = offer == null ? "Проверить обновления" : ready ? "Установить обновление" : "Скачать обновление";
        }
    }
    // Возвращает все сведения к выключенному состоянию; код и номер очищаются локально.
    private void ResetRecovery(string title) {
        // With restore null, the accept and cancel actions are refused by RecoveryClick until a
        // new answer arrives.
        restore = null;
        RestoreTitle.Text = title;
        RestoreID.Text = RestoreCode.Text = RestoreMark.Text = RestoreTime.Text =
            RestoreInfo.Text = "";
        Destination.Visibility = OpenCase.Visibility = AcceptCase.Visibility =
            CancelCase.Visibility = Visibility.Collapsed;
    }
    // Возвращает к экрану оплаты.
    private void RecoveryBack(object sender, RoutedEventArgs args) {
        // Abandons a LookupCase still running before the billing check is restarted.
        request++;
        ResetRecovery("");
        Restore.Visibility = Visibility.Collapsed;
        PaymentClick(sender, args);
    }
    // Обрабатывает открытие, подтверждение или отмену без автоматического повтора
    private void RecoveryClick(object sender, RoutedEventArgs args) {
        // One handler serves the restore button, Refresh and the open, accept and cancel buttons;
        // the sender decides the operation.
        if (!Loading.IsCompleted || sender is not Button { IsVisible: true, IsEnabled: true }) {
            return;
        }
        if (sender == ShowRecovery) {
            if (result?.Current != true || ProfileLab) {
                return;
            }
            // Transfer rights are computed only when entering from billing, based on the result
            // shown at that moment.
            canTransfer = result.Active is not { Free: false };
        }
        // OpenCase maps to 'O', AcceptCase to 'A' and CancelCase to 'C'. ShowRecovery and
        // RefreshCase map to 'T'.
        var op = sender == OpenCase ? 'O' :
            sender == AcceptCase ? 'A' :
            sender == CancelCase ? 'C' : 'T';
        // Open and accept need canTransfer. Accept and cancel need an active request, and accept
        // also needs the "reviewed" state.
        if (op is 'O' or 'A' && !canTransfer || op is 'A' or 'C' &&
                (restore?.Active != true || op == 'A' && restore.State != "reviewed")) {
            return;
        }
        Billing.Visibility = Visibility.Collapsed;
        Restore.Visibility = Visibility.Visible;
        Viewport.ScrollToTop();
        ToPayment.Focus();
        // The billing result is dropped; RecoveryBack gets a fresh one through PaymentClick.
        result = null;
        ClearBalance();
        Loading = LookupCase(op);
    }
    // Проверяет заявку на перенос и при необходимости подтверждает или отменяет её
    private async Task LookupCase(char op) {
        // previous is captured before ResetRecovery clears restore, because accept and cancel
        // still need its ticket and mark.
        var id = ++request;
        var previous = restore;
        ResetRecovery("Проверка…");
        RefreshCase.IsEnabled = false;
        var read = Task.Run(payment.ReadCode);
        var local = await Task.WhenAny(read, Task.Delay(5000)) == read ?
            await read : null;
        if (request != id) {
            return;
        }
        var confirm = op is 'A' or 'C';
        // No code gives "hardware". For accept or cancel, a local code that no longer matches the
        // earlier request gives "changed" without calling the server. Only then is the previous
        // ticket, or an empty one for other operations, sent.
        var next = local == null ? Recovery.Failed("hardware") :
            confirm && !previous!.Valid(local) ? Recovery.Failed("changed") :
            await RequestCase(op, confirm ? previous!.Ticket! : "");
        if (request != id) {
            return;
        }
        RefreshCase.IsEnabled = true;
        // Once a paid plan is reported, transfer actions stay off until the user enters from
        // billing again.
        if (next.Paid || next.Error == "paid") {
            canTransfer = false;
        }
        // A missing or rejected key moves the user back to the billing screen, with the code read
        // here.
        if (next.Error is "storage" or "rejected") {
            // Ошибки ключа показываются на экране оплаты.
            ResetRecovery("");
            Restore.Visibility = Visibility.Collapsed;
            Billing.Visibility = Visibility.Visible;
            result = Installation.Failed(next.Error!);
            code = local;
            freeMark = null;
            PaymentNote.Text = "";
            DisplayPayment();
            if (next.Error == "rejected") {
                PlanTitle.Text = "Заявка на перенос";
                PlanInfo.Text = "Статус неизвестен. Нажмите «Обновить». После подтверждения регистрации проверьте заявку ещё раз.";
            }
            Viewport.ScrollToTop();
            Retry.Focus();
            return;
        }
        // Во время проверки мог быть выбран другой пункт
        if (ToPayment.IsKeyboardFocused) {
            RefreshCase.Focus();
        }
        // Ответ должен совпадать с локальным кодом и прежней заявкой
        if (!next.Valid(local!) || confirm && (next.Mark != previous!.Mark ||
                next.Active && next.Case != previous.Case)) {
            // A response that does not match the local code, or after accept or cancel does not
            // match the earlier mark or request number, is not shown as a result. The text
            // explains the reason instead.
            RestoreTitle.Text = "Нужна повторная проверка";
            switch (next.Error) {
            case "paid":
                RestoreTitle.Text = "Подписка уже действует";
                RestoreInfo.Text = "Проверьте подписку в разделе «Оплата». Для проверки прежней заявки нажмите «Обновить». Отменить её можно отдельно.";
                break;
            case "missing":
                if (!canTransfer) {
                    RestoreInfo.Text = "Сервер не подтвердил номер заявки. Обратитесь в поддержку для сверки.";
                } else {
                    RestoreInfo.Text = "Сервер не подтвердил номер заявки. «Обновить» проверит статус ещё раз. «Повторить открытие» отправит заявку с тем же номером.";
                    OpenCase.Content = "Повторить открытие";
                    OpenCase.Visibility = Visibility.Visible;
                }
                break;
            case "refresh":
                canTransfer = false;
                RestoreInfo.Text = "Перенос завершён. Новые права ещё не подтверждены. Нажмите «Обновить».";
                break;
            case "changed":
            case "binding":
                RestoreInfo.Text = "Данные изменились. Заново сверьте заявку и метку этого ПК.";
                break;
            case "offline":
                RestoreInfo.Text = "Нет связи с сервером. Результат неизвестен. Восстановите сеть и нажмите «Обновить».";
                break;
            // These errors reuse the text that the installation check gives for the same error.
            case "stopped" or "service" or "limited" or "untrusted" or "hardware":
                RestoreInfo.Text = Installation.Failed(next.Error!).Message;
                break;
            default:
                RestoreInfo.Text = "Не удалось проверить ответ службы. Нажмите «Обновить».";
                break;
            }
            return;
        }
        if (next.Active) {
            // Only an active request is stored, so accept and cancel are possible only against a
            // request the server currently reports.
            restore = next;
            RestoreCode.Text = next.Code;
            RestoreMark.Text = next.Mark.Insert(12, " ").Insert(8, " ").Insert(4, " ");
            RestoreID.Text = next.Case;
            // The deadline is shown in local time; Update resets the screen once it has passed.
            RestoreTime.Text = "До " + DateTimeOffset.FromUnixTimeSeconds(next.Expires)
                .LocalDateTime.ToString("dd.MM.yyyy HH:mm");
            Destination.Visibility = Visibility.Visible;
            CancelCase.Visibility = Visibility.Visible;
        }
        // Без права на перенос открытая заявка только показывается.
        if (!canTransfer && next.State is "pending" or "reviewed") {
            RestoreTitle.Text = next.Paid ?
                "Подписка уже действует" :
                "Проверьте подписку";
            RestoreInfo.Text = "Проверьте подписку в разделе «Оплата». Прежнюю заявку можно отменить. Если покупка не отображается, обратитесь в поддержку.";
            return;
        }
        // The usual order is pending, then reviewed (where accept appears), then accepted, then
        // completed. Any other state offers to create a request if transfer is allowed.
        switch (next.State) {
        case "pending":
            RestoreTitle.Text = "Проверяем право на прежний счёт";
            RestoreInfo.Text = "Передайте оператору номер заявки и метку этого ПК по защищённому каналу. После сверки нажмите «Обновить».";
            break;
        case "reviewed":
            RestoreTitle.Text = "Перенести доступ к ГудМосту и ГудСети на этот ПК?";
            RestoreInfo.Text = "Изменится привязка всего счёта, включая комплект. Прежний ключ потеряет доступ к обеим службам. Старые сеансы кабинета закроются. Условия и остатки сохранятся.";
            AcceptCase.Visibility = Visibility.Visible;
            break;
        case "accepted":
            RestoreTitle.Text = "Ожидаем завершения оператором";
            RestoreInfo.Text = "Доступ пока не изменился. После ответа оператора нажмите «Обновить».";
            break;
        case "completed":
            canTransfer = false;
            freeMark = null;
            RestoreTitle.Text = "Перенос завершён";
            RestoreInfo.Text = "Права ГудСети проверены заново. Вернитесь к оплате и обновите состояние в ГудМосте.";
            break;
        default:
            RestoreTitle.Text = next.State == "cancelled" ? "Заявка отменена" :
                next.State == "expired" ? "Срок заявки истёк" : "Нет открытых заявок";
            if (!canTransfer) {
                RestoreInfo.Text = "Проверьте подписку в разделе «Оплата». Если покупка не отображается, обратитесь в поддержку.";
            } else {
                RestoreInfo.Text = "Если вы уже платили и хотите перенести подписку на этот ПК, создайте заявку. Оператор проверит право на прежний счёт. До сверки не платите повторно.";
                OpenCase.Content = "Создать заявку";
                OpenCase.Visibility = Visibility.Visible;
            }
            break;
        }
        // Подтверждение или отмена не прошли, если заявка осталась открытой в прежнем состоянии
        if (confirm && next.Active && (op == 'C' || next.State != "accepted")) {
            // For example, a cancel that still reports an active request, or an accept that did
            // not reach "accepted", gets this prefix.
            RestoreInfo.Text = "Действие не подтверждено. " + RestoreInfo.Text;
        }
    }
    // Перепроверяет установку и выполняет действие выбранной кнопки.
    private async Task Lookup(char op, Button? destination = null, bool scheduled = false) {
        // Any later request++ from Back, a screen change or another check makes this call stop at
        // its next checkpoint.
        var id = ++request;
        var previousCode = code;
        var previousMark = result?.Mark;
        // Неполная проверка после потери интернета сменится на результат принудительного запроса.
        var automaticIssue = scheduled && code != null && (result?.Checked == 0 ||
            result?.Error == "offline" || result?.Error == "storage" || result?.Error == "rejected");
        // Уже проверенный статус и выбранный план не заменяются вторым запросом.
        var resultSettled = op == 'R' && result?.Error == "unconfirmed";
        // Уводит фокус с кнопок, которые скроются на время проверки.
        var focus = !automaticIssue && (Retry.IsKeyboardFocused || Free.IsKeyboardFocused ||
            ShowRecovery.IsKeyboardFocused || BalanceCard.IsKeyboardFocusWithin || Pay.IsKeyboardFocused ||
            CopyIdentity.IsKeyboardFocused);
        if (focus) {
            ToDashboard.Focus();
        }
        // The old result is cleared until the new answer arrives, together with its tariff
        // summary.
        result = null;
        ClearBalance();
        // While the code is being read, a service stop can cancel only background retries, button
        // actions and the free choice. During the query below, any check can be cancelled.
        cancelOnStop = automaticIssue || destination != null || op == 'F';
        retryRequested = false;
        // Фоновая проверка не сбрасывает экран оплаты.
        if (!automaticIssue) {
            BeginPaymentCheck(op);
        } else if (PaymentNote.Text != CodeCopied) {
            PaymentNote.Text = "";
        }
        // Чтение кода ограничено пятью секундами.
        var read = Task.Run(payment.ReadCode);
        // Gives up after five seconds, which leads to the "hardware" result below.
        var current = await Task.WhenAny(read, Task.Delay(5000)) == read ? await read : null;
        if (id != request) {
            return;
        }
        code = current;
        // Смена кода при фоновой проверке показывает проверку заново.
        if (automaticIssue && code != previousCode) {
            BeginPaymentCheck(op);
        }
        if (code != null) {
            PaymentCode.Text = code;
            CopyPayment.IsEnabled = !ProfileLab;
            CopyPayment.Visibility = Visibility.Visible;
        }
        cancelOnStop = true;
        // No code gives "hardware". A free choice whose code changed since the screen was shown
        // gives "conflict", so the choice is not applied to another installation. Otherwise the
        // answer is validated against this code and operation.
        var next = code == null ? Installation.Failed("hardware") :
            op == 'F' && previousCode != code ? Installation.Failed("conflict") :
            (await Query(op)).Validate(code, op);
        if (id != request) {
            return;
        }
        // Повтор принудительной проверки должен отразить уже опубликованный номер.
        if (automaticIssue && retryRequested && code == previousCode &&
                next.Error == "offline") {
            next = (await Query('S')).Validate(code, 'S');
            if (id != request) {
                return;
            }
        }
        // From here a service stop no longer cancels this check; ProfileServiceLost may only
        // replace the result.
        cancelOnStop = false;
        result = next;
        Retry.IsEnabled = true;
        // Ошибка ключа сбрасывает запомненный выбор бесплатного тарифа.
        if (next.Error is "storage" or "rejected") {
            freeMark = null;
        } else if (next.Confirmed && !next.Refreshed && op == 'F') {
            freeMark = next.Mark;
        } else if (next.Confirmed && next.Active == null) {
            freeMark = null;
        }
        DisplayPayment();
        // Focus that was moved to the back button returns to the clicked action, or to Retry if
        // that action is gone.
        if ((focus || retryRequested) && ToDashboard.IsKeyboardFocused) {
            (destination is { IsVisible: true, IsEnabled: true } ?
                destination : Retry).Focus();
        }
        // При ошибке ключа действия кнопок не выполняются.
        if (next.Error is "storage" or "rejected") {
            return;
        }
        if (destination != null) {
            if (!next.Current || !destination.IsVisible || !destination.IsEnabled ||
                    ProfileLab) {
                return;
            }
            // If the code or mark changed since the click, the user is asked to compare them
            // instead of acting. Otherwise the mark is copied, or the code is sent and a note is
            // shown only on failure.
            if (previousCode != code || previousMark != next.Mark) {
                PaymentNote.Text =
                    "Данные установки изменились. Сверьте код и метку перед повтором.";
            } else if (destination == CopyIdentity) {
                PaymentNote.Text = payment.CopyMark(next.Mark) ?
                    "Метка скопирована." : "Не удалось скопировать метку.";
            } else if (!payment.Send(code!, true)) {
                PaymentNote.Text = "Не удалось открыть браузер. Скопируйте код на сайт ГудСети.";
            }
        } else if (op == 'F' && !next.Refreshed && !resultSettled &&
                next.Active is not { Free: true }) {
            Free.Visibility = Visibility.Collapsed;
            PaymentNote.Text = "Выбор не подтверждён. Перед повтором нажмите «Обновить».";
        } else if (op == 'F') {
            // For a current result, the text tells whether the free plan is active now or only
            // saved while a paid plan continues.
            PaymentNote.Text = !next.Current ? "Выбор не подтверждён. Проверьте состояние тарифа." :
                next.Active!.Free!.Value ? "Бесплатный тариф включён." :
                    "Бесплатное право сохранено на будущее. Сейчас действует платная подписка.";
        }
    }
    // Открывает экран оплаты и проверяет установку.
    private void PaymentClick(object sender, RoutedEventArgs e) {
        // Cancels the account read; PaymentClick does not wait for Loading before starting the new
        // check.
        ClearAccount();
        Dashboard.Visibility = Visibility.Collapsed;
        Billing.Visibility = Visibility.Visible;
        Viewport.ScrollToTop();
        ToDashboard.Focus();
        Loading = Lookup('R');
    }
    // Возвращает основной экран и сбрасывает данные оплаты.
    private void Back() {
        ClearAccount();
        // Abandons any running billing or transfer check; the code and result are dropped with it.
        request++;
        cancelOnStop = false;
        ResetRecovery("");
        Restore.Visibility = Visibility.Collapsed;
        result = null;
        code = null;
        Billing.Visibility = Visibility.Collapsed;
        Dashboard.Visibility = Visibility.Visible;
        PaymentCode.Text = Identity.Text = PaymentNote.Text =
            PlanTitle.Text = PlanInfo.Text = PlanSpeed.Text = PlanTime.Text = "";
        Remaining.ScaleX = 0;
        Meter.Visibility = Visibility.Collapsed;
    }
    // Обрабатывает ручное закрытие окна.
    private void HidePanel(object sender, RoutedEventArgs e) => Hide();
    // Запрашивает новый снимок у процесса службы.
    private void RefreshClick(object sender, RoutedEventArgs e) => Refresh?.Invoke();
    // Возвращает пользователя на основной экран без перезапуска платежа.
    private void BackClick(object sender, RoutedEventArgs e) {
        Back();
        // The dashboard is shown again, so the account number is read anew.
        AccountRead = ReadAccount();
        ShowPayment.Focus();
    }
    private void RetryClick(object sender, RoutedEventArgs e) {
        if (!Retry.IsVisible || !Retry.IsEnabled) {
            return;
        }
        // When idle, a new check starts at once. Otherwise the running Lookup is flagged to react
        // once it finishes, and Retry stays disabled until then.
        if (Loading.IsCompleted) {
            Loading = Lookup('S');
            return;
        }
        retryRequested = true;
        if (Retry.IsKeyboardFocused) {
            ToDashboard.Focus();
        }
        Retry.IsEnabled = false;
    }
    // Выбирает бесплатный тариф после проверки установки
    private void FreeClick(object sender, RoutedEventArgs e) {
        // Acts only after a finished check with a current result, and only while Free is shown.
        if (Loading.IsCompleted && (result?.Current ?? false) && Free.IsVisible) {
            Loading = Lookup('F');
        }
    }
    // Копирует номер только после выбора пользователя, не требуя сетевого подтверждения
    private void CopyClick(object sender, RoutedEventArgs e) {
        if (CopyPayment.IsVisible && CopyPayment.IsEnabled) {
            // Uses the code from the last check directly, without asking the server again.
            PaymentNote.Text = payment.Send(code, false) ?
                CodeCopied : "Буфер обмена недоступен. Повторите копирование.";
        }
    }
    // Перепроверяет установку перед оплатой или копированием метки
    private void RecipientClick(object sender, RoutedEventArgs e) {
        // Pay and copy-mark run a fresh 'S' check first; Lookup performs the action only if the
        // installation data is unchanged.
        if (Loading.IsCompleted && result?.Current == true && !ProfileLab &&
                (sender == Pay || sender == CopyIdentity) &&
                sender is Button { IsVisible: true, IsEnabled: true } button) {
            Loading = Lookup('S', button);
        }
    }
    // Сохраняет явный выбор темы до выхода из приложения.
    private void ToggleTheme(object sender, RoutedEventArgs e) {
        // Flips the theme that is in effect now. For example, with Windows dark and no choice made
        // yet, the window switches to light.
        chosenTheme = !(chosenTheme ?? SystemDark());
        Theme(chosenTheme.Value);
        if (currentStatus != null) {
            // Repaints the brushes that Update assigns directly, which do not follow the resource
            // swap.
            Update(currentStatus);
        }
    }
}
