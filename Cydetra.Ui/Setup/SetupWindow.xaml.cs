using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Cydetra.Ui.Setup;

/// <summary>
/// Мастер подключения: учётная запись ребёнка становится обычной (при нужде — с новой учёткой
/// родителя-администратора), затем `Cydetra.Service.exe pair --json` даёт код, ссылку и QR,
/// пока родитель не подтвердит подключение.
/// </summary>
public partial class SetupWindow : Window
{
    private readonly SetupOptions _options;
    private List<LocalAccount> _accounts = [];
    private Process? _pair;

    /// <summary>Подключение завершено (код выхода 0).</summary>
    public bool Paired { get; private set; }

    public SetupWindow(SetupOptions options)
    {
        InitializeComponent();
        _options = options;
        // Closing the window kills a running pair process, so it does not outlive the wizard.
        Closed += (_, _) => StopPair();
        // The demo skips reading real accounts.
        if (options.DemoPage is { } page) { ShowDemo(page); return; }
        LoadAccounts();
    }

    /// <summary>Cydetra.Service.exe рядом с exe интерфейса.</summary>
    public static string DefaultServiceExe() => Path.Combine(AppContext.BaseDirectory, "Cydetra.Service.exe");

    /// <summary>Команда службы; --server и --state — из параметров мастера, если заданы.</summary>
    internal static ProcessStartInfo ServiceCommand(SetupOptions o, bool withServer, params string[] args)
    {
        // UseShellExecute must be false for output redirection and for ArgumentList.
        var psi = new ProcessStartInfo(o.ServiceExe ?? DefaultServiceExe())
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each item as one argument, so a path or server with spaces is not
        // split.
        foreach (var a in args) psi.ArgumentList.Add(a);
        // --server only where the command takes it; status is run without it.
        if (withServer && o.Server is { } server) { psi.ArgumentList.Add("--server"); psi.ArgumentList.Add(server); }
        if (o.State is { } state) { psi.ArgumentList.Add("--state"); psi.ArgumentList.Add(state); }
        return psi;
    }

    // ---------- учётные записи ----------

    private void LoadAccounts()
    {
        // On failure the list stays as it was, empty at first, and the status line explains why.
        try { _accounts = Accounts.List(); }
        catch (Exception e) { Say("Не удалось прочитать учётные записи: " + e.Message); }
        FillAccounts();
        if (!Accounts.IsElevated())
            Say("Нужны права администратора: запустите установку Таймыча от имени администратора.");
    }

    private void FillAccounts()
    {
        AccountList.Items.Clear();
        foreach (var a in _accounts)
        {
            var name = string.IsNullOrWhiteSpace(a.DisplayName) ? a.Name : $"{a.DisplayName} ({a.Name})";
            var item = new ListBoxItem
            {
                Content = name + (a.IsAdmin ? " — администратор" : " — обычная") + (a.IsCurrent ? ", сейчас за компьютером" : ""),
                Tag = a,
            };
            AccountList.Items.Add(item);
            // The account in use is preselected as the likely child.
            if (a.IsCurrent) AccountList.SelectedItem = item;
        }
    }

    /// <summary>Ребёнок — единственный администратор: сначала нужна учётка родителя.</summary>
    private bool NeedsParent(LocalAccount child) =>
        child.IsAdmin && !_accounts.Any(a => a.IsAdmin && !a.Name.Equals(child.Name, StringComparison.OrdinalIgnoreCase));

    void OnAccountChanged(object sender, SelectionChangedEventArgs e) =>
        ParentPanel.Visibility = (AccountList.SelectedItem as ListBoxItem)?.Tag is LocalAccount child && NeedsParent(child)
            ? Visibility.Visible : Visibility.Collapsed;

    void OnAccountsNext(object sender, RoutedEventArgs e)
    {
        if (_options.DemoPage is not null) { ShowDemo("pair"); return; }
        if ((AccountList.SelectedItem as ListBoxItem)?.Tag is not LocalAccount child) { Say("Выберите учётную запись ребёнка."); return; }
        // A standard child account needs no change and no elevation.
        if (child.IsAdmin)
        {
            if (!Accounts.IsElevated()) { Say("Нужны права администратора: запустите установку Таймыча от имени администратора."); return; }
            // The parent admin is created before the child is demoted, so the PC is never left
            // without an administrator.
            if (NeedsParent(child) && Accounts.CreateParentAdmin(ParentName.Text, ParentPassword.Password) is { } parentError)
            {
                Say(parentError);
                return;
            }
            if (Accounts.MakeStandard(child.Name) is { } standardError)
            {
                Say(standardError);
                return;
            }
        }
        StartPair();
    }

