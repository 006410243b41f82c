/*
 * Describes a stored local firewall rule whose JSON keys are fixed by JsonPropertyName, so
 * renaming a C# property leaves the stored keys unchanged.
 */
using System.Text.Json.Serialization;

namespace ZalraRa.Nucleo.Modelos;

public enum ProtocoloReglaFirewallLocal
{
    Icmp,
    Tcp,
}

public sealed class ReglaFirewallLocalRegistro
{
    [JsonPropertyName("nombreInterno")]
    public string NombreInterno { get; set; } = "";

    [JsonPropertyName("nombreVisible")]
    public string NombreVisible { get; set; } = "";

    [JsonPropertyName("protocolo")]
    public ProtocoloReglaFirewallLocal Protocolo { get; set; }

    /// <summary>
    /// Nullable, so a rule without a port keeps no number here.
    /// </summary>
    [JsonPropertyName("puerto")]
    public int? Puerto { get; set; }

    [JsonPropertyName("subredRemota")]
    public string SubredRemota { get; set; } = "";

    [JsonPropertyName("creadaUtc")]
    public DateTime CreadaUtc { get; set; }

    /// <summary>
    /// Paired with EliminadaUtc, which stays null while the rule is not deleted, so the record can
    /// remain stored after deletion.
    /// </summary>
    [JsonPropertyName("eliminada")]
    public bool Eliminada { get; set; }

    [JsonPropertyName("eliminadaUtc")]
    public DateTime? EliminadaUtc { get; set; }
}
