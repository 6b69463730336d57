namespace CalsaVik.Core;

/// <summary>
/// Spazio su un disco/volume: la capacità totale e quanto ne resta libero al momento della misura.
/// </summary>
public sealed record DiskUsage(string Name, long TotalBytes, long FreeBytes)
{
    /// <summary>
    /// Math.Max keeps the used space at zero or above when a reading reports more free space than
    /// total space.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);

    /// <summary>Percentuale di spazio occupato, tra 0 e 100.</summary>
    public double UsedPercent => TotalBytes <= 0 ? 0 : Math.Clamp(UsedBytes * 100.0 / TotalBytes, 0, 100);
}

/// <summary>
/// Stato del computer all'istante della misura: quanto lavora la CPU, quanta memoria è in uso, quanto
/// spazio resta sui dischi, da quanto è acceso e con quale sistema operativo.
/// </summary>
public sealed record HostMetrics(
    double CpuPercent,
    long MemoryTotalBytes,
    long MemoryUsedBytes,
    IReadOnlyList<DiskUsage> Disks,
    long UptimeSeconds,
    string OsDescription,
    int ProcessCount)
{
    /// <summary>Versione del formato scritto da <see cref="WriteTo"/> e letto da <see cref="ReadFrom"/>.</summary>
    public const byte FormatVersion = 1;

    /// <summary>Massimo di dischi elencati.</summary>
    public const int MaxDisks = 26;

    /// <summary>Percentuale di memoria occupata, tra 0 e 100; 0 se la capacità totale non è nota.</summary>
    public double MemoryPercent => MemoryTotalBytes <= 0 ? 0 : Math.Clamp(MemoryUsedBytes * 100.0 / MemoryTotalBytes, 0, 100);

    /// <summary>Il disco più pieno di tutti; <c>null</c> se nessun disco è stato letto.</summary>
    public DiskUsage? FullestDisk => Disks.Count == 0 ? null : Disks.MaxBy(d => d.UsedPercent);

    /// <summary>
    /// Serializza le misurazioni nel loro formato binario e restituisce lo stesso <paramref name="writer"/>.
    /// </summary>
    /// <remarks>
    /// La CPU viaggia come intero in decimi di punto percentuale, memoria e dischi in byte, così il formato
    /// non ha nessun campo a virgola. L'ordine dei campi è quello letto da <see cref="ReadFrom"/>.
    /// </remarks>
    public MsgWriter WriteTo(MsgWriter writer)
    {
        // Taking at most MaxDisks disks keeps the writer within the count that ReadFrom accepts.
        var disks = Disks.Take(MaxDisks).ToArray();
        // CPU is sent in tenths of a percent. For example, 37.46% is rounded from 374.6 to 375,
        // and the reader turns it back into 37.5.
        writer.Byte(FormatVersion)
            .Int((int)Math.Round(Math.Clamp(CpuPercent, 0, 100) * 10))
            .Long(Math.Max(0, MemoryTotalBytes))
            .Long(Math.Max(0, MemoryUsedBytes))
            .Int(disks.Length);
        foreach (var disk in disks)
            writer.Str(disk.Name).Long(Math.Max(0, disk.TotalBytes)).Long(Math.Max(0, disk.FreeBytes));
        return writer.Long(Math.Max(0, UptimeSeconds)).Str(OsDescription).Int(Math.Max(0, ProcessCount));
    }

    /// <summary>Ricostruisce le misurazioni da un payload scritto da <see cref="WriteTo"/>; lancia <see cref="InvalidDataException"/> se la versione non è supportata.</summary>
    public static HostMetrics ReadFrom(MsgReader reader)
    {
        if (reader.Byte() != FormatVersion) throw new InvalidDataException("Formato dello stato del computer non riconosciuto.");
        // Clamping to 0–1000 mirrors the range the writer produces, so CpuPercent stays between 0
        // and 100.
        var cpu = Math.Clamp(reader.Int(), 0, 1000) / 10.0;
        var total = Math.Max(0, reader.Long());
        // Clamping the used memory to the total keeps MemoryPercent at 100 or below even for an
        // inconsistent payload. Disk free space is clamped the same way.
        var used = Math.Clamp(reader.Long(), 0, total);
        var diskCount = reader.Int();
        // The count is checked before the list is allocated, so the incoming value cannot size the
        // list beyond MaxDisks.
        if (diskCount < 0 || diskCount > MaxDisks) throw new InvalidDataException("Elenco dei dischi non valido.");
        var disks = new List<DiskUsage>(diskCount);
        for (var index = 0; index < diskCount; index++)
        {
            var name = RelayProtocol.Sanitize(reader.Str(), 32);
            var diskTotal = Math.Max(0, reader.Long());
            var diskFree = Math.Clamp(reader.Long(), 0, diskTotal);
            disks.Add(new DiskUsage(name, diskTotal, diskFree));
        }
        // Fields carry no tags, so the reads must follow the exact order of WriteTo. Any change to
        // that order requires bumping FormatVersion.
        var uptime = Math.Max(0, reader.Long());
        var os = RelayProtocol.Sanitize(reader.Str(), 96);
        var processes = Math.Max(0, reader.Int());
        return new HostMetrics(cpu, total, used, disks, uptime, os, processes);
    }
}

/// <summary>Un processo del computer host: quanto pesa in CPU e quanta memoria tiene.</summary>
public sealed record ProcessSample(int Id, string Name, double CpuPercent, long MemoryBytes);
