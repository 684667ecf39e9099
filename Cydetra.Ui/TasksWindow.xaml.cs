using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cydetra.Ui;

/// <summary>
/// Задания ребёнка из state.tasks и его звёзды из state.game. Открытое задание можно отметить
/// выполненным — отметка уходит родителю на проверку.
/// </summary>
public partial class TasksWindow : Window
{
    private readonly Func<string, Task<(bool Ok, string Message)>> _send;

    public TasksWindow(Func<string, Task<(bool Ok, string Message)>> send)
    {
        InitializeComponent();
        _send = send;
    }

    /// <summary>Перерисовать список по последнему state.</summary>
    public void Update(JsonElement state)
    {
        // The list is rebuilt from scratch on every state.
        List.Children.Clear();
        if (state.TryGetProperty("tasks", out var tasks) && tasks.ValueKind == JsonValueKind.Array)
            foreach (var t in tasks.EnumerateArray()) List.Children.Add(Row(t));
        // A missing or non-array tasks field gives the placeholder too.
        if (List.Children.Count == 0) List.Children.Add(new TextBlock { Text = "Заданий пока нет" });

        var hasGame = state.TryGetProperty("game", out var g) && g.ValueKind == JsonValueKind.Object;
        GameText.Visibility = hasGame ? Visibility.Visible : Visibility.Collapsed;
        // Empty parts are dropped: stars 12, level 3, no emoji and streak 0 give "⭐ 12   3"; Trim
        // keeps a missing emoji from leaving a space.
        if (hasGame)
            GameText.Text = string.Join("   ", new[] { "⭐ " + Text(g, "stars"), $"{Text(g, "level_emoji")} {Text(g, "level")}".Trim(),
                Text(g, "streak") is "" or "0" ? "" : "🔥 серия " + Text(g, "streak") }.Where(s => s.Length > 0));
    }

    public void ShowStatus(string text)
    {
        Status.Text = text;
        Status.Visibility = Visibility.Visible;
    }

    private UIElement Row(JsonElement t)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        // An unknown status is shown as its raw text, and a missing one as empty.
        UIElement right = Text(t, "status") switch
        {
            "open" => Done(Text(t, "id")),
            "pending" => new TextBlock { Text = "на проверке" },
            "approved" => new TextBlock { Text = "засчитано ✓" },
            var other => new TextBlock { Text = other },
        };
        // The button is added first, so the text as the last child fills the remaining width.
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        row.Children.Add(new TextBlock
        {
            Text = $"{Text(t, "emoji")} {Text(t, "title")}  (+{Text(t, "reward_min")} мин, +{Text(t, "reward_stars")} ⭐)",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    private Button Done(string id)
    {
        var b = new Button { Content = "Сделано!", Padding = new Thickness(8, 2, 8, 2) };
        b.Click += async (_, _) =>
        {
            // Disabled while sending so one task is not sent twice.
            b.IsEnabled = false;
            var (ok, message) = await _send(id);
            ShowStatus(message);
            // On success the next state shows the task as pending.
            if (!ok) b.IsEnabled = true;
        };
        return b;
    }

    /// <summary>Строка или число поля как текст; пусто, если поля нет.</summary>
    private static string Text(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number ? v.ToString() : "";

    void OnClose(object sender, RoutedEventArgs e) => Close();

    void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // A press that starts on a button stays a click and does not drag the window.
        if (e.OriginalSource is Button) return;
        // DragMove throws InvalidOperationException unless the primary mouse button is down.
        try { DragMove(); } catch (InvalidOperationException) { }
    }
}
