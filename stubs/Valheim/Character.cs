// Stand-in for the game's characters (assembly_valheim): Character, Humanoid, Player and
// Attack, with only what the plug-in calls, reads by reflection or patches, plus the game's own
// loop around them: input queued into attacks, attacks cloned and chained, the block state,
// damage, jumps under gravity and projectile bursts.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected bool m_blocking;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Vector3 m_velocity;
    protected bool m_onGround = true;
    public float m_health = 100f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
    }

    // Gravity while airborne; the ground is at height 0.
    protected virtual void FixedUpdate()
    {
        // In the game the body moves under the physics engine against real terrain, but this stub
        // steps gravity by hand.
        if (m_onGround) return;
        m_velocity += Physics.gravity * Time.deltaTime;
        transform.position += m_velocity * Time.deltaTime;
        if (transform.position.y > 0f) return;
        transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
        m_velocity = Vector3.zero;
        m_onGround = true;
    }

    public Vector3 GetVelocity() => m_velocity;
    public bool IsOnGround() => m_onGround;
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// Staggering, dodging, minor actions and interiors always read false here, and CanMove always
    /// reads true, unlike the game, where these follow the character's state.
    /// </summary>
    public bool IsStaggering() => false;
    public bool InDodge() => false;
    public bool CanMove() => true;
    public bool InMinorAction() => false;
    public bool InInterior() => false;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_velocity = vel;
        m_onGround = false;
    }

    /// <summary>A hit sent to this character; every client runs it here.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>
    /// Here this runs at once with sender 0, unlike the game, where Damage sends the hit as a
    /// routed call through the character's ZNetView to its owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        // In this stub any hit taken while blocking is dropped whole, unlike the game, where a
        // block weighs the hit against block power and stamina, and a hit larger than the block
        // can still deal damage.
        if (IsDead() || IsBlocking()) return;
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    /// <summary>Takes the health and shows the number of what it took, at most what was left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        float taken = Mathf.Min(hit.GetTotalDamage(), m_health);
        m_health -= taken;
        if (showDamageText) DamageText.instance.ShowText(mod, transform.position + Vector3.up, taken, this is Player);
    }

    /// <summary>The animation event of the attack clips.</summary>
    internal virtual void OnAttackTrigger() { }
}

public class Humanoid : Character
{
    private const float StaminaRegen = 20f;
    private static readonly int s_blocking = Animator.StringToHash("blocking");
    private static readonly int s_idle = Animator.StringToHash("idle");
    private static readonly int s_blockState = Animator.StringToHash("Shield blocking");

    public Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected float m_timeSinceLastAttack = 999f;
    protected bool m_internalBlockingState;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_unarmedWeapon;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
        if (!InAttack())
        {
            m_timeSinceLastAttack += dt;
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + StaminaRegen * dt);
        }
        // The block pose follows the blocking state on its changes.
        bool blocking = IsBlocking();
        if (blocking != m_internalBlockingState)
        {
            m_internalBlockingState = blocking;
            m_zanim.SetBool(s_blocking, blocking);
        }
    }

    /// <summary>True while the animator plays a state entered by a trigger (an attack).</summary>
    internal bool AnimatorBusy()
    {
        int s = m_animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
        return s != s_idle && s != s_blockState;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsBlocking() => m_blocking && !InAttack();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;
    public VisEquipment GetVisEquipment() => m_visEquipment;
    public bool IsWeaponLoaded() => true;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack && !weapon.HaveSecondaryAttack())) return false;
        var template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || string.IsNullOrEmpty(template.m_attackAnimation) || !HaveStamina(template.m_attackStamina))
            return false;
        var attack = template.Clone();
        attack.Start(this, m_zanim, weapon, m_previousAttack, m_timeSinceLastAttack);
        m_stamina -= attack.m_attackStamina;
        m_currentAttack = attack;
        m_previousAttack = attack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    internal override void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Torch) m_leftItem = item;
        else m_rightItem = item;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        SetupVisEquipment();
    }

    private void SetupVisEquipment()
    {
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab.name);
        m_visEquipment.SetLeftItem(m_leftItem?.m_dropPrefab.name);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // How long a press waits for the running attack to end.
    private const float QueueSeconds = 0.5f;

    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();

    /// <summary>This frame's controls: presses queue an attack, block is held.</summary>
    public void SetControls(bool attack, bool secondaryAttack, bool block)
    {
        if (attack) { m_queuedAttackTimer = QueueSeconds; m_queuedSecondAttackTimer = 0f; }
        if (secondaryAttack) { m_queuedSecondAttackTimer = QueueSeconds; m_queuedAttackTimer = 0f; }
        m_blocking = block;
    }

    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer)
            SetControls(ZInput.GetButtonDown("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("Block"));
        m_queuedAttackTimer -= Time.deltaTime;
        m_queuedSecondAttackTimer -= Time.deltaTime;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool InAttack() => base.InAttack();
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    // The next attack of the same animation continues the chain within this many seconds.
    private const float ChainWindow = 0.3f;
    // An attack whose clip never came on is given up after this long.
    private const float StartTimeout = 0.5f;

    /// <summary>Projectiles fired by every attack so far.</summary>
    public static int s_projectilesFired;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_lastChainDamageMultiplier = 2f;
    public DestructibleType m_resetChainIfHit = DestructibleType.Character;
    public float m_attackStamina = 10f;
    public float m_damageMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_maxYAngle;
    public bool m_cantUseInDungeon;
    public bool m_requiresReload;
    public bool m_consumeItem;
    public int m_currentAttackCainLevel;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_clipSeen;
    private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsDone() => m_done;

    /// <summary>Picks the chain level and sends the animation trigger, with the level for chained attacks.</summary>
    internal void Start(Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon, Attack previous, float timeSinceLastAttack)
    {
        m_character = character;
        m_weapon = weapon;
        m_currentAttackCainLevel = previous != null && previous.m_attackAnimation == m_attackAnimation
            && timeSinceLastAttack < ChainWindow && previous.m_currentAttackCainLevel + 1 < m_attackChainLevels
            ? previous.m_currentAttackCainLevel + 1 : 0;
        zanim.SetTrigger(m_attackChainLevels > 1 ? m_attackAnimation + m_currentAttackCainLevel : m_attackAnimation);
    }

    /// <summary>Done once its clip has played out.</summary>
    internal void Update(float dt)
    {
        m_time += dt;
        if (m_character.AnimatorBusy()) m_clipSeen = true;
        else if (m_clipSeen || m_time > StartTimeout) m_done = true;
    }

    internal void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        // This stub only counts the burst and unequips a consumed weapon, unlike the game, which
        // spawns the projectiles and sends them off.
        s_projectilesFired++;
        // A thrown weapon leaves the hand.
        if (m_consumeItem) m_character.UnequipItem(m_weapon);
    }
}
