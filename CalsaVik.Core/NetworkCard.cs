using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalsaVik.Core;

/// Id wieħed tal-flaġġ, jew tnejn: wieħed għall-IPv4 u wieħed għall-IPv6.
/// Tezàmmin miftùh: irridо w-ma ngħabì; kull interfaccja ddaħħalha.
public sealed record NetworkCard(string Name, string Address, string Mac);
