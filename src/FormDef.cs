/*
 * Plain data record for a form: names, scale, speed and damage multipliers, and two flags.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Allfather {
    public class FormDef {
        public string Name, Prefab, Icon, Desc;
        public float Scale = 1f, Speed = 1f, Damage = 1f;
        public bool Flies, Black;
    }
}
