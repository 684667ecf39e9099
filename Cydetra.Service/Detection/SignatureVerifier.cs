namespace Cydetra.Service.Detection;

/// <summary>Проверка подписи файлов Roblox. Зарегистрирована в Program.cs; членов у неё пока нет.</summary>
public sealed class SignatureVerifier;
