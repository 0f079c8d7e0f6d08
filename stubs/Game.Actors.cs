// Stands in for the game: its creatures, player, combat, items and input (global namespace). Not
// the game: a plain stand-in with the members the mod uses and, where a job's result passes through
// it, the simplest real behaviour. A small loop of its own runs in the engine's frame:
// PlayerController reads ZInput into Player.SetControls (moving, jumping, dodging, attacking) and
// the mouse look, Character.FixedUpdate moves or flies the character (a hard landing is a fall
// hit), Player.Update starts the guardian power (F), uses the nearest Interactable in front (E) and
// picks up items within 2 m, BaseAI runs UpdateAI (a wild MonsterAI targets the local player it
// senses), CharacterAnimEvent and GameCamera call their per-frame updates. The host sets
// Player.m_localPlayer and fills ObjectDB's lists.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// The interfaces of things that take hits, show a hover text, are used with the Use key, or fly.
// Their members have default bodies, so a type implements only what it has.
public interface IDestructible
{
    void Damage(HitData hit) { }
}

public interface Hoverable
{
    string GetHoverText() => "";
    string GetHoverName() => "";
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt) => false;
    bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    protected static int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    protected static int s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
    protected static int s_onGround = ZSyncAnimation.GetHash("onGround");
    protected static int s_inWater = ZSyncAnimation.GetHash("inWater");

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 100f;
    public float m_walkSpeed = 2f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public Transform m_head;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected GameObject m_visual;
    protected Vector3 m_currentVel;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected float m_maxAirAltitude = -10000f;
    protected float m_lastGroundTouch;
    protected SEMan m_seman;
    private float m_currentHealth = -1f;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        Transform visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : gameObject;
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (IsDebugFlying()) UpdateDebugFly(dt);
        else UpdateMotion(dt);
    }

    // A copy: a character that dies while the caller goes through them leaves the list unharmed.
    public static List<Character> GetAllCharacters() => new List<Character>(s_characters);

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    // ---- health: the current value lives here, m_health is the maximum
    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;
    public void SetHealth(float health) { m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth()); }
    public virtual float GetMaxHealth() => m_health;
    public void SetMaxHealth(float health) { m_health = health; if (GetHealth() > health) SetHealth(health); }
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(GetHealth() + hp); }
    public bool IsDead() => m_dead;

    // ---- damage: Damage hands the hit to RPC_Damage, which applies it; at 0 health the character dies
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    /// <summary>
    /// Damage calls this at once with sender 0 and no owner check, whereas the game sends the hit
    /// to the character's owner over the network.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// Only the total damage is taken off the health, and both flags are ignored, whereas the game
    /// also applies resistances and armour and shows damage text and hit effects.
    /// </summary>
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead()) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>
    /// The object is destroyed at once with no ragdoll and no drops, whereas the game spawns both
    /// and removes the object through its network scene.
    /// </summary>
    protected virtual void OnDeath()
    {
        m_dead = true;
        Destroy(gameObject);
    }

    public void Stagger(Vector3 forceDirection)
    {
        if (m_body != null) m_body.linearVelocity += forceDirection;
    }

    // ---- what it is
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = level; }
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public GameObject GetVisual() => m_visual;
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;

    // ---- where it is: from the transform and its capsule
    public float GetHeight() => m_collider != null ? m_collider.height * transform.lossyScale.y : 0f;
    public float GetRadius() => m_collider != null ? m_collider.radius * transform.lossyScale.x : 0f;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position;
    public Vector3 GetTopPoint() => GetCenterPoint() + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetEyePoint() => m_head != null ? m_head.position : GetTopPoint();
    public Vector3 GetLookDir() => m_lookDir;
    public void FaceLookDirection() { UpdateEyeRotation(); }
    /// <summary>
    /// Water is never reported here, whereas the game compares the character with the water level.
    /// </summary>
    public bool InWater() => false;
    public bool IsSwimming() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;

    // ---- motion
    public virtual bool IsDebugFlying() => false;

    public void UpdateDebugFly(float dt)
    {
        m_currentVel = m_moveDir * (m_run ? m_runSpeed : m_speed);
        transform.position += m_currentVel * dt;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    private void UpdateMotion(float dt)
    {
        Vector3 v = m_moveDir * (m_run ? m_runSpeed : m_speed);
        if (m_body != null) m_body.linearVelocity = new Vector3(v.x, m_body.linearVelocity.y, v.z);
        else transform.position += v * dt;
        m_currentVel = m_body != null ? m_body.linearVelocity : v;
        m_lastGroundTouch = IsOnGround() ? 0f : m_lastGroundTouch + dt;
        UpdateGroundContact();
    }

    // In the air the highest point is kept; landing more than 4 m below it is a fall, which hurts
    // more the further it was (a 20 m fall takes 100 health).
    private void UpdateGroundContact()
    {
        float y = transform.position.y;
        if (!IsOnGround()) { m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y); return; }
        float fall = m_maxAirAltitude - y;
        m_maxAirAltitude = y;
        if (fall <= 4f) return;
        var hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        Damage(hit);
    }

    private void UpdateEyeRotation()
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(flat);
    }

    public void Jump(bool force = false)
    {
        if (!force && !IsOnGround()) return;
        Vector3 v = (m_body != null ? m_body.linearVelocity : Vector3.zero) + m_moveDir * m_jumpForceForward;
        v.y = m_jumpForce;
        if (m_body != null) m_body.linearVelocity = v;
    }

    // On the ground (at its height here), or resting on something (no vertical speed).
    public bool IsOnGround()
        => transform.position.y <= Physics.GroundHeight(transform.position.x, transform.position.z) + 0.05f
            || m_body != null && m_body.linearVelocity.y == 0f;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0f;
}

