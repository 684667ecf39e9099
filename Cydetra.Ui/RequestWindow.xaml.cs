using System.Windows;
using System.Windows.Input;

namespace Cydetra.Ui;

/// <summary>Просьба о дополнительном времени: причина уходит родителю, ответ агента — тут же.</summary>
public partial class RequestWindow : Window
{
    private readonly Func<string, Task<(bool Ok, string Message)>> _send;

    public RequestWindow(Func<string, Task<(bool Ok, string Message)>> send)
    {
        InitializeComponent();
        _send = send;
        Loaded += (_, _) => Reason.Focus();
    }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        SendButton.IsEnabled = false;
        var (ok, message) = await _send(Reason.Text.Trim());
        Status.Text = message;
        Status.Visibility = Visibility.Visible;
        // A sent request can't be sent again from the same window; only Close is left.
        if (ok) { Reason.IsEnabled = false; SendButton.Visibility = Visibility.Collapsed; CancelButton.Content = "Закрыть"; }
        else SendButton.IsEnabled = true;
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();

    void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is System.Windows.Controls.TextBox or System.Windows.Controls.Button) return;
        try { DragMove(); } catch (InvalidOperationException) { }
    }
}
