/*
 * Defines the mascot windows the UI shows: small cards that do not take focus and may close on a
 * timer, a block screen covering the work area that offers asking for time, entering a code or
 * opening tasks, and a six-digit code entry window. Each window receives its actions as delegates
 * from the caller. Card and block windows close themselves around running those actions, while the
 * code window awaits its send delegate and displays the message it returns.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cydetra.Ui;

/// <summary>
/// Общее для всех подсказок: не отбирают фокус, живут поверх всего
/// и знают свой вид (Kind); могут закрываться сами по таймеру.
/// </summary>
public partial class CardWindow : Window
{
    private readonly DispatcherTimer? _autoClose;

    public string Kind { get; }

    /// <summary>
    /// Each button tuple gives its text, a style resource key looked up with FindResource, and an
    /// optional action; a click runs the action and then closes the card. With no buttons the
    /// button row is collapsed, and a non-null autoClose starts a timer that closes the card after
    /// that span.
    /// </summary>
    public CardWindow(string kind, string title, string body, Mood mood, TimeSpan? autoClose = null,
        params (string Text, string Style, Action? OnClick)[] buttons)
    {
        InitializeComponent();
        NoActivate.Apply(this, true);
        Kind = kind;
        TitleText.Text = title;
        BodyText.Text = body;
        BodyText.Visibility = string.IsNullOrWhiteSpace(body) ? Visibility.Collapsed : Visibility.Visible;
        Face.Mood = mood;

        foreach (var (text, style, onClick) in buttons)
        {
            var b = new System.Windows.Controls.Button { Content = text, Style = (Style)FindResource(style) };
            b.Click += (_, _) => { onClick?.Invoke(); Close(); };
            Buttons.Children.Add(b);
        }
        if (buttons.Length == 0) Buttons.Visibility = Visibility.Collapsed;

        if (autoClose is { } span)
        {
            _autoClose = new DispatcherTimer { Interval = span };
            _autoClose.Tick += (_, _) => Close();
            _autoClose.Start();
        }
        // Stops the timer however the card closes, so it never ticks against a closed window.
        Closed += (_, _) => _autoClose?.Stop();
    }

    /// <summary>Крупная строка, например обратный отсчёт; пустая строка её прячет.</summary>
    public void SetBig(string text)
    {
        // Null is treated as empty, so both hide the line.
        BigText.Text = text ?? "";
        BigText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Блокировка на весь рабочий стол: маскот с пояснением, почему и до какого времени.
/// Отсюда можно попросить время, ввести код или, если это не остановка родителем,
/// открыть задания.
/// </summary>
public partial class BlockedWindow : Window
{
    private readonly Action _ask, _code;
    private readonly Action? _tasks;

    public BlockedWindow(string reason, string nextAllowedAt, string now, bool canAsk, Action ask, Action code,
        Action? tasks = null)
    {
        InitializeComponent();
        _tasks = tasks;
        // The tasks button appears only when a tasks action is supplied and the reason is neither
        // parent_block nor parent_stop.
        if (tasks is not null && reason is not ("parent_block" or "parent_stop")) TasksButton.Visibility = Visibility.Visible;
        NoActivate.Apply(this, false);
        _ask = ask;
        _code = code;

        TitleText.Text = Format.BlockedTitle(reason);
        BodyText.Text = Format.BlockedBody(reason, nextAllowedAt, now);
        Face.Mood = reason == "parent_stop" || reason == "parent_block" ? Mood.NoParent : Mood.Sad;

        // When no requests remain, the button is disabled and the hint points to the code instead.
        AskButton.IsEnabled = canAsk;
        if (!canAsk)
            HintText.Text = "Просьбы на сегодня закончились. Если есть код от родителя — введи его.";

        // Sized to the work area, which is the desktop minus the taskbar, rather than the full
        // screen.
        var a = SystemParameters.WorkArea;
        Left = a.Left;
        Top = a.Top;
        Width = a.Width;
        Height = a.Height;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>
    /// Each handler closes this window before running its action, so the block screen is gone by
    /// the time the action runs.
    /// </summary>
    void OnAsk(object sender, RoutedEventArgs e) { Close(); _ask(); }
    void OnCode(object sender, RoutedEventArgs e) { Close(); _code(); }
    void OnTasks(object sender, RoutedEventArgs e) { Close(); _tasks?.Invoke(); }
    void OnOk(object sender, RoutedEventArgs e) => Close();
}

/// <summary>Окно ввода шестизначного кода от родителя.</summary>
public partial class CodeWindow : Window
{
    /// <summary>
    /// Takes the digits and returns whether they were accepted, together with a message to show.
    /// </summary>
    private readonly Func<string, Task<(bool Ok, string Message)>> _send;

    public CodeWindow(Func<string, Task<(bool Ok, string Message)>> send)
    {
        InitializeComponent();
        _send = send;
        Loaded += (_, _) => Code.Focus();
    }

    /// <summary>
    /// Rejects typed input that contains anything other than digits and spaces; spaces are let
    /// through because OnSend strips them.
    /// </summary>
    void OnDigitsOnly(object sender, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(c => char.IsDigit(c) || c == ' ');

    async void OnSend(object sender, RoutedEventArgs e)
    {
        // Keeps only digits, so "123 456" becomes "123456" and passes the length check.
        string digits = new(Code.Text.Where(char.IsDigit).ToArray());
        if (digits.Length != 6) { ShowStatus("Нужно ровно 6 цифр"); return; }
        // Stays disabled while the send is awaited, so the same code cannot be sent twice.
        SendButton.IsEnabled = false;
        var (ok, message) = await _send(digits);
        ShowStatus(message);
        // On success the field is locked and only the renamed close button remains. On failure the
        // text is selected so that typing a new code replaces it.
        if (ok) { Code.IsEnabled = false; SendButton.Visibility = Visibility.Collapsed; CancelButton.Content = "Закрыть"; }
        else { SendButton.IsEnabled = true; Code.SelectAll(); Code.Focus(); }
    }

    void ShowStatus(string text)
    {
        Status.Text = text;
        Status.Visibility = Visibility.Visible;
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();

    void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Поле и кнопки обрабатывают нажатие сами: иначе в них нельзя выделить текст и нажать.
        if (e.OriginalSource is System.Windows.Controls.TextBox or System.Windows.Controls.Button) return;
        // DragMove throws InvalidOperationException when the left mouse button is not down, and
        // that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }
}
