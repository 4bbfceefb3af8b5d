/*
 * Runs one rodeo at a time from a single MonoBehaviour. StartRodeo creates a persistent host on
 * first use, and Begin sets up either a tether with a line effect for boars or a seat on the beast
 * for everything else. Update then adds subdual progress each frame through DownedTamingManager.
 * Full progress downs the beast; death, exhaustion or Jump end the rodeo early. Every exit goes
 * through EndRodeo, which detaches, damages or messages the player, destroys the line or seat, and
 * resets all fields.
 */
using System.Linq;
using UnityEngine;
using VikingHusbandry.Configuration;

namespace VikingHusbandry.Features.Rodeo
{
    public class RodeoController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake. AddComponent runs Awake immediately, so StartRodeo can use Instance
        /// right after creating the host.
        /// </summary>
        public static RodeoController Instance { get; private set; }

        private Player _player;
        private Character _beast;
        private MonsterAI _beastAI;
        private GameObject _tempMountPoint;
        private GameObject _lineObj;
        private bool _isTetherMode;
        private float _rodeoTimer;
        private float _thrashTimer;
        /// <summary>
        /// Seconds since the last progress message; together with _lastPercentShown it throttles
        /// the on-screen percentage. A value of -1 means nothing has been shown, so 0% appears on
        /// the first frame.
        /// </summary>
        private float _lastProgressUpdateTimer;
        private int _lastPercentShown = -1;

        /// <summary>
        /// Rest pose of the seat, set in Begin; each frame's thrash wobble is added on top.
        /// _buckImpulse jumps to 24 on a buck and decays toward 0.
        /// </summary>
        private Vector3 _baseLocalPos;
        private float _basePitch;
        private float _buckImpulse;

        public bool IsRodeoActive => _player != null && _beast != null;
        public Player ActivePlayer => _player;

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

        /// <summary>
        /// Calling this while a rodeo runs makes Begin overwrite that rodeo's state.
        /// </summary>
        public static void StartRodeo(Player player, Character beast)
        {
            if (player == null || beast == null) return;
            if (Instance == null)
            {
                GameObject hostObj = new GameObject("VH_RodeoHost");
                DontDestroyOnLoad(hostObj);
                hostObj.AddComponent<RodeoController>();
            }
            Instance.Begin(player, beast);
        }