public class Humanoid : Character
{
    // A set of items a creature may be given.
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    protected VisEquipment m_visEquipment;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    // The bare hands, what the attack uses while both hands are empty: a blunt blow of skill Unarmed.
    private readonly ItemDrop.ItemData m_unarmed = new ItemDrop.ItemData
        { m_shared = { m_skillType = Skills.SkillType.Unarmed, m_damages = { m_blunt = 2f }, m_attack = new Attack() } };
    protected bool m_blocking;
    private int m_attackFrame;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    // An attack lands the moment it starts; it counts as under way until the next physics step.
    protected override void FixedUpdate()
    {
        if (m_attackFrame != Time.frameCount) m_currentAttack = null;
        base.FixedUpdate();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    /// <summary>
    /// A two-handed weapon takes only the right hand here and leaves a shield in the left, whereas
    /// the game empties both hands for it. The equip-effect flag is ignored.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        if (t == ItemDrop.ItemData.ItemType.Shield) { UnequipItem(m_leftItem, false); m_leftItem = item; }
        else { UnequipItem(m_rightItem, false); m_rightItem = item; }
        item.m_equipped = true;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }

    // An attack with the weapon in hand, or with the bare hands: the primary or the secondary attack
    // of its shared data.
    protected bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon() ?? m_unarmed;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        m_currentAttack = attack.Clone();
        m_attackFrame = Time.frameCount;
        m_currentAttackIsSecondary = secondaryAttack;
        m_currentAttack.Start(this, weapon);
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;
    public override bool IsBlocking() => m_blocking;

