/*
 * Creates or repairs the submission root folder so that its DACL matches one fixed protected
 * descriptor, and reports the outcome as an AbgabeWurzelErgebnis. Both public entry points first
 * try to create the folder in one step with the binary descriptor in SollBytes through
 * CreateDirectoryW, and differ only in how they treat a folder that already exists.
 * LegeAnOderSetze then opens the existing folder without following links, reads its owner and
 * DACL, compares the DACL with SollBeschreibung through IstSoll and rewrites only the DACL when
 * they differ. Failures to open, read or write the rights are logged and leave the folder as it
 * was, while exceptions from Directory.CreateDirectory are not caught here. NativeMethods holds
 * the kernel32 and advapi32 calls this path needs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace DataTransferLibrary;

/// <summary>
/// Soll-Rechte der Abgabe-Wurzel unter Windows.
///
/// Der Soll-Aufbau setzt die Wurzel beim Anlegen von Anfang an auf:
/// <list type="bullet">
///   <item>Vererbung unterbrochen, keine ererbten Einträge,</item>
///   <item><see cref="WellKnownSidType.LocalSystemSid"/> und
///     <see cref="WellKnownSidType.BuiltinAdministratorsSid"/> Vollzugriff auf den Ordner
///     und seinen Inhalt,</item>
///   <item><see cref="WellKnownSidType.BuiltinUsersSid"/> auf der Wurzel selbst nur
///     <see cref="BenutzerAufWurzel"/>, <c>FullControl</c> nur für den Inhalt
///     (<c>OI</c>/<c>CI</c>/<c>IO</c>).</item>
/// </list>
///
/// <see cref="LegeAnOderSetze"/> setzt die Soll-Beschreibung auf einer bereits vorhandenen
/// Wurzel per <c>SetKernelObjectSecurity(DACL_SECURITY_INFORMATION)</c> nach, ohne
/// Besitzwechsel. <see cref="LegeAnFallsFehlt"/> lässt eine vorhandene Wurzel unverändert.
/// Rechte auf bereits vorhandenen Unter-Einträgen werden nicht angefasst.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAbgabeWurzelRechte : IAbgabeWurzelRechte
{
    /// <summary>Soll-Rechte der Benutzer auf dem Wurzelordner selbst, ohne Vererbung.</summary>
    public const FileSystemRights BenutzerAufWurzel =
        FileSystemRights.ListDirectory |
        FileSystemRights.CreateFiles |
        FileSystemRights.AppendData |
        FileSystemRights.ReadExtendedAttributes |
        FileSystemRights.ExecuteFile |
        FileSystemRights.ReadAttributes |
        FileSystemRights.ReadPermissions |
        FileSystemRights.Synchronize;

    /// <summary>
    /// The logger is the only instance state; every native helper is static, so one instance can
    /// serve several roots.
    /// </summary>
    private readonly ILogger<WindowsAbgabeWurzelRechte> _logger;

    public WindowsAbgabeWurzelRechte(ILogger<WindowsAbgabeWurzelRechte> logger)
    {
        _logger = logger;
    }

    public AbgabeWurzelErgebnis LegeAnOderSetze(string wurzel)
    {
        // On other platforms the result is a plain directory with default rights, signalled by
        // OhneSollAngelegt so callers can tell it apart from Angelegt.
        if (!OperatingSystem.IsWindows())
        {
            // Ohne Windows gibt es keinen Soll-Aufbau, nur das Anlegen.
            Directory.CreateDirectory(wurzel);
            return AbgabeWurzelErgebnis.OhneSollAngelegt;
        }

        // Creating with the descriptor in one call means the folder never exists with inherited
        // rights, not even for a moment.
        if (VersucheAnzulegen(wurzel, out var fehler))
        {
            _logger.LogInformation("Abgabe-Wurzel {Ordner} mit Soll-Rechten angelegt", wurzel);
            return AbgabeWurzelErgebnis.Angelegt;
        }

        // ERROR_ALREADY_EXISTS skips the fallback create and goes straight to checking the
        // existing folder; any other error creates a plain folder first so that
        // SetzeAufVorhandener has something to open.
        if (fehler != NativeMethods.ERROR_ALREADY_EXISTS)
        {
            // Ließ sich die Wurzel nicht mit Soll-Rechten anlegen, wird sie ohne angelegt
            // und die Rechte werden danach gesetzt.
            _logger.LogWarning("Abgabe-Wurzel {Ordner} ließ sich nicht mit Soll-Rechten anlegen (Fehler {Fehler}), lege sie ohne an und setze die Rechte danach", wurzel, fehler);
            Directory.CreateDirectory(wurzel);
        }

        // Both the existing-folder case and the fallback case end here, so the result is
        // SchonSoll, Gesetzt or NichtGeaendert, never Angelegt.
        return SetzeAufVorhandener(wurzel);
    }

    public AbgabeWurzelErgebnis LegeAnFallsFehlt(string wurzel)
    {
        // An existing root is returned untouched, so this method never rewrites rights; repair is
        // left to LegeAnOderSetze.
        if (Directory.Exists(wurzel))
        {
            return AbgabeWurzelErgebnis.Vorhanden;
        }

        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(wurzel);
            return AbgabeWurzelErgebnis.OhneSollAngelegt;
        }

        if (VersucheAnzulegen(wurzel, out var fehler))
        {
            _logger.LogInformation("Abgabe-Wurzel {Ordner} mit Soll-Rechten angelegt", wurzel);
            return AbgabeWurzelErgebnis.Angelegt;
        }

        // The folder can appear between the Exists check and CreateDirectoryW, for example when
        // another process creates it; that race is reported as Vorhanden instead of an error.
        if (fehler == NativeMethods.ERROR_ALREADY_EXISTS)
        {
            return AbgabeWurzelErgebnis.Vorhanden;
        }

        _logger.LogWarning("Abgabe-Wurzel {Ordner} ließ sich nicht mit Soll-Rechten anlegen (Fehler {Fehler}), lege sie wie bisher ohne an; der Client setzt die Rechte beim nächsten Verbinden", wurzel, fehler);
        // Unlike LegeAnOderSetze, no rights are set afterwards here, which is why the result is
        // OhneSollAngelegt.
        Directory.CreateDirectory(wurzel);
        return AbgabeWurzelErgebnis.OhneSollAngelegt;
    }

    /// <summary>
    /// Legt die Wurzel mit den Soll-Rechten an. <c>true</c> bei Erfolg, sonst der
    /// Fehlercode des Betriebssystems in <paramref name="fehler"/>.</summary>
    private static bool VersucheAnzulegen(string wurzel, out int fehler)
    {
        // Pinning keeps the shared SollBytes array at a fixed address while CreateDirectoryW reads
        // the descriptor through the raw pointer; the finally block always releases the pin.
        GCHandle handle = GCHandle.Alloc(SollBytes, GCHandleType.Pinned);
        try
        {
            // nLength must carry the marshalled struct size, which CreateDirectoryW checks;
            // bInheritHandle has no effect on a directory creation.
            var attribute = new NativeMethods.SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<NativeMethods.SECURITY_ATTRIBUTES>(),
                lpSecurityDescriptor = handle.AddrOfPinnedObject(),
                bInheritHandle = 0
            };
            if (NativeMethods.CreateDirectoryW(wurzel, ref attribute))
            {
                fehler = 0;
                return true;
            }
            // Read right after the failed call, which works because the import sets SetLastError;
            // any other native call in between could overwrite the code.
            fehler = Marshal.GetLastWin32Error();
            return false;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// The self-relative binary form is built once and shared by the create path and
    /// SetKernelObjectSecurity, so a new folder and a repaired one get byte-identical DACLs.
    /// </summary>
    private static readonly byte[] SollBytes = BinaerForm(SollBeschreibung());

    /// <summary>
    /// The existing folder is opened, checked to be a real directory, read, compared, and only then
    /// written; each failed step ends with NichtGeaendert and a warning instead of an exception.
    /// </summary>
    private AbgabeWurzelErgebnis SetzeAufVorhandener(string wurzel)
    {
        // READ_CONTROL und WRITE_DAC reichen, um die DACL ohne Besitzwechsel zu setzen;
        // FILE_READ_ATTRIBUTES für die Prüfung auf einen gewöhnlichen Ordner.
        using SafeFileHandle handle = Oeffne(wurzel, NativeMethods.READ_CONTROL | NativeMethods.WRITE_DAC | NativeMethods.FILE_READ_ATTRIBUTES);
        if (handle.IsInvalid)
        {
            // The error is saved before LiesDaclNurLesend, whose own native calls would replace
            // the last error.
            int fehler = Marshal.GetLastWin32Error();
            // With only READ_CONTROL the current rights may still be readable, so the warning can
            // show the present DACL in SDDL form even though it cannot be changed.
            string? ist = LiesDaclNurLesend(wurzel);
            if (ist is null)
            {
                _logger.LogWarning("Abgabe-Wurzel {Ordner}: Rechte nicht lesbar (Fehler {Fehler}), unverändert gelassen", wurzel, fehler);
            }
            else
            {
                _logger.LogWarning("Abgabe-Wurzel {Ordner}: Rechte nicht setzbar (Fehler {Fehler}), unverändert gelassen; Ist {Ist}", wurzel, fehler, ist);
            }
            return AbgabeWurzelErgebnis.NichtGeaendert;
        }

        // Because Oeffne uses FILE_FLAG_OPEN_REPARSE_POINT, a symlink or junction is opened as
        // itself and shows its reparse attribute here, so rights are never written through a link
        // to its target.
        if (!IstOrdnerOhneLink(handle))
        {
            // Wurzel ist Datei, Link oder Junction: die Rechte bleiben unverändert.
            _logger.LogWarning("Abgabe-Wurzel {Ordner} ist kein gewöhnlicher Ordner (Link oder Datei), unverändert gelassen", wurzel);
            return AbgabeWurzelErgebnis.NichtGeaendert;
        }

        // The owner is read along with the DACL only for the report below; it is never written
        // back.
        RawSecurityDescriptor? sd = LiesBeschreibung(handle, NativeMethods.OWNER_SECURITY_INFORMATION | NativeMethods.DACL_SECURITY_INFORMATION);
        if (sd is null)
        {
            _logger.LogWarning("Abgabe-Wurzel {Ordner}: Rechte nicht lesbar (Fehler {Fehler}), unverändert gelassen", wurzel, Marshal.GetLastWin32Error());
            return AbgabeWurzelErgebnis.NichtGeaendert;
        }

        // Ownership is only reported, so a foreign owner does not stop the DACL from being set.
        MeldeFremdenBesitzer(wurzel, sd.Owner);
        if (IstSoll(sd))
        {
            _logger.LogDebug("Abgabe-Wurzel {Ordner} hat bereits die Soll-Rechte", wurzel);
            return AbgabeWurzelErgebnis.SchonSoll;
        }

        // Only DACL_SECURITY_INFORMATION is passed, so owner, group and SACL stay as they are even
        // though SollBytes holds none of them.
        if (!NativeMethods.SetKernelObjectSecurity(handle, NativeMethods.DACL_SECURITY_INFORMATION, SollBytes))
        {
            _logger.LogWarning("Abgabe-Wurzel {Ordner}: Rechte nicht setzbar (Fehler {Fehler}), unverändert gelassen; Ist {Ist}", wurzel, Marshal.GetLastWin32Error(), sd.GetSddlForm(AccessControlSections.Access));
            return AbgabeWurzelErgebnis.NichtGeaendert;
        }

        // The previous DACL goes into the log in SDDL form so a change can be traced and undone by
        // hand.
        _logger.LogInformation("Abgabe-Wurzel {Ordner}: Soll-Rechte gesetzt (vorher {Vorher})", wurzel, sd.GetSddlForm(AccessControlSections.Access));
        return AbgabeWurzelErgebnis.Gesetzt;
    }

    /// <summary>
    /// Stimmt die DACL mit der Soll-Beschreibung überein? Die Vererbung muss unterbrochen
    /// sein und die DACL binär der Soll-DACL gleichen.</summary>
    public static bool IstSoll(RawSecurityDescriptor ist)
    {
        // A protected DACL is required because otherwise entries inherited from the parent folder
        // would still apply next to the fixed ones.
        if ((ist.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0)
        {
            return false;
        }
        if (ist.DiscretionaryAcl is null)
        {
            return false;
        }

        // Comparing bytes is strict: the same entries in another order, or with other flags or
        // masks, count as different and lead to a rewrite in SetzeAufVorhandener.
        byte[] istForm = AclBinaer(ist.DiscretionaryAcl);
        // Built afresh on each call instead of taken from SollBytes, so the comparison only covers
        // the ACL part and not control flags or header.
        byte[] sollForm = AclBinaer(SollBeschreibung().DiscretionaryAcl);
        return istForm.AsSpan().SequenceEqual(sollForm);
    }

    /// <summary>Soll-Beschreibung mit geschützter DACL aus vier Einträgen:
    /// <see cref="WellKnownSidType.LocalSystemSid"/> und
    /// <see cref="WellKnownSidType.BuiltinAdministratorsSid"/> Vollzugriff,
    /// <see cref="WellKnownSidType.BuiltinUsersSid"/> <see cref="BenutzerAufWurzel"/> auf dem
    /// Ordner selbst und <c>FullControl</c> nur für den Inhalt. Ohne Besitzer und Gruppe.</summary>
    public static RawSecurityDescriptor SollBeschreibung()
    {
        var dienst = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administratoren = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var benutzer = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        // The ACE order is fixed by index 0 to 3, and IstSoll depends on exactly this order since
        // it compares binary forms.
        var acl = new RawAcl(GenericAcl.AclRevision, 4);
        acl.InsertAce(0, Erlaube(dienst, FileSystemRights.FullControl,
            AceFlags.ObjectInherit | AceFlags.ContainerInherit));
        acl.InsertAce(1, Erlaube(administratoren, FileSystemRights.FullControl,
            AceFlags.ObjectInherit | AceFlags.ContainerInherit));
        // No inheritance flags, so this restricted set applies to the root folder only and is not
        // passed to children.
        acl.InsertAce(2, Erlaube(benutzer, BenutzerAufWurzel, AceFlags.None));
        // InheritOnly means this entry does not apply to the root itself; new files and folders
        // below receive FullControl for Users through it.
        acl.InsertAce(3, Erlaube(benutzer, FileSystemRights.FullControl,
            AceFlags.ObjectInherit | AceFlags.ContainerInherit | AceFlags.InheritOnly));

        // SelfRelative is needed because GetBinaryForm writes one contiguous buffer, which is what
        // CreateDirectoryW and SetKernelObjectSecurity receive.
        return new RawSecurityDescriptor(
            ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclProtected | ControlFlags.SelfRelative,
            null, null, null, acl);
    }

    /// <summary>Meldet einen Besitzer, der weder LocalSystem, die Administratoren noch
    /// das eigene Konto ist. Der Besitz wird nicht gewechselt.</summary>
    private void MeldeFremdenBesitzer(string wurzel, SecurityIdentifier? besitzer)
    {
        if (besitzer is null)
        {
            return;
        }
        if (besitzer.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
            besitzer.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
        {
            return;
        }
        try
        {
            // If the current identity cannot be determined, the exception is swallowed and the
            // owner is treated as foreign, so the warning is logged.
            if (besitzer == WindowsIdentity.GetCurrent().User)
            {
                return;
            }
        }
        catch
        {
        }
        _logger.LogWarning("Abgabe-Wurzel {Ordner} gehört {Besitzer}: Der Besitzer kann ihre Rechte weiter ändern. Bekannte Restlücke, kein Eingriff (kein Besitzwechsel)", wurzel, Name(besitzer));
    }

    private static string Name(SecurityIdentifier sid)
    {
        try
        {
            // Translate throws when the SID has no account name, for example a deleted account;
            // the fallback then shows the SID string.
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch
        {
            return sid.Value;
        }
    }

    private static SafeFileHandle Oeffne(string wurzel, uint zugriff)
    {
        // FILE_FLAG_BACKUP_SEMANTICS is required to get a handle on a directory at all; sharing
        // all modes avoids failing while other processes use the folder.
        return NativeMethods.CreateFileW(wurzel, zugriff,
            NativeMethods.FILE_SHARE_ALL, IntPtr.Zero, NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FILE_FLAG_OPEN_REPARSE_POINT,
            IntPtr.Zero);
    }

    private static string? LiesDaclNurLesend(string wurzel)
    {
        using SafeFileHandle handle = Oeffne(wurzel, NativeMethods.READ_CONTROL | NativeMethods.FILE_READ_ATTRIBUTES);
        if (handle.IsInvalid)
        {
            return null;
        }
        // Only the DACL is requested here, matching the smaller access right, and the result is
        // only for a log message.
        return LiesBeschreibung(handle, NativeMethods.DACL_SECURITY_INFORMATION)?.GetSddlForm(AccessControlSections.Access);
    }

    private static bool IstOrdnerOhneLink(SafeFileHandle handle)
    {
        // If the attributes cannot be read, the folder counts as not a plain directory, so nothing
        // is written.
        if (!NativeMethods.GetFileInformationByHandle(handle, out NativeMethods.BY_HANDLE_FILE_INFORMATION info))
        {
            return false;
        }
        return (info.dwFileAttributes & NativeMethods.FILE_ATTRIBUTE_DIRECTORY) != 0
            && (info.dwFileAttributes & NativeMethods.FILE_ATTRIBUTE_REPARSE_POINT) == 0;
    }

    private static RawSecurityDescriptor? LiesBeschreibung(SafeFileHandle handle, uint teile)
    {
        // A first try with 1024 bytes covers typical descriptors; e.g. a 1500-byte descriptor
        // makes this call fail with ERROR_INSUFFICIENT_BUFFER and noetig 1500, and the second call
        // uses a 1500-byte buffer.
        byte[] puffer = new byte[1024];
        if (!NativeMethods.GetKernelObjectSecurity(handle, teile, puffer, (uint)puffer.Length, out uint noetig))
        {
            // Sizes of zero or above 1 MiB are refused instead of allocated, and any other error
            // also ends with null.
            if (Marshal.GetLastWin32Error() != NativeMethods.ERROR_INSUFFICIENT_BUFFER || noetig == 0 || noetig > 1024 * 1024)
            {
                return null;
            }
            puffer = new byte[noetig];
            if (!NativeMethods.GetKernelObjectSecurity(handle, teile, puffer, noetig, out _))
            {
                return null;
            }
        }
        try
        {
            // A buffer the parser rejects yields null, so callers treat unreadable and malformed
            // descriptors alike.
            return new RawSecurityDescriptor(puffer, 0);
        }
        catch
        {
            return null;
        }
    }

    private static CommonAce Erlaube(SecurityIdentifier sid, FileSystemRights rechte, AceFlags flags)
    {
        // The cast keeps the rights mask bit for bit; no callback ACE and no opaque data are used.
        return new CommonAce(flags, AceQualifier.AccessAllowed, (int)rechte, sid, false, null);
    }

    private static byte[] BinaerForm(RawSecurityDescriptor sd)
    {
        // BinaryLength gives the exact size, so the array holds the descriptor with no trailing
        // bytes.
        byte[] result = new byte[sd.BinaryLength];
        sd.GetBinaryForm(result, 0);
        return result;
    }

    private static byte[] AclBinaer(RawAcl acl)
    {
        // The exact length matters because IstSoll compares these arrays as a whole.
        byte[] result = new byte[acl.BinaryLength];
        acl.GetBinaryForm(result, 0);
        return result;
    }

    [SupportedOSPlatform("windows")]
    private static class NativeMethods
    {
        public const uint READ_CONTROL = 0x00020000;
        public const uint WRITE_DAC = 0x00040000;
        public const uint FILE_READ_ATTRIBUTES = 0x80;
        /// <summary>
        /// Read, write and delete sharing combined.
        /// </summary>
        public const uint FILE_SHARE_ALL = 0x1 | 0x2 | 0x4;
        public const uint OPEN_EXISTING = 3;
        public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        public const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        public const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        public const uint OWNER_SECURITY_INFORMATION = 0x1;
        public const uint DACL_SECURITY_INFORMATION = 0x4;
        public const int ERROR_ALREADY_EXISTS = 183;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateDirectoryW")]
        public static extern bool CreateDirectoryW(string lpPathName, ref SECURITY_ATTRIBUTES lpSecurityAttributes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        public static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
        public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "GetKernelObjectSecurity")]
        public static extern bool GetKernelObjectSecurity(SafeFileHandle Handle, uint RequestedInformation,
            [Out] byte[] pSecurityDescriptor, uint nLength, out uint lpnLengthNeeded);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "SetKernelObjectSecurity")]
        public static extern bool SetKernelObjectSecurity(SafeFileHandle Handle, uint SecurityInformation,
            [In] byte[] pSecurityDescriptor);

        public struct BY_HANDLE_FILE_INFORMATION
        {
            /// <summary>
            /// Only dwFileAttributes is read by this class, through IstOrdnerOhneLink.
            /// </summary>
            public uint dwFileAttributes;
            public long ftCreationTime, ftLastAccessTime, ftLastWriteTime;
            public uint dwVolumeSerialNumber;
            public uint nFileSizeHigh, nFileSizeLow;
            public uint nNumberOfLinks, nFileIndexHigh, nFileIndexLow;
        }

        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Set by VersucheAnzulegen from Marshal.SizeOf before each call.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }
    }
}
