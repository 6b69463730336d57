/*
 * Stores operator pairings for the host in a JSON file whose secrets are encrypted with Windows
 * DPAPI, and keeps the related on/off preferences as registry DWORDs. The Machine flag switches
 * the folder, the DPAPI scope and the registry hive together, so it has to be set before any other
 * call. Add and Remove read the whole list, change it, and write it back through an atomic Save.
 * Announced and Find only read the list, and they return nothing while AllowBound is off.
 */
using CalsaVik.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalsaVik.Host;

/// <summary>
/// This is the on-disk form of a pairing. ProtectedSecret is the Base64 of the DPAPI-encrypted
/// UTF-8 secret, and it can only be read back under the scope and entropy it was written with.
/// </summary>
internal sealed record StoredBinding(
    string BindingId,
    string UserId,
    string Name,
    DateTimeOffset CreatedUtc,
    string ProtectedSecret);

/// <summary>
/// A pairing not yet stored, which still holds its secret in plain text until Add encrypts it.
/// </summary>
internal sealed record PendingBinding(
    string BindingId,
    string UserId,
    string Name,
    string Secret);

internal static class HostBindingStore
{
    /// <summary>
    /// Extra entropy mixed into every Protect and Unprotect call; data protected with a different
    /// value does not decrypt here.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalsaVik.HostBinding");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /* Service mode keeps bindings machine-wide, user mode per user. */
    public static bool Machine { get; set; }
    private static string Folder => Machine ? AppPaths.MachineFolder : AppPaths.UserFolder;
    private static DataProtectionScope Scope => Machine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    /// <summary>Where the remote-support preferences live, for this mode.</summary>
    private static Microsoft.Win32.RegistryKey PreferencesHive
        => Machine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
    private static string FilePath => Path.Combine(Folder, "host-bindings.json");

    /// <param name="forUpdate">
    ///     Add and Remove write back what they read, so a file they cannot read throws rather than
    ///     reading as empty and being overwritten.
    /// </param>
    public static IReadOnlyList<StoredBinding> Load(bool forUpdate = false)
    {
        try
        {
            // A missing file and a JSON null both read as an empty list.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<StoredBinding>>(File.ReadAllText(FilePath), Options) ?? []
                : [];
        }
        catch (Exception ex) when (ex is JsonException || !forUpdate && ex is IOException or UnauthorizedAccessException)
        {
            /* A corrupt file must not stop the host from starting; bindings can
               always be re-paired, while startup has one less failure mode. */
            return [];
        }
    }

    /// <summary>The identities this host announces for its shareable number.</summary>
    public static IReadOnlyList<HostBinding> Announced()
    {
        if (!AllowBound)
            return [];
        // Only the binding id and user id are projected; the secret is not part of what gets
        // announced.
        return Load().Select(b => new HostBinding(b.BindingId, b.UserId)).ToArray();
    }

    /// <summary>The secret of one paired operator, when their link presented it.</summary>
    public static BoundOperator? Find(string bindingId)
    {
        if (!AllowBound)
            return null;
        // Ids are compared ordinally, so case matters; if ids repeat, the first match wins.
        StoredBinding? stored = Load().FirstOrDefault(b => string.Equals(b.BindingId, bindingId, StringComparison.Ordinal));
        // Find returns null in three cases: bound access is off, the id is unknown, or the secret
        // cannot be decrypted.
        if (stored is null)
            return null;
        try
        {
            byte[] secret = ProtectedData.Unprotect(
                Convert.FromBase64String(stored.ProtectedSecret), Entropy, Scope);
            return new BoundOperator(stored.BindingId, stored.UserId, stored.Name, Encoding.UTF8.GetString(secret));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null; // a binding copied from another machine/user cannot be decrypted here
        }
    }

    public static void Add(IEnumerable<PendingBinding> add)
    {
        List<StoredBinding> bindings = Load(forUpdate: true).ToList();
        foreach (PendingBinding pending in add)
        {
            /* One current binding per operator: the newest link replaces the
               previous one instead of accumulating unusable copies. */
            bindings.RemoveAll(b => string.Equals(b.UserId, pending.UserId, StringComparison.Ordinal));
            // Each secret is encrypted under the current Scope, so later switching Machine makes
            // it undecryptable in Find.
            byte[] protectedSecret = ProtectedData.Protect(Encoding.UTF8.GetBytes(pending.Secret), Entropy, Scope);
            bindings.Add(new StoredBinding(
                pending.BindingId, pending.UserId, pending.Name, DateTimeOffset.UtcNow,
                Convert.ToBase64String(protectedSecret)));
        }
        // New entries are appended at the end, so trimming from index 0 drops the earliest stored
        // ones. With one entry over the cap, the first entry in the file is removed.
        while (bindings.Count > RelayProtocol.MaxBindings)
            bindings.RemoveAt(0);
        Save(bindings);
    }

    public static void Remove(string bindingId)
    {
        List<StoredBinding> bindings = Load(forUpdate: true).ToList();
        // Removing an unknown id leaves the list unchanged, but the file is still rewritten.
        bindings.RemoveAll(b => string.Equals(b.BindingId, bindingId, StringComparison.Ordinal));
        Save(bindings);
    }

    private static void Save(List<StoredBinding> bindings)
    {
        Directory.CreateDirectory(Folder);
        /* Atomic replace: an interruption must never leave a half-written file
           where valid pairings used to be. */
        string temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(bindings, Options));
        // The move replaces the old file in one step, so a reader sees either the old list or the
        // new one.
        File.Move(temporary, FilePath, overwrite: true);
    }

    /// <summary>Whether operators paired to this host may connect (on by default).</summary>
    public static bool AllowBound
    {
        get => Preference(nameof(AllowBound), true);
        set => SetPreference(nameof(AllowBound), value);
    }

    /// <summary>
    ///     Accept an authenticated operator without the confirmation dialog.
    ///     Off by default: authentication proves who is calling, but only
    ///     unattended access should let them use your machine by themselves.
    /// </summary>
    public static bool Unattended
    {
        get => Preference(nameof(Unattended), false);
        set => SetPreference(nameof(Unattended), value);
    }

    /// <summary>Whether who is signed in and how long the machine has been idle go out with its metrics (off by default).</summary>
    public static bool ShareActivity
    {
        get => Preference(nameof(ShareActivity), false);
        set => SetPreference(nameof(ShareActivity), value);
    }

    /// <summary>
    ///     Whether a paired operator may ask for a preview of this screen through
    ///     the mailbox. Off by default: nobody sees the screen outside a session
    ///     until somebody here decides they may.
    /// </summary>
    public static bool AllowPreview
    {
        get => Preference(nameof(AllowPreview), false);
        set => SetPreference(nameof(AllowPreview), value);
    }

    private static bool Preference(string name, bool fallback)
    {
        using Microsoft.Win32.RegistryKey? key = PreferencesHive.OpenSubKey(@"Software\CalsaVik");
        // Only a DWORD counts: a nonzero value is true and zero is false. A missing key, a missing
        // value, or a value of another type falls back to the default.
        return key?.GetValue(name) is int stored ? stored != 0 : fallback;
    }

    private static void SetPreference(string name, bool value)
    {
        using Microsoft.Win32.RegistryKey key = PreferencesHive.CreateSubKey(@"Software\CalsaVik", true)!;
        key.SetValue(name, value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
    }
}
