using System.Buffers.Binary;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Hosting.WindowsServices;
using Cydetra.Core;

namespace Cydetra.Service.State;

/// <summary>
/// Постоянное состояние агента (state.json): деадлайны заняти, отложенные списания,
/// очередь исходящих сообщений (чтобы «дошло после переподключения»),
/// зашифрованные токен устройства и оффлайн-секрет.
/// Один процесс владеет файлом; все обращения сериализует замок.
/// </summary>
public sealed class StateStore
{
    private readonly ILogger _log;
    private readonly object _lock = new();
    private AgentState _state;
    private bool _dirty;

    public string Path { get; }

    public StateStore(string path, ILogger log)
    {
        // The full path is fixed once, so the ".tmp" and ".bad-" siblings always land in the same
        // directory as the state file.
        Path = System.IO.Path.GetFullPath(path);
        _log = log;
        EnsureDirectory();
        _state = Load();
    }

    /// <summary>Чтение состояния; вызывающий НЕ должен хранить ссылку наружу.</summary>
    public T Read<T>(Func<AgentState, T> read)
    {
        // The delegate runs under the lock; anything it returns that points into the state can be
        // changed by a later Update once the lock is released.
        lock (_lock)
            return read(_state);
    }

    /// <summary>Изменение состояния. <paramref name="saveNow"/> — сразу на диск (деньги/связь), иначе при ближайшем save.</summary>
    public void Update(Action<AgentState> change, bool saveNow = false)
    {
        lock (_lock)
        {
            change(_state);
            // The state is marked dirty even when saveNow is false, so SaveIfDirty still writes
            // this change later.
            _dirty = true;
            if (saveNow)
                SaveLocked();
        }
    }

    /// <summary>Записать изменения, накопленные в памяти.</summary>
    public void SaveIfDirty()
    {
        lock (_lock)
            if (_dirty)
                SaveLocked();
    }

    /// <summary>Перечитать файл (его мог записать другой процесс);
    /// память обновляется без записи на диск.</summary>
    public void Reload()
    {
        lock (_lock)
        {
            // Whatever was held only in memory and not yet saved is dropped and replaced by the
            // file contents.
            _state = Load();
            _dirty = false;
        }
    }

    public string? DeviceToken
    {
        get
        {
            var protectedB64 = Read(s => s.DeviceTokenProtected);
            // Unprotect throws if the blob was made on another machine or with different entropy;
            // callers such as ReadCredentials have to catch this.
            return protectedB64 is null ? null : Encoding.UTF8.GetString(Unprotect(protectedB64));
        }
    }

    public byte[]? OfflineSecret
    {
        get
        {
            var protectedB64 = Read(s => s.OfflineSecretProtected);
            return protectedB64 is null ? null : Unprotect(protectedB64);
        }
    }

    /// <summary>DPAPI (LocalMachine) + доп. энтропия приложения; расшифровать может только этот же ПК.</summary>
    public static string Protect(byte[] data) =>
        Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine));

    public static byte[] Unprotect(string protectedBase64) =>
        ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.LocalMachine);

    private AgentState Load()
    {
        try
        {
            if (!File.Exists(Path))
                return new AgentState();
            // A file that parses to JSON null gives an empty state and is not treated as corrupt.
            return CydetraJson.Deserialize<AgentState>(File.ReadAllText(Path, Encoding.UTF8)) ?? new AgentState();
        }
        catch (Exception ex)
        {
            // The UTC timestamp at one-second resolution keeps the backups of separate failures
            // apart; two failures in the same second overwrite the same backup.
            var bad = Path + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            _log.LogError(ex, "Файл состояния повреждён, сохраняю копию {Bad} и начинаю с чистого состояния", bad);
            // If the rename fails, the corrupt file stays where it is and the next save replaces
            // it.
            try { File.Move(Path, bad, overwrite: true); } catch { /* ignore */ }
            return new AgentState();
        }
    }

    /// <summary>Атомарная запись: во временный файл, fsync, затем замена.</summary>
    private void SaveLocked()
    {
        var tmp = Path + ".tmp";
        var json = CydetraJson.Serialize(_state);
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(false).GetBytes(json);
            stream.Write(bytes);
            // The data is forced to disk before the rename, so after a crash the path holds either
            // the old file or the complete new one, never a half-written one.
            stream.Flush(flushToDisk: true);
        }
        File.Move(tmp, Path, overwrite: true);
        // The dirty flag is cleared only after the replace succeeds; if the write throws, the next
        // SaveIfDirty tries again.
        _dirty = false;
    }

    private void EnsureDirectory()
    {
        var dir = System.IO.Path.GetDirectoryName(Path)!;
        Directory.CreateDirectory(dir);
        // A console run, such as the pair CLI, leaves the directory ACL alone.
        if (!WindowsServiceHelpers.IsWindowsService())
            return;
        try
        {
            var security = new DirectorySecurity();
            // Inheritance is cut off so that only SYSTEM and Administrators keep access; ordinary
            // users lose read access to the state.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(dir).SetAccessControl(security);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Не удалось ограничить доступ к каталогу {Dir}", dir);
        }
    }

    // Энтропия намеренно зашита: смена значения сделает сохранённые секреты нерасшифруемыми.
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("Cydetra.state.v1");
}
