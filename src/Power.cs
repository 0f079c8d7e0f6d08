/*
 * Declares the enumerations Power, WheelKind, FlightElement and HealthMode. None of them sets
 * explicit values, so each member's underlying value is its zero-based position, and reordering
 * members changes those values.
 */
using HarmonyLib;
using UnityEngine;
namespace Allfather
{
    public enum Power
    {
        Normal, Lightning, Gungnir, Storm, Wolves, Einherjar, Bifrost, Fimbulwinter,
        Ravens, Thunderblood, Meteor, RavenSwarm, Fenrir, Dismiss, Invisibility, Loki,
        Fireball, FireBreath, RingOfFire, FireRain, IceBarrage, Earthquake, Miasma, Vines,
        Huginn, Dig, Raise, Flatten, Smooth, Command, Valknut, Mjolnir, Trial,
        ValknutBlast, Challenge, Draupnir, Valhalla, Grip, RestoreHall, Decree, OneAboveAll,
        LetThereBeLight, Sunbeam, Starfall, EventHorizon, Unmake, Supernova, FinalJudgement,
        Benediction, Omnipresence, Rewrite, EternalDawn, HaloOfBlades, Usurp
    }
    /// <summary>
    /// None comes first, so it is the default value of any WheelKind field that was never assigned.
    /// </summary>
    public enum WheelKind { None, Left, Right, Armory, Weather, Shapeshift, Ragnarok }
    public enum FlightElement { Lightning, Fire, Frost, Nature, Shadow }
    public enum HealthMode { Mortal, CannotDie, Invulnerable }
}
