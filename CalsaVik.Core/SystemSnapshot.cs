/*
 * Writes a host metrics block followed by a capped process list to a message writer, and reads it
 * back in the same order: metrics, a count, then for each process its id, name, CPU in tenths of a
 * percent, and memory.
 */
namespace CalsaVik.Core;

/// <summary>Cap invisibile alla dimensione dell’elenco: tiene in 64 KiB anche centinaia di
/// processi con nomi da 128 caratteri.</summary>
public sealed record SystemSnapshot(
    HostMetrics Metrics,
    IReadOnlyList<ProcessSample> Processes)
{
    public const int MaxProcesses = 600;

    public MsgWriter WriteTo(MsgWriter writer)
    {
        Metrics.WriteTo(writer);
        // Truncating before writing the count keeps the count within MaxProcesses, which ReadFrom
        // requires.
        var processes = Processes.Take(MaxProcesses).ToArray();
        writer.Int(processes.Length);
        // CPU 12.34% is sent as 123; a negative value stays -1, marking ticks that could not be
        // read.
        foreach (var process in processes)
            writer.Int(process.Id).Str(process.Name)
                  .Int(process.CpuPercent < 0 ? -1 : (int)Math.Round(Math.Clamp(process.CpuPercent, 0, 100) * 10))
                  .Long(Math.Max(0L, process.MemoryBytes));
        return writer;
    }

    public static SystemSnapshot ReadFrom(MsgReader reader)
    {
        var metrics = HostMetrics.ReadFrom(reader);
        var count = reader.Int();
        // The count is checked before the list is allocated, so a corrupt or hostile count cannot
        // force a huge allocation.
        if (count is < 0 or > MaxProcesses) throw new InvalidDataException("Elenco dei processi non valido.");
        var processes = new List<ProcessSample>(count);
        for (var i = 0; i < count; i++)
        {
            var id = reader.Int();
            var name = RelayProtocol.Sanitize(reader.Str(), 128);
            var cpu = reader.Int();
            var memory = Math.Max(0L, reader.Long());
            // Undoes the tenths encoding, so 123 becomes 12.3 and 1000 or more becomes 100.
            processes.Add(new ProcessSample(id, name, cpu < 0 ? -1 : Math.Clamp(cpu, 0, 1000) / 10.0, memory));
        }
        return new SystemSnapshot(metrics, processes);
    }
}
