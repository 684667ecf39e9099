using System.Drawing;
using System.Windows.Forms;

namespace Cydetra.Ui;

/// <summary>Иконка в трее с меню. Окна по её пунктам открывает Presenter.</summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Icon _placeholder;
    private readonly ToolStripMenuItem _pair;

    public event Action? ExitRequested, PairRequested, AskRequested, CodeRequested, TasksRequested, TimerRequested;

    public Tray(bool allowExit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Таймер", null, (_, _) => TimerRequested?.Invoke());
        menu.Items.Add("Попросить ещё времени", null, (_, _) => AskRequested?.Invoke());
        menu.Items.Add("Ввести код от родителя", null, (_, _) => CodeRequested?.Invoke());
        menu.Items.Add("Задания", null, (_, _) => TasksRequested?.Invoke());
        // Пункт привязки виден, только пока ПК не подключён (SetPairVisible).
        _pair = new ToolStripMenuItem("Подключить к родителю", null, (_, _) => PairRequested?.Invoke()) { Visible = false };
        menu.Items.Add(_pair);
        if (allowExit) menu.Items.Add("Выход", null, (_, _) => ExitRequested?.Invoke());

        // Рисунка для трея нет — пустая заглушка.
        using (var blank = new Bitmap(16, 16)) _placeholder = Icon.FromHandle(blank.GetHicon());
        _icon = new NotifyIcon { Icon = _placeholder, Text = "Таймыч", ContextMenuStrip = menu, Visible = true };
    }

    public void SetPairVisible(bool visible) => _pair.Visible = visible;

    /// <summary>Подсказка у иконки (Format.Tooltip держит её в пределах Windows.Forms).</summary>
    public void SetText(string text) => _icon.Text = text;

    public void Dispose()
    {
        // Hidden first, so no dead icon stays in the tray until the mouse passes over it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _placeholder.Dispose();
    }
}
