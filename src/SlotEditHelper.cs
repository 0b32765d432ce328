/*
 * Shows file, folder and URL pickers for a menu slot and turns the user's choice into a PickedItem
 * that pairs the chosen path or URL with a display name. Each picker returns null when nothing is
 * chosen. The site picker reuses the slot's current URL and name when the slot already holds a web
 * address.
 */
using Microsoft.Win32;
using RadialMenuApp.Localization;
using RadialMenuApp.Services;
using System;
using System.IO;
using System.Windows;

namespace RadialMenuApp;

internal static class SlotEditHelper
{
    public static PickedItem? PickFile(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Filter = Strings.Get("FilterApps"),
            CheckFileExists = true
        };

        if (dialog.ShowDialog(owner) != true)
            return null;

        return new PickedItem(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName));
    }

    public static PickedItem? PickFolder(string description)
    {
        var dialog = new OpenFolderDialog
        {
            Title = description,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            return null;

        return new PickedItem(dialog.FolderName, GetFolderDisplayName(dialog.FolderName));
    }

    public static PickedItem? PickSite(Window owner, string currentPath, string currentDisplayName, string defaultPrefix)
    {
        // Only an existing web URL prefills the input box, so a file or folder path is never
        // offered as a URL.
        var hasCurrentUrl = IconService.IsWebUrl(currentPath);
        var dialog = new UrlInputWindow(hasCurrentUrl ? currentPath : string.Empty)
        {
            Owner = owner
        };

        if (dialog.ShowDialog() != true)
            return null;

        var displayName = currentDisplayName;
        // A custom name is kept only when the slot already held a URL and the name is non-blank
        // and lacks the default prefix; otherwise the name is derived from the new URL.
        if (!hasCurrentUrl ||
            string.IsNullOrWhiteSpace(displayName) ||
            displayName.StartsWith(defaultPrefix, StringComparison.OrdinalIgnoreCase))
        {
            displayName = UrlInputWindow.GetDefaultDisplayName(dialog.Url);
        }

        return new PickedItem(dialog.Url, displayName);
    }

    private static string GetFolderDisplayName(string path)
    {
        // Trimming trailing separators lets GetFileName return the last folder, so C:\Tools\ gives
        // Tools; a drive root such as C:\ trims to C:, which has no folder name, so C: itself is
        // shown.
        var normalized = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var folderName = Path.GetFileName(normalized);
        return string.IsNullOrWhiteSpace(folderName) ? normalized : folderName;
    }

    public sealed record PickedItem(string Path, string DisplayName);
}
