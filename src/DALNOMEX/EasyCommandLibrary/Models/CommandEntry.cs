/*
 * Positional record for one command; Count and Last default to zero and null.
 */
namespace EasyCommandLibrary.Models;

internal record CommandEntry(string Name, string Content, string Category, string Description,
    bool Favorite, int Count = 0, DateTime? Last = null);
