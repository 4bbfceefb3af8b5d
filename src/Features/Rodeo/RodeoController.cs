/*
 * Runs at most one rodeo at a time between a player and a beast, in one of two modes picked from
 * the beast's names: a tether, where a harpoon-line effect joins the two and forces pull them
 * together, or a mount, where the player rides a wobbling point parented to the beast. Each Update
 * adds to the subdual progress kept by DownedTamingManager, drains stamina and steers the beast
 * through AIHelper. Progress reaching 1 downs the beast; low stamina, Jump, a dead or removed
 * participant or destroying the host also end it, and every end goes through EndRodeo, which
 * resets all state.
 */
using UnityEngine;

namespace VikingHusbandry.Features.Rodeo;

public class RodeoController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened controller.
    /// </summary>
    public static RodeoController? Instance { get; private set; }

    /// <summary>
    /// The static mode queries use this instead of _isActive, so a dead or missing participant
    /// already reads as no rodeo.
    /// </summary>
    public bool IsRodeoActive => _isActive && _player != null && _beast != null && !_player.IsDead() && !_beast.IsDead();
    
    public Player? ActivePlayer => _player;

    private Player _player;
    private Character _beast;
    private MonsterAI _beastAI;
    private GameObject _tempMountPoint;
    private GameObject _lineObj;

    private int _lastPercentShown = -1;
    private bool _isActive;
    private bool _isTetherMode;
    private float _rodeoTimer;
    private float _thrashTimer;
    private float _lastProgressUpdateTimer;

    private Vector3 _baseLocalPos;
    private float _basePitch;
    private float _buckImpulse;

    /// <summary>
    /// The tether mode is chosen when the object name starts with Boar or Wolf, or m_name contains
    /// boar or wolf in any case (an m_name such as "$enemy_wolf" matches). Every other creature is
    /// mounted.
    /// </summary>
    public static bool IsTetherCreature(Character character)
    {
        if (character == null)
        {
            return false;
        }
        string objectName = character.name;
        string charName = character.m_name ?? "";
        return objectName.StartsWith("Boar") ||
               charName.IndexOf("boar", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
               objectName.StartsWith("Wolf") ||
               charName.IndexOf("wolf", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsBeastInTether(Character character)
    {
        return Instance != null && Instance.IsRodeoActive && Instance._isTetherMode && Instance._beast == character;
    }

    public static bool IsBeastMounted(Character character)
    {
        return Instance != null && Instance.IsRodeoActive && !Instance._isTetherMode && Instance._beast == character;
    }

    private void Awake()
    {
        Instance = this;
    }

    public static void StartRodeo(Player player, Character beast)
    {
        if (player == null || beast == null)
        {
            return;
        }

        if (Instance == null)
        {
            // The host is created on first use and kept across scene loads; AddComponent runs
            // Awake at once, so Instance is set before Begin is called below.
            GameObject host = new GameObject("VH_RodeoHost");
            DontDestroyOnLoad(host);
            host.AddComponent<RodeoController>();
        }

        Instance.Begin(player, beast);
    }

    public static void HandleCharacterRemovedOrDead(Character character)
    {
        if (Instance == null || !Instance._isActive)
        {
            return;
        }

        // A null character also ends the rodeo; no buck or release message is shown, because both
        // flags are false.
        if (character == null || character == Instance._beast || character == Instance._player)
        {
            Instance.EndRodeo(false, false);
        }
    }

    public void Begin(Player player, Character beast)
    {
        // A dead or missing participant leaves the controller's current state untouched.
        if (player == null || beast == null || player.IsDead() || beast.IsDead())
        {
            return;
        }

        _isActive = true;
        _player = player;
        _beast = beast;
        _beastAI = beast.GetComponent<MonsterAI>();
        _rodeoTimer = 0f;
        _thrashTimer = 0f;
        _lastProgressUpdateTimer = 0f;
        _lastPercentShown = -1;
        _buckImpulse = 0f;

        // Temporary objects left from an earlier Begin are destroyed before new ones are made.
        if (_tempMountPoint != null)
        {
            Destroy(_tempMountPoint);
            _tempMountPoint = null;
        }

        if (_lineObj != null)
        {
            // Removed through ZNetScene when a scene exists, otherwise with Unity's Destroy;
            // EndRodeo uses the same rule.
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(_lineObj);
            }
            else
            {
                Destroy(_lineObj);
            }
            _lineObj = null;
        }

        _isTetherMode = IsTetherCreature(beast);

        if (_isTetherMode)
        {
            player.HideHandItems(true, false);
            if (_beastAI != null)
            {
                _beastAI.Alert();
            }

            // If the game prefab is missing, the tether still runs, just without a visible line.
            GameObject harpoonPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Harpooned") : null;
            if (harpoonPrefab != null)
            {
                _lineObj = Object.Instantiate(harpoonPrefab, beast.transform.position, Quaternion.identity);
                foreach (LineRenderer lr in _lineObj.GetComponentsInChildren<LineRenderer>())
                {
                    if (lr != null)
                    {
                        // Each renderer draws a single segment, between the beast and the player.
                        lr.positionCount = 2;
                    }
                }

                LineConnect lc = _lineObj.GetComponent<LineConnect>();
                if (lc != null)
                {
                    // The player's ZNetView becomes the line's peer, and dynamic slack is turned
                    // off with slack near zero to keep the line taut; Update reapplies the slack
                    // every frame.
                    lc.SetPeer(player.GetComponent<ZNetView>());
                    lc.m_dynamicSlack = false;
                    lc.SetSlack(0.01f);
                    lc.m_minThickness = 0.04f;
                    lc.m_maxThickness = 0.05f;
                }
            }
            player.Message(MessageHud.MessageType.Center, "Leashed! Hold the line...");
        }
        else
        {
            _tempMountPoint = new GameObject("VH_MountPoint");
            _tempMountPoint.transform.SetParent(beast.transform);

            // The ride animation is picked by object name: Lox and Asksvin get their own, and
            // everything else uses the chair pose.
            string attachAnim = beast.name.Contains("Lox")
                ? "attach_lox"
                : beast.name.Contains("Asksvin")
                    ? "attach_asksvin"
                    : "attach_chair";
            _basePitch = 0f;
            float baseHeight = 0.7f;
            float baseZ = -0.1f;
            CapsuleCollider beastCol = beast.GetCollider();
            if (beastCol != null)
            {
                // Calculate a Y offset that places the mount point high on the animal's back
                baseHeight = Mathf.Max(0.55f, beastCol.height * 0.65f);
                baseZ = -0.15f;
            }
            // This rest position, together with _basePitch, is what Update's wobble is added to
            // each frame.
            _baseLocalPos = new Vector3(0f, baseHeight, baseZ);

            _tempMountPoint.transform.localPosition = _baseLocalPos;
            _tempMountPoint.transform.localRotation = Quaternion.identity;

            Vector3 attachPoint = new Vector3(0f, 0.5f, -1.5f);

            player.Message(MessageHud.MessageType.Center, "Mounted! Hold on...");
            player.AttachStart(_tempMountPoint.transform, beast.gameObject, true, false, false, attachAnim, attachPoint);
        }
    }

    private void Update()
    {
        if (!_isActive)
        {
            return;
        }

        if (_player == null || _beast == null || _player.IsDead() || _beast.IsDead())
        {
            EndRodeo(false, false);
            return;
        }

        float dt = Time.deltaTime;
        _rodeoTimer += dt;

        // Progress is read back from the ZDO each frame, so an earlier partial subdual carries
        // over unless recovery has reset it.
        float progress = DownedTamingManager.GetSubdualProgress(_beast);
        // A RodeoDuration of 20 adds 0.05 per second and finishes in 20 s; values below 1 are
        // treated as 1 s.
        progress += dt / Mathf.Max(1f, Configuration.ModConfig.RodeoDuration.Value);
        DownedTamingManager.SetSubdualProgress(_beast, progress);

        _lastProgressUpdateTimer += dt;
        int percent = Mathf.Clamp(Mathf.RoundToInt(progress * 100f), 0, 100);
        // A message is shown every 0.5 s, or at once when percent reaches a new multiple of 10;
        // the first frame always shows, because _lastPercentShown starts at -1.
        if (_lastProgressUpdateTimer >= 0.5f || (percent % 10 == 0 && percent != _lastPercentShown))
        {
            _lastProgressUpdateTimer = 0f;
            _lastPercentShown = percent;
            _player.Message(MessageHud.MessageType.Center, $"Subduing {percent}% (Space: Release)");
        }

        if (_isTetherMode)
        {
            // Keep the Harpooned LineConnect VFX anchored to the beast's actual center position
            // and re-verify dynamicSlack hasn't reset, forcing the line to stay taut!
            if (_lineObj != null)
            {
                _lineObj.transform.position = _beast.GetCenterPoint();
                foreach (LineRenderer lr in _lineObj.GetComponentsInChildren<LineRenderer>())
                {
                    if (lr != null && lr.positionCount != 2)
                    {
                        lr.positionCount = 2;
                    }
                }

                // Enforce taut tethering every frame
                LineConnect lc = _lineObj.GetComponent<LineConnect>();
                if (lc != null)
                {
                    lc.m_dynamicSlack = false;
                    lc.SetSlack(0.01f);
                }
            }

            // Tether physics state
            float d = Vector3.Distance(_player.transform.position, _beast.transform.position);
            Vector3 toPlayer = _player.transform.position - _beast.transform.position;
            toPlayer.y = 0;
            float toPlayerMag = toPlayer.magnitude;
            // pullDir is the horizontal unit vector from beast to player; within 0.1 m it falls
            // back to the beast's backward direction. awayDir points from the player toward and
            // past the beast.
            Vector3 pullDir = toPlayerMag < 0.1f ? -_beast.transform.forward : toPlayer / toPlayerMag;
            Vector3 awayDir = -pullDir;

            // Compute how strongly the player's input resists the pull
            Vector3 moveDir = _player.GetMoveDir();
            float resistance = 0f;
            if (moveDir.sqrMagnitude > 0.01f)
            {
                // Resistance is 1 when the player moves straight away from the beast, and 0 when
                // idle, moving sideways or moving toward it; moving 60 degrees off the pull
                // direction gives 0.5.
                resistance = Mathf.Clamp01(Vector3.Dot(moveDir.normalized, pullDir));
            }

            // 1. Beast AI sprints away with orbiting strafing lateral drift
            if (_beastAI != null)
            {
                // The flee target swings ±35 degrees about the away direction, with a period of
                // about 2.1 s. Its distance drops from 4.5 m with no resistance to 2 m with full
                // resistance.
                float orbitAngle = Mathf.Sin(_rodeoTimer * 3.0f) * 35f;
                Vector3 orbitDir = Quaternion.Euler(0f, orbitAngle, 0f) * awayDir;
                float moveDist = Mathf.Lerp(4.5f, 2.0f, resistance);
                Vector3 movePoint = _beast.transform.position + orbitDir * moveDist;
                _beastAI.StopMoving();
                AIHelper.MoveTo(_beastAI, dt, movePoint, 0.5f, true);
                _beast.SetRun(true);
            }

            // 2. Enforce rigid leash tension physics (Start enforcing once stretched past 3.6m)
            if (d > 3.6f)
            {
                // Stretch rises from 0 at 3.6 m to 1 at 5 m. At 4.3 m it is 0.5, which gives a
                // player pull of 10.5, and a beast pull of 4.75 at full resistance or 2 with none.
                // Stretch below 0.4 is raised to 0.4 for the beast pull.
                float stretch = Mathf.Clamp01((d - 3.6f) / 1.4f);
                
                // A. Pull player toward the beast
                float playerPull = Mathf.Lerp(7f, 14f, stretch);
                Rigidbody playerRb = _player.GetComponent<Rigidbody>();
                if (playerRb != null && !playerRb.isKinematic)
                {
                    // Acceleration mode ignores mass, and a kinematic or missing rigidbody gets no
                    // force.
                    playerRb.AddForce(awayDir * playerPull, ForceMode.Acceleration);
                }

                // B. Drag the beast back toward the player (grows with resistance and stretch)
                float beastPull = Mathf.Lerp(4f, 9.5f, resistance) * Mathf.Max(0.4f, stretch);
                Rigidbody beastRb = _beast.GetComponent<Rigidbody>();
                if (beastRb != null && !beastRb.isKinematic)
                {
                    beastRb.AddForce(pullDir * beastPull, ForceMode.Acceleration);
                }

                // C. Kinematic position anchor to prevent infinite runaway if CharacterController blocks Rigidbody forces
                if (d > 5.0f)
                {
                    Vector3 anchorPos = _beast.transform.position + pullDir * 5.0f;
                    // Each frame the player moves a dt*8 fraction of the gap toward a point 5 m
                    // from the beast, about 13% at 60 fps.
                    _player.transform.position = Vector3.Lerp(_player.transform.position, anchorPos, dt * 8f);
                }

                // D. Consume player stamina
                float drain = Configuration.ModConfig.RodeoStaminaDrain.Value * (1f + (resistance * 0.4f));
                _player.UseStamina(drain * dt);
            }

            // Tether END conditions
            if (progress >= 1.0f)
            {
                _player.Message(MessageHud.MessageType.Center, "Exhausted! Feed to tame.");
                DownedTamingManager.SetSubdualProgress(_beast, 1.0f);
                DownedTamingManager.SetDowned(_beast, Configuration.ModConfig.DownedDuration.Value);
                EndRodeo(false, false);
            }
            else if (_rodeoTimer > 0.5f)
            {
                if (_player.GetStamina() <= 1f)
                {
                    // In tether mode, bucked only shows the snap message; EndRodeo deals damage
                    // only for a mounted rider.
                    EndRodeo(true, false); // Stamina recoil snap
                }
                else if (ZInput.GetButtonDown("Jump"))
                {
                    EndRodeo(false, true); // Release
                }
            }
        }
        else
        {
            // Mount rodeo mode behaviors
            _player.UseStamina(Configuration.ModConfig.RodeoStaminaDrain.Value * dt);

            // The buck decays each frame: at 60 fps about 92% of it remains after one frame.
            _buckImpulse = Mathf.Lerp(_buckImpulse, 0f, dt * 5f);

            // A steady wobble of ±4 degrees pitch, ±6 roll and ±4 yaw runs at different rates; a
            // buck adds up to 24 degrees of pitch on top.
            float pitch = Mathf.Sin(_rodeoTimer * 12f) * 4f + _buckImpulse;
            float roll = Mathf.Cos(_rodeoTimer * 10f) * 6f;
            float yaw = Mathf.Sin(_rodeoTimer * 8f) * 4f;

            if (_tempMountPoint != null)
            {
                _tempMountPoint.transform.localRotation = Quaternion.Euler(_basePitch - pitch, yaw, roll);
                // The position jitter is ±1.5 cm sideways and 0 to 2 cm upward, and a full buck
                // adds an offset along the mount's z axis of about 3.8 cm (24 / 25 × 0.04).
                _tempMountPoint.transform.localPosition = _baseLocalPos + new Vector3(
                    Mathf.Sin(_rodeoTimer * 10f) * 0.015f,
                    Mathf.Abs(Mathf.Sin(_rodeoTimer * 16f)) * 0.02f,
                    (-_buckImpulse / 25f) * 0.04f
                );
            }

            _thrashTimer += dt;
            if (_beastAI != null)
            {
                float wanderAngle = Mathf.Sin(_rodeoTimer * 3.5f) * 35f;
                // The beast wanders 4 m ahead of its own facing, swinging ±35 degrees, instead of
                // fleeing the player.
                Vector3 wanderDir = Quaternion.Euler(0f, wanderAngle, 0f) * _beast.transform.forward;
                Vector3 movePoint = _beast.transform.position + (wanderDir * 4f);
                AIHelper.MoveTo(_beastAI, dt, movePoint, 1f, true);

                // Every 2.2 s, a beast that has an AI bucks: the impulse is set to 24 and the
                // attack trigger fires.
                if (_thrashTimer >= 2.2f)
                {
                    _thrashTimer = 0f;
                    _buckImpulse = 24f;

                    ZSyncAnimation anim = _beast.GetZAnim();
                    if (anim != null)
                    {
                        anim.SetTrigger("attack");
                    }
                }
            }

            if (progress >= 1.0f)
            {
                _player.Message(MessageHud.MessageType.Center, "Subdued! Feed to tame.");
                DownedTamingManager.SetSubdualProgress(_beast, 1.0f);
                DownedTamingManager.SetDowned(_beast, Configuration.ModConfig.DownedDuration.Value);
                EndRodeo(false, false);
            }
            else if (_rodeoTimer > 0.5f)
            {
                // When mounted, both low stamina and Jump count as being bucked, so both apply
                // BuckDamage.
                if (_player.GetStamina() <= 1f || ZInput.GetButtonDown("Jump"))
                {
                    EndRodeo(true, false);
                }
            }
        }
    }

    /// <summary>
    /// Mounted riders are detached, and a bucked rider takes blunt BuckDamage; the line and mount
    /// point are then destroyed and every field goes back to its idle value. A call while no rodeo
    /// is running only resets the already idle fields.
    /// </summary>
    public void EndRodeo(bool bucked, bool released)
    {
        // _isTetherMode is read here before it is reset below, so the order of these steps
        // matters.
        if (_player != null)
        {
            if (!_isTetherMode)
            {
                _player.AttachStop();
            }

            if (bucked)
            {
                if (!_isTetherMode)
                {
                    HitData hit = new HitData
                    {
                        m_damage = new HitData.DamageTypes { m_blunt = Configuration.ModConfig.BuckDamage.Value },
                        m_point = _player.transform.position,
                        m_dir = -_player.transform.forward
                    };
                    // The message comes first: damage that kills the rider ends the rodeo again
                    // through the death patch, which clears _player.
                    _player.Message(MessageHud.MessageType.Center, "Bucked off!");
                    _player.Damage(hit);
                }
                else
                {
                    _player.Message(MessageHud.MessageType.Center, "Line snapped! The beast broke free.");
                }
            }
            else if (released)
            {
                _player.Message(MessageHud.MessageType.Center, "Line released.");
            }
        }

        if (_lineObj != null)
        {
            // Renderers, including inactive ones, are disabled and the object is deactivated
            // before it is destroyed, so the line is hidden right away.
            foreach (LineRenderer lr in _lineObj.GetComponentsInChildren<LineRenderer>(true))
            {
                if (lr != null)
                {
                    lr.enabled = false;
                }
            }
            _lineObj.SetActive(false);

            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(_lineObj);
            }
            else
            {
                Destroy(_lineObj);
            }
            _lineObj = null;
        }

        if (_tempMountPoint != null)
        {
            Destroy(_tempMountPoint);
            _tempMountPoint = null;
        }

        _isActive = false;
        _player = null;
        _beast = null;
        _beastAI = null;
        _isTetherMode = false;
        _rodeoTimer = 0f;
        _thrashTimer = 0f;
        _lastProgressUpdateTimer = 0f;
        // Resetting this to -1 makes the first percent of the next rodeo show at once.
        _lastPercentShown = -1;
        _baseLocalPos = Vector3.zero;
        _basePitch = 0f;
        _buckImpulse = 0f;
    }

    private void OnDestroy()
    {
        // Ends a running rodeo, or cleans up leftover temporary objects, when the host itself is
        // destroyed.
        if (_isActive || _lineObj != null || _tempMountPoint != null)
        {
            EndRodeo(false, false);
        }
    }
}
