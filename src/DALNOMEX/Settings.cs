/*
 * Holds the shortcut items, a modifier key defaulting to Ctrl, and a pause flag.
 */
using System.Text.Json;

class Settings
{
    public List<Shortcut> Items { get; set; } = new();

    public string Modifier { get; set; } = "Ctrl";

    public bool Paused { get; set; }
}
