/*
 * Tracks a per-installation trial and registration state in a JSON file under the user's local
 * application data folder. The constructor loads that file or creates a new record, and every
 * change is written back straight away through Save. Each schedule use counts against a fixed
 * trial limit until the installation is registered. A passcode is derived from the installation ID
 * by a hash. Registration succeeds only when the digits of the supplied passcode match the digits
 * of that derived passcode.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AmortizationPro.Desktop;

/// <summary>
/// Snapshot of licensing state. `restricted` is true only for an unregistered installation whose
/// use count has reached `useLimit`.
/// </summary>
internal sealed record LicenseStatus(
    bool registered,
    string installationId,
    int useCount,
    int useLimit,
    bool restricted);

/// <summary>
/// `RestrictedBefore` is the restriction state before the use was counted, so the use that reaches
/// the limit is not itself refused.
/// </summary>
internal sealed record TrialUseResult(bool RestrictedBefore, LicenseStatus Status);

internal sealed class LicenseManager
{
    internal const int TrialUseLimit = 5;
    private const string PasscodeSecret = "PASSCODE_SECRET_PLACEHOLDER";

    private readonly string _licensePath;
    private LicenseRecord _record;

    internal LicenseManager()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA Incorporated", "Amortization Pro");
        Directory.CreateDirectory(folder);
        _licensePath = Path.Combine(folder, "license.json");
        // Loading must come last, because LoadOrCreate relies on `_licensePath` and may call Save.
        _record = LoadOrCreate();
    }

    /// <summary>
    /// Registration is checked again from the stored code on each call, so setting `Registered`
    /// alone does not count as registered.
    /// </summary>
    internal LicenseStatus GetStatus()
    {
        var registered = IsValidRegistration(_record);
        return new LicenseStatus(
            registered,
            _record.InstallationId,
            Math.Max(0, _record.UseCount),
            TrialUseLimit,
            !registered && _record.UseCount >= TrialUseLimit);
    }

    /// <summary>
    /// Counts one use only while unregistered and not yet restricted. For example, with a count of
    /// 4 and a limit of 5, `before` is unrestricted, so the count rises to 5. The result then
    /// reports RestrictedBefore false with a restricted Status. The next call finds the
    /// installation restricted and leaves the count at 5.
    /// </summary>
    internal TrialUseResult BeginScheduleUse()
    {
        var before = GetStatus();
        var restrictedBefore = before.restricted;

        if (!before.registered && !restrictedBefore)
        {
            _record.UseCount++;
            Save();
        }

        return new TrialUseResult(restrictedBefore, GetStatus());
    }

    /// <summary>
    /// Only digits are compared, so "1234-5678-9012" and "123456789012" both match. FixedTimeEquals
    /// returns false when the lengths differ. On success the canonical dashed form is stored and
    /// saved.
    /// </summary>
    internal bool TryRegister(string passcode)
    {
        var supplied = NormalizePasscode(passcode);
        var expected = NormalizePasscode(GeneratePasscode(_record.InstallationId));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(supplied), Encoding.ASCII.GetBytes(expected))) return false;

        _record.Registered = true;
        _record.RegistrationCode = GeneratePasscode(_record.InstallationId);
        _record.RegisteredAtUtc = DateTimeOffset.UtcNow;
        Save();
        return true;
    }

    /// <summary>
    /// Uppercases the installation ID and strips it to letters and digits before hashing, so dashes
    /// and case do not change the result. For each character, its low byte is XORed into a 64-bit
    /// value, and then the value is multiplied with wraparound. The high half is folded into the
    /// low half, and the result is reduced to 12 digits with zero padding. A value of 42, for
    /// example, becomes "000000000042" and is grouped as "0000-0000-0042".
    /// </summary>
    internal static string GeneratePasscode(string installationId)
    {
        var normalized = NormalizeInstallationId(installationId);
        var payload = normalized + "|" + PasscodeSecret;
        var hash = 1469598103934665603UL;
        foreach (var c in payload)
        {
            hash ^= (byte)c;
            hash *= 1099511628211UL;
        }

        hash ^= hash >> 32;
        var value = (hash % 1000000000000UL).ToString("000000000000");
        return value[..4] + "-" + value.Substring(4, 4) + "-" + value.Substring(8, 4);
    }

    private LicenseRecord LoadOrCreate()
    {
        try
        {
            if (File.Exists(_licensePath))
            {
                var loaded = JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(_licensePath));
                if (loaded is not null && !string.IsNullOrWhiteSpace(loaded.InstallationId))
                {
                    loaded.UseCount = Math.Max(0, loaded.UseCount);
                    // A stored registration whose code does not match the installation ID is
                    // cleared in memory here, and the file is only rewritten by a later Save.
                    if (loaded.Registered && !IsValidRegistration(loaded))
                    {
                        loaded.Registered = false;
                        loaded.RegistrationCode = string.Empty;
                        loaded.RegisteredAtUtc = null;
                    }
                    return loaded;
                }
            }
        }
        catch
        {
            // If the file is damaged, create a fresh ownership file instead of blocking valid users.
        }

        // Reached when the file is missing, unreadable, unparsable, or has a blank installation
        // ID, so any of these starts a new ID with a zero use count.
        var created = new LicenseRecord
        {
            Version = 1,
            InstallationId = CreateInstallationId(),
            Registered = false,
            UseCount = 0
        };
        // Save serializes `_record`, so the field has to hold the new record before Save is called
        // from the constructor.
        _record = created;
        Save();
        return created;
    }

    private bool IsValidRegistration(LicenseRecord record)
    {
        if (!record.Registered || string.IsNullOrWhiteSpace(record.RegistrationCode)) return false;
        var expected = NormalizePasscode(GeneratePasscode(record.InstallationId));
        return NormalizePasscode(record.RegistrationCode) == expected;
    }

    /// <summary>
    /// The JSON is written to a temporary file first and then moved over license.json with
    /// overwrite. This means a failed write leaves the previous file in place rather than a partial
    /// one.
    /// </summary>
    private void Save()
    {
        var tempPath = _licensePath + ".tmp";
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(_record, options);
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _licensePath, true);
    }

    private static string CreateInstallationId()
    {
        Span<byte> bytes = stackalloc byte[12];
        RandomNumberGenerator.Fill(bytes);
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        Span<char> raw = stackalloc char[12];
        // 256 is a multiple of the 32-letter alphabet, so each letter is equally likely. For
        // example, byte 200 % 32 = 8 selects 'J'.
        for (var i = 0; i < bytes.Length; i++) raw[i] = alphabet[bytes[i] % alphabet.Length];
        var text = new string(raw.ToArray());
        return "POI-" + text.Substring(0, 4) + "-" + text.Substring(4, 4) + "-" + text.Substring(8, 4);
    }

    private static string NormalizeInstallationId(string value) =>
        new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string NormalizePasscode(string value) =>
        new string(value.Where(char.IsDigit).ToArray());

    private sealed class LicenseRecord
    {
        public int Version { get; set; } = 1;
        public string InstallationId { get; set; } = string.Empty;
        public bool Registered { get; set; }
        public string RegistrationCode { get; set; } = string.Empty;
        public int UseCount { get; set; }
        public DateTimeOffset? RegisteredAtUtc { get; set; }
    }
}
