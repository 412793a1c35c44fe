// Stand-in for Valheim's creatures: Character, Humanoid, Player, Ragdoll and what they carry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();

    protected ZNetView m_nview;
    protected LODGroup m_lodGroup;
    protected Vector3 m_currentVel;
    private float health;
    private bool dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject visual = GetVisual();
        m_lodGroup = visual != null ? visual.GetComponent<LODGroup>() : null;
        health = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The owner notices a death in the frame after the hit.
    protected virtual void Update()
    {
        if (!dead && health <= 0f && m_nview != null && m_nview.IsOwner())
        {
            dead = true;
            OnDeath();
        }
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public GameObject GetVisual()
    {
        Transform visual = transform.Find("Visual");
        return visual != null ? visual.gameObject : null;
    }

    public Vector3 GetCenterPoint()
    {
        CapsuleCollider c = GetComponent<CapsuleCollider>();
        return c != null ? c.transform.TransformPoint(c.center) : transform.position;
    }

    public float GetRadius()
    {
        CapsuleCollider c = GetComponent<CapsuleCollider>();
        return c != null ? c.radius : 0.5f;
    }

    public float GetHeight()
    {
        CapsuleCollider c = GetComponent<CapsuleCollider>();
        return c != null ? c.height : 2f;
    }

    public float GetHealth()
    {
        return health;
    }

    public float GetMaxHealth()
    {
        return m_health;
    }

    public void SetHealth(float value)
    {
        health = value;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public virtual bool IsStaggering()
    {
        return false;
    }

    public bool IsDead()
    {
        return dead;
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    /// <summary>
    /// The weakspot argument is ignored, so every part of the creature gets the same modifiers.
    /// </summary>
    public HitData.DamageModifiers GetDamageModifiers(object weakspot = null)
    {
        return m_damageModifiers;
    }

    // A hit on a creature another peer owns goes to that peer; nothing more happens here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner())
            return;
        HitData.DamageModifier mod;
        hit.ApplyResistance(GetDamageModifiers(null), out mod);
        ApplyDamage(hit, true, true, mod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        health -= hit.GetTotalDamage();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        GameObject[] spawned = m_deathEffects.Create(transform.position, transform.rotation, null, 1f);
        foreach (GameObject go in spawned)
        {
            Ragdoll ragdoll = go.GetComponent<Ragdoll>();
            if (ragdoll != null)
                ragdoll.Setup(m_currentVel, 0f, 0f, 0f, GetComponent<CharacterDrop>(), 1, true);
        }
        Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public float m_useItemTime;
    public float m_attackSeconds = 0.6f;

    protected VisEquipment m_visEquipment;
    protected ZSyncAnimation m_zanim;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    private float attackUntil;
    private bool swinging;
    private Quaternion armRest;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_zanim = GetComponent<ZSyncAnimation>();
    }

    // A plain attack animation: the right arm sweeps across the body while the attack lasts.
    protected override void Update()
    {
        base.Update();
        Transform hand = m_visEquipment != null ? m_visEquipment.m_rightHand : null;
        Transform arm = hand != null && hand.parent != null ? hand.parent.parent : null;
        if (arm == null)
            return;
        if (!swinging && InAttack())
        {
            swinging = true;
            armRest = arm.localRotation;
        }
        if (!swinging)
            return;
        float t = 1f - (attackUntil - Time.time) / m_attackSeconds;
        arm.localRotation = armRest * Quaternion.Euler(0f, Mathf.Lerp(-70f, 70f, t), 0f);
        if (!InAttack())
        {
            swinging = false;
            arm.localRotation = armRest;
        }
    }

    public VisEquipment GetVisEquipment()
    {
        return m_visEquipment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || !CanMove())
            return false;
        attackUntil = Time.time + m_attackSeconds;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        m_hiddenRightItem = null;
        if (m_visEquipment != null)
            m_visEquipment.SetRightItem(item != null ? item.m_dropPrefab : null);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null)
            EquipItem(m_hiddenRightItem, animation);
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null)
            return;
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
        if (m_visEquipment != null)
            m_visEquipment.SetRightItem(null);
    }

    protected void SetupAnimationState()
    {
        if (m_zanim != null)
            m_zanim.SetFloat(ZSyncAnimation.GetHash("statef"), 0f);
        if (m_zanim != null)
            m_zanim.SetInt(ZSyncAnimation.GetHash("statei"), 0);
    }

    protected void DoInteractAnimation(GameObject target)
    {
        if (m_zanim != null)
            m_zanim.SetTrigger("interact");
    }

    public bool InAttack()
    {
        return Time.time < attackUntil;
    }

    /// <summary>
    /// InDodge, InMinorAction and IsKnockedBack, like IsStaggering, InPlaceMode, IsAttached,
    /// IsSwimming and IsTeleporting, give a fixed false in this stub, while the game tracks these
    /// states.
    /// </summary>
    public bool InDodge()
    {
        return false;
    }

    public bool InMinorAction()
    {
        return false;
    }

    public bool IsKnockedBack()
    {
        return false;
    }

    public bool CanMove()
    {
        return !IsDead();
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Player";
    public float m_maxInteractDistance = 5f;

    private GameObject hovering;
    private Character hoverCreature;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer)
            return;
        UpdateHover();
        if (!TakeInput())
            return;
        if (ZInput.GetButtonDown("Use") && hovering != null)
        {
            Interactable interactable = hovering.GetComponentInParent<Interactable>();
            if (interactable != null)
                interactable.Interact(this, false, false);
        }
        if (ZInput.GetButtonDown("Attack"))
            StartAttack(null, false);
        if (ZInput.GetButtonDown("Hide"))
        {
            if (m_rightItem != null)
                HideHandItems(false, true);
            else
                ShowHandItems(false, true);
        }
    }

    // The object and creature under the crosshair: a ray from the main camera along its forward.
    private void UpdateHover()
    {
        hovering = null;
        hoverCreature = null;
        Camera camera = Utils.GetMainCamera();
        if (camera == null)
            return;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "item");
        RaycastHit[] hits = new RaycastHit[16];
        int count = Physics.RaycastNonAlloc(camera.transform.position, camera.transform.forward, hits, 50f, mask);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            if (hits[i].collider.GetComponentInParent<Player>() == this || hits[i].distance >= best)
                continue;
            best = hits[i].distance;
            Character character = hits[i].collider.GetComponentInParent<Character>();
            hoverCreature = character;
            hovering = hits[i].distance <= m_maxInteractDistance + 2f ? hits[i].collider.gameObject : null;
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public GameObject GetHoverObject()
    {
        return hovering;
    }

    public Character GetHoverCreature()
    {
        return hoverCreature;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool mergeText = false)
    {
        System.Console.WriteLine("[message] " + msg);
    }

    private bool TakeInput()
    {
        return !Console.IsVisible();
    }

    public bool InPlaceMode()
    {
        return false;
    }

    public bool IsAttached()
    {
        return false;
    }

    public bool IsSwimming()
    {
        return false;
    }

    public bool IsTeleporting()
    {
        return false;
    }
}

