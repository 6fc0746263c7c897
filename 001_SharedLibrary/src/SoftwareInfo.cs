namespace SharedLibrary;

/// <summary>
/// Eine Software, die in einer Prüfung erlaubt ist.
/// </summary>
public class SoftwareInfo
{
}
