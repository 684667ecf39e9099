namespace Cydetra.Ui.Setup;

/// <summary>Локальная учётная запись Windows, как её видит мастер (Accounts.List).</summary>
public sealed record LocalAccount(string Name, string DisplayName, bool IsAdmin, bool IsCurrent);
