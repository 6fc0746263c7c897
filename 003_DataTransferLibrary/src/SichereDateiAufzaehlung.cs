using System.IO.Enumeration;

namespace DataTransferLibrary
{
    /// <summary>
    /// Zählt Dateien und Ordner rekursiv auf, ohne über symbolische Links oder Knotenpunkte
    /// in andere Ordner hineinzulaufen.
    ///
    /// Im Gegensatz zu
    ///   <code>Directory.EnumerateFiles/EnumerateDirectories(suche, SearchOption.AllDirectories)</code>
    /// verhindert hier <c>ShouldRecursePredicate</c>, dass die Rekursion einem Link folgt.
    /// </summary>
    public static class SichereDateiAufzaehlung
    {
        /// <summary>
        /// Shared by both enumerations. Hidden and system entries are listed too, and with
        /// IgnoreInaccessible false an unreadable folder throws during iteration instead of being
        /// silently left out.
        /// </summary>
        private static readonly EnumerationOptions Optionen = new()
        {
            // Versteckte und Systemeinträge werden nicht übersprungen,
            // Zugriffsfehler werden nicht unterdrückt.
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
        };

        /// <summary>
        /// Alle Dateien unter <paramref name="ordner"/> (rekursiv, inkl. versteckter Dateien), die NICHT selbst
        /// auf ein Ziel verweisen und nicht unter einem verlinkten Ordner liegen.
        /// </summary>
        public static IEnumerable<string> DateienRekursivOhneLinks(string ordner)
        {
            // Leaving out a link only from the results would not be enough. ShouldRecursePredicate
            // also stops descent into a linked folder, so nothing beneath it is listed either.
            return new FileSystemEnumerable<string>(
                ordner,
                static (ref FileSystemEntry e) => e.ToFullPath(),
                Optionen)
            {
                ShouldIncludePredicate = static (ref FileSystemEntry e) =>
                    !e.IsDirectory && !IstLinkEintrag(ref e),
                ShouldRecursePredicate = static (ref FileSystemEntry e) => !IstLinkEintrag(ref e),
            };
        }

        /// <summary>
        /// Alle Ordner unter <paramref name="ordner"/> (rekursiv). In Ordner, die auf ein Ziel verweisen,
        /// wird nicht hineingegangen.
        /// </summary>
        public static IEnumerable<string> OrdnerRekursivOhneLinksZuBetreten(string ordner)
        {
            // Linked folders are still returned, because only IsDirectory is tested for inclusion,
            // but the enumeration never goes into them.
            return new FileSystemEnumerable<string>(
                ordner,
                static (ref FileSystemEntry e) => e.ToFullPath(),
                Optionen)
            {
                ShouldIncludePredicate = static (ref FileSystemEntry e) =>
                    e.IsDirectory,
                ShouldRecursePredicate = static (ref FileSystemEntry e) => !IstLinkEintrag(ref e),
            };
        }

        /// <summary>
        /// Wahr, wenn <paramref name="pfad"/> außerhalb von <paramref name="basis"/> liegt oder
        /// ein Abschnitt des Wegs von <paramref name="basis"/> zu <paramref name="pfad"/> auf ein Ziel verweist.
        /// </summary>
        public static bool FuehrtUeberLink(string basis, string pfad)
        {
            // Example: basis "C:\a" and pfad "C:\a\b\c" give "b\c", which is then checked step by
            // step as "C:\a\b" and "C:\a\b\c".
            var relativ = Path.GetRelativePath(basis, pfad);
            if (relativ == ".") // der Basisordner selbst (z. B. unter leicht abgewandelter Groß-/Kleinschreibung)
                return false;
            // A different drive gives a rooted result, and a path above basis starts with "..".
            // Both count as a link so that callers never treat them as inside the tree.
            if (Path.IsPathRooted(relativ) || relativ == ".." || // => absolut, rückwärts
                relativ.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return true; // liegt außerhalb des Suchbaums

            // Jeden Abschnitt des Wegs von oben nach unten prüfen.
            string akt = basis;
            foreach (var stueck in relativ.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each prefix is tested from the top down, so a link on any level, not only the
                // last one, makes the result true.
                akt = Path.Combine(akt, stueck);
                if (IstLink(akt))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Wahr, wenn der Eintrag selbst auf ein Ziel verweist (symbolischer Link, Knotenpunkt, …).
        /// </summary>
        private static bool IstLinkEintrag(ref FileSystemEntry e)
        {
            // The reparse flag alone is not enough, since it is also set on entries that have no
            // LinkTarget. Only entries with a real target count as links.
            return e.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                   HatLinkZiel(e.ToFullPath(), e.Attributes);
        }

        /// <summary>
        /// Wahr, wenn <paramref name="pfad"/> selbst auf ein Ziel verweist. Ein Eintrag,
        /// dessen Attribute nicht gelesen werden können, wird vorsichtshalber wie ein Link behandelt.
        /// </summary>
        public static bool IstLink(string pfad)
        {
            FileAttributes attribute;
            try
            {
                attribute = File.GetAttributes(pfad);
            }
            catch (FileNotFoundException)
            {
                // A missing path cannot lead anywhere, so it is not treated as a link. Any other
                // failure falls through to the catch below and returns true.
                return false; // nicht vorhanden
            }
            catch (DirectoryNotFoundException)
            {
                return false; // nicht vorhanden
            }
            catch
            {
                return true; // Attribut nicht abrufbar -> vorsichtshalber nicht hineingehen
            }

            return attribute.HasFlag(FileAttributes.ReparsePoint) && HatLinkZiel(
                pfad, attribute);
        }

        /// <summary>
        /// Wahr, wenn für den Eintrag ein <see cref="FileSystemInfo.LinkTarget"/> gesetzt ist
        /// oder der Eintrag nicht gelesen werden kann.
        /// </summary>
        private static bool HatLinkZiel(string pfad, FileAttributes attribute)
        {
            try
            {
                // The Directory attribute decides which Info type reads LinkTarget, so folder
                // links are read as folders.
                FileSystemInfo gelesen = attribute.HasFlag(FileAttributes.Directory)
                    ? new DirectoryInfo(pfad)
                    : new FileInfo(pfad);
                return gelesen.LinkTarget != null;
            }
            catch
            {
                return true; // kann nicht eingesehen werden
            }
        }
    }
}
