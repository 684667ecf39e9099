using System.Diagnostics;
using System.Text.Json;
using System.Windows;

namespace Cydetra.Ui.Setup;

/// <summary>
/// Защита от снятия: код удаления проверяет служба (`uninstall-verify`); код выхода 0 — удалять можно.
/// </summary>
public partial class UninstallWindow : Window
{
    private readonly SetupOptions _options;

    /// <summary>Удаление разрешено.</summary>
    public bool Allowed { get; private set; }

    public UninstallWindow(SetupOptions options)
    {
        InitializeComponent();
        _options = options;
        Loaded += (_, _) => Code.Focus();
    }

    /// <summary>Подключён ли ПК: `status` с кодом выхода 0.</summary>
    public static bool IsPaired(SetupOptions options)
    {
        try
        {
            // status takes no --server.
            using var p = Process.Start(SetupWindow.ServiceCommand(options, false, "status"))!;
            // Output is drained before the wait, so a full pipe cannot stall the child.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Any exit code other than 0 counts as not paired, and the uninstall is then not
            // guarded.
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Службы нет — защищать нечего.
            return false;
        }
    }

    async void OnCheck(object sender, RoutedEventArgs e)
    {
        if (_options.DemoPage is not null) { ShowStatus("Демо: код не проверяется"); return; }
        CheckButton.IsEnabled = false;
        string reason;
        try
        {
            // Surrounding spaces are trimmed from the typed code.
            using var p = Process.Start(SetupWindow.ServiceCommand(_options, true, "uninstall-verify", "--code", Code.Text.Trim()))!;
            var output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            // Only exit code 0 allows removal; when the service fails to start, Allowed keeps its
            // value.
            Allowed = p.ExitCode == 0;
            // The service's own reason is preferred over the default texts.
            reason = Reason(output) ?? (Allowed ? "Удалять можно" : "Неверный код удаления");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            reason = "Не удалось запустить службу Таймыча: " + ex.Message;
        }
        ShowStatus(reason);
        // Allowed: only closing is left, and it lets the removal go on.
        if (Allowed) { Code.IsEnabled = false; CheckButton.Visibility = Visibility.Collapsed; CloseButton.Content = "Удалить"; }
        else CheckButton.IsEnabled = true;
    }

    /// <summary>reason из строки JSON, которую печатает uninstall-verify.</summary>
    private static string? Reason(string output)
    {
        // The first JSON line that has a reason wins; lines that are not JSON are skipped.
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.TryGetProperty("reason", out var r)) return r.GetString();
            }
            catch (JsonException) { }
        }
        return null;
    }

    private void ShowStatus(string text)
    {
        Status.Text = text;
        Status.Visibility = Visibility.Visible;
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
