using System.Collections.Generic;

namespace RapBattle;

/// <summary>One pickable Friday Night Funkin' song: the vanilla chart, or a mod's.</summary>
internal class SongEntry
{
    public string Id;             // "tutorial", "dad-battle"
    public string ChartPath;
    public string MetaPath;
    public string Source;         // "base game" or the mod folder's name
    public string SongName;
    public string Variation = "";
    public string Artist = "";
    public List<string> Difficulties = new List<string>();
    public List<string> PlayerVoices = new List<string>();
    public List<string> OpponentVoices = new List<string>();
    public List<float> BpmTimes = new List<float>();
    public List<float> Bpms = new List<float>();
    /// Chart notes per second; -1 until measured.
    public float NotesPerSecond = -1f;

    /// <summary>
    /// With no variation this reads e.g. "Tutorial  (base game)", with two spaces before the
    /// bracket.
    /// </summary>
    public string Label => SongName + "  (" + Source + (Variation.Length > 0 ? ", " + Variation : "") + ")";
    /// <summary>
    /// Source, id and variation joined by slashes, so each variation is its own key; an empty
    /// variation still leaves the trailing slash.
    /// </summary>
    public string Key => Source + "/" + Id + "/" + Variation;
    public string InstPath;   // the instrumental track

}