    public virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        // Only hand items are equipped here: the armour slots show nothing of their own.
        visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0, 0);
        visEq.SetHelmetItem(0);
        visEq.SetChestItem(0);
        visEq.SetLegItem(0);
        visEq.SetShoulderItem(0, 0, 1);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public EffectList m_dodgeEffects = new EffectList();
    public Dictionary<string, string> m_customData;

    protected bool m_noPlacementCost;
    protected HashSet<string> m_knownRecipes;
    protected bool m_debugFly;
    protected StatusEffect m_guardianSE;
    protected float m_guardianPowerCooldown;
    private float m_maxCarryWeight = 300f;
    private float m_maxStamina = 100f, m_maxEitr = 100f;
    private float m_stamina = 100f, m_eitr = 100f;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private Sadle m_doodadController;
    private string m_emote = "";

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        m_knownRecipes = new HashSet<string>();
    }

    protected virtual void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        if (ZInput.GetButtonDown("Use")) Interact(FindHoverObject(), false, false);
        if (m_moveDir.sqrMagnitude > 0f) StopEmote();
        AutoPickup();
    }

    // What lies on the ground within 2 m goes into the inventory, and the dropped copy is removed.
    private void AutoPickup()
    {
        foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>())
            if (Vector3.Distance(drop.transform.position, transform.position) < 2f && m_inventory.AddItem(drop.m_itemData)) Destroy(drop.gameObject);
    }

    // The game brings the local player back, as a new one at the start.
    protected override void OnDeath()
    {
        base.OnDeath();
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(5f);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_attachPoint != null) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        EdgeOfWorldKill(Time.deltaTime);
    }

    // The nearest interactable thing within reach in front of the player.
    private Interactable FindHoverObject()
    {
        Interactable best = null;
        float bestDist = 3f;
        foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is Interactable i) || b.gameObject == gameObject) continue;
            Vector3 to = b.transform.position - transform.position;
            if (to.magnitude < bestDist && Vector3.Angle(transform.forward, to) < 90f) { best = i; bestDist = to.magnitude; }
        }
        return best;
    }

    private void Interact(Interactable target, bool hold, bool alt) { target?.Interact(this, hold, alt); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notify = false)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine(msg);
    }

    public string GetPlayerName() => m_name;
    /// <summary>
    /// The Unity instance id of this object stands as the player id here, whereas the game uses the
    /// id of the player's profile.
    /// </summary>
    public long GetPlayerID() => GetInstanceID();

    // ---- stamina, eitr, carrying, armour, food
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public void AddStamina(float v) { GetTotalFoodValue(out _, out float max, out _); m_stamina = Mathf.Clamp(m_stamina + v, 0f, max); }
    public void AddEitr(float v) { GetTotalFoodValue(out _, out _, out float max); m_eitr = Mathf.Clamp(m_eitr + v, 0f, max); }
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetAllItems().Sum(i => i.m_shared.m_weight * i.m_stack) > GetMaxCarryWeight();
    public float GetBodyArmor() => m_inventory.GetAllItems().Where(IsItemEquiped).Sum(i => i.m_shared.m_armor);

    // The player's maxima come from what was eaten; here the base values stand in for the food.
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_health; stamina = m_maxStamina; eitr = m_maxEitr;
    }

    public override float GetMaxHealth() { GetTotalFoodValue(out float hp, out _, out _); return hp; }

    public void SetInventorySize(int height) { m_inventory.SetSize(m_inventory.GetWidth(), height); }

    // ---- the guardian power
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > Time.time) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = Time.time + m_guardianSE.m_cooldown;
        return true;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = Mathf.Max(0f, m_guardianPowerCooldown - Time.time);
    }

    public bool CheckKeyboardRadialPressed() => ZInput.GetButtonDown("Radial");

    // ---- controls
    // The mouse turns the look direction: x turns it about the vertical, y tilts it up or down.
    public void SetMouseLook(Vector2 mouseLook)
    {
        float yaw = Mathf.Atan2(m_lookDir.x, m_lookDir.z) * Mathf.Rad2Deg + mouseLook.x;
        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(m_lookDir.y, -1f, 1f)) * Mathf.Rad2Deg - mouseLook.y, -89f, 89f);
        m_lookDir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
        FaceLookDirection();
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_blocking = block || blockHold;
        if (jump) Jump();
        if (dodge) Dodge(movedir);
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
    }

    public override bool IsDebugFlying() => m_debugFly;

    protected void Dodge(Vector3 dodgeDir)
    {
        m_dodgeEffects.Create(transform.position, transform.rotation, null);
        if (m_body != null) m_body.linearVelocity += dodgeDir.normalized * m_runSpeed;
    }

    public override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { base.SetupVisEquipment(visEq, isRagdoll); }

    // ---- places: teleporting, the edge of the world, sitting on something
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.SetPositionAndRotation(pos, rot);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        return true;
    }

    /// <summary>
    /// This is always false here, whereas the game reports true while a teleport is under way.
    /// </summary>
    public bool IsTeleporting() => false;

    protected void EdgeOfWorldKill(float dt)
    {
        if (IsDead() || Utils.LengthXZ(transform.position) <= 10500f) return;
        var hit = new HitData { m_hitType = HitData.HitType.EdgeOfWorld };
        hit.m_damage.m_damage = GetHealth();
        Damage(hit);
    }

    /// <summary>
    /// Only the point and the detach offset are kept here, whereas the game also plays the attach
    /// animation, hides weapons when asked and uses the collider and camera arguments.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
    }

    public void AttachStop()
    {
        if (m_attachPoint == null) return;
        transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attachPoint = null;
    }

    public override bool IsAttached() => m_attachPoint != null;
    public void StartDoodadControl(Sadle shipControl) { m_doodadController = shipControl; }
    public void StopDoodadControl() { m_doodadController = null; }

    // ---- emotes, building, crafting
    public void StartEmote(string emote, bool oneshot = true) { m_emote = emote; }
    private void StopEmote() { m_emote = ""; }
    public bool InEmote() => m_emote != "";
    public bool InCutscene() => false;
    public bool InPlaceMode() => GetCurrentWeapon()?.m_shared.m_buildPieces != null;

    private void UpdateAvailablePiecesList()
    {
        ItemDrop.ItemData tool = GetCurrentWeapon();
        PieceTable table = tool != null ? tool.m_shared.m_buildPieces : null;
        if (table != null) table.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r.m_item != null && m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)) available.Add(r);
    }

    /// <summary>
    /// True only for a recipe that needs no station, whereas the game checks for a matching station
    /// near the player.
    /// </summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel) => recipe != null && recipe.m_craftingStation == null;
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();

    protected Character m_character;
    protected bool m_alerted;
    protected bool m_huntPlayer;
    protected GameObject m_follow;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    public void Alert() { SetAlerted(true); }
    public bool IsAlerted() => m_alerted;
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }

    protected virtual void FixedUpdate() { UpdateAI(Time.deltaTime); }

    public virtual bool UpdateAI(float dt) => m_character != null && !m_character.IsDead();

    protected void SetAlerted(bool alert) { m_alerted = alert; }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        return a.m_faction != b.m_faction;
    }

    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, Character target, bool passiveAggresive, bool isTamed)
        => Vector3.Distance(eyePoint, target.transform.position) <= Mathf.Max(hearRange, viewRange)
            || CanSeeTarget(me, eyePoint, viewRange, viewAngle, alerted, mistVision, target);

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted,
        bool mistVision, Character target)
    {
        Vector3 to = target.transform.position - eyePoint;
        return to.magnitude <= viewRange && (alerted || Vector3.Angle(me.forward, to) <= viewAngle * 0.5f);
    }
}

