namespace ALRALOR.Server.Personal;

/// <summary>
/// Behavioural profile of the Server process.
/// </summary>
public enum ServerProfile
{
    /// <summary>
    /// Shared serves many players; Personal runs the host for one.
    /// </summary>
    Shared,
    Personal
}
