/*
 * Stores a creature's downed deadline and subdual progress on its networked ZDO and drives
 * force-feed taming from them. The deadline is kept as ZNet time in ticks, with 0 meaning not
 * downed. Progress is kept as a float from 0 to 1. Expiry is checked lazily: the getters and
 * CanBeSubdued call CheckDownedRecovery first, and it clears both values, the sleeping flag and
 * the ragdoll once the deadline has passed. SetDowned starts the state, ClearDowned ends it early,
 * and TryForceFeed works only on a downed creature, ending the state when taming completes.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace VikingHusbandry.Features.Rodeo;

public static class DownedTamingManager
{
    /// <summary>
    /// ZDO keys; a stored deadline of 0 means the character is not downed.
    /// </summary>
    private static readonly int s_downedUntilHash = "VH_DownedUntil".GetStableHashCode();
    private static readonly int s_subdualProgressHash = "VH_Subdual".GetStableHashCode();
    private static readonly int s_sleepingAnimHash = "sleeping".GetStableHashCode();
    /// <summary>
    /// Reads Character's private m_nview through Harmony; GetNView falls back to GetComponent when
    /// this read yields nothing usable.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, ZNetView> s_charNViewRef =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

    private static ZNetView GetNView(Character character)
    {
        // The implicit bool check also rejects Unity objects that are destroyed but not yet C#
        // null.
        if (character == null || !character)
        {
            return null;
        }

        if (s_charNViewRef != null)
        {
            ZNetView view = s_charNViewRef(character);
            if (view != null && view)
            {
                return view;
            }
        }

        return character.GetComponent<ZNetView>();
    }

    public static float GetSubdualProgress(Character? character)
    {
        if (character == null || !character)
        {
            return 0f;
        }

        // Recovery runs first, so an expired downed state has already reset progress to 0 before
        // it is read.
        CheckDownedRecovery(character);

        ZNetView nview = GetNView(character);
        if (nview == null || !nview.IsValid())
        {
            return 0f;
        }

        return nview.GetZDO().GetFloat(s_subdualProgressHash);
    }

    public static void SetSubdualProgress(Character? character, float progress)
    {
        if (character == null || !character)
        {
            return;
        }

        ZNetView nview = GetNView(character);
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        // The stored value is clamped, so 1.3 is saved as 1 and -0.2 as 0.
        nview.GetZDO().Set(s_subdualProgressHash, Mathf.Clamp01(progress));
    }

    public static bool IsDowned(Character? character)
    {
        CheckDownedRecovery(character);
        // This is true only while the stored deadline is still ahead of ZNet time, since recovery
        // has already cleared a passed one.
        return GetDownedSecondsRemaining(character) > 0f;
    }

    public static float GetDownedSecondsRemaining(Character? character)
    {
        if (character == null || !character || ZNet.instance == null)
        {
            return 0f;
        }

        CheckDownedRecovery(character);

        ZNetView nview = GetNView(character);
        if (nview == null || !nview.IsValid())
        {
            return 0f;
        }

        long downedTicks = nview.GetZDO().GetLong(s_downedUntilHash);
        if (downedTicks == 0)
        {
            return 0f;
        }

        // A deadline 30 s ahead of ZNet time gives 30; a deadline in the past gives a negative
        // span, which is clamped to 0.
        TimeSpan span = new DateTime(downedTicks) - ZNet.instance.GetTime();
        return Mathf.Max(0f, (float)span.TotalSeconds);
    }

    public static void SetDowned(Character? character, float durationSeconds)
    {
        if (character == null || !character || ZNet.instance == null)
        {
            return;
        }

        ZNetView nview = GetNView(character);
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        // The deadline is stored as an absolute time, not a countdown, so nothing has to tick it;
        // a duration of 60 stores now plus 60 s.
        DateTime targetTime = ZNet.instance.GetTime().AddSeconds(durationSeconds);

        nview.GetZDO().Set(s_downedUntilHash, targetTime.Ticks);
        // The game's sleeping flag is set on the ZDO along with the animator bool below, and
        // recovery and ClearDowned reset both.
        nview.GetZDO().Set(ZDOVars.s_sleeping, true);

        // Create ragdoll
        DownedRagdollManager.CreateDownedRagdoll(character);

        ZSyncAnimation anim = character.GetZAnim();
        if (anim != null)
        {
            anim.SetBool("sleeping", true);
        }
    }

    public static void CheckDownedRecovery(Character? character)
    {
        if (character == null || !character || ZNet.instance == null)
        {
            return;
        }

        ZNetView nview = GetNView(character);
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        long downedTicks = nview.GetZDO().GetLong(s_downedUntilHash);
        if (downedTicks == 0)
        {
            return;
        }

        // On expiry, progress is reset too, so a recovered creature starts subdual again from
        // zero, and the stagger trigger plays on waking.
        if (ZNet.instance.GetTime().Ticks >= downedTicks)
        {
            nview.GetZDO().Set(s_downedUntilHash, 0L);
            nview.GetZDO().Set(s_subdualProgressHash, 0f);
            nview.GetZDO().Set(ZDOVars.s_sleeping, false);

            // Cleanup ragdoll
            DownedRagdollManager.RemoveDownedRagdoll(character);

            ZSyncAnimation anim = character.GetZAnim();
            if (anim != null)
            {
                anim.SetBool("sleeping", false);
                anim.SetTrigger("stagger");
            }
        }
    }

    public static void ClearDowned(Character? character)
    {
        if (character == null || !character)
        {
            return;
        }

        ZNetView nview = GetNView(character);
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        // This is the same reset as expiry, but without the stagger trigger; TryForceFeed uses it
        // right after taming.
        nview.GetZDO().Set(s_downedUntilHash, 0L);
        nview.GetZDO().Set(s_subdualProgressHash, 0f);
        nview.GetZDO().Set(ZDOVars.s_sleeping, false);

        DownedRagdollManager.RemoveDownedRagdoll(character);

        ZSyncAnimation anim = character.GetZAnim();
        if (anim != null)
        {
            anim.SetBool("sleeping", false);
        }
    }

    /// <summary>
    /// A creature can be subdued only if it is untamed and not downed, and it is either staggering
    /// or has a BaseAI that is not alerted; one with no BaseAI that is not staggering gives false.
    /// </summary>
    public static bool CanBeSubdued(Character character)
    {
        if (character == null || !character || character.IsTamed())
        {
            return false;
        }

        CheckDownedRecovery(character);
        if (IsDowned(character))
        {
            return false;
        }

        if (character.IsStaggering())
        {
            return true;
        }

        BaseAI? baseAI = character.GetBaseAI();
        if (baseAI != null && !baseAI.IsAlerted())
        {
            return true;
        }

        return false;
    }

    public static bool TryForceFeed(Humanoid user, ItemDrop.ItemData item, Tameable tameable, MonsterAI monsterAI)
    {
        if (user == null || item == null || tameable == null || monsterAI == null)
        {
            return false;
        }

        Character character = tameable.GetComponent<Character>();
        // Only a downed creature takes force-feeding, and IsDowned applies recovery first, so an
        // expired deadline refuses here.
        if (character == null || !character || !IsDowned(character))
        {
            return false;
        }

        if (!IsAcceptableFood(monsterAI, item))
        {
            user.Message(MessageHud.MessageType.Center, "Food refused.");
            return false;
        }

        float remainingTime = AIHelper.GetRemainingTime(tameable);
        // A fed duration of 0 or less falls back to 300 s per item.
        float fedDuration = tameable.m_fedDuration > 0f ? tameable.m_fedDuration : 300f;
        // This is the item count needed to cover the whole remaining time: remaining 1000 s with
        // 300 s per item gives ceil(3.33) = 4, and remaining 0 still asks for 1.
        int requiredPerFeed = Mathf.Max(1, Mathf.CeilToInt(remainingTime / fedDuration));

        // The count is capped by the held stack, so a stack of 2 eats 2 and cuts 600 s.
        int amountToEat = Mathf.Min(requiredPerFeed, item.m_stack);

        user.GetInventory().RemoveItem(item, amountToEat);

        // The cut can exceed the remaining time (4 items cut 1200 s from 1000), which is why the
        // check below tests for at most zero.
        AIHelper.DecreaseRemainingTime(tameable, amountToEat * fedDuration);

        // Visual soothing effect on manual feed
        if (tameable.m_sootheEffect != null)
        {
            tameable.m_sootheEffect.Create(character.GetCenterPoint(), Quaternion.identity);
        }

        if (AIHelper.GetRemainingTime(tameable) <= 0f)
        {
            AIHelper.Tame(tameable, monsterAI);
            ClearDowned(character);
            user.Message(MessageHud.MessageType.Center, character.GetHoverName() + " tamed!");

            if (tameable.m_tamedEffect != null)
            {
                tameable.m_tamedEffect.Create(character.GetCenterPoint(), Quaternion.identity);
            }
        }
        else
        {
            // Percent comes from remaining time against m_tamingTime: 400 s left of 1000 shows
            // 60%.
            int percent = Mathf.RoundToInt((1f - AIHelper.GetRemainingTime(tameable) / tameable.m_tamingTime) * 100f);
            user.Message(MessageHud.MessageType.Center, $"Tamed {percent}%");
        }

        // True means food was eaten, whether or not taming finished; false means nothing was taken
        // from the inventory.
        return true;
    }

    public static bool IsAcceptableFood(MonsterAI monsterAI, ItemDrop.ItemData? item)
    {
        if (monsterAI == null || monsterAI.m_consumeItems == null || item == null)
        {
            return false;
        }

        foreach (ItemDrop drop in monsterAI.m_consumeItems)
        {
            // Items match by shared item name, so any stack of the same item type is accepted.
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }

        return false;
    }
}
