// Stands in for the game: its creatures, player, combat, items and input (global namespace).
// Not the game: a plain stand-in with the members the mod uses and, where a job's result
// passes through it, the simplest real behaviour.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible { }
public interface Hoverable { }
public interface Interactable { }
public interface IProjectile { }

public class Character : MonoBehaviour, IDestructible, Hoverable { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class AnimalAI : BaseAI { }
public class Tameable : MonoBehaviour, Interactable, Hoverable { }
public class Sadle : MonoBehaviour { }
public class HitData { }
public class SEMan { }
public class StatusEffect : ScriptableObject { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }
public class Inventory { }
public class ObjectDB : MonoBehaviour { }
public class Recipe : ScriptableObject { }
public class Piece : MonoBehaviour { }
public class PieceTable : ScriptableObject { }
public class Attack { }
public class CharacterAnimEvent : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class Skills : MonoBehaviour { }
public class EffectList { }
public class ZSyncAnimation : MonoBehaviour { }
public class Projectile : MonoBehaviour, IProjectile { }
public class ImpactEffect : MonoBehaviour { }
public class ZInput { }
public class PlayerController : MonoBehaviour { }
public class GameCamera : MonoBehaviour { }

namespace Splatform
{
    public struct PlatformUserID { }
}
