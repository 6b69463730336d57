using System.Net.NetworkInformation;

namespace CalsaVik.Core;

/// L'utente corrente e il dominio a cui appartiene il PC. Il dominio nasce
/// da `IPGlobalProperties` e ricade su `UserDomainName`. Letto una volta,
/// buono per la vita del processo.
public static class MachineInfo
{
    public static string Domain => DomainValue.Value;

    public static string UserName => Environment.UserName;

    private static string ReadDomain()
    {
        try
        {
            var dns = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrWhiteSpace(dns))
            {
                return dns.Trim().ToLowerInvariant();
            }
        }
        catch (NetworkInformationException)
        {
        }

        // UserDomainName ricade sul nome del PC nei gruppi di lavoro:
        // non è un dominio e non si spaccia per tale.
        var user = Environment.UserDomainName;
        // Workgroup machines therefore get an empty Domain, never their own name.
        return string.Equals(user, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : user;
    }

    /// <summary>
    /// Lazy in its default mode runs ReadDomain once, even under concurrent first reads, and the
    /// result stands until the process ends.
    /// </summary>
    private static readonly Lazy<string> DomainValue = new(ReadDomain);
}
