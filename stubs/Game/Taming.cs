// Stand-in for the game's taming and breeding (Tameable, Procreation, Growup): the game can't be
// had here. Hunger comes from the last feeding and the fed duration; a tamed, fed creature with a
// ready partner near and room in the area becomes pregnant, and a pregnancy that is due spawns its
// offspring; a young one grows into the adult. Methods the mod patches are real, non-inlined
// methods, and the game calls them itself.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();

    private Character m_character;
    private MonsterAI m_monsterAI;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public bool IsTamed() => m_character.IsTamed();

    /// <summary>Hungry once more than the fed duration has passed since the last feeding.</summary>
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return false;
        }
        var lastFeeding = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding));
        return (ZNet.instance.GetTime() - lastFeeding).TotalSeconds > m_fedDuration;
    }

    /// <summary>A tamed creature is renamed with Alt, commanded if it is commandable, else petted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed())
        {
            return false;
        }
        if (alt)
        {
            // Only a message is shown here; the game opens a text prompt to rename the creature.
            user.Message(MessageHud.MessageType.Center, "$hud_rename");
            return true;
        }
        if (m_commandable && m_monsterAI != null)
        {
            Command(user);
        }
        else
        {
            user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " $hud_tamelove");
        }
        return true;
    }

    private void Command(Humanoid user)
    {
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " $hud_tameable_stay");
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(user.gameObject);
            user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " $hud_tameable_follow");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_character.GetHoverName();
        if (IsTamed())
        {
            text += IsHungry() ? " ( $hud_tame, $hud_tamehungry )" : " ( $hud_tame, $hud_tamehappy )";
        }
        return Localization.instance.Localize(text);
    }

    /// <summary>The game's own use of an item on a creature (a saddle) is not stood in: nothing is used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;

    private ZNetView m_nview;
    private Character m_character;
    private BaseAI m_baseAI;
    private Tameable m_tameable;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
    }

    private void Update()
    {
        // Procreate runs every frame here, so the pregnancy chance is drawn once per frame; the
        // game calls it on a repeating timer instead.
        Procreate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_character.IsTamed() || ZNet.instance == null)
        {
            return;
        }

        if (IsPregnant())
        {
            if (IsDue())
            {
                m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
                GameObject child = UnityEngine.Object.Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset, Quaternion.identity);
                Character offspring = child.GetComponent<Character>();
                if (offspring != null)
                {
                    offspring.SetTamed(true);
                    offspring.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel()));
                }
            }
            return;
        }

        if (UnityEngine.Random.value > m_pregnancyChance || m_baseAI.IsAlerted() || m_tameable.IsHungry() || ZNetScene.instance == null)
        {
            return;
        }

        GameObject myPrefab = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
        if (CountNear(myPrefab, m_totalCheckRange, false) + CountNear(m_offspring, m_totalCheckRange, false) >= m_maxCreatures)
        {
            return;
        }

        // Herself and at least one partner, both ready.
        if (CountNear(myPrefab, m_partnerCheckRange, true) < 2)
        {
            return;
        }

        int lovePoints = m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints) + 1;
        if (lovePoints >= m_requiredLovePoints)
        {
            lovePoints = 0;
            MakePregnant();
        }
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, lovePoints);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MakePregnant()
    {
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }

    public bool IsPregnant() => m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;

    private bool IsDue() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pregnant))).TotalSeconds > m_pregnancyDuration;

    public bool ReadyForProcreation() => m_character.IsTamed() && !IsPregnant() && !m_tameable.IsHungry();

    /// <summary>Instances of the prefab within the range, in three dimensions.</summary>
    private int CountNear(GameObject prefab, float range, bool readyOnly)
    {
        if (prefab == null)
        {
            return 0;
        }
        int count = 0;
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
        {
            if (ai.gameObject.name != prefab.name + "(Clone)" || Vector3.Distance(ai.transform.position, transform.position) > range)
            {
                continue;
            }
            Procreation procreation = ai.GetComponent<Procreation>();
            if (!readyOnly || (procreation != null && procreation.ReadyForProcreation()))
            {
                count++;
            }
        }
        return count;
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid() && ZNet.instance != null)
        {
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        }
    }

    private void Update()
    {
        // GrowUpdate runs every frame here; the game calls it on a repeating timer instead.
        GrowUpdate();
    }

    /// <summary>Once grown, the adult takes the young's place, tamed state and level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        if ((ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime))).TotalSeconds <= m_growTime)
        {
            return;
        }

        Character young = GetComponent<Character>();
        GameObject grown = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (young != null && adult != null)
        {
            adult.SetTamed(young.IsTamed());
            adult.SetLevel(young.GetLevel());
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}
