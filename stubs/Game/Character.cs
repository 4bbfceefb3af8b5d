// Stand-in for the game's characters (Character, Humanoid, Player, HitData, CharacterDrop): the
// game can't be had here. Health, level, tamed state, stagger and death; the player's stamina,
// move direction, attach state and HUD messages. Methods the mod patches are real, non-inlined
// methods, and the game calls them itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    public GameObject m_visual;
    public EffectList m_deathEffects = new EffectList();

    /// <summary>The move direction: the player's input for a player, the AI's steering for a creature.</summary>
    public Vector3 m_moveDir;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected ZSyncAnimation m_zanim;
    protected CapsuleCollider m_collider;
    protected bool m_dead;
    private float m_hitPoints;
    private int m_level = 1;
    private float m_staggerTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_collider = GetComponent<CapsuleCollider>();
        m_hitPoints = m_health;
        s_characters.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void Update()
    {
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - Time.deltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public bool IsDead() => m_dead;

    public float GetHealth() => m_hitPoints;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
        }
    }

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, level);
        }
    }

    public GameObject GetVisual() => m_visual;

    public ZSyncAnimation GetZAnim() => m_zanim;

    public CapsuleCollider GetCollider() => m_collider;

    public BaseAI GetBaseAI() => m_baseAI;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * ((m_collider != null ? m_collider.height : 2f) * 0.5f);

    public Vector3 GetMoveDir() => m_moveDir;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    /// <summary>Run and walk animations are not stood in; MoveTo's speed comes from its own argument.</summary>
    public void SetRun(bool run)
    {
    }

    /// <summary>A stagger plays its animation and lasts one second.</summary>
    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        m_zanim?.SetTrigger("stagger");
    }

    public bool IsStaggering() => m_staggerTimer > 0f;

    /// <summary>Only the player reads messages; a creature ignores them.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    /// <summary>Takes the damage from health; at zero the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead || m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        m_hitPoints -= hit.GetTotalDamage();
        m_baseAI?.OnDamaged();
        if (m_hitPoints <= 0f)
        {
            m_hitPoints = 0f;
            OnDeath();
        }
    }

    /// <summary>The death effects play, the CharacterDrop drops its loot and the object is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        GetComponent<CharacterDrop>()?.OnDeath();
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>No items are equipped here, so there is nothing to hide.</summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
    }
}

public class Player : Humanoid
{
    /// <summary>From the player's profile; the host sets it.</summary>
    public string m_playerName = "";

    public float m_maxStamina = 100f;

    /// <summary>The host may set it, as the game's regeneration would.</summary>
    public float m_stamina;

    private bool m_attached;
    private Transform m_attachPoint;
    private string m_attachAnimation = "";
    private Vector3 m_detachOffset;

    protected override void Awake()
    {
        base.Awake();
        m_stamina = m_maxStamina;
    }

    public string GetPlayerName() => m_playerName;

    public override string GetHoverName() => m_playerName;

    public float GetStamina() => m_stamina;

    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public bool IsAttached() => m_attached;

    /// <summary>Puts the player on the point, playing the attach animation.</summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation;
        m_detachOffset = detachOffset;
        transform.position = attachPoint.position;
        m_zanim?.SetBool(attachAnimation, true);
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        m_attached = false;
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
        }
        m_attachPoint = null;
        m_zanim?.SetBool(m_attachAnimation, false);
    }

    /// <summary>Shows the message on the HUD.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>A dead player stays in the world until it respawns; nothing here respawns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        AttachStop();
        m_dead = true;
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage() => m_damage.m_blunt;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>
    /// Rolls each drop's chance and amount; with the level multiplier the amount doubles for each
    /// level above 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || (drop.m_chance < 1f && UnityEngine.Random.value > drop.m_chance))
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier && m_character != null)
            {
                amount *= (int)Mathf.Pow(2f, m_character.GetLevel() - 1);
            }
            if (amount > 0)
            {
                result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return result;
    }

    /// <summary>Each unit of each drop is instantiated where the character died.</summary>
    internal void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            for (int i = 0; i < drop.Value; i++)
            {
                UnityEngine.Object.Instantiate(drop.Key, transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }
}