public class MonsterAI : BaseAI
{
    protected Character m_targetCreature;

    protected virtual void Start() { m_alerted = false; }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        m_targetCreature = null;
        SetAlerted(false);
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        // A wild creature with no target takes the local player once it hears or sees him.
        Player p = Player.m_localPlayer;
        if (m_targetCreature == null && !m_character.IsTamed() && p != null && !p.IsDead() && IsEnemy(m_character, p)
            && CanSenseTarget(transform, m_character.GetEyePoint(), 20f, 40f, 90f, m_alerted, false, p, false, false))
            m_targetCreature = p;
        return true;
    }
}

public class AnimalAI : BaseAI
{
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public Sadle m_saddle;

    protected Character m_character;
    private float m_lastFed;
    private string m_text = "";

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed()) return false;
        ResetFeedingTimer();
        return true;
    }

    public string GetHoverText() => m_text != "" ? m_text : m_character != null ? m_character.m_name : name;
    public void SetText(string text) { m_text = text; }

    private void ResetFeedingTimer() { m_lastFed = Time.time; }
}

// A saddle: the Use key puts the player on its attach point.
public class Sadle : MonoBehaviour, Interactable, Hoverable
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
    public Vector3 m_detachOffset;
    public float m_hoverOffset;
    public string m_hoverText = "";
    public Sprite m_mountIcon;
    public float m_maxUseRange = 10f;
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain;
    public float m_swimStaminaDrain;
    public float m_staminaRegen;
    public float m_staminaRegenHungry;
    public EffectList m_drownEffects = new EffectList();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p) || p.IsAttached()) return false;
        if (Vector3.Distance(user.transform.position, transform.position) > m_maxUseRange) return false;
        p.StartDoodadControl(this);
        p.AttachStart(m_attachPoint, gameObject, false, false, false, m_attachAnimation, m_detachOffset, null);
        return true;
    }

    public string GetHoverText() => m_hoverText;
}