public class Ragdoll : MonoBehaviour
{
    protected ZNetView m_nview;
    protected Rigidbody[] m_bodies;
    protected CharacterDrop m_drop;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bodies = GetComponentsInChildren<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level, bool dropItems)
    {
        m_drop = characterDrop;
        foreach (Rigidbody body in m_bodies)
            body.linearVelocity = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

/// <summary>
/// Empty in this stub, so a death drops no loot.
/// </summary>
public class CharacterDrop : MonoBehaviour
{
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    private GameObject m_rightItemInstance;

    // The equipped item's model in the right hand, as the game shows it.
    public void SetRightItem(GameObject prefab)
    {
        if (m_rightItemInstance != null)
            Destroy(m_rightItemInstance);
        m_rightItemInstance = prefab != null ? Instantiate(prefab, m_rightHand, false) : null;
    }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    public Transform _base;
    public Transform _tip;
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly List<string> triggers = new List<string>();

    public static int GetHash(string name)
    {
        return name.GetStableHashCode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value)
    {
        floats[hash] = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInt(int hash, int value)
    {
        ints[hash] = value;
    }

    public void SetTrigger(string name)
    {
        triggers.Add(name);
    }

    // Host reads of what the animator was given.
    public float GetFloat(int hash)
    {
        return floats.TryGetValue(hash, out float v) ? v : 0f;
    }

    public int GetInt(int hash)
    {
        return ints.TryGetValue(hash, out int v) ? v : 0;
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var spawned = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab != null)
                spawned.Add(Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent));
        return spawned.ToArray();
    }
}