    private void Say(string text)
    {
        AccountsStatus.Text = text;
        AccountsStatus.Visibility = Visibility.Visible;
    }

    // ---------- подключение ----------

    private async void StartPair()
    {
        ShowPage(PairPage);
        RetryButton.Visibility = Visibility.Collapsed;
        PairStatus.Text = "Получаю код…";
        try
        {
            // Win32Exception here means the service exe could not be started, for example when it
            // is missing.
            _pair = Process.Start(ServiceCommand(_options, true, "pair", "--json"))!;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            PairFailed($"Не удалось запустить службу Таймыча ({e.Message})");
            return;
        }
        // A local copy is kept because a retry replaces _pair; the reference check after exit
        // keeps an old run from reporting failure over the new one.
        var pair = _pair;
        // Output arrives off the UI thread, so each line is marshalled to the dispatcher; null
        // Data marks the end of the stream.
        pair.OutputDataReceived += (_, e) => { if (e.Data is { } line) Dispatcher.BeginInvoke(() => OnPairLine(line)); };
        pair.BeginOutputReadLine();
        await pair.WaitForExitAsync();
        // The lines were queued to the dispatcher before this continuation, so they are handled first.
        if (ReferenceEquals(pair, _pair) && !Paired && RetryButton.Visibility != Visibility.Visible)
            PairFailed("Подключение прервалось");
    }

    private void OnPairLine(string line)
    {
        JsonElement m;
        // Lines that are not JSON are skipped.
        try { m = JsonDocument.Parse(line).RootElement; }
        catch (JsonException) { return; }
        // Only string values count; any other kind is treated as missing.
        string? Str(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // Unknown events are ignored.
        switch (Str("event"))
        {
            case "code":
                ShowCode(Str("code") ?? "", Str("link"));
                PairStatus.Text = "Ждём подтверждения родителя…";
                break;
            case "linked":
                Paired = true;
                ShowPage(DonePage);
                break;
            case "error":
                PairFailed(Str("message") ?? "Ошибка подключения");
                break;
        }
    }

    private void ShowCode(string code, string? link)
    {
        // A six-character code is split 3+3 for reading, e.g. "ABC123" becomes "ABC 123"; other
        // lengths are shown as they are.
        CodeText.Text = code.Length == 6 ? $"{code[..3]} {code[3..]}" : code;
        LinkText.Text = link ?? "";
        QrImage.Source = link is null ? null : Qr.Make(link);
    }

    private void PairFailed(string message)
    {
        PairStatus.Text = message;
        // A visible Retry also marks the failure as already reported, so the exit check does not
        // overwrite the message.
        RetryButton.Visibility = Visibility.Visible;
    }

    void OnRetry(object sender, RoutedEventArgs e)
    {
        // In the demo nothing is started, so Retry does nothing.
        if (_options.DemoPage is not null) return;
        // The old process is killed before a new one starts, so two pair runs never overlap.
        StopPair();
        StartPair();
    }

    private void StopPair()
    {
        // The catch covers the process exiting between the HasExited check and Kill.
        try { if (_pair is { HasExited: false }) _pair.Kill(); }
        catch (InvalidOperationException) { }
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();

    private void ShowPage(StackPanel page)
    {
        // Exactly one page is visible at a time.
        foreach (var p in new[] { AccountsPage, PairPage, DonePage })
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- демо ----------

    /// <summary>Страница с примером данных; ничего не запускает.</summary>
    private void ShowDemo(string page)
    {
        _accounts = [new("lev", "Лев", true, true), new("mama", "Мама", true, false)];
        FillAccounts();
        switch (page)
        {
            case "pair":
                ShowPage(PairPage);
                ShowCode("ABC123", "http://127.0.0.1:5080/v1/parent/link/ABC123");
                PairStatus.Text = "Ждём подтверждения родителя…";
                break;
            case "error":
                ShowPage(PairPage);
                PairFailed("Не удалось связаться с сервером Таймыча. Проверьте интернет.");
                break;
            case "done":
                ShowPage(DonePage);
                break;
            // Unknown demo page names show the accounts page.
            default:
                ShowPage(AccountsPage);
                break;
        }
    }
}