        public void Begin(Player player, Character beast)
        {
            _player = player;
            _beast = beast;
            _beastAI = beast.GetComponent<MonsterAI>();
            _rodeoTimer = 0f;
            _thrashTimer = 0f;
            _lastProgressUpdateTimer = 0f;
            _lastPercentShown = -1;
            _buckImpulse = 0f;

            // Leftover seat or line objects are destroyed before their fields are overwritten. The
            // line is removed through ZNetScene when one exists.
            if (_tempMountPoint != null)
            {
                Object.Destroy(_tempMountPoint);
                _tempMountPoint = null;
            }
            if (_lineObj != null)
            {
                if (ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(_lineObj);
                else
                    Object.Destroy(_lineObj);
                _lineObj = null;
            }

            // An object name starting with Boar, such as Boar(Clone), or a display name containing
            // boar in any case, selects tether mode.
            bool isBoar = beast.name.StartsWith("Boar") || (beast.m_name != null && beast.m_name.ToLower().Contains("boar"));
            _isTetherMode = isBoar;

            if (_isTetherMode)
            {
                player.HideHandItems(true, false);
                if (_beastAI != null)
                {
                    _beastAI.Alert();
                }

                GameObject harpoonPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Harpooned") : null;
                if (harpoonPrefab != null)
                {
                    _lineObj = Object.Instantiate(harpoonPrefab, beast.transform.position, Quaternion.identity);

                    LineRenderer[] lrs = _lineObj.GetComponentsInChildren<LineRenderer>();
                    foreach (var lr in lrs)
                    {
                        if (lr != null) lr.positionCount = 2;
                    }

                    // The line is peered to the player's network view and given a fixed, near-zero
                    // slack and thin width; Update reapplies the point count and slack every
                    // frame.
                    LineConnect lc = _lineObj.GetComponent<LineConnect>();
                    if (lc != null)
                    {
                        lc.SetPeer(player.GetComponent<ZNetView>());
                        lc.m_dynamicSlack = false;
                        lc.SetSlack(0.01f);
                        lc.m_minThickness = 0.04f;
                        lc.m_maxThickness = 0.05f;
                    }
                }

                player.Message(MessageHud.MessageType.Center, "Leashed! Hold the line...", 0, null);
                return;
            }

            _tempMountPoint = new GameObject("VH_MountPoint");
            _tempMountPoint.transform.SetParent(beast.transform);

            string attachAnim = beast.name.Contains("Lox") ? "attach_lox" : (beast.name.Contains("Asksvin") ? "attach_asksvin" : "attach_chair");

            _basePitch = 0f;
            float mountY = 0.7f;
            float mountZ = -0.1f;
            CapsuleCollider col = beast.GetCollider();
            if (col != null)
            {
                // The seat sits at 65% of the collider height, never below 0.55. A height of 2.0
                // gives 1.3, while a height of 0.6 gives 0.39, which is raised to 0.55. With no
                // collider the 0.7 default holds.
                mountY = Mathf.Max(0.55f, col.height * 0.65f);
                mountZ = -0.15f;
            }
            _baseLocalPos = new Vector3(0f, mountY, mountZ);
            _tempMountPoint.transform.localPosition = _baseLocalPos;
            _tempMountPoint.transform.localRotation = Quaternion.identity;

            Vector3 detachOffset = new Vector3(0f, 0.5f, -1.5f);
            player.Message(MessageHud.MessageType.Center, "Mounted! Hold on...", 0, null);
            player.AttachStart(_tempMountPoint.transform, beast.gameObject, true, false, false, attachAnim, detachOffset);
        }

        private void Update()
        {
            if (!IsRodeoActive) return;

            // Death of either side ends with neither bucked nor released set, so no damage and no
            // end message follow.
            if (_player.IsDead() || _beast.IsDead())
            {
                EndRodeo(false, false);
                return;
            }

            float dt = Time.deltaTime;
            _rodeoTimer += dt;

            // Progress is read back from DownedTamingManager each frame, so progress already
            // stored for the beast counts. Each frame adds dt / RodeoDuration: at 10 s and 60 fps
            // that is about 0.0017 per frame, so a fresh beast reaches 1 in about ten seconds.
            float progress = DownedTamingManager.GetSubdualProgress(_beast);
            float increment = dt / Mathf.Max(1f, ModConfig.RodeoDuration.Value);
            progress += increment;
            DownedTamingManager.SetSubdualProgress(_beast, progress);

            _lastProgressUpdateTimer += dt;
            int currentPercent = Mathf.Clamp(Mathf.RoundToInt(progress * 100f), 0, 100);
            // A message goes out every half second, or at once on reaching a multiple of ten not
            // yet shown.
            if (_lastProgressUpdateTimer >= 0.5f || (currentPercent % 10 == 0 && currentPercent != _lastPercentShown))
            {
                _lastProgressUpdateTimer = 0f;
                _lastPercentShown = currentPercent;
                _player.Message(MessageHud.MessageType.Center, $"Subduing {currentPercent}% (Space: Release)", 0, null);
            }

            if (_isTetherMode)
            {
                if (_lineObj != null)
                {
                    _lineObj.transform.position = _beast.GetCenterPoint();
                    LineRenderer[] lrs = _lineObj.GetComponentsInChildren<LineRenderer>();
                    foreach (var lr in lrs)
                    {
                        if (lr != null && lr.positionCount != 2)
                            lr.positionCount = 2;
                    }
                    LineConnect lc = _lineObj.GetComponent<LineConnect>();
                    if (lc != null)
                    {
                        lc.m_dynamicSlack = false;
                        lc.SetSlack(0.01f);
                    }
                }

                // dist is the full 3D distance, while toPlayer is the flat unit direction from
                // beast to player. When they are under 0.1 m apart, normalising is unreliable, so
                // the beast's backward vector is used instead.
                float dist = Vector3.Distance(_player.transform.position, _beast.transform.position);
                Vector3 toPlayer = _player.transform.position - _beast.transform.position;
                toPlayer.y = 0f;
                float distMag = toPlayer.magnitude;
                if (distMag < 0.1f)
                {
                    toPlayer = -_beast.transform.forward;
                }
                else
                {
                    toPlayer /= distMag;
                }

                Vector3 awayFromPlayer = -toPlayer;

                Vector3 moveDir = _player.GetMoveDir();
                // alignWeight, from 0 to 1, measures how much of the player's movement points away
                // from the beast. Standing still or moving sideways gives 0.
                float alignWeight = 0f;
                if (moveDir.sqrMagnitude > 0.01f)
                {
                    alignWeight = Mathf.Clamp01(Vector3.Dot(moveDir.normalized, toPlayer));
                }

                if (_beastAI != null)
                {
                    // The beast runs away from the player, with its heading swaying ±35° on a
                    // sine. The target point lies 4.5 m out with no pull and 2 m out when the
                    // player pulls straight away.
                    float wanderAngle = Mathf.Sin(_rodeoTimer * 3.0f) * 35f;
                    Quaternion wanderRot = Quaternion.Euler(0f, wanderAngle, 0f);
                    Vector3 wanderDir = wanderRot * awayFromPlayer;
                    float targetRadius = Mathf.Lerp(4.5f, 2.0f, alignWeight);
                    Vector3 wanderTarget = _beast.transform.position + wanderDir * targetRadius;
                    _beastAI.StopMoving();
                    AIHelper.MoveTo(_beastAI, dt, wanderTarget, 0.5f, true);
                    _beast.SetRun(true);
                }

                // Past 3.6 m the line counts as taut, and exceedRatio grows from 0 at 3.6 m to 1
                // at 5 m. At 4.3 m it is 0.5, so the player is pulled toward the beast at 10.5
                // m/s². Forces apply only to non-kinematic bodies.
                if (dist > 3.6f)
                {
                    float exceedRatio = Mathf.Clamp01((dist - 3.6f) / (5.0f - 3.6f));
                    float playerPullback = Mathf.Lerp(7.0f, 14.0f, exceedRatio);

                    Rigidbody playerRb = _player.GetComponent<Rigidbody>();
                    if (playerRb != null && !playerRb.isKinematic)
                    {
                        playerRb.AddForce(awayFromPlayer * playerPullback, ForceMode.Acceleration);
                    }

                    // The beast's pull toward the player runs from 4 to 9.5 with alignWeight,
                    // scaled by exceedRatio but never below 40% of that. With alignWeight 1 at 4.3
                    // m the pull is 9.5 × 0.5 = 4.75.
                    float beastDragForce = Mathf.Lerp(4.0f, 9.5f, alignWeight) * Mathf.Max(0.4f, exceedRatio);
                    Rigidbody beastRb = _beast.GetComponent<Rigidbody>();
                    if (beastRb != null && !beastRb.isKinematic)
                    {
                        beastRb.AddForce(toPlayer * beastDragForce, ForceMode.Acceleration);
                    }

                    // Beyond 5 m the player is eased each frame toward the point 5 m from the
                    // beast, which caps the line length.
                    if (dist > 5.0f)
                    {
                        Vector3 tetherBound = _beast.transform.position + toPlayer * 5.0f;
                        _player.transform.position = Vector3.Lerp(_player.transform.position, tetherBound, dt * 8.0f);
                    }

                    // At a base drain of 10 per second, pulling straight away costs 14 per second.
                    float drain = ModConfig.RodeoStaminaDrain.Value * (1.0f + alignWeight * 0.4f);
                    _player.UseStamina(drain * dt);
                }

                // On success, progress is pinned at 1 and the beast is downed. The rodeo then ends
                // as neither a buck nor a release.
                if (progress >= 1.0f)
                {
                    _player.Message(MessageHud.MessageType.Center, "Exhausted! Feed to tame.", 0, null);
                    DownedTamingManager.SetSubdualProgress(_beast, 1.0f);
                    DownedTamingManager.SetDowned(_beast, ModConfig.DownedDuration.Value);
                    EndRodeo(false, false);
                    return;
                }

                // The first half second ignores exhaustion and Jump. Tethered, running out of
                // stamina counts as bucked and reports a snapped line, while Jump counts as a
                // release.
                if (_rodeoTimer > 0.5f)
                {
                    if (_player.GetStamina() <= 1f)
                    {
                        EndRodeo(true, false);
                        return;
                    }

                    if (ZInput.GetButtonDown("Jump"))
                    {
                        EndRodeo(false, true);
                        return;
                    }
                }
            }
            else
            {
                float drainAmount = ModConfig.RodeoStaminaDrain.Value * dt;
                _player.UseStamina(drainAmount);

                // Lerping at dt × 5 removes about 8% of the impulse per frame at 60 fps, so a 24
                // kick fades within about a second.
                _buckImpulse = Mathf.Lerp(_buckImpulse, 0f, dt * 5.0f);

                // Three sines at different speeds give an irregular shake of a few degrees, with
                // the buck impulse added to the pitch. The seat also jitters by up to 2 cm and
                // shifts back about 3.8 cm at full impulse (24 / 25 × 0.04).
                float thrashX = Mathf.Sin(_rodeoTimer * 12f) * 4.0f + _buckImpulse;
                float thrashY = Mathf.Cos(_rodeoTimer * 10f) * 6.0f;
                float thrashZ = Mathf.Sin(_rodeoTimer * 8f) * 4.0f;

                if (_tempMountPoint != null)
                {
                    _tempMountPoint.transform.localRotation = Quaternion.Euler(_basePitch - thrashX, thrashZ, thrashY);
                    Vector3 posWobble = new Vector3(
                        Mathf.Sin(_rodeoTimer * 10f) * 0.015f,
                        Mathf.Abs(Mathf.Sin(_rodeoTimer * 16f)) * 0.02f,
                        -(_buckImpulse / 25f) * 0.04f);
                    _tempMountPoint.transform.localPosition = _baseLocalPos + posWobble;
                }

                _thrashTimer += dt;
                if (_beastAI != null)
                {
                    float wanderAngle = Mathf.Sin(_rodeoTimer * 3.5f) * 35f;
                    Quaternion wanderRot = Quaternion.Euler(0f, wanderAngle, 0f);
                    Vector3 wanderDir = wanderRot * _beast.transform.forward;
                    Vector3 targetPos = _beast.transform.position + wanderDir * 4.0f;
                    AIHelper.MoveTo(_beastAI, dt, targetPos, 1f, true);

                    // Every 2.2 s the beast bucks and its attack animation fires. _thrashTimer
                    // still advances without a MonsterAI, but a buck fires only when one exists.
                    if (_thrashTimer >= 2.2f)
                    {
                        _thrashTimer = 0f;
                        _buckImpulse = 24.0f;

                        ZSyncAnimation zanim = _beast.GetZAnim();
                        if (zanim != null)
                        {
                            zanim.SetTrigger("attack");
                        }
                    }
                }

                if (progress >= 1.0f)
                {
                    _player.Message(MessageHud.MessageType.Center, "Subdued! Feed to tame.", 0, null);
                    DownedTamingManager.SetSubdualProgress(_beast, 1.0f);
                    DownedTamingManager.SetDowned(_beast, ModConfig.DownedDuration.Value);
                    EndRodeo(false, false);
                    return;
                }

                if (_rodeoTimer > 0.5f)
                {
                    // Mounted, Jump counts as being bucked, so letting go deals BuckDamage just as
                    // exhaustion does.
                    if (_player.GetStamina() <= 1f || ZInput.GetButtonDown("Jump"))
                    {
                        EndRodeo(true, false);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// _isTetherMode decides detaching, damage and messages, so the reset of the fields must
        /// stay after those branches. A mounted buck deals blunt damage directed behind the player.
        /// </summary>
        public void EndRodeo(bool bucked, bool released)
        {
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
                        HitData hit = new HitData();
                        hit.m_damage.m_blunt = ModConfig.BuckDamage.Value;
                        hit.m_point = _player.transform.position;
                        hit.m_dir = -_player.transform.forward;
                        _player.Damage(hit);
                        _player.Message(MessageHud.MessageType.Center, "Bucked off!", 0, null);
                    }
                    else
                    {
                        _player.Message(MessageHud.MessageType.Center, "Line snapped! The beast broke free.", 0, null);
                    }
                }
                else if (released)
                {
                    _player.Message(MessageHud.MessageType.Center, "Line released.", 0, null);
                }
            }

            if (_lineObj != null)
            {
                if (ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(_lineObj);
                else
                    Object.Destroy(_lineObj);
                _lineObj = null;
            }

            if (_tempMountPoint != null)
            {
                Object.Destroy(_tempMountPoint);
                _tempMountPoint = null;
            }

            _player = null;
            _beast = null;
            _beastAI = null;
            _isTetherMode = false;
            _rodeoTimer = 0f;
            _thrashTimer = 0f;
            _lastProgressUpdateTimer = 0f;
            _lastPercentShown = -1;
            _baseLocalPos = Vector3.zero;
            _basePitch = 0f;
            _buckImpulse = 0f;
        }

        private void OnDestroy()
        {
            // Ends an active rodeo when the host is destroyed, so the player is detached and the
            // line or seat is removed.
            if (IsRodeoActive)
            {
                EndRodeo(false, false);
            }
        }
    }
}
