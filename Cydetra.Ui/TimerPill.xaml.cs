using System.Windows;

namespace Cydetra.Ui;

/// <summary>
/// Таймер у игры: маленькое окно поверх всего, не забирает фокус, стоит в правом нижнем углу
/// рабочей области — в тех 60 px, что Presenter.Layout оставляет под него.
/// </summary>
public partial class TimerPill : Window
{
    public TimerPill()
    {
        InitializeComponent();
        NoActivate.Apply(this, true);
        // The size is known only after layout, so the place is worked out again on each change.
        SizeChanged += (_, _) => Place();
    }

    public void SetRemaining(long sec) => RemainingText.Text = Format.Remaining(sec);

    private void Place()
    {
        var a = SystemParameters.WorkArea;
        Left = a.Right - ActualWidth - 4;
        Top = a.Bottom - ActualHeight - 4;
    }
}
