using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// Coordinate costanti del servizio di accesso (OIDC).
/// Restano costanti volutamente visibili: il login è un servizio pubblico,
/// non un segreto. Le letture via `Settings` restano un override consapevole.
public static class PlankLoginSettings
{
    public const string DefaultIssuer = "https://access.example";
    public const string DefaultClientId = "YOUR_OIDC_CLIENT_ID";
    public const string DefaultPermission = "calsavik";

    /// Fornitore esterno dietro il servizio di accesso.
    public const string PlankIssuer = "https://sso.example/auth/realms/main";

    /// <summary>
    /// A value returned by Settings wins over the default. The default applies only when Read gives
    /// null.
    /// </summary>
    public static string Issuer => Read("CALSAVIK_OIDC_ISSUER") ?? DefaultIssuer;

    public static string ClientId => Read("CALSAVIK_OIDC_CLIENT") ?? DefaultClientId;

    public static string Permission => Read("CALSAVIK_OIDC_PERMISSION") ?? DefaultPermission;

    public static string RegistrationUrl => Issuer.TrimEnd('/') + "/registrati";

    /// Restituisce il valore impostato per il nome o `null`.
    private static string? Read(string name) => Settings.Read(name);

    public static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(10);
}
