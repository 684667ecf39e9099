/*
 * Holds the agent settings, bound from the Cydetra configuration section and then overridden by
 * command-line values at startup.
 */
namespace Cydetra.Service;

public sealed class AgentOptions
{
    public const string DefaultServer = "https://api.example/v1";

    /// <summary>Корень API.</summary>
    public string? ServerBase { get; set; }

    /// <summary>
    /// Points to a Cydetra folder under the machine-wide application data directory, so every user
    /// account resolves the same file.
    /// </summary>
    public static string DefaultStatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Cydetra", "state.json");

    public string StatePath { get; set; } = DefaultStatePath;
    public string PipeName { get; set; } = "cydetra-ui";       // именованный канал панели
}
