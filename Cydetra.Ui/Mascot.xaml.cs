/*
 * Draws the mascot's mouth from the Mood dependency property. Setting Mood from code or a binding
 * runs ApplyMood through the property-changed callback, which swaps the geometry of the XAML Path
 * named Mouth.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Cydetra.Ui;

public partial class Mascot : UserControl
{
    /// <summary>
    /// The callback runs only when the value changes, so the default Happy never triggers it on its
    /// own.
    /// </summary>
    public static readonly DependencyProperty MoodProperty = DependencyProperty.Register(
        nameof(Mood), typeof(Mood), typeof(Mascot), new PropertyMetadata(Mood.Happy, (d, _) => ((Mascot)d).ApplyMood()));

    public Mood Mood { get => (Mood)GetValue(MoodProperty); set => SetValue(MoodProperty, value); }

    public Mascot()
    {
        InitializeComponent();
        // This call is needed because the default mood never raises the changed callback.
        ApplyMood();
    }

    private void ApplyMood()
    {
        if (Mouth is not Path mouth) return;   // InitializeComponent ещё не отработал
        // Any mood not listed, Happy included, gets the smile.
        mouth.Data = Geometry.Parse(Mood switch
        {
            Mood.Sad => "M 41,69 Q 50,62 59,69",     // грустный — уголки вниз
            Mood.Calm => "M 42,66 L 58,66",          // спокойный — ровная линия
            Mood.Alert => "M 46,63 A 4,5 0 1 0 54,63 A 4,5 0 1 0 46,63", // тревога — «о»
            _ => "M 41,64 Q 50,72 59,64",            // весёлый — улыбка
        });
    }
}