public class HitData
{
    public enum HitType { Undefined, Fall, EdgeOfWorld }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public int m_toolTier;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_radius;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public Collider m_hitCollider;
    private Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker; }
}

public class SEMan
{
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel, variant);
    }

    /// <summary>
    /// An effect that is already present comes back unchanged, and resetTime, the level and the
    /// variant are ignored, whereas the game resets the time of that effect when resetTime is set.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) return have;
        StatusEffect se = UnityEngine.Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        return se;
    }

    private StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    /// <summary>
    /// The quiet flag is ignored and the effect is only dropped from the list, whereas the game
    /// also stops the effect.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_cooldown;

    public int NameHash() => name.GetStableHashCode();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A dropped item is an item of its own, not the prefab's.
    private void Awake() { m_itemData = m_itemData.Clone(); }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize)); }

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Bow, Shield, Torch, Tool, TwoHandedWeapon, TwoHandedWeaponLeft }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_value;
            public float m_armor;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public PieceTable m_buildPieces;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>
        /// Quality and world level are ignored and the base damages come back, whereas the game
        /// adds damage for each quality level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) => m_shared.m_damages;
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public void SetSize(int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool isWorldItem = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        return AddItem(item) ? item : null;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Each item takes one slot of width times height here, with no stacking onto equal items
        // and no grid positions, whereas the game merges stacks and places items on its grid.
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
        => prefab != null && AddItem(prefab.name, amount, 1, 0, 0L, "") != null;

    // Reads a saved sheet: the number of stacks, then each stack's item name and amount.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        // Only a count and then a name and amount per stack are read, whereas the game's saved
        // form starts with a version and stores durability, grid position, quality, crafter and
        // more for each item.
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            AddItem(name, stack, 1, 0, 0L, "");
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash;

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g != null && g.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public string m_name = "";
    private long m_creator;
    private Splatform.PlatformUserID m_creatorPlatform;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID) { m_creator = uid; m_creatorPlatform = platformUserID; }
}

// The pieces a building tool offers: those whose names the player knows, or all when building is free.
public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();

    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject g in m_pieces)
        {
            Piece piece = g != null ? g.GetComponent<Piece>() : null;
            if (piece != null && (noPlacementCost || knownRecipies.Contains(piece.m_name))) m_availablePieces.Add(piece);
        }
    }

}

public class Attack
{
    public enum AttackType { Melee, Area }

