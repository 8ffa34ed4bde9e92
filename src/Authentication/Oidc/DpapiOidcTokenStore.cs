/*
 * Persists one OIDC session per Windows user as JSON encrypted with DPAPI in the local application
 * data folder. Save serializes and protects the session, and load unprotects and deserializes it.
 * A file that cannot be decrypted or parsed is deleted, so the next load behaves as if none
 * existed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AgentDashboard.Authentication.Oidc;

public sealed class DpapiOidcTokenStore : IOidcTokenStore
{
    /// <summary>
    /// The same entropy must be passed to both Protect and Unprotect; if it changed, existing files
    /// would fail to decrypt and would be deleted by LoadAsync.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Elribex.AgentDashboard.OidcSession.v1");
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elribex", "AgentDashboard", "oidc-session.dat");

    public async Task<StoredOidcSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
            return null;

        try
        {
            var encrypted = await File.ReadAllBytesAsync(_path, cancellationToken);
            var json = ProtectedData.Unprotect(
                encrypted,
                Entropy,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredOidcSession>(json);
        }
        catch (CryptographicException)
        {
            Clear();
            return null;
        }
        catch (JsonException)
        {
            Clear();
            return null;
        }
    }

    public async Task SaveAsync(StoredOidcSession session, CancellationToken cancellationToken = default)
    {
        // Creates the whole folder chain first, because WriteAllBytesAsync does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(session);
        var encrypted = ProtectedData.Protect(
            json,
            Entropy,
            DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(_path, encrypted, cancellationToken);
    }

    public void Clear()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
