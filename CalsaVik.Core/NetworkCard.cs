using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalsaVik.Core;

/// One network adapter of the inventory: its name, IPv4 address and MAC address.
public sealed record NetworkCard(string Name, string Address, string Mac);