    public string m_attackAnimation = "";
    public AttackType m_attackType;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    public void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        OnAttackTrigger();
    }

    // The swing lands at once: what is within range and in front takes the weapon's damage, every
    // enemy (BaseAI.IsEnemy) and every other thing that takes hits (a tree, a rock, a building).
    public void OnAttackTrigger()
    {
        Transform t = m_character.transform;
        // The attack type and the projectile settings are never read, so an area or projectile
        // attack strikes like a melee swing, whereas the game spawns the projectiles for such
        // attacks.
        foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            Vector3 to = b.transform.position - t.position;
            if (!(b is IDestructible d) || b is Character c && !BaseAI.IsEnemy(m_character, c)
                || to.magnitude >= m_attackRange || Vector3.Angle(t.forward, to) > m_attackAngle * 0.5f) continue;
            var hit = new HitData { m_damage = m_weapon.GetDamage(m_weapon.m_quality, 0f), m_skill = m_weapon.m_shared.m_skillType, m_point = b.transform.position, m_dir = t.forward };
            hit.SetAttacker(m_character);
            d.Damage(hit);
        }
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Transform[] m_eyes = new Transform[0];
    private Character m_character;
    private Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void FixedUpdate() { CustomFixedUpdate(Time.deltaTime); }
    private void LateUpdate() { CustomLateUpdate(Time.deltaTime); }

    // Each physics step the animator plays at its normal speed again.
    public void CustomFixedUpdate(float deltaTime) { if (m_animator != null) m_animator.speed = 1f; }
    public void CustomLateUpdate(float deltaTime) { }
    public void Speed(float speedScale) { if (m_animator != null) m_animator.speed = speedScale; }
}

// What a humanoid shows it wears: items by the hash of their prefab names, hair, beard, body and colours.
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public SkinnedMeshRenderer m_bodyModel;
    private int m_rightItem, m_rightItemVariant, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_shoulderItemVariant;
    private int m_hairItem, m_beardItem, m_modelIndex;
    private Vector3 m_skinColor, m_hairColor;
    private float m_lastUpdate;

    /// <summary>
    /// Only the hashes are stored here and no model is attached to a hand or the body, whereas the
    /// game spawns the matching item models.
    /// </summary>
    public void SetRightItem(int hash, int variant) { m_rightItem = hash; m_rightItemVariant = variant; }
    public void SetHairItem(int hash) { m_hairItem = hash; }
    public void SetBeardItem(int hash) { m_beardItem = hash; }
    public void SetModel(int index) { m_modelIndex = index; }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; }
    public void SetHairColor(Vector3 color) { m_hairColor = color; }
    /// <summary>
    /// This only records the time, whereas the game updates the shown equipment here.
    /// </summary>
    public void CustomUpdate(float dt, float time) { m_lastUpdate = time; }

    public void SetHelmetItem(int hash) { m_helmetItem = hash; }
    public void SetChestItem(int hash) { m_chestItem = hash; }
    public void SetLegItem(int hash) { m_legItem = hash; }
    public void SetShoulderItem(int hash, int variant, int itemLevel) { m_shoulderItem = hash; m_shoulderItemVariant = variant; }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Clubs, Spears, ElementalMagic, Unarmed, Pickaxes }
}

// Effects played together: each enabled prefab is spawned at the place asked.
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);

    /// <summary>
    /// Scale and variant are ignored, whereas the game scales the spawned effects and picks a
    /// variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null) made.Add(UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent));
        return made.ToArray();
    }
}

// The animator's parameters by hash; triggers go to the character's animator.
public class ZSyncAnimation : MonoBehaviour
{
    private Dictionary<int, object> m_values;
    private Animator m_animator;

    private void Awake()
    {
        m_values = new Dictionary<int, object>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) => name.GetStableHashCode();
    /// <summary>
    /// Values are only kept in the dictionary, so the animator never receives them, whereas the
    /// game sets the animator parameter and syncs it over the network.
    /// </summary>
    public void SetBool(int hash, bool value) { m_values[hash] = value; }
    public void SetFloat(int hash, float value) { m_values[hash] = value; }
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
}

