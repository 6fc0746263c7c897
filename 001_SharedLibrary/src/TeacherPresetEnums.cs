/*
 * Reasons a teacher preset step can be skipped, with None meaning no skip, and what started the
 * preset.
 */
namespace SharedLibrary
{
    public enum TeacherPresetSkipReason
    {
        None,
        NoProfile,
        AutomaticOff,
        NotOwnRoom,
        OtherConsole,
        ForeignLocks,
        RoomUnknown,
        ServerTooOld,
        NoIdentity,
        NoTargets,
        NoServerConnection,
        SaveFailed,
    }

    public enum TeacherPresetTrigger
    {
        ProfileOnly,
        Automatic,
        Manual,
    }
}
