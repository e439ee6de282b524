/*
 * Collects the shortcuts and file associations recorded by earlier installations and deletes them.
 * AddPreviousItemList is called once per earlier item list before RemoveObsolete, because
 * RemoveObsolete acts only on what has been gathered so far. It goes through every gathered
 * shortcut first and then every gathered association.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quanedex.ApplicationManagement.Configuration;
using Quanedex.ApplicationManagement.Platform;

namespace Quanedex.ApplicationManagement.Update
{
    /// <summary>
    /// Shortcuts and file associations of an installation. Items of an earlier installation that the
    /// current one does not hold are obsolete and get removed.
    /// </summary>
    public class AdditionalInstallElements
    {
        /// <summary>
        /// Duplicates stay when several lists name the same item, and a second delete of the same
        /// shortcut is skipped because the file is already gone.
        /// </summary>
        readonly List<ShortcutType> _previousShortcuts = new List<ShortcutType>();
        readonly List<FileAssociationType> _previousAssociations = new List<FileAssociationType>();

        public void AddPreviousItemList(InstalledAdditionalItemsType items)
        {
            // A section without shortcuts or associations counts as empty, so a null list adds
            // nothing.
            _previousShortcuts.AddRange(items.Shortcuts ?? new List<ShortcutType>());
            _previousAssociations.AddRange(items.FileAssociations ?? new List<FileAssociationType>());
        }

        /// <summary>
        /// A failed removal is logged and the others still go on.
        /// </summary>
        public void RemoveObsolete()
        {
            foreach (var shortcut in _previousShortcuts)
            {
                try
                {
                    // A shortcut that is already gone is skipped without a log entry, and the path
                    // check runs only on files that exist, so a link at that path throws
                    // SecurityViolation and is logged, not deleted.
                    if (File.Exists(shortcut.Path))
                    {
                        SafeAccess.ValidatePath(shortcut.Path, false);
                        Logger.Log("Entferne Verknüpfung " + shortcut.Path);
                        File.Delete(shortcut.Path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, $"Verknüpfung {shortcut.Path} konnte nicht entfernt werden");
                }
            }

            foreach (var association in _previousAssociations)
            {
                try
                {
                    Logger.Log($"Entferne Dateizuordnung {association.Extension} ({association.ProgId})");
                    // Associations are removed without any existence check: the Linux
                    // implementation does nothing here, while the Windows one deletes registry
                    // keys.
                    PlatformDependent.Get().RemoveFileAssociation(association.Extension, association.ProgId);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, $"Dateizuordnung {association.Extension} konnte nicht entfernt werden");
                }
            }
        }
    }
}
