namespace PelreRia.Infoclinica.Launcher;

/// <summary>
/// The settings read from launcher.json next to the executable.
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>
    /// The local install folder that the client starts from.
    /// </summary>
    public string InstallPath { get; init; } = "";

    /// <summary>
    /// The client's file, relative to InstallPath.
    /// </summary>
    public string Executable { get; init; } = "";

    /// <summary>
    /// Further files, relative to InstallPath, that must exist before the client starts.
    /// </summary>
    public string[] RequiredLocalFiles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The folder that holds release.json and the release's files, often a network share.
    /// </summary>
    public string UpdateSource { get; init; } = "";
}
