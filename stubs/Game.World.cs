// Stands in for the game: its network objects, world generation, environment, map, HUD,
// building pieces and world objects (global namespace). Not the game: a plain stand-in with
// the members the mod uses and, where a job's result passes through it, the simplest real
// behaviour.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class ZNetView : MonoBehaviour { }
public class ZDO { }
public struct ZDOID { }
public class ZDOMan { }
public static class ZDOVars { }
public class ZPackage { }
public class EnvMan : MonoBehaviour { }
public class ZoneSystem : MonoBehaviour { }
public class WorldGenerator { }
public class BiomeSector { }
public class Heightmap : MonoBehaviour { }
public class TerrainOp : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class Minimap : MonoBehaviour { }
public class MessageHud : MonoBehaviour { }
public class Chat : MonoBehaviour { }
public class Hud : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class Menu : MonoBehaviour { }
public class Console : MonoBehaviour { }
public class TextInput : MonoBehaviour { }
public class StoreGui : MonoBehaviour { }
public class MusicMan : MonoBehaviour { }
public class Localization { }
public class WearNTear : MonoBehaviour, IDestructible { }
public class Destructible : MonoBehaviour, IDestructible { }
public class TreeBase : MonoBehaviour, IDestructible { }
public class TreeLog : MonoBehaviour, IDestructible { }
public class MineRock : MonoBehaviour, IDestructible { }
public class MineRock5 : MonoBehaviour, IDestructible { }
public class Door : MonoBehaviour, Interactable, Hoverable { }
public class OfferingBowl : MonoBehaviour, Interactable, Hoverable { }
public class Fireplace : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class WaterVolume : MonoBehaviour { }
public class SpawnSystem : MonoBehaviour { }
public class RandEventSystem : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class Location : MonoBehaviour { }
public class Demister : MonoBehaviour { }
public class Mister : MonoBehaviour { }
public class ParticleMist : MonoBehaviour { }
public static class Utils { }
public static class DUtils { }
public static class StringExtensionMethods { }
