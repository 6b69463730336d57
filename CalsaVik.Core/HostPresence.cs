namespace CalsaVik.Core;

/// <summary>Whether one host has its control connection open.</summary>
public sealed record HostPresence(string SessionId, bool Online, string Name);
