// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the service
// only when it is built off Windows, where the real package throws. It does real encryption bound to
// this machine: AES-GCM under a key derived from the machine id that the system keeps and the entropy,
// so a blob from another machine, or made with other entropy, fails with CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Данные повреждены");
        var data = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), data);
        return data;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var machineId = File.ReadAllBytes(File.Exists("/etc/machine-id") ? "/etc/machine-id" : "/var/lib/dbus/machine-id");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, machineId, 32, entropy ?? [], Text.Encoding.ASCII.GetBytes(scope.ToString()));
    }
}
