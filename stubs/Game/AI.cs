// Stand-in for the game's creature AI (BaseAI, MonsterAI): the game can't be had here. Every frame
// BaseAI counts the time since its character was hurt and runs UpdateAI; MonsterAI's UpdateAI
// updates its target, then chases it or follows its follow target. Steering moves the character
// straight toward the point; there is no pathfinding or physics.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    protected Character m_character;
    protected Tameable m_tamable;
    protected ZNetView m_nview;
    protected float m_timeSinceHurt = 99999f;
    private bool m_alerted;
    private bool m_patrol;
    private Vector3 m_patrolPoint;

    public static List<BaseAI> BaseAIInstances => s_instances;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_character != null && !m_character.IsDead())
        {
            UpdateAI(Time.deltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        return true;
    }

    internal void OnDamaged()
    {
        m_timeSinceHurt = 0f;
    }

    public bool IsAlerted() => m_alerted;

    public void Alert() => m_alerted = true;

    protected void SetAlerted(bool alert) => m_alerted = alert;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsSleeping() => false;

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    /// <summary>
    /// Steps the character toward the point, at run or walk speed, to stop dist short of it;
    /// true once it is within dist.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        float distance = delta.magnitude;
        if (distance <= dist)
        {
            StopMoving();
            return true;
        }

        Vector3 dir = delta / distance;
        float speed = run ? m_character.m_runSpeed : m_character.m_walkSpeed;
        transform.position += dir * Mathf.Min(speed * dt, distance - dist);
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        LookAt(point);
        return false;
    }

    /// <summary>Runs straight away from the point.</summary>
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
        return false;
    }

    /// <summary>Turns the character to face the point.</summary>
    protected void LookAt(Vector3 point)
    {
        Vector3 delta = point - transform.position;
        if (delta.x * delta.x + delta.z * delta.z > 0.0001f)
        {
            transform.rotation = Quaternion.Euler(0f, (float)System.Math.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0f);
        }
    }

    public void SetPatrolPoint()
    {
        m_patrolPoint = transform.position;
        m_patrol = true;
    }

    public void ResetPatrolPoint() => m_patrol = false;

    protected bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private Character m_targetCreature;
    private GameObject m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        UpdateTarget(dt);
        if (m_targetCreature != null)
        {
            MoveTo(dt, m_targetCreature.transform.position, 1.5f, true);
        }
        else if (m_follow != null)
        {
            MoveTo(dt, m_follow.transform.position, 3f, false);
        }
        return true;
    }

    /// <summary>Drops a dead or removed target. Finding enemies by sight is not stood in: a target is given to the AI.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt)
    {
        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = null;
        }
    }

    /// <summary>Creatures here keep no sleep cycle of their own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsSleeping() => false;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public GameObject GetFollowTarget() => m_follow;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
    }
}
