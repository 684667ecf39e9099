namespace Cydetra.Ui;

/// <summary>Настроение маскота. Mascot рисует рот для первых четырёх; NoParent берёт рот по умолчанию.</summary>
public enum Mood
{
    Happy,
    Sad,
    Calm,
    Alert,
    NoParent,
}