// Flies by its velocity and hands its hit to the first character, other than its owner, that it reaches.
public class Projectile : MonoBehaviour, IProjectile
{
    private float m_ttl = 4f;
    private float m_hitRadius = 0.5f;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
    }

    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        transform.position += m_vel * dt;
        m_ttl -= dt;
        var near = new List<Character>();
        Character.GetCharactersInRange(transform.position, m_hitRadius + 1f, near);
        Character target = near.FirstOrDefault(c => c != m_owner
            && Vector3.Distance(c.GetCenterPoint(), transform.position) <= m_hitRadius + Mathf.Max(c.GetRadius(), c.GetHeight() * 0.5f));
        if (target != null && m_originalHitData != null)
        {
            m_originalHitData.m_point = transform.position;
            m_originalHitData.m_dir = m_vel.normalized;
            target.Damage(m_originalHitData);
        }
        if (target != null || m_ttl <= 0f || transform.position.y < 0f) Destroy(gameObject);
    }
}

// An area that damages what stands in it.
public class Aoe : MonoBehaviour { }

// A creature's footstep sounds, by ground and gait.
public class FootStep : MonoBehaviour
{
    [Flags] public enum MotionType { Walk = 1, Jog = 2, Run = 4 }
    [Flags] public enum GroundMaterial { Default = 1, Grass = 2, GenericGround = 4, Everything = Default | Grass | GenericGround }

    public class StepEffect
    {
        public MotionType m_motionType;
        public GroundMaterial m_material;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

// A sound effect: the clips it may play.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

// A chest or other storage: an inventory in the world.
public class Container : MonoBehaviour
{
    private Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory("Container", null, 4, 2); }

    public Inventory GetInventory() => m_inventory;
}

// The damage a body does when it strikes something. The stand-in's physics reports no collisions.
public class ImpactEffect : MonoBehaviour
{
    private void OnCollisionEnter() { }
}

// The game's input: named buttons and keys read from the Input stand-in, with the mouse delta and scroll.
public static class ZInput
{
    /// <summary>
    /// The keys are fixed here, whereas the game reads the player's rebindable bindings and the
    /// gamepad.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 },
        { "Jump", KeyCode.Space }, { "Use", KeyCode.E }, { "Run", KeyCode.LeftShift }, { "Crouch", KeyCode.LeftControl },
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Dodge", KeyCode.Q }, { "GP", KeyCode.F }, { "Map", KeyCode.M }
    };
    private static int s_ignoreMouseUntil;

    public static Vector3 pointerPosition => Input.mousePosition;

    private static bool Mouse(KeyCode k) => k < KeyCode.Mouse0 || Time.frameCount > s_ignoreMouseUntil;

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode k) && Mouse(k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode k) && Mouse(k) && Input.GetKeyDown(k);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Mouse(key) && Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Mouse(key) && Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
    public static void IgnoreMouseInputForFrames(int frames) { s_ignoreMouseUntil = Time.frameCount + frames; }
}

// Reads the input each frame and hands it to its player.
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    private bool TakeInput() => m_character != null && m_character == Player.m_localPlayer && !m_character.IsDead();

    private void FixedUpdate()
    {
        if (m_character == null) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Transform t = m_character.transform;
        Vector3 dir = Vector3.zero;
        if (ZInput.GetButton("Forward")) dir += t.forward;
        if (ZInput.GetButton("Backward")) dir -= t.forward;
        if (ZInput.GetButton("Right")) dir += t.right;
        if (ZInput.GetButton("Left")) dir -= t.right;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        m_character.SetControls(dir, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
            ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
    }

    private void LateUpdate()
    {
        if (TakeInput()) m_character.SetMouseLook(ZInput.GetMouseDelta());
    }
}

// The camera: follows the local player from behind at m_distance, and shakes (by up to the
// shake's strength in centimetres, for as many seconds).
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_maxDistance = 6f;
    private float m_distance = 4f;
    private float m_shake;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    private void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, m_maxDistance);
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 look = p.GetLookDir();
        transform.position = p.GetEyePoint() - look * m_distance + Vector3.up * (m_shake * 0.01f * Mathf.Sin(Time.time * 50f));
        transform.rotation = Quaternion.LookRotation(look);
        m_shake = Mathf.Max(0f, m_shake - dt);
    }

    private void UpdateMouseCapture() { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) < range) m_shake = Mathf.Max(m_shake, strength);
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public static readonly PlatformUserID None = default;
    }
}
