using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CalsaVik.Core;

/// <summary>Lettura istantanea delle metriche di sistema, in nativo su entrambi i SO.
/// CPU e memoria senza spawnare interpreti esterni; i processi restano su Process/proc.</summary>
public sealed class SystemMonitor
{
    /// <summary>
    /// Guards the CPU and per-process baselines, which both Metrics and Snapshot advance.
    /// </summary>
    private readonly Lock _sync = new();
    private readonly int _session = SafeSessionId();
    private (ulong Idle, ulong Total)? _lastCpu;
    private Dictionary<int, long> _lastProcessTicks = [];
    private long _lastProcessStamp;
    private string? _os;

    // Processi di sistema che terminarne mina la sessione.
    private static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Memory Compression", "Secure System",
        "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
        "fontdrvhost", "dwm", "svchost", "MsMpEng", "sihost"
    };

    /// <summary>Metriche per il canale di telemetria: l’elenco dei processi serve solo al
    /// conteggio di quelli visibili. Snapshot() resta l’unico a produrre l’elenco.</summary>
    public HostMetrics Metrics()
    {
        using var _ = _sync.EnterScope();
        // This shares _lastCpu with Snapshot, so each reading covers the time since whichever of
        // the two ran last. Process ticks are not stored here, so Snapshot's per-process interval
        // is unaffected.
        var cpu = ReadCpu();
        var (total, used) = ReadMemory();
        var raw = ReadProcesses();
        return new HostMetrics(cpu, total, used, ReadDisks(),
            Environment.TickCount64 / 1000, OsDescription(),
            raw?.Count(IsVisible) ?? 0);
    }

    public SystemSnapshot Snapshot()
    {
        using var _ = _sync.EnterScope();
        var cpu = ReadCpu();
        var (memoryTotal, memoryUsed) = ReadMemory();
        var raw = ReadProcesses() ?? [];
        // L’elenco mostra i processi di questa sessione e quelli che risultano in Session 0.
        var processes = raw.Where(IsVisible).ToArray();
        // CPU% per processo dai ticks di CPU cumulativi rispetto allo snapshot precedente. Il
        // processo senza lettura precedente parte da 0; quello senza ticks leggibili resta a -1.
        var stamp = Stopwatch.GetTimestamp();
        // Elapsed time in TimeSpan ticks, the same 100 ns unit as TotalProcessorTime and the NT
        // user and kernel times. It is zero on the first call, so every readable process starts at
        // 0.
        var elapsed = _lastProcessStamp == 0 ? 0.0 : Stopwatch.GetElapsedTime(_lastProcessStamp, stamp).Ticks;
        var cores = Math.Max(1, Environment.ProcessorCount);
        var list = new List<ProcessSample>(processes.Length);
        foreach (var process in processes)
        {
            var cpuPercent = -1.0;
            // Example: 2,000,000 ticks of CPU over 10,000,000 elapsed on 4 cores gives 2e6·100/4e7
            // = 5%. A negative delta, as when an id is reused, clamps to 0.
            if (process.CpuTicks >= 0 && elapsed > 0 && _lastProcessTicks.TryGetValue(process.Id, out var previous) && previous >= 0)
                cpuPercent = Math.Clamp((process.CpuTicks - previous) * 100.0 / (elapsed * cores), 0, 100);
            else if (process.CpuTicks >= 0)
                cpuPercent = 0;
            list.Add(new ProcessSample(process.Id, process.Name, cpuPercent, process.WorkingSet));
        }
        var metrics = new HostMetrics(cpu, memoryTotal, memoryUsed,
            ReadDisks(), Environment.TickCount64 / 1000, OsDescription(), processes.Length);
        // The baseline covers every process, not just visible ones, and is replaced only after the
        // loop has read the old one. Ids must be unique, because ToDictionary throws on a
        // duplicate key.
        _lastProcessTicks = raw.ToDictionary(p => p.Id, p => p.CpuTicks);
        _lastProcessStamp = stamp;
        // Ordine per CPU prima di tagliare i 600: l’elenco mostra i processi che pesano davvero.
        var ordered = list.OrderByDescending(p => p.CpuPercent).ThenByDescending(p => p.MemoryBytes).ToArray();
        // Entries at -1 sort last, so they are the first to be cut by MaxProcesses.
        return new SystemSnapshot(metrics, ordered);
    }

    /// <summary>Termina il processo solo se nome e sessione corrispondono; i processi critici
    /// e quelli di altre sessioni restano protetti.</summary>
    public ProcessEndOutcome EndProcess(int id, string expectedName)
    {
        // Strips any extension so "notepad.exe" compares with ProcessName and with the
        // extension-less Critical names. A null name becomes empty.
        var expected = Path.GetFileNameWithoutExtension(expectedName ?? string.Empty);
        // These are refused before any lookup, so they answer Protected even when no such process
        // exists. This also stops the monitor from ending itself.
        if (id <= 4 || id == Environment.ProcessId || Critical.Contains(expected))
            return ProcessEndOutcome.Protected;
        Process process;
        try { process = Process.GetProcessById(id); }
        catch (ArgumentException) { return ProcessEndOutcome.NotFound; }
        using (process)
        try
        {
            // The id may have been reused since the list was sent, so a different name reports
            // NotFound instead of ending another process.
            if (!string.Equals(process.ProcessName, expected, StringComparison.OrdinalIgnoreCase))
                return ProcessEndOutcome.NotFound;
            if (process.SessionId != _session)
                return ProcessEndOutcome.Protected;
            // A process that exits before Kill reports NotFound, and a refused handle reports
            // Denied.
            process.Kill();
            // Waits at most 5 s; a process still running after that reports ExitFailed.
            return process.WaitForExit(5000) ? ProcessEndOutcome.Ended : ProcessEndOutcome.Failed;
        }
        catch (System.ComponentModel.Win32Exception) { return ProcessEndOutcome.Denied; }
        catch (InvalidOperationException) { return ProcessEndOutcome.NotFound; }
        catch (NotSupportedException) { return ProcessEndOutcome.Failed; }
    }

    /// <summary>Processi di questa sessione, più quelli che risultano in Session 0: in dubbio
    /// il processo viene mostrato.</summary>
    private bool IsVisible(RawProcess process)
        => process.Id != 0 && (process.Session == _session || process.Session == 0);

    // ----- CPU ------------------------------------------------------------------

    private double ReadCpu()
    {
        var current = ReadCpuTimes();
        if (current is not { } now) return 0;
        // This runs under _sync, so the first call's 250 ms pause also holds back the other
        // caller.
        if (_lastCpu is not { } previous)
        {
            // Prima lettura: serve un campione di confronto. Una pausa di quell'ordine di
            // grandezza viene comunque annullata dalle poche letture successive.
            Thread.Sleep(250);
            previous = now;
            // If the second read fails, now equals previous and the zero delta yields 0.
            now = ReadCpuTimes().GetValueOrDefault(now);
        }
        _lastCpu = now;
        var (idle, total) = now;
        var deltaIdle = idle - previous.Idle;
        var deltaTotal = total - previous.Total;
        // A counter that went backwards would wrap the ulong subtraction, so that case reads as 0
        // too.
        if (deltaTotal == 0 || total < previous.Total) return 0;
        // The idle delta is capped at the total. Example: 750 idle out of 1,000 gives 25%.
        var busy = deltaTotal - Math.Min(deltaIdle, deltaTotal);
        return Math.Clamp(busy * 100.0 / deltaTotal, 0, 100);
    }

    private static (ulong Idle, ulong Total)? ReadCpuTimes()
    {
        if (OperatingSystem.IsWindows())
        {
            if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
            // Kernel include l’idle: È tempo totale; il resto interrompibile è occupato.
            return ((ulong)idle, (ulong)(kernel + user));
        }
        if (OperatingSystem.IsLinux())
        {
            // Any read or parse failure falls through to null, and ReadCpu then reports 0.
            try
            {
                var fields = File.ReadLines("/proc/stat").First()
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                    .Select(ulong.Parse).ToArray();
                // idle + iowait; gli altri campi (user, nice, system, irq, softirq, steal) sono lavoro.
                return (fields[3] + (fields.Length > 4 ? fields[4] : 0),
                    fields.Aggregate(0UL, (sum, v) => sum + v));
            }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException or IndexOutOfRangeException) { }
        }
        return null;
    }

    // ----- RAM ------------------------------------------------------------------

    private static (long Total, long Used) ReadMemory()
    {
        if (OperatingSystem.IsWindows())
        {
            // Length must be set before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            // Used is held at zero if available exceeds total.
            if (GlobalMemoryStatusEx(ref status))
                return ((long)status.TotalPhys, (long)(status.TotalPhys - Math.Min(status.AvailPhys, status.TotalPhys)));
        }
        if (OperatingSystem.IsLinux())
        {
            try
            {
                var info = File.ReadAllLines("/proc/meminfo");
                // Values are in kB, so "MemTotal: 16384 kB" gives 16,777,216 bytes.
                static long Kb(string line) => long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                var total = Kb(info.First(l => l.StartsWith("MemTotal:", StringComparison.Ordinal)));
                var available = Kb(info.First(l => l.StartsWith("MemAvailable:", StringComparison.Ordinal)));
                return (total, Math.Max(0, total - available));
            }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException) { }
        }
        // Also reached when the Windows call fails. Used is 0 because only a total is known here.
        var gc = GC.GetGCMemoryInfo();
        return (gc.TotalAvailableMemoryBytes, 0);
    }

    // ----- Disco ----------------------------------------------------------------

    private static IReadOnlyList<DiskUsage> ReadDisks()
    {
        var disks = new List<DiskUsage>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // IsReady and the size properties can throw for a volume that is gone or locked;
                // only that volume is skipped.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                // Etichetta compatta: “C:” su Windows, il mount point su Linux/macOS.
                var label = OperatingSystem.IsWindows() ? drive.Name.TrimEnd('\\') : drive.Name;
                disks.Add(new DiskUsage(label, drive.TotalSize, drive.AvailableFreeSpace));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* volume non leggibile: saltato */ }
            // At most 26 volumes are reported.
            if (disks.Count >= HostMetrics.MaxDisks) break;
        }
        return disks;
    }

    // ----- Processi -------------------------------------------------------------

    /// <summary>Su Windows NtQuerySystemInformation(SystemProcessInformation) restituisce nome,
    /// CPU, memoria e sessione per tutti i processi in una sola chiamata; se fallisce, e sugli
    /// altri sistemi, si passa a Process.GetProcesses.</summary>
    private List<RawProcess>? ReadProcesses()
    {
        if (OperatingSystem.IsWindows())
        {
            // A null result means the NT path failed for any reason, and Process enumeration takes
            // over.
            var nt = ReadProcessesNt();
            if (nt is not null) return nt;
        }
        var list = new List<RawProcess>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var cpuTicks = -1L;
                var workingSet = 0L;
                var sessionId = 0;
                try { cpuTicks = process.TotalProcessorTime.Ticks; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { /* processo già uscito o handle negato */ }
                try { workingSet = process.WorkingSet64; } catch (InvalidOperationException) { /* processo uscito tra enumerazione e interrogazione */ }
                // Sessione non leggibile: il processo viene attribuito alla sessione corrente.
                try { sessionId = process.SessionId; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { sessionId = _session; }
                var name = process.ProcessName;
                // Adds ".exe" on Windows so names match those from the NT path.
                list.Add(new RawProcess(process.Id, OperatingSystem.IsWindows() ? name + ".exe" : name,
                    cpuTicks, workingSet, sessionId));
            }
        }
        return list;
    }

    private const int SystemProcessInformationClass = 5;
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    /// <summary>SYSTEM_PROCESS_INFORMATION di ntdll: un buffer per tutti i processi, senza aprirne
    /// nemmeno uno. Il buffer cresce finché basta, per al massimo sei tentativi.</summary>
    private static List<RawProcess>? ReadProcessesNt()
    {
        var capacity = 512 * 1024;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(capacity);
            try
            {
                var status = NtQuerySystemInformation(SystemProcessInformationClass, buffer, capacity, out var returned);
                // Example: a 512 KiB buffer when 700,000 bytes are needed grows to max(1,048,576,
                // 765,536) = 1 MiB. The slack covers processes started before the retry.
                if (status == StatusInfoLengthMismatch) { capacity = Math.Max(capacity * 2, returned + 64 * 1024); continue; }
                // Any other negative NTSTATUS is an error.
                if (status < 0) return null;
                var list = new List<RawProcess>(256);
                var offset = 0L;
                do
                {
                    // Entries are chained by NextEntryOffset from the buffer start, and the last
                    // one has 0.
                    var entry = Marshal.PtrToStructure<SystemProcessInformation>(buffer + (nint)offset);
                    var id = (int)entry.UniqueProcessId.ToInt64();
                    // NameLength counts bytes, hence /2. The string is copied out before the
                    // buffer is freed.
                    var name = entry.NameBuffer != IntPtr.Zero
                        ? Marshal.PtrToStringUni(entry.NameBuffer, entry.NameLength / 2) ?? string.Empty
                        : (id == 0 ? "Idle" : "System");
                    // Session 0 è una scelta deliberata o un errore della fonte: in dubbio mostra
                    // il processo. Nascondere e bloccare un’app desktop in Session 1 è un falso positivo.
                    list.Add(new RawProcess(id, name, entry.UserTime + entry.KernelTime,
                        (long)entry.WorkingSetSize.ToUInt64(), (int)entry.SessionId));
                    if (entry.NextEntryOffset == 0) break;
                    // The offset < capacity test stops the walk once the offset leaves the buffer.
                    offset += entry.NextEntryOffset;
                } while (offset < capacity);
                return list;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // If all six attempts were too small, the caller falls back to Process.GetProcesses.
        return null;
    }

    private string OsDescription()
    {
        // Cached after the first call, so the registry is read once per instance.
        if (_os is not null) return _os;
        var description = RuntimeInformation.OSDescription.Trim();
        if (OperatingSystem.IsWindows()) try
        {
            // ProductName resta “Windows 10 …” anche su Windows 11: il build 22000+ è l’unico
            // segnale affidabile.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key?.GetValue("ProductName") is string product && product.Length > 0)
            {
                // "Windows 10 Pro" on build 22000 or later becomes "Windows 11 Pro".
                if (Environment.OSVersion.Version.Build >= 22000 && product.StartsWith("Windows 10", StringComparison.Ordinal))
                    product = "Windows 11" + product["Windows 10".Length..];
                var display = key.GetValue("DisplayVersion") as string ?? string.Empty;
                description = display.Length > 0 ? $"{product} {display}" : product;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
        // The sanitized, 96-character form is what gets cached.
        return _os = RelayProtocol.Sanitize(description, 96);
    }

    private static int SafeSessionId()
    {
        // Any failure gives session 0, and IsVisible always shows session 0.
        try { using var process = Process.GetCurrentProcess(); return process.SessionId; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException) { return 0; }
    }

    // ----- P/Invoke -------------------------------------------------------------

    private sealed record RawProcess(int Id, string Name, long CpuTicks, long WorkingSet, int Session);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass, IntPtr buffer, int length, out int returnLength);

    /// <summary>SYSTEM_PROCESS_INFORMATION di ntdll, nell’ordine esatto del layout nativo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemProcessInformation
    {
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;
        public long UserTime;          // 100-nanosecond
        public long KernelTime;
        public ushort NameLength;
        public ushort NameMaximumLength;
        public IntPtr NameBuffer;      // UTF-16, NULL per Idle
        public int BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public UIntPtr UniqueProcessKey;
        public UIntPtr PeakVirtualSize;
        public UIntPtr VirtualSize;
        public uint PageFaultCount;
        public UIntPtr PeakWorkingSetSize;
        public UIntPtr WorkingSetSize;
    }
}
