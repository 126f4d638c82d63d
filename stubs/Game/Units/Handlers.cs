// Stand-in for the game's per-unit handlers (global namespace as in the game; game not available here):
// DataHandler, HealthHandler, RigidbodyHolder, MovementHandler, Balance, DamageType, and the driver that
// calls their batched updates each frame. Plain versions of the game's work: stand, stay upright, walk (root
// with body) as the player says when possessed, else to the nearest enemy in battle and hit it about once a
// second, take damage and die.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

public enum DamageType
{
    Default,
    Normal,
    Impact,
    Explosion,
    SelfDamage
}

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public Team team;
    public Rigidbody mainRig;
    public HealthHandler healthHandler;
    public RigidbodyHolder allRigs;
    public Transform characterForwardObject;
    public Transform groundedMovementDirectionObject;
    public Vector3 groundPosition;
    public Vector3 groundNormal = Vector3.up;
    public bool isGrounded;
    public bool Dead;
    public float standHeight = 1.25f;

    bool _hasGround;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedUpdate()
    {
        if (mainRig == null) return;
        ProbeGround();
        Vector3 p = mainRig.position;
        if (characterForwardObject != null) characterForwardObject.position = p;
        if (groundedMovementDirectionObject != null) groundedMovementDirectionObject.position = p;
    }

    // Legs: a living, non-kinematic body is held at its standing height above the ground below it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedFixedUpdate()
    {
        if (mainRig == null || Dead || mainRig.isKinematic) return;
        ProbeGround();
        if (!_hasGround) return;
        float target = groundPosition.y + standHeight;
        Vector3 p = mainRig.position;
        if (p.y > target) return;
        p.y = Mathf.MoveTowards(p.y, target, 6f * Time.fixedDeltaTime + 0.01f);
        mainRig.position = p;
        Vector3 v = mainRig.velocity;
        if (v.y < 0f) mainRig.velocity = new Vector3(v.x, 0f, v.z);
    }

    void ProbeGround()
    {
        Vector3 origin = mainRig.position;
        float reach = standHeight + 1.5f;
        RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, reach, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        Transform root = transform.root;
        _hasGround = false;
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null || h.collider.transform.root == root || h.distance >= best) continue;
            best = h.distance;
            groundPosition = h.point;
            groundNormal = h.normal;
            _hasGround = true;
        }
        isGrounded = _hasGround && best <= standHeight + 0.3f;
    }
}

public class HealthHandler : MonoBehaviour
{
    public DataHandler data;
    public float health = 100f;
    readonly List<Action> _dieActions = new List<Action>();
    readonly List<Action> _damageActions = new List<Action>();
    Vector3 _lastHit;

    public void AddDieAction(Action action) { if (action != null) _dieActions.Add(action); }

    // Additive here: a second callback does not replace the first.
    public void AssignDamageAction(Action action) { if (action != null) _damageActions.Add(action); }

    public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
    {
        if (data != null && data.Dead) return;
        health -= damage;
        _lastHit = direction;
        Invoke(_damageActions);
        if (health <= 0f) Die(damager);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Unit damager = null)
    {
        if (data == null || data.Dead) return;
        data.Dead = true;
        if (health > 0f) health = 0f;
        Invoke(_dieActions);
        Rigidbody torso = data.mainRig;
        if (torso == null || torso.isKinematic || data.allRigs == null) return;
        // Ragdoll: the limbs are let go from the torso and the body falls.
        Vector3 push = _lastHit.sqrMagnitude > 0.0001f ? _lastHit.normalized : torso.transform.forward;
        torso.velocity += new Vector3(push.x, 0f, push.z) * 1.5f;
        foreach (Rigidbody rb in data.allRigs.AllRigs)
        {
            if (rb == null || rb == torso) continue;
            rb.transform.SetParent(transform, true);
            rb.isKinematic = false;
            rb.velocity = torso.velocity;
        }
    }

    static void Invoke(List<Action> actions)
    {
        foreach (Action a in actions.ToArray())
        {
            try { a(); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
        }
    }
}

public class RigidbodyHolder : MonoBehaviour
{
    public DataHandler data;
    public bool randomizeRigidbodySizes = true;
    Rigidbody[] _allRigs = new Rigidbody[0];

    public Rigidbody[] AllRigs { get { return _allRigs; } }

    internal void SetRigs(Rigidbody[] rigs) { _allRigs = rigs; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (_allRigs.Length == 0) _allRigs = GetComponentsInChildren<Rigidbody>();
        if (!randomizeRigidbodySizes) return;
        foreach (Rigidbody rb in _allRigs)
            if (rb != null) rb.mass *= UnityEngine.Random.Range(0.9f, 1.1f);
    }
}

public class MovementHandler : MonoBehaviour
{
    public DataHandler data;
    public float speed = 3.5f;
    public float attackDamage = 50f;
    public float attackRange = 1.3f;
    float _nextScan;
    float _nextHit;
    bool _inReach;

