/*
 * Gives the mod's features typed access to hidden BaseAI methods and to MonsterAI and BaseAI
 * fields. It binds each of them once through Harmony reflection and also reads and writes taming
 * state on a creature's ZDO. A binding that cannot be found is logged and left null. The public
 * wrappers check for that and return false, null or 999, or do nothing, instead of throwing.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingHusbandry.Features
{
    public static class AIHelper
    {
        // Delegates
        public delegate bool MoveToFn(BaseAI ai, float dt, Vector3 point, float dist, bool run);
        /// <summary>
        /// Each delegate takes the BaseAI as its first parameter, so it calls the bound instance
        /// method on the object passed in.
        /// </summary>
        public delegate void LookAtFn(BaseAI ai, Vector3 point);
        public delegate bool FleeFn(BaseAI ai, float dt, Vector3 point);
        public delegate bool GetPatrolPointFn(BaseAI ai, out Vector3 point);

        // Bindings
        private static TDelegate BindMethod<TDelegate>(System.Type type, string name, System.Type[] parameters)
            where TDelegate : System.Delegate
        {
            try
            {
                // The lookup uses the name and the exact parameter types, so an overload with a
                // different signature is not picked. The instance type is left out because the
                // delegate supplies it as its first argument.
                var mi = AccessTools.Method(type, name, parameters);
                if (mi != null) return AccessTools.MethodDelegate<TDelegate>(mi);
                VikingHusbandryPlugin.Log?.LogWarning($"[AIHelper] Method {type.Name}.{name} not found.");
            }
            catch (System.Exception ex)
            {
                VikingHusbandryPlugin.Log?.LogWarning($"[AIHelper] Failed to bind delegate for {type.Name}.{name}: {ex.Message}");
            }
            // Null here means the method is unavailable, and every wrapper below tests for it.
            return null;
        }

        private static AccessTools.FieldRef<TTarget, TField> BindField<TTarget, TField>(string fieldName)
        {
            try
            {
                var fi = AccessTools.Field(typeof(TTarget), fieldName);
                // FieldRefAccess resolves the field by name again. The earlier lookup only decides
                // whether to bind the field or log it as missing.
                if (fi != null) return AccessTools.FieldRefAccess<TTarget, TField>(fieldName);
                VikingHusbandryPlugin.Log?.LogWarning($"[AIHelper] Field {typeof(TTarget).Name}.{fieldName} not found.");
            }
            catch (System.Exception ex)
            {
                VikingHusbandryPlugin.Log?.LogWarning($"[AIHelper] Failed to bind field ref for {typeof(TTarget).Name}.{fieldName}: {ex.Message}");
            }
            return null;
        }

        // BaseAI Delegates
        private static readonly MoveToFn s_moveTo = BindMethod<MoveToFn>(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        /// <summary>
        /// These initializers run once, in order, when AIHelper is first used. A failed bind leaves
        /// its field null for the rest of the session. GetPatrolPoint needs MakeByRefType because
        /// its Vector3 is an out parameter.
        /// </summary>
        private static readonly LookAtFn s_lookAt = BindMethod<LookAtFn>(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
        private static readonly FleeFn s_flee = BindMethod<FleeFn>(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
        private static readonly GetPatrolPointFn s_getPatrolPoint = BindMethod<GetPatrolPointFn>(typeof(BaseAI), "GetPatrolPoint", new[] { typeof(Vector3).MakeByRefType() });

        // MonsterAI Fields
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_targetCreature = BindField<MonsterAI, Character>("m_targetCreature");
        
        // BaseAI Fields
        private static readonly AccessTools.FieldRef<BaseAI, float> s_timeSinceHurt = BindField<BaseAI, float>("m_timeSinceHurt");

        public static bool Flee(BaseAI ai, float dt, Vector3 point)
        {
            // False comes back both when the binding is missing and when the bound Flee returns
            // false, and callers cannot tell the two apart.
            if (ai == null || s_flee == null) return false;
            return s_flee(ai, dt, point);
        }

        public static bool MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
        {
            if (ai == null || s_moveTo == null) return false;
            return s_moveTo(ai, dt, point, dist, run);
        }

        public static void LookAt(BaseAI ai, Vector3 point)
        {
            if (ai == null) return;
            s_lookAt?.Invoke(ai, point);
        }

        public static bool GetPatrolPoint(BaseAI ai, out Vector3 point)
        {
            // Point is set before the guard so it is assigned on every path, as Vector3.zero on
            // failure.
            point = Vector3.zero;
            if (ai == null || s_getPatrolPoint == null) return false;
            return s_getPatrolPoint(ai, out point);
        }

        public static void SetTargetCreature(MonsterAI ai, Character target)
        {
            if (ai == null || s_targetCreature == null) return;
            // FieldRef returns a reference, so this writes the creature's target field directly.
            s_targetCreature(ai) = target;
        }

        public static Character GetTargetCreature(MonsterAI ai)
        {
            if (ai == null || s_targetCreature == null) return null;
            return s_targetCreature(ai);
        }

        public static float GetTimeSinceHurt(BaseAI ai)
        {
            // When the field is unavailable, 999 is returned, which reads as a long time since the
            // creature was last hurt.
            if (ai == null || s_timeSinceHurt == null) return 999f;
            return s_timeSinceHurt(ai);
        }

        // Tameable Helpers
        public static float GetRemainingTime(Tameable tameable)
        {
            if (tameable == null) return 0f;
            var nview = tameable.GetComponent<ZNetView>();
            // Without a valid network view the full taming time is returned, and an unset ZDO
            // value also defaults to it. For example, m_tamingTime 1800 with nothing stored gives
            // 1800.
            if (nview == null || !nview.IsValid()) return tameable.m_tamingTime;
            return nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
        }

        public static void DecreaseRemainingTime(Tameable tameable, float time)
        {
            if (tameable == null) return;
            var nview = tameable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            
            // The read goes through GetRemainingTime, so an unset value starts from the full
            // taming time.
            float current = GetRemainingTime(tameable);
            // The result is clamped at zero, so 10 left minus 25 gives 0, not -15.
            float newTime = Mathf.Max(0f, current - time);
            nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, newTime);
        }

        public static void ResetFeedingTimer(Tameable tameable)
        {
            if (tameable == null || ZNet.instance == null) return;
            var nview = tameable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // Stores the network time as ticks under the last-feeding key, which needs the
            // ZNet.instance checked above.
            nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }

        public static void Tame(Tameable tameable, MonsterAI monsterAI)
        {
            if (tameable == null) return;
            
            var nview = tameable.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // Zeroing the time left first makes GetRemainingTime report 0, so any progress
                // computed from it reads as complete.
                nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 0f);
            }

            // Triggers the tamed state and companion logic
            if (monsterAI != null)
            {
                monsterAI.MakeTame();
            }
            else
            {
                // Fallback: If we don't have MonsterAI, use the Character component directly for companions.
                var character = tameable.GetComponent<Character>();
                if (character != null)
                {
                    character.SetTamed(true);
                }
            }
        }
    }
}
