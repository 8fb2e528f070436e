using System.Security.Cryptography;

namespace Dralarix.Core.Security;

/// <summary>
/// Salted PBKDF2 password hashes, stored as "PBKDF2$iterations$salt$hash" (Base64 parts).
/// A stored value without that prefix (a legacy plain-text password) never verifies here.
/// </summary>
public static class PasswordHasher
{
    private const string Prefix = "PBKDF2$";
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"{Prefix}{Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool IsHashed(string? stored) => stored is not null && stored.StartsWith(Prefix, StringComparison.Ordinal);

    public static bool Verify(string password, string? stored)
    {
        if (!IsHashed(stored)) return false;

        // Split gives exactly four parts, "PBKDF2", iterations, salt and hash, since Base64 never
        // contains '$'. Any other count means a malformed value.
        string[] parts = stored!.Split('$');
        if (parts.Length != 4 || !int.TryParse(parts[1], out int iterations)) return false;
        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // Iterations and hash length come from the stored value, so changing Iterations or
            // HashSize leaves older hashes verifiable.
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            // The comparison takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
