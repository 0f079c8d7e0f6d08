using UnityEngine;

namespace Allfather;

public struct PowerInfo { public string Name, Desc; public string[] Icons; public PowerInfo(string n, string d, params string[] icons) { Name = n; Desc = d; Icons = icons; } }
// One selectable entry: a power, a weapon, a weather, a form or an hour of the day.
public class Slot
{
    public Power Power;
    public string Weapon;
    /// <summary>
    /// Weather entries leave Time at -1 and time entries leave Weather null, so the field in use
    /// tells the kind apart.
    /// </summary>
    public string Weather;                                // the environment to set ("" for natural)
    public string Form;
    public string Super;                                  // a Ragnarok weapon's kind (Ragnarok.Mark)
    public string[] Extra;
    public string Name, Desc;
    public string[] Icons;                               // item names to take the entry's icons from
    public Sprite Icon;
    public bool IconLooked;
    /// <summary>
    /// -1 marks an entry that is not a time of day; the time entries use 0 to 0.74.
    /// </summary>
    public float Time = -1f;       // fraction of the day for time-of-day entries

    public Slot() { }
}
