/*
 * Holds one stored license activation as settable properties, each string defaulting to empty
 * rather than null.
 */
namespace DeskPals.App.Licensing;

/// <summary>A stored license activation.</summary>
public sealed class LicenseRecord
{
    public DateTime ActivatedUtc { get; set; }
    public string Key { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Proof { get; set; } = "";
}
