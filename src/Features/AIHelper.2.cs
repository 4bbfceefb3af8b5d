/*
 * Wraps private members of the game's AI classes and the taming values kept on a creature's
 * network object, so other features can steer, aim, retarget and tame creatures. Each reflection
 * handle is looked up once, when the class is first used. Each wrapper checks its handle and its
 * argument first. If either is missing, it returns a neutral value instead of throwing: false,
 * null, 999, zero or the full taming time. The taming helpers read and write the creature's ZDO
 * through its ZNetView, and they write only when that view is valid.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VikingHusbandry.Features
{
    public static class AIHelper
    {
        /// <summary>
        /// The parameter type arrays pick one exact overload. A lookup that finds nothing leaves
        /// the field null, and the wrapper that uses it tests for that before calling.
        /// </summary>
        private static readonly MethodInfo s_moveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo s_lookAtMethod = AccessTools.Method(typeof(BaseAI), "LookAt", new Type[] { typeof(Vector3) });
        private static readonly MethodInfo s_getPatrolPointMethod = AccessTools.Method(typeof(BaseAI), "GetPatrolPoint", new Type[] { typeof(Vector3).MakeByRefType() });
        private static readonly FieldInfo s_targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo s_timeSinceHurtField = AccessTools.Field(typeof(BaseAI), "m_timeSinceHurt");
        private static readonly MethodInfo s_fleeMethod = AccessTools.Method(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) });

        public static void Flee(BaseAI ai, float dt, Vector3 point)
        {
            if (ai == null || s_fleeMethod == null) return;
            s_fleeMethod.Invoke(ai, new object[] { dt, point });
        }

        public static bool MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
        {
            if (ai == null || s_moveToMethod == null) return false;
            return (bool)s_moveToMethod.Invoke(ai, new object[] { dt, point, dist, run });
        }

        public static void LookAt(BaseAI ai, Vector3 point)
        {
            if (ai == null || s_lookAtMethod == null) return;
            s_lookAtMethod.Invoke(ai, new object[] { point });
        }

        public static bool GetPatrolPoint(BaseAI ai, out Vector3 point)
        {
            point = Vector3.zero;
            if (ai == null || s_getPatrolPointMethod == null) return false;
            object[] args = new object[] { Vector3.zero };
            bool result = (bool)s_getPatrolPointMethod.Invoke(ai, args);
            // Reflection writes the by-ref result back into the args array, not into a local, so
            // the patrol point has to be read from args[0] after Invoke returns.
            point = (Vector3)args[0];
            return result;
        }

        public static void SetTargetCreature(MonsterAI ai, Character target)
        {
            if (ai == null || s_targetCreatureField == null) return;
            s_targetCreatureField.SetValue(ai, target);
        }

        public static Character GetTargetCreature(MonsterAI ai)
        {
            if (ai == null || s_targetCreatureField == null) return null;
            return (Character)s_targetCreatureField.GetValue(ai);
        }

        public static float GetTimeSinceHurt(BaseAI ai)
        {
            // When the field can't be read, 999 is returned. That is larger than the 3-second
            // window MonsterAIPatches checks, so a retaliate-only companion drops its target in
            // that case.
            if (ai == null || s_timeSinceHurtField == null) return 999f;
            return (float)s_timeSinceHurtField.GetValue(ai);
        }

        public static float GetRemainingTime(Tameable tameable)
        {
            if (tameable == null) return 0f;
            ZNetView nview = tameable.GetComponent<ZNetView>();
            // Without a valid network view, the full taming time is reported. The same value is
            // the default when the ZDO has no entry yet.
            if (nview == null || !nview.IsValid()) return tameable.m_tamingTime;
            return nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
        }

        public static void DecreaseRemainingTime(Tameable tameable, float time)
        {
            if (tameable == null) return;
            ZNetView nview = tameable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            float remaining = GetRemainingTime(tameable);
            // Clamped at zero: 30 seconds left minus a 50-second decrease stores 0, never a
            // negative time.
            float newRemaining = Mathf.Max(0f, remaining - time);
            nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, newRemaining);
        }

        public static void ResetFeedingTimer(Tameable tameable)
        {
            if (tameable == null || ZNet.instance == null) return;
            ZNetView nview = tameable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // Stores the network clock as DateTime ticks (a long), not as seconds.
            nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }

        public static void Tame(Tameable tameable, MonsterAI monsterAI)
        {
            if (tameable == null) return;
            ZNetView nview = tameable.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // Clears the stored time left before the tame call, so GetRemainingTime reports 0
                // afterwards.
                nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 0f);
            }
            if (monsterAI != null)
            {
                monsterAI.MakeTame();
            }
            else
            {
                // When no MonsterAI is given, the Character on the same object is marked tamed
                // instead.
                Character character = tameable.GetComponent<Character>();
                if (character != null)
                {
                    character.SetTamed(true);
                }
            }
        }
    }
}
