/*
 * Holds the command list alongside many boolean, string and integer settings; a freshly
 * constructed instance starts with the initializer values shown, so any value never set keeps that
 * default.
 */
namespace EasyCommandLibrary.Models;

internal class LibraryData
{
    /// <summary>
    /// Starts as an empty list rather than null, so entries can be added straight away.
    /// </summary>
    public List<CommandEntry> Items { get; set; } = new();
    public bool Pinned { get; set; }

    public bool Startup { get; set; }
    public bool Compact { get; set; }
    public bool RestoreBounds { get; set; } = true;
    public bool RememberPin { get; set; } = true;
    public bool RememberCompact { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool CopySound { get; set; }
    public bool ReturnFocus { get; set; }
    public bool StayOpen { get; set; } = true;
    public bool DoubleCopy { get; set; } = true;
    public bool EnterCopy { get; set; } = true;
    public bool FavoritesFirst { get; set; }
    public bool CopyNotice { get; set; } = true;
    public bool RememberFilter { get; set; } = true;
    public bool ShowPreview { get; set; } = true;
    public bool TrackHistory { get; set; } = true;
    public string LastFilter { get; set; } = "Todos";
    public string Theme { get; set; } = "Claro";
    public bool AutoBackup { get; set; } = true;
    public bool ConfirmDelete { get; set; } = true;
    public bool WarnDuplicate { get; set; } = true;
    public int FontSize { get; set; } = 9;
    /// <summary>
    /// Default size is 760 by 620, while X and Y default to zero.
    /// </summary>
    public int W { get; set; } = 760;
    public int H { get; set; } = 620;
    public int X { get; set; }
    public int Y { get; set; }
}
