using System.Reflection;

namespace CalsaVik.Core;

/// <summary>
/// Where the directory is, for a build that has one. <c>IsConfigured</c> on
/// the resulting endpoint is the switch: without an address the feature
/// does nothing.
///
/// There are two ways to supply one. The environment variable wins whenever
/// it is set. Otherwise, the address that the build wrote into the entry
/// assembly's metadata is used.
/// </summary>
public static class RelayConfig {

    private const string EnvironmentVariable = "CALSAVIK_RELAY";

    /// <summary>
    /// The address embedded in the build, or <c>null</c> when none was.
    /// </summary>
    public static RelayEndpoint? Embedded { get; } = ReadEmbedded();

    /// <summary>
    /// What to use. There is always an answer. The environment wins, then the
    /// embedded address. A client that was handed neither gets an
    /// address-less endpoint that <see cref="RelayEndpoint.IsConfigured"/>
    /// declines.
    /// </summary>
    public static RelayEndpoint Load() {
        // A blank variable, or one holding only colons, falls through to the embedded address.
        return TryParseEnvironment(Settings.Read(EnvironmentVariable), out RelayEndpoint configured)
            ? configured
            : (Embedded ?? new RelayEndpoint(string.Empty, RelayProtocol.DefaultPort, UseTls: true));
    }

    /// <summary>
    /// Read back out of the assembly metadata that the build wrote.
    /// </summary>
    private static RelayEndpoint? ReadEmbedded() {
        Assembly? assembly = Assembly.GetEntryAssembly();
        if (assembly is null) { return null; }

        // Keys that differ only in case count as one key here, so two such entries throw.
        var values = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase);

        if (!values.TryGetValue("CalsaVik.RelayHost", out string? host) || string.IsNullOrWhiteSpace(host)) {
            return null;
        }
        int port = values.TryGetValue("CalsaVik.RelayPort", out string? rawPort)
            && int.TryParse(rawPort, out int parsed) ? parsed : RelayProtocol.DefaultPort;
        // TLS stays on unless the value is "false" in any case; an empty or other value keeps it.
        bool tls = !values.TryGetValue("CalsaVik.RelayTls", out string? rawTls)
            || !string.Equals(rawTls, "false", StringComparison.OrdinalIgnoreCase);

        return new RelayEndpoint(host.Trim(), port, tls,
            values.TryGetValue("CalsaVik.RelayThumbprint", out string? thumbprint)
            && !string.IsNullOrWhiteSpace(thumbprint) ? thumbprint.Trim() : null);
    }

    /// <remarks>
    /// The form is <c>host[:port[:notls]]</c>.
    /// </remarks>
    private static bool TryParseEnvironment(string? value, out RelayEndpoint endpoint) {
        // The out value needs a value on every path; this matches the address-less fallback in
        // Load.
        endpoint = new RelayEndpoint(string.Empty, RelayProtocol.DefaultPort, UseTls: true);

        if (string.IsNullOrWhiteSpace(value)) { return false; }

        string[] fields = value.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (fields.Length == 0) { return false; }

        // Empty fields are dropped before indexing, so "host::notls" reads "notls" as the port,
        // falls back to 443 and keeps TLS.
        int port = fields.Length > 1 && int.TryParse(fields[1], out int parsed) ? parsed : RelayProtocol.DefaultPort;
        // For example, "host:8443:notls" gives port 8443 without TLS.
        bool tls = fields.Length <= 2 || !fields[2].Equals("notls", StringComparison.OrdinalIgnoreCase);

        // No thumbprint comes from the environment.
        endpoint = new RelayEndpoint(fields[0], port, tls);
        return true;
    }
}