    // The unit moves as one, its root under its body. In battle the possessed unit walks where the player's keys
    // say; any other living unit walks toward the nearest living enemy and hits what is in reach about once a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedFixedUpdate()
    {
        if (data == null || data.Dead || data.mainRig == null) return;
        Rigidbody rb = data.mainRig;
        bool player = data.unit == UnitBatchDriver.Possessed;
        // A held (kinematic) body does not walk by itself; the player still walks the unit they possess.
        if (rb.isKinematic && !player) return;
        // The root comes under the body wherever physics carried the body; the bodies stay where they are.
        Vector3 lag = rb.position - transform.position;
        lag.y = 0f;
        transform.position += lag;
        rb.position -= lag;
        // The player's walk moves the root, and the bodies with it.
        if (player && UnitBatchDriver.InBattle) transform.position += UnitBatchDriver.PlayerWalk * Time.fixedDeltaTime;
        if (rb.isKinematic) return;
        Vector3 want = Vector3.zero;
        DataHandler target = UnitBatchDriver.InBattle && !player ? UnitBatchDriver.NearestEnemy(data) : null;
        if (target != null)
        {
            Vector3 to = target.mainRig.position - rb.position;
            to.y = 0f;
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.25f;
                _inReach = to.magnitude < attackRange + 12f && TryHit();
            }
            if (to.sqrMagnitude > 0.0001f)
            {
                Vector3 dir = to.normalized;
                if (data.characterForwardObject != null) data.characterForwardObject.rotation = Quaternion.LookRotation(dir);
                if (!_inReach && data.isGrounded && speed > 0f) want = dir * speed;
            }
        }
        if (data.groundedMovementDirectionObject != null && want.sqrMagnitude > 0f)
            data.groundedMovementDirectionObject.rotation = Quaternion.LookRotation(want);
        Vector3 v = rb.velocity;
        Vector3 flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), want, 20f * Time.fixedDeltaTime);
        rb.velocity = new Vector3(flat.x, v.y, flat.z);
    }

    bool TryHit()
    {
        Transform root = transform.root;
        Vector3 at = data.mainRig.position;
        foreach (Collider c in Physics.OverlapSphere(at, attackRange + 0.3f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c.transform.root == root) continue;
            DataHandler other = c.GetComponentInParent<DataHandler>();
            if (other == null || other.Dead || other.team == data.team || other.healthHandler == null) continue;
            if (Time.time >= _nextHit)
            {
                _nextHit = Time.time + 1f;
                Vector3 dir = c.transform.position - at;
                other.healthHandler.TakeDamage(attackDamage, dir.sqrMagnitude > 0f ? dir.normalized : transform.forward, data.unit, DamageType.Normal);
            }
            return true;
        }
        return false;
    }
}

public class Balance : MonoBehaviour
{
    public DataHandler data;
    public float turnSpeed = 1f;

    // Keeps the living torso upright, turning it toward the character's forward direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedUpdate()
    {
        if (data == null || data.Dead || data.mainRig == null || data.mainRig.isKinematic) return;
        Rigidbody rb = data.mainRig;
        Vector3 fwd = data.characterForwardObject != null ? data.characterForwardObject.forward : rb.transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
        Quaternion upright = Quaternion.LookRotation(fwd.normalized, Vector3.up);
        float k = 1f - Mathf.Exp(-6f * Mathf.Max(0.2f, turnSpeed) * Time.deltaTime);
        rb.rotation = Quaternion.Slerp(rb.rotation, upright, k);
        rb.angularVelocity = Vector3.zero;
    }
}

// Calls the game's batched updates of every registered unit: DataHandler and Balance in Update, DataHandler and
// MovementHandler in FixedUpdate. Lives on a kept GameObject made the first time it is needed.
internal sealed class UnitBatchDriver : MonoBehaviour
{
    static UnitBatchDriver _instance;
    static readonly List<DataHandler> _units = new List<DataHandler>();

    static CameraAbilityPossess _possess;

    internal static bool InBattle { get; private set; }
    internal static Unit Possessed { get; private set; }
    internal static Vector3 PlayerWalk { get; private set; }

    internal static void Ensure()
    {
        if (_instance != null) return;
        GameObject go = new GameObject("GameBatchedUpdates");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<UnitBatchDriver>();
    }

    internal static void Register(DataHandler data)
    {
        Ensure();
        if (!_units.Contains(data)) _units.Add(data);
    }

    internal static DataHandler NearestEnemy(DataHandler self)
    {
        DataHandler best = null;
        float bestD = float.MaxValue;
        Vector3 p = self.mainRig.position;
        foreach (DataHandler d in _units)
        {
            if (d == null || d.Dead || d.team == self.team || d.mainRig == null || !d.gameObject.activeInHierarchy) continue;
            float dist = (d.mainRig.position - p).sqrMagnitude;
            if (dist < bestD) { bestD = dist; best = d; }
        }
        return best;
    }

    static bool ReadBattle()
    {
        try
        {
            GameStateManager m = ServiceLocator.GetService<GameStateManager>();
            return m != null && m.GameState == GameState.BattleState;
        }
        catch (Exception) { return false; }
    }

    static DataHandler[] Live()
    {
        _units.RemoveAll(d => d == null);
        return _units.ToArray();
    }

    void Update()
    {
        foreach (DataHandler d in Live())
        {
            if (d == null || !d.isActiveAndEnabled) continue;
            d.BatchedUpdate();
            Balance b = d.GetComponent<Balance>();
            if (b != null && b.enabled) b.BatchedUpdate();
        }
    }

    void FixedUpdate()
    {
        InBattle = ReadBattle();
        // The possessed unit walks by the player's keys (through its MovementHandler), not by the AI.
        if (_possess == null) _possess = FindObjectOfType<CameraAbilityPossess>();
        Possessed = _possess != null ? _possess.currentUnit : null;
        PlayerWalk = _possess != null ? _possess.WalkInput() : Vector3.zero;
        foreach (DataHandler d in Live())
        {
            if (d == null || !d.isActiveAndEnabled) continue;
            d.BatchedFixedUpdate();
            MovementHandler m = d.GetComponent<MovementHandler>();
            if (m != null && m.enabled) m.BatchedFixedUpdate();
        }
    }
}
