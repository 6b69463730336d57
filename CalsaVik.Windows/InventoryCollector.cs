using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using CalsaVik.Core;
using Microsoft.Win32;

namespace CalsaVik.Windows;

public static class InventoryCollector
{
    static readonly string[] Placeholders = ["to be filled", "default string", "system serial number", "system product name", "system manufacturer", "system version", "not specified", "not applicable", "0123456789", "o.e.m."];
    static readonly string[] ExactPlaceholders = ["none", "n/a", "na", "oem", "default", "unknown"];
    const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    [DllImport("kernel32.dll", SetLastError = true)] static extern uint GetSystemFirmwareTable(uint provider, uint table, IntPtr buffer, uint size);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)] static extern int NetGetJoinInformation(string? server, out IntPtr name, out NetJoinStatus status);
    [DllImport("netapi32.dll")] static extern int NetApiBufferFree(IntPtr buffer);

    public static HostInventory Collect(bool activityShared, bool previewEnabled)
    {
        var (vendor, model, serial) = Firmware();
        var (name, version, installed) = OperatingSystemInfo();
        var (domain, joined) = Membership();
        // Any non-empty join name is prefixed, including a workgroup name, so Machine can carry a
        // prefix while DomainJoined is false.
        return new HostInventory { Machine = domain.Length > 0 ? domain + '\\' + Environment.MachineName : Environment.MachineName, DomainJoined = joined, Description = Safe(() => { using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"); return key?.GetValue("srvcomment") as string; }) ?? "", OsName = name, OsVersion = version, OsLanguage = CultureInfo.InstalledUICulture.Name, OsInstalledUtc = installed, Architecture = RuntimeInformation.OSArchitecture.ToString(), Processor = Safe(() => { using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"); return (key?.GetValue("ProcessorNameString") as string)?.Trim(); }) ?? "", LogicalProcessors = Environment.ProcessorCount, MemoryBytes = TotalMemory(), Manufacturer = vendor, Model = model, Serial = serial, Networks = Networks(), TimeZone = TimeZoneInfo.Local.DisplayName, TimeZoneId = TimeZoneInfo.Local.Id, LocalAdmin = LocalAdmin(), ActivityShared = activityShared, PreviewEnabled = previewEnabled }.Clean();
    }

    public static HostActivity Activity()
    {
        long idle = 0;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // TickCount is a wrapping int, so the difference is cast to uint to keep elapsed time
        // right across a wrap, up to about 49.7 days. Example: 5000 minus 3000 is 2000 ms, which
        // gives 2 seconds.
        if (GetLastInputInfo(ref info)) idle = Math.Max(0L, (uint)(Environment.TickCount - (int)info.Time) / 1000L);
        return new(Environment.UserDomainName + '\\' + Environment.UserName, idle);
    }

    static (string Name, string Version, DateTimeOffset? Installed) OperatingSystemInfo()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersion);
            var name = key?.GetValue("ProductName") as string ?? RuntimeInformation.OSDescription;
            var build = key?.GetValue("CurrentBuildNumber") as string ?? key?.GetValue("CurrentBuild") as string ?? Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture);
            // From build 22000 on, ProductName can still read Windows 10. For example, "Windows 10
            // Pro" on build 22631 becomes "Windows 11 Pro".
            if (int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major) && major >= 22000 && name.StartsWith("Windows 10", StringComparison.Ordinal))
                name = "Windows 11" + name["Windows 10".Length..];
            var release = key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string ?? "";
            // Example: DisplayVersion "23H2", build "22631" and UBR 4317 give "23H2 (22631.4317)".
            var patch = key?.GetValue("UBR") is int revision ? $"{build}.{revision}" : build;
            var version = release.Length == 0 ? patch : release + " (" + patch + ')';
            // InstallDate is in Unix seconds. Zero or a negative value gives no date.
            var seconds = key?.GetValue("InstallDate") is int epoch ? epoch : 0;
            return (name, version, seconds <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds));
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return (RuntimeInformation.OSDescription, "", null);
        }
    }

    static (string Domain, bool Joined) Membership()
    {
        try
        {
            // A non-zero return leaves no buffer to free.
            if (NetGetJoinInformation(null, out var buffer, out var status) != 0) return ("", false);
            try { return (Marshal.PtrToStringUni(buffer) ?? "", status == NetJoinStatus.Domain); }
            finally { NetApiBufferFree(buffer); }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        { return ("", false); }
    }

    static (string Vendor, string Model, string Serial) Firmware()
    {
        var vendor = ""; var product = ""; var version = ""; var serial = "";
        try
        {
            // A call with a null buffer returns the size needed. Anything not above the 8-byte
            // header, or 1 MiB or more, is skipped.
            var length = GetSystemFirmwareTable(0x52534D42, 0, IntPtr.Zero, 0);
            if (length is > 8 and < 1024 * 1024)
            {
                var raw = new byte[(int)length];
                var pinned = GCHandle.Alloc(raw, GCHandleType.Pinned);
                // The array is pinned so the GC can't move it while native code writes into it.
                try { length = GetSystemFirmwareTable(0x52534D42, 0, pinned.AddrOfPinnedObject(), length); } finally { pinned.Free(); }
                if (length > 8) (vendor, product, version, serial) = SystemInformation(raw);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or
            IndexOutOfRangeException or ArgumentException)
        { /* Use the registry fallback below when firmware tables are unavailable. */ }
        if (vendor.Length == 0 || product.Length == 0)
        {
            using var bios = Safe(() => Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"));
            if (vendor.Length == 0) vendor = Meaningful(bios?.GetValue("SystemManufacturer") as string);
            if (product.Length == 0) product = Meaningful(bios?.GetValue("SystemProductName") as string);
            if (version.Length == 0) version = Meaningful(bios?.GetValue("SystemVersion") as string);
        }
        // The version is appended only if it has at least 3 letters and isn't already in the
        // product. "ABC-123" with "Series Seven" gives "ABC-123 Series Seven", while a version of
        // "1.0" is dropped.
        var model = version.Length > 0 && !product.Contains(version, StringComparison.OrdinalIgnoreCase) && Letters(version)
            ? (product + ' ' + version).Trim() : product;
        return (vendor, model, serial);
    }

    // Parses the Type 1 SMBIOS record. The string set is double-NUL terminated, and indices are
    // one-based; some vendors expose placeholders such as Default string or To Be Filled By O.E.M.,
    // which we deliberately treat as absent rather than leaking them into inventory output.
    public static (string Vendor, string Product, string Version, string Serial) SystemInformation(byte[] raw)
    {
        // The first 8 bytes are a header whose last four hold the table length. Structures start
        // at byte 8.
        var tableLength = BitConverter.ToInt32(raw, 4);
        var offset = 8;
        // Clamps to the buffer so a length that claims too much can't read past it.
        var end = Math.Min(raw.Length, 8 + Math.Max(0, tableLength));
        while (offset + 4 <= end)
        {
            var type = raw[offset];
            var length = raw[offset + 1];
            // A header shorter than 4 bytes or one that overruns the table stops parsing, since
            // walking on from it could loop or overread.
            if (length < 4 || offset + length > end) break;
            var strings = offset + length;
            var next = strings;
            // The closure captures next by reference, so Get must only run after the terminator
            // scan below, once next marks the end of this record's string set.
            string Get(int field) => Meaningful(StringAt(raw, strings, next, raw[offset + field]));
            while (next + 1 < end && (raw[next] != 0 || raw[next + 1] != 0)) next++;
            next += 2;
            // Fields 4 to 7 hold the string indices for manufacturer, product, version and serial,
            // so a length under 8 can't hold them all.
            if (type == 1 && length >= 8)
                return (Get(4), Get(5), Get(6), Get(7));
            if (type == 127) break;
            offset = next;
        }
        return ("", "", "", "");
    }

    static string StringAt(byte[] raw, int start, int end, byte index)
    {
        if (index == 0) return "";
        var p = start;
        var current = 1;
        while (p < end)
        {
            var n = Array.IndexOf(raw, (byte)0, p, end - p);
            if (n < 0) break;
            if (current == index) return System.Text.Encoding.ASCII.GetString(raw, p, n - p).Trim();
            p = n + 1;
            // A second NUL ends the set, so an index past the last string returns empty.
            if (p < end && raw[p] == 0) break;
            current++;
        }
        return "";
    }

    static string Meaningful(string? value)
    {
        var x = (value ?? "").Trim();
        // Fillers such as "00000000" or "FFFF-FFFF" count as empty.
        if (x.Length == 0 || x.All(c => c is ' ' or '-' or '.' or '0' or 'F' or 'f')) return "";
        // Short placeholders like "na" must match the whole value, since matching a substring
        // would blank real names that contain them.
        return Placeholders.Any(p => x.Contains(p, StringComparison.OrdinalIgnoreCase)) ||
            ExactPlaceholders.Any(p => x.Equals(p, StringComparison.OrdinalIgnoreCase)) ? "" : x;
    }

    static bool Letters(string text) => text.Count(char.IsLetter) >= 3;

    static IReadOnlyList<NetworkCard> Networks()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(nic =>
                {
                    var properties = nic.GetIPProperties();
                    var ip = properties.UnicastAddresses
                        .FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
                    var hasDefault = properties.GatewayAddresses.Any(gateway =>
                        gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(System.Net.IPAddress.Any));
                    var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                    return (card: new NetworkCard(nic.Name, ip?.ToString() ?? "",
                        bytes.Length == 0 ? "" : string.Join(':', bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)))),
                        hasDefault, hasIp: ip is not null);
                })
                .Where(x => x.hasIp)
                .OrderByDescending(x => x.hasDefault)
                .Select(x => x.card).Take(HostInventory.MaxNetworks).ToArray();
        }
        catch (Exception exception) when (exception is NetworkInformationException or PlatformNotSupportedException)
        { return []; }
    }

    /// <summary>
    /// Null means membership couldn't be determined.
    /// </summary>
    static bool? LocalAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return true;
            // IsInRole misses Administrators membership that is held deny-only, as in a filtered
            // token, so the SID is checked directly.
            return identity.Claims.Any(claim => claim.Type == ClaimTypes.DenyOnlySid && claim.Value == "S-1-5-32-544") ||
                (identity.Groups?.Any(group => group.Value == "S-1-5-32-544") == true);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException)
        { return null; }
    }

    static long TotalMemory()
    {
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref memory) ? (long)memory.TotalPhys : 0;
    }

    /// <summary>
    /// Only the listed exceptions become null. Any other exception propagates.
    /// </summary>
    static T? Safe<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException or ObjectDisposedException)
        { return null; }
    }

    /// <summary>
    /// Field order and sizes must match the native structs.
    /// </summary>
    struct LastInputInfo { public uint Size; public uint Time; }
    struct MemoryStatusEx
    {
        public uint Length; public uint MemoryLoad; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile,
            TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
    enum NetJoinStatus { Unknown, Unjoined, Workgroup, Domain }
}
