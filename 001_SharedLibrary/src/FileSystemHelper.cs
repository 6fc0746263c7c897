/*
 * Static filesystem helpers for exam folders: checks for existence, write permission, free space
 * and emptiness; deletion that falls back from one recursive delete to a file-by-file pass;
 * recursive size and copy; and routines that set a folder's Windows ACL. The ACL setters share one
 * sequence: create the folder if needed, cut off inheritance, strip every existing rule, add the
 * new ones, then write the descriptor back in a single SetAccessControl call. Most helpers log and
 * swallow their errors. CreateSystemAndAdminOnlyDirectory and CreateUserWritableDirectory return
 * the exception instead, the checks return bool, and CleanProfileFolder throws when its folder is
 * missing.
 */
using DataTransferLibrary;
using Microsoft.Extensions.Logging;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SharedLibrary
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// Probes by actually creating a file rather than reading ACL entries, so the answer
        /// reflects the rights the process really has. errorMessage stays empty on success and
        /// holds a user-facing message otherwise.
        /// </summary>
        public static bool HasWriteAccess(string directoryPath, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (!Directory.Exists(directoryPath))
            {
                errorMessage = "Der Pfad existiert nicht!";
                return false;
            }

            // GetRandomFileName yields a random name, so the probe is unlikely to collide with a
            // file already in the folder.
            string testFile = Path.Combine(directoryPath, Path.GetRandomFileName());
            try
            {
                // A buffer size of 1 keeps the probe minimal, and DeleteOnClose removes the file
                // when the stream is disposed, so nothing is left behind and no cleanup step
                // follows.
                using (File.Create(testFile, 1, FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch (Exception)
            {
                // Any exception lands here, not only access denial, so every failure to create the
                // probe file is reported with the missing-permission message.
                errorMessage = "Es fehlen die Berechtigungen, um am Speicherort Dateien zu speichern!";
                return false;
            }
        }

        /// <summary>
        /// Resolves the volume from the path's root, e.g. D:\Exams\Math maps to D:\, so the path
        /// itself need not exist yet. The comparison is strict: 500 free bytes against a
        /// requirement of 500 returns false.
        /// </summary>
        public static bool HasEnoughSpace(string path, long requiredBytes)
        {
            var drive = new DriveInfo(new DirectoryInfo(path).Root.FullName);
            return drive.AvailableFreeSpace > requiredBytes;
        }

        public static bool IsDirectoryEmpty(string path)
        {
            // Throws when the path doesn't exist. Any stops at the first entry, so a large folder
            // isn't fully enumerated.
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Walks an exam-software staging directory post-order (deepest first), skipping link targets entirely and clearing archive/read-only/hidden/system attributes so deletions survive the common cases of a copied exe.
        /// </summary>
        public static void LoescheOrdnerEinzeln(string path, ILogger logger)
        {
            // A missing folder means there is nothing to do, so a second call after a successful
            // delete simply returns.
            if (!Directory.Exists(path))
                return;

            // ToList collects the whole file list before the first delete, so the enumeration
            // isn't walking a tree that changes under it. Each file has its own try, so one locked
            // file doesn't stop the rest.
            foreach (var file in SichereDateiAufzaehlung.DateienRekursivOhneLinks(path).ToList())
            {
                try
                {
                    // File.Delete refuses read-only files, so the attributes are reset first;
                    // Normal also drops the hidden, system and archive flags.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    logger.LogWarning("Konnte Datei nicht löschen: {File} — {Error}", file, ex.Message);
                }
            }

            // Deepest first: string length is a proper-ancestor-first order, so reverse it.
            foreach (var dir in SichereDateiAufzaehlung.OrdnerRekursivOhneLinksZuBetreten(path).OrderByDescending(d => d.Length).ToList())
            {
                try
                {
                    // Only entries that aren't links get their attributes reset; links go straight
                    // to Delete.
                    if (!SichereDateiAufzaehlung.IstLink(dir))
                    {
                        new DirectoryInfo(dir).Attributes = FileAttributes.Normal;
                    }
                    // Non-recursive delete means a folder still holding a file that failed above
                    // throws and is logged instead of being force-emptied. Ordering example:
                    // C:\x\a\b (length 8) is tried before C:\x\a (length 6).
                    Directory.Delete(dir, recursive: false);
                }
                catch (Exception ex)
                {
                    logger.LogWarning("Konnte Ordner nicht löschen: {Dir} — {Error}", dir, ex.Message);
                }
            }

            try
            {
                // The root goes last and non-recursively, so it only disappears once every file
                // and subfolder inside it was removed.
                Directory.Delete(path, recursive: false);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Konnte Hauptordner nicht löschen: {Path} — {Error}", path, ex.Message);
            }
        }

        /// <summary>
        /// Returns whether the folder is gone afterwards; a folder that is already missing returns
        /// true at once. The fast recursive delete runs first, and anything it leaves behind after
        /// a partial failure is handled by LoescheOrdnerEinzeln.
        /// </summary>
        public static bool LoescheOrdnerMitRueckfall(string path, ILogger logger)
        {
            if (!Directory.Exists(path))
                return true;

            try
            {
                Directory.Delete(path, recursive: true);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning("Directory.Delete fehlgeschlagen für {Path}: {Error}. Lösche Datei für Datei.", path, ex.Message);
            }

            try
            {
                // The fallback has its own guard, so an exception from its enumeration ends it
                // with a warning and the existence check below still decides the result.
                LoescheOrdnerEinzeln(path, logger);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Einzellöschen von {Path} abgebrochen", path);
            }
            // Success is judged only by whether the root folder still exists.
            return !Directory.Exists(path);
        }

        /// <summary>
        /// Sums file lengths recursively: a folder with files of 10 and 20 bytes and one subfolder
        /// holding 5 bytes yields 35. A missing folder yields 0. Errors from enumeration or from
        /// reading a length are not caught and reach the caller.
        /// </summary>
        public static long GetFolderSize(string folderPath)
        {
            long size = 0;

            if (!Directory.Exists(folderPath))
            {
                return 0;
            }

            string[] files = Directory.GetFiles(folderPath);
            foreach (string file in files)
            {
                FileInfo info = new(file);
                size += info.Length;
            }

            string[] directories = Directory.GetDirectories(folderPath);
            foreach (string directory in directories)
            {
                size += GetFolderSize(directory);
            }

            return size;
        }

        /// <summary>
        /// Copies the files of each level before descending into its subfolders, one at a time,
        /// since each copy is awaited before the next starts. Empty source folders are recreated
        /// because CreateDirectory runs at every level, and it does nothing if the target already
        /// exists.
        /// </summary>
        public static async Task CopyDirectoryAsync(string source, string target)
        {
            Directory.CreateDirectory(target);

            string[] files = Directory.GetFiles(source);
            foreach (string file in files)
            {
                // Only the file name is kept; the relative layout comes from the recursion passing
                // matching source and target folders.
                string destFile = Path.Combine(target, Path.GetFileName(file));
                await CopyFileAsync(file, destFile);
            }

            string[] directories = Directory.GetDirectories(source);
            foreach (string directory in directories)
            {
                string destDir = Path.Combine(target, Path.GetFileName(directory));
                await CopyDirectoryAsync(directory, destDir);
            }
        }

        public static async Task CopyFileAsync(string source, string target)
        {
            // Read access only, so read-only files and files open for writing elsewhere can be copied.
            using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // FileMode.Create overwrites an existing target, so copying into a filled folder
            // replaces files with the same name.
            using var destinationStream = new FileStream(target, FileMode.Create);
            await sourceStream.CopyToAsync(destinationStream);
        }

        /// <summary>
        /// Grants the built-in Administrators (S-1-5-32-544) and Users (S-1-5-32-545) groups full
        /// control, inherited by subfolders and files. Errors, including a folder that can't be
        /// created, are only logged, so the caller can't tell whether the ACL was applied.
        /// </summary>
        public static void CreateFullAccessDirectory(string path, ILogger logger)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                DirectoryInfo dirInfo = new(path);
                DirectorySecurity security = dirInfo.GetAccessControl();

                // Protecting the ACL with preserveInheritance false blocks rules from the parent
                // and drops inherited ones from this descriptor, so only the rules added below
                // remain once it is written.
                security.SetAccessRuleProtection(true, false);

                // Explicit rules are removed too, so on an existing folder the earlier grants are
                // replaced rather than merged.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    security.RemoveAccessRuleAll(rule);
                }

                // The SID is translated to an account name; a SID that can't be mapped throws here
                // and ends in the catch below.
                FileSystemAccessRule adminRule = new(
                    new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                security.AddAccessRule(adminRule);

                FileSystemAccessRule usersRule = new(
                    new SecurityIdentifier("S-1-5-32-545").Translate(typeof(NTAccount)),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);

                security.AddAccessRule(usersRule);

                // Nothing reaches the disk before this call, so a failure in any earlier step
                // leaves the folder's current ACL as it was.
                dirInfo.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set \"" + path + "\" as full access!");
            }
        }

        /// <summary>
        /// Same sequence as CreateFullAccessDirectory; only the Users rule differs.
        /// </summary>
        public static void CreateReadOnlyDirectory(string path, ILogger logger)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                DirectoryInfo dirInfo = new(path);
                DirectorySecurity security = dirInfo.GetAccessControl();

                security.SetAccessRuleProtection(true, false);

                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    security.RemoveAccessRuleAll(rule);
                }

                FileSystemAccessRule adminRule = new(
                    new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                security.AddAccessRule(adminRule);


                // These flags add up to read-and-execute: list and read data, read attributes and
                // extended attributes, traverse, read permissions and synchronize, with no write,
                // delete or permission-change right.
                FileSystemAccessRule usersRule = new(
                    new SecurityIdentifier("S-1-5-32-545").Translate(typeof(NTAccount)),
                    FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                security.AddAccessRule(usersRule);

                dirInfo.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set \"" + path + "\" as read only!");
            }
        }

        /// <summary>
        /// Only the Administrators rule is added, so no other group or account keeps an allow entry
        /// on the folder. Unlike its two siblings it also logs success.
        /// </summary>
        public static void CreateAdminOnlyDirectory(string path, ILogger logger)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                DirectoryInfo dirInfo = new(path);
                DirectorySecurity security = dirInfo.GetAccessControl();

                security.SetAccessRuleProtection(true, false);

                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    security.RemoveAccessRuleAll(rule);
                }

                FileSystemAccessRule adminRule = new(
                    new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                security.AddAccessRule(adminRule);

                dirInfo.SetAccessControl(security);

                logger.LogInformation("Successfully set \"" + path + "\" to be accessible only by administrators.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set \"" + path + "\" as admin-only!");
            }
        }

        /// <summary>
        /// Sets up a folder that only LocalSystem and the local Administrators group can access. On failure, returns the error so the caller can decide how to handle it instead of logging and forcing the application to close.
        /// </summary>
        /// <returns>The exception for setting up a system and admin-only folder or <see langword="null"/> if the folder was set up correctly</returns>
        public static Exception? CreateSystemAndAdminOnlyDirectory(string path)
        {
            // On other operating systems the ACL setup is replaced by owner-only Unix permissions,
            // so only the owning account gets access there.
            if (!OperatingSystem.IsWindows())
            {
                return CreateOwnerOnlyDirectoryUnix(path);
            }
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var dirInfo = new DirectoryInfo(path);
                DirectorySecurity security = dirInfo.GetAccessControl();

                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

                // Rules are read as SecurityIdentifier, so removing them needs no translation of
                // SIDs to account names.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    security.RemoveAccessRuleAll(rule);
                }


                FileSystemRights fullControl = FileSystemRights.FullControl;
                InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

                var systemRule = new FileSystemAccessRule(new SecurityIdentifier("S-1-5-18"), fullControl, inherit, PropagationFlags.None, AccessControlType.Allow);
                var adminsRule = new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-544"), fullControl, inherit, PropagationFlags.None, AccessControlType.Allow);

                security.AddAccessRule(systemRule);
                security.AddAccessRule(adminsRule);

                // The process identity also gets full control, so the account that sets up the
                // folder keeps access to it; when GetCurrent reports no user SID, this rule is
                // skipped.
                var currentUser = WindowsIdentity.GetCurrent().User;
                if (currentUser != null)
                {
                    var creatorRule = new FileSystemAccessRule(currentUser, fullControl, inherit, PropagationFlags.None, AccessControlType.Allow);
                    security.AddAccessRule(creatorRule);
                }

                dirInfo.SetAccessControl(security);
                return null;
            }
            catch (Exception ex)
            {
                // Returned rather than logged. Since the ACL is written in one call, a failure can
                // leave a created folder whose ACL is unchanged, but not a half-written ACL.
                return ex;
            }
        }

        /// <summary>
        /// Sets up a shared upload folder that authenticated users can create files in. Administrators keep full control; LocalSystem and the admin who creates the folder keep full control too. On failure, returns the error so the caller can decide how to handle it instead of logging and forcing the application to close.
        /// </summary>
        /// <returns>The exception for setting up a user-writable folder or <see langword="null"/> if the folder was set up correctly</returns>
        public static Exception? CreateUserWritableDirectory(string path)
        {
            if (!OperatingSystem.IsWindows())
            {
                return CreateOwnerOnlyDirectoryUnix(path);
            }
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var dirInfo = new DirectoryInfo(path);
                DirectorySecurity security = dirInfo.GetAccessControl();

                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    security.RemoveAccessRuleAll(rule);
                }

                InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                var adminFull = FileSystemRights.FullControl;

                // LocalSystem and the built-in Administrators get identical full-control rules;
                // the domain SID argument can be null for these built-in SIDs.
                foreach (var adminSid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                {
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(adminSid, null), adminFull, inherit, PropagationFlags.None, AccessControlType.Allow));
                }

                // Users may list, read, create files and subfolders, write data and attributes and
                // traverse, but the flags omit Delete, DeleteSubdirectoriesAndFiles,
                // ChangePermissions and TakeOwnership.
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions, inherit, PropagationFlags.None, AccessControlType.Allow));

                var currentUser = WindowsIdentity.GetCurrent().User;
                if (currentUser != null)
                {
                    security.AddAccessRule(new FileSystemAccessRule(currentUser, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                }

                dirInfo.SetAccessControl(security);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static Exception? CreateOwnerOnlyDirectoryUnix(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Sets mode 0700 even when the folder already existed, replacing whatever group
                // and other bits it had.
                File.SetUnixFileMode(path, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Only the folder's direct entries are looked at: every file except NTUSER.DAT and every
        /// subfolder except AppData is deleted, names compared case-insensitively, so ntuser.dat
        /// stays while NTUSER.DAT.LOG1 is deleted.
        /// </summary>
        public static void CleanProfileFolder(string folderPath, Microsoft.Extensions.Logging.ILogger logger)
        {
            if (!Directory.Exists(folderPath))
                throw new DirectoryNotFoundException($"Verzeichnis nicht gefunden: {folderPath}");

            // Alle Dateien im Root-Verzeichnis löschen, außer NTUSER.DAT
            foreach (var file in Directory.GetFiles(folderPath))
            {
                if (!Path.GetFileName(file).Equals("NTUSER.DAT", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Delete(file);
                        logger.LogInformation($"Datei gelöscht: {file}");
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged at information level and the loop goes on, so the
                        // method returns normally even if some entries remain.
                        logger.LogInformation($"Fehler beim Löschen der Datei {file}: {ex.Message}");
                    }
                }
                else
                {
                    logger.LogInformation($"Datei beibehalten: {file}");
                }
            }

            // Alle Ordner im Root-Verzeichnis löschen, außer AppData
            foreach (var directory in Directory.GetDirectories(folderPath))
            {
                if (!Path.GetFileName(directory).Equals("AppData", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Each non-AppData folder is removed with all its contents in one call;
                        // one locked file inside makes the call fail for that folder, and the
                        // error is logged.
                        Directory.Delete(directory, true);
                        logger.LogInformation($"Ordner gelöscht: {directory}");
                    }
                    catch (Exception ex)
                    {
                        logger.LogInformation($"Fehler beim Löschen des Ordners {directory}: {ex.Message}");
                    }
                }
                else
                {
                    logger.LogInformation($"Ordner beibehalten: {directory}");
                }
            }
        }

        /// <summary>
        /// Adds a single deny rule to the existing ACL and leaves inheritance and the other entries
        /// alone. The missing-folder exception is thrown inside the try, so it, a user name that
        /// can't be resolved and any ACL failure all end as a logged error and never reach the
        /// caller.
        /// </summary>
        public static void DenyUserAccessToDirectory(string path, string username, ILogger logger)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException($"The directory \"{path}\" does not exist.");
                }

                DirectoryInfo dirInfo = new DirectoryInfo(path);
                DirectorySecurity security = dirInfo.GetAccessControl();
                FileSystemAccessRule denyRule = new(
                    new NTAccount(username),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Deny);
                // AddAccessRule keeps the ACL in canonical order, where deny entries come before
                // allow entries, so this denial takes precedence over the user's allow entries on
                // this folder.
                security.AddAccessRule(denyRule);

                dirInfo.SetAccessControl(security);
                logger.LogInformation($"Successfully denied access for \"{username}\" to \"{path}\".");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to deny access for \"{username}\" to \"{path}\".");
            }
        }
    }
}
