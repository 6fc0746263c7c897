namespace SharedLibrary;

/// <summary>
/// Voreinstellungen einer Lehrkraft, wie sie mit TeacherPresetSave gespeichert und mit
/// TeacherPresetAnswer zurückgemeldet werden.
/// </summary>
public class TeacherPreset
{
}
