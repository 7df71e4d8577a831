/*
 * Integration tests that drive the plugin through the simulated world. World's helpers reset the
 * scene, equip items, press or hold inputs, step EngineLoop in fixed Steps, and read each player's
 * animator state and playing clip. Start.Run runs the program on a command script and returns its
 * output, after an optional prepare callback has changed files in its folder; it covers setups
 * that the shared world cannot, such as a disabled config or a missing bundle. Static state such
 * as Attack.s_projectilesFired, DamageText.instance and the log carries over between tests, so
 * counts are read before an action and compared as deltas.
 */
using System.IO;
using System.Linq;
using BepInEx;
using SpearCombo;
using UnityEngine;
using Xunit;
using static ComboSpear.Tests.World;

namespace ComboSpear.Tests;

/// <summary>Jobs 1 and 2: the plugin loads through the BepInEx stand-in and rewrites the spear on equip.</summary>
public class LoadAndEquipTests
{
    [Fact]
    public void LoadLogsItsLinesWarnsOfProperSpearsAndWritesTheConfig()
    {
        // Reading World.Log serves only to make sure the shared world is set up. By then the
        // plugin has loaded and written its log and config, which the following lines read from
        // disk.
        _ = World.Log;
        string log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        // These are the default multipliers. The 0.5 for the jump-back throw is the multiplier
        // asserted in SecondaryAfterTheThirdHitLandsJumpsBackAndThrowsOneSpear.
        Assert.Contains("Damage: normal hits x1, block hits x1, jump-back throw x0.5.", log);
        Assert.Contains("True damage numbers: on", log);
        Assert.Contains("Proper Spears is installed too", log);
        Assert.Contains("Combo Spear 1.1.0 loaded.", log);
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "ixtavio.combospear.cfg"));
        Assert.Contains("[General]", cfg);
        Assert.Contains("Enabled = true", cfg);
    }

    [Fact]
    public void TurnedOffInItsConfigNothingIsPatched()
    {
        // The config is written before the program starts, so the plugin reads Enabled = false on
        // load. The attack then plays the game's own spear_poke clip, shown in the output as
        // clip=name@time.
        string output = Start.Run("equip spear\nattack\n", prepare: dir =>
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx/config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx/config/ixtavio.combospear.cfg"), "[General]\nEnabled = false\n");
        });
        Assert.Contains("is turned off in its config", output);
        Assert.DoesNotContain("loaded.", output);
        Assert.Contains("clip=spear_poke@", output);
    }

    [Fact]
    public void EquipRewritesTheSpearOnceAndFlipsItsModelButLeavesTheKnife()
    {
        Fresh();
        Local.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        // Equipping twice checks that the rewrite is applied once. The single log line asserted
        // below proves that no second pass ran.
        Equip(Local, "SpearFlint");
        Equip(Local, "SpearFlint");
        var a = ObjectDB.instance.GetItemPrefab("SpearFlint").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        // The rewritten attack is the tuple of animation spearcombo, 3 chain levels, range 3.2,
        // height 1 and angle 30.
        Assert.Equal(("spearcombo", 3, 3.2f, 1f, 30f), (a.m_attackAnimation, a.m_attackChainLevels, a.m_attackRange, a.m_attackHeight, a.m_attackAngle));
        string log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        Assert.Single(log.Split('\n'), l => l.Contains("Combo applied to $item_spear_flint"));
        Assert.True(Spear(Local).GetComponent<FlipMark>().Flipped);
        Assert.True(Quaternion.Angle(Quaternion.Euler(180f, 25f, 0f), Spear(Local).transform.localRotation) < 0.1f);
        // Facing sideways, the flipped spear is pulled back along its own line through the hand.
        var spear = Spear(Local).transform;
        Vector3 gap = spear.parent.position - spear.position;
        // Subtracting the gap's component along spear.forward leaves its perpendicular part. A
        // value under 0.03 means the hand joint lies on the spear's own line.
        Assert.True((gap - spear.forward * Vector3.Dot(gap, spear.forward)).magnitude < 0.03f);

        // The knife's attack keeps knife_stab, and the right-hand model that replaces the spear
        // carries no FlipMark.
        Equip(Local, "KnifeFlint");
        Assert.Equal("knife_stab", ObjectDB.instance.GetItemPrefab("KnifeFlint").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation);
        Assert.Null(Spear(Local).GetComponent<FlipMark>());
    }
}

/// <summary>Jobs 3, 4 and 5: the combo on the plugin's own clips and the plain throw.</summary>
public class ComboTests
{
    /// <summary>
    /// Builds the expected text in the same layout as Now() below. For example, Hit("knife_stab0",
    /// "SpearL1", 0, 1.2f) gives "knife_stab0:SpearL1 L0 x1 h1.2".
    /// </summary>
    private static string Hit(string state, string clip, int level, float height) => $"{state}:{clip} L{level} x1 h{height}";

    [Fact]
    public void ThreeChainedPressesPlayTheThreeHitsWithTheirHeights()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        Run(0.5f);
        // Snapshots the state, the clip and, while an attack runs, its chain level, multiplier and
        // height. The field name m_currentAttackCainLevel is used as it stands.
        string Now() { var a = Local.m_currentAttack; return $"{State(Local)}:{Clip(Local)}" + (a != null ? $" L{a.m_currentAttackCainLevel} x{a.m_damageMultiplier} h{a.m_attackHeight}" : ""); }
        var seen = new System.Collections.Generic.List<string>();
        // The first two presses wait only 0.2 s, so each one chains into the next hit before the
        // current one ends. The last press waits 1.5 s so the third hit can finish.
        for (int press = 0; press < 3; press++)
        {
            ZInput.Press("Attack");
            for (float t = 0f; t < (press < 2 ? 0.2f : 1.5f); t += Step) { UnityEngine.EngineLoop.Step(Step); if (!seen.Contains(Now())) seen.Add(Now()); }
        }
        // Only snapshots with an attack are kept, and idle is dropped. With the shield equipped,
        // the three hits play SpearL1 to SpearL3 at heights 1.2, 1 and 0.8 on the knife's trigger
        // states.
        var hits = seen.Where(s => s.Contains(" L")).Distinct().Where(s => !s.StartsWith("idle")).ToList();
        Assert.Equal(new[] { Hit("knife_stab0", "SpearL1", 0, 1.2f), Hit("knife_stab1", "SpearL2", 1, 1f), Hit("knife_stab2", "SpearL3", 2, 0.8f) }, hits);
    }

    [Fact]
    public void ADuplicateTriggerIsSwallowedAndTheHitKeepsPlaying()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Run(0.5f);
        Press("Attack");
        Run(0.1f);
        float before = AnimatorOf(Local).GetCurrentAnimatorStateInfo(0).normalizedTime;
        // Sends the same combo trigger again while SpearL1_Free is still playing. The clip must
        // stay the same and its normalizedTime must keep growing, so the state was not restarted.
        Local.GetComponent<ZSyncAnimation>().SetTrigger("spearcombo0");
        EngineLoop.Step(Step);
        Assert.Equal("SpearL1_Free", Clip(Local));
        Assert.True(AnimatorOf(Local).GetCurrentAnimatorStateInfo(0).normalizedTime > before);
        Assert.Contains(World.Log, l => l.StartsWith("Duplicate combo trigger 'spearcombo0' swallowed"));
    }

    [Fact]
    public void TheClipSetFollowsHandAndBlockAndIsPutBackAfterAnotherModClearsIt()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Run(0.5f);
        // After equip the runtime controller is an AnimatorOverrideController; the cast throws if
        // it is not.
        var set = (AnimatorOverrideController)AnimatorOf(Local).runtimeAnimatorController;
        // The same game slot, knife_slash0, holds SpearL1_Free with a free hand, SpearL1 with a
        // shield and SpearBL1 while blocking. The game's throw_spear slot holds SpearThrowPlain.
        Assert.Equal("SpearL1_Free", set["knife_slash0"].name);
        Equip(Local, "ShieldWood");
        Run(0.5f);
        Assert.Equal("SpearL1", set["knife_slash0"].name);
        Assert.Equal("SpearThrowPlain", set["throw_spear"].name);
        ZInput.Hold("Block", true);
        Run(0.5f);
        Assert.Equal("SpearBL1", set["knife_slash0"].name);
        ZInput.Hold("Block", false);
        Run(0.5f);
        // Clearing a slot stands for another mod doing so. Within 0.5 s the plugin puts the clip
        // back and logs it.
        set["knife_slash0"] = null;
        Run(0.5f);
        Assert.Equal("SpearL1", set["knife_slash0"].name);
        Assert.Contains(World.Log, l => l.StartsWith("Another mod cleared clips of the spear's set"));
    }

    [Fact]
    public void LoadsTheBundleNextToTheDllAndRefusesAClipWithoutItsHitEvent()
    {
        Assert.Contains(File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")), l => l.Contains("Loaded bundle") && l.EndsWith("spearcombo.bundle"));
        string output = Start.Run("equip spear\nattack\n", prepare: dir =>
        {
            string bundle = Path.Combine(dir, "app/spearcombo.bundle");
            // The bundle is text with one entry per clip of the form "name length event@time".
            // Removing the hit event from SpearL1_Free, whose 0.35 s length and 0.20 hit match
            // VideoHit's level 0, makes the plugin refuse that clip, and the game's knife_slash0
            // plays instead.
            File.WriteAllText(bundle, File.ReadAllText(bundle).Replace("SpearL1_Free 0.35 OnAttackTrigger@0.20", "SpearL1_Free 0.35"));
        });
        Assert.Contains("Custom clip 'SpearL1_Free' has no OnAttackTrigger event - it would never hit. Ignoring it.", output);
        Assert.Contains("clip=knife_slash0@", output);
    }

    [Fact]
    public void WithoutTheBundleItWarnsAndTheGamesClipsPlay()
    {
        // With no bundle, the plugin only warns, and the unreplaced game clip plays.
        string output = Start.Run("equip spear\nattack\n", prepare: dir => File.Delete(Path.Combine(dir, "app/spearcombo.bundle")));
        Assert.Contains("Bundle not found: ", output);
        Assert.Contains("clip=knife_slash0@", output);
    }

    [Fact]
    public void APlainThrowPlaysItsClipAtTheLeadThrowAndAfterSpeedsAndReleasesOnce()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        Run(0.5f);
        int fired = Attack.s_projectilesFired;
        Press("SecondaryAttack");
        var speeds = new System.Collections.Generic.List<float>();
        for (float t = 0f; t < 3f; t += Step)
        {
            EngineLoop.Step(Step);
            float speed = AnimatorOf(Local).speed;
            // Only changes of speed away from 1 are recorded, so each phase of the plain throw
            // appears once. It runs at 3, then 2.1, then 1.6, and releases exactly one projectile.
            if (Clip(Local) == "SpearThrowPlain" && State(Local) == "spear_throw" && speed != 1f && (speeds.Count == 0 || speeds[^1] != speed)) speeds.Add(speed);
        }
        Assert.Equal(new[] { 3f, 2.1f, 1.6f }, speeds);
        Assert.Equal(fired + 1, Attack.s_projectilesFired);
    }
}

/// <summary>Jobs 6, 7 and 8: the jump-back throw, the kick block after a throw and the specials.</summary>
public class ThrowAndSpecialTests
{
    /// <summary>
    /// Brings the shielded local player to just after the third hit lands: three presses 0.2 s
    /// apart, a wait for SpearL3, then HitTime(2) plus 0.05 s.
    /// </summary>
    private static void ThirdHitLanded()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        Run(0.5f);
        Press("Attack"); Run(0.2f); Press("Attack"); Run(0.2f); Press("Attack");
        Until(() => Clip(Local) == "SpearL3");
        Run(VideoHit.HitTime(2) + 0.05f);
    }

    [Fact]
    public void SecondaryAfterTheThirdHitLandsJumpsBackAndThrowsOneSpear()
    {
        ThirdHitLanded();
        int fired = Attack.s_projectilesFired;
        Press("SecondaryAttack");
        // The secondary plays SpearS3 on the spear_throw state with the 0.5 multiplier. Within a
        // second the player moves up at 4.43 and at -3.32 along z, and exactly one spear leaves.
        Assert.Equal(("spear_throw", "SpearS3"), (State(Local), Clip(Local)));
        Assert.Equal(0.5f, Local.m_currentAttack.m_damageMultiplier);
        Until(() => Local.GetVelocity().y > 0f, 1f);
        Assert.Equal(4.43f, Local.GetVelocity().y, 2);
        Assert.Equal(-3.32f, Local.GetVelocity().z, 2);
        Run(2f);
        Assert.Equal(fired + 1, Attack.s_projectilesFired);
        Assert.Contains(World.Log, l => l.Contains("(no duplicate)"));
    }

    [Fact]
    public void WhenTheThrowsOwnReleaseNeverComesTheFallbackFiresOnce()
    {
        ThirdHitLanded();
        int fired = Attack.s_projectilesFired;
        Press("SecondaryAttack");
        Run(0.1f);
        // Forcing idle 0.1 s in skips the throw's release, so only the fallback can fire. It must
        // still release exactly one projectile.
        AnimatorOf(Local).Play(Animator.StringToHash("idle"));
        Run(2f);
        Assert.Equal(fired + 1, Attack.s_projectilesFired);
        Assert.Contains(World.Log, l => l.StartsWith("Jump-back throw: its trigger never arrived - fallback release"));
    }

    [Fact]
    public void BeforeTheThirdHitLandsTheThrowCannotCutIn()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Run(0.5f);
        Press("Attack"); Run(0.2f); Press("Attack"); Run(0.2f); Press("Attack");
        Until(() => Clip(Local) == "SpearL3_Free");
        // Without a shield the third clip is SpearL3_Free. Before its hit lands, the secondary is
        // refused and the state stays knife_stab2.
        Assert.False(Local.StartAttack(null, true));
        Assert.Equal("knife_stab2", State(Local));
    }

    [Fact]
    public void AfterAThrowTheKickIsRefusedUntilThreeSecondsAfterTheSpearLeft()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Run(0.5f);
        int fired = Attack.s_projectilesFired;
        Press("SecondaryAttack");
        Until(() => Attack.s_projectilesFired == fired + 1);
        // Once thrown, the spear leaves the hand. The kick, which is the unarmed item's secondary,
        // is refused at 2.5 s and allowed at 3.1 s, which brackets the three-second wait.
        Assert.Null(Spear(Local));
        Run(2.5f);
        Assert.False(Local.StartAttack(null, true));
        Run(0.6f);
        Assert.True(Local.StartAttack(null, true));
        Run(Step);
        Assert.Equal("kick", State(Local));
    }

    [Fact]
    public void SecondaryInTheFirstHitsWindowPlaysSpecialOneThenRefusesForItsLength()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        Run(0.5f);
        Press("Attack");
        Run(VideoHit.HitTime(0) + 0.05f);
        Press("SecondaryAttack");
        // The first special borrows the game's sword_secondary state. Its attack costs 15 stamina
        // at a 1.5 multiplier; after it ends, a secondary is refused for a while and then gives
        // the spear's own throw.
        Assert.Equal(("sword_secondary", "SpearS1"), (State(Local), Clip(Local)));
        var a = Local.m_currentAttack;
        Assert.Equal(("spearspecial1", 1.5f, 15f), (a.m_attackAnimation, a.m_damageMultiplier, a.m_attackStamina));
        Until(() => !Local.InAttack());
        Assert.False(Local.StartAttack(null, true));
        Run(0.3f);
        Assert.True(Local.StartAttack(null, true));
        Assert.Equal("spear_throw", Local.m_currentAttack.m_attackAnimation);
    }

    [Fact]
    public void SecondaryInTheSecondHitsWindowPlaysSpecialTwoOnTheMaceHost()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        Run(0.5f);
        Press("Attack"); Run(0.2f); Press("Attack");
        Until(() => Clip(Local) == "SpearL2");
        Run(VideoHit.HitTime(1) + 0.05f);
        Press("SecondaryAttack");
        // The second special borrows the game's mace_secondary state, the other host state in the
        // player's controller.
        Assert.Equal(("mace_secondary", "SpearS2"), (State(Local), Clip(Local)));
    }

    /// <summary>
    /// The rows cover a press at 0.45 s, which is past the first hit's window, and a press at 0.25
    /// s inside it with 12 stamina, which is short of the special's 15. Both fall back to the plain
    /// throw.
    /// </summary>
    [Theory]
    [InlineData(0.45f, 100f)]                 // after the hit: outside the window
    [InlineData(0.25f, 12f)]                  // in the window, short of the special's stamina
    public void OutsideTheWindowOrWithoutStaminaTheSpearsOwnThrowRuns(float pressAt, float stamina)
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        Run(0.5f);
        Press("Attack");
        Run(pressAt);
        Local.m_stamina = stamina;
        Press("SecondaryAttack");
        var seen = Watch(Local, 1f);
        Assert.True(seen.Contains("spear_throw:SpearThrowPlain"), string.Join(" ", seen));
        Assert.DoesNotContain(seen, s => s.StartsWith("sword_secondary"));
    }
}

/// <summary>Jobs 9 and 10: the defence combo and the damage numbers.</summary>
public class DefenceTests
{
    [Fact]
    public void HoldingBlockTheHitsAreDefenceHitsThatBlockAndReturnToTheBlockPose()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        ZInput.Hold("Block", true);
        Run(0.5f);
        Assert.Equal("Shield blocking", State(Local));
        // With block held, the defence hits play SpearBL1 to SpearBL3 at 0.5, 0.7 and 1 times
        // damage. The blocking bool is off during each hit, yet 30 slash damage leaves health
        // unchanged, so the hit itself blocks.
        float[] damage = { 0.5f, 0.7f, 1f };
        for (int level = 0; level < 3; level++)
        {
            Press("Attack");
            string clip = "SpearBL" + (level + 1);
            Until(() => Clip(Local) == clip);
            Assert.Equal(damage[level], Local.m_currentAttack.m_damageMultiplier);
            Assert.False(AnimatorOf(Local).GetBool("blocking"));
            float hp = Local.m_health;
            Local.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 30f } });
            Assert.Equal(hp, Local.m_health);
        }
        // After the third hit, the player returns to the shield pose within 2 s.
        Until(() => State(Local) == "Shield blocking", 2f);
    }

    [Fact]
    public void APressDuringADefenceHitIsKeptAndAPressAfterGuardResetStartsFresh()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        ZInput.Hold("Block", true);
        Run(0.5f);
        Press("Attack");
        Run(0.1f);
        Press("Attack");
        Until(() => Clip(Local) == "SpearBL2");
        // The second press, 0.1 s into the first defence hit, is refused while that hit plays but
        // kept, so SpearBL2 still follows.
        Assert.Contains(World.Log, l => l.Contains("REFUSE (hit still playing)"));
        Until(() => !Local.InAttack());
        Run(0.6f);
        Press("Attack");
        // Pressing 0.6 s after a hit ends continues the chain at level 2. Waiting GuardReset plus
        // 0.2 s instead starts again at level 0.
        Assert.Equal(2, Local.m_currentAttack.m_currentAttackCainLevel);
        Until(() => !Local.InAttack());
        Run(Plugin.GuardReset.Value + 0.2f);
        Press("Attack");
        Assert.Equal(0, Local.m_currentAttack.m_currentAttackCainLevel);
    }

    [Fact]
    public void WithoutAShieldBlockReadsOffForAMomentAfterADefenceHit()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        ZInput.Hold("Block", true);
        Run(0.5f);
        Press("Attack");
        Until(() => !Local.InAttack());
        // Without a shield, block reads off right after a defence hit and on again 0.5 s later.
        Assert.False(Local.IsBlocking());
        Run(0.5f);
        Assert.True(Local.IsBlocking());
    }

    [Fact]
    public void TheNumberShownIsTheHitsTotalDamage()
    {
        Fresh();
        Local.m_health = 20f;
        // The 30 total damage exceeds the 20 health. Health stops at 0, and the shown number is
        // the 30 of the hit rather than the 20 lost. The last entry is read because m_shown keeps
        // every earlier test's numbers.
        Local.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 25f, m_pierce = 5f } });
        Assert.Equal(0f, Local.m_health);
        Assert.Equal(30f, DamageText.instance.m_shown[^1]);
    }
}

/// <summary>Jobs 11, 12, 13: the aim bend, the spear's pose and another player's triggers.</summary>
public class PoseAndPeerTests
{
    /// <summary>
    /// Returns the named bone's local rotation in degrees from identity, searched among all
    /// children of the animator's object. First throws if no bone has that name.
    /// </summary>
    private static float Bend(string bone)
        => Quaternion.Angle(Quaternion.identity, AnimatorOf(Local).transform.GetComponentsInChildren<Transform>().First(t => t.name == bone).localRotation);

    [Fact]
    public void LookingUpDuringAHitBendsTheSpineByItsSharesAndSyncsThePitch()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        // A look 30 degrees up asks for a 30-degree pitch, which is limited to MaxBendUp. The
        // three spine bends must add up to between 15 and that limit.
        Local.SetLookDir(Quaternion.Euler(-30f, 0f, 0f) * Vector3.forward);
        Press("Attack");
        Run(0.3f);
        float total = Bend("Spine") + Bend("Spine1") + Bend("Spine2");
        Assert.InRange(total, 15f, AimMath.MaxBendUp + 0.01f);
        // Spine1 bends 1.4 times as much as Spine, the ratio of its 0.35 share to Spine's 0.25.
        Assert.Equal(0.35f / 0.25f, Bend("Spine1") / Bend("Spine"), 2);
        Assert.True(AnimatorOf(Local).GetBoneTransform(HumanBodyBones.UpperChest).forward.y > 0f);
        // The synced ZDO value spear_aim carries the limited pitch. After 1.5 s the bend on Spine2
        // has faded below half a degree.
        Assert.Equal(AimMath.MaxBendUp, Local.GetComponent<ZNetView>().GetZDO().GetFloat("spear_aim".GetStableHashCode()), 0);
        Run(1.5f);
        Assert.True(Bend("Spine2") < 0.5f);
    }

    [Fact]
    public void TheSpearIsGrippedInThePalmDuringAHitAndTossedHighDuringAThrow()
    {
        Fresh();
        Equip(Local, "SpearFlint");
        Equip(Local, "ShieldWood");
        Run(0.5f);
        var spear = Spear(Local).transform;
        var mark = spear.GetComponent<FlipMark>();
        Press("Attack");
        Until(() => mark.GripW == 1f);
        var a = AnimatorOf(Local);
        Vector3 wrist = a.GetBoneTransform(HumanBodyBones.RightHand).position, middle = a.GetBoneTransform(HumanBodyBones.RightMiddleProximal).position;
        Vector3 normal = Vector3.Cross(a.GetBoneTransform(HumanBodyBones.RightIndexProximal).position - a.GetBoneTransform(HumanBodyBones.RightLittleProximal).position, middle - wrist).normalized;
        // The cross product's sign depends on the bones' layout, so it is flipped until the normal
        // points toward the middle finger's tip bone.
        if (Vector3.Dot(normal, a.GetBoneTransform(HumanBodyBones.RightMiddleDistal).position - middle) < 0f) normal = -normal;
        // The grip point lies 60% of the way from the wrist to the middle knuckle, pushed 0.023
        // along the palm normal. At full grip weight the spear's line must pass through it within
        // 1e-4.
        Vector3 d = Vector3.Lerp(wrist, middle, 0.6f) + normal * 0.023f - spear.position;
        Assert.True((d - spear.forward * Vector3.Dot(d, spear.forward)).magnitude < 1e-4f);

        Until(() => !Local.InAttack());
        Run(0.5f);
        Press("SecondaryAttack");
        float top = 0f;
        // Tracks the spear's highest point only while the toss flag is set. It must rise more than
        // 0.8 above the hand.
        for (float t = 0f; t < 1.2f; t += Step) { EngineLoop.Step(Step); if (mark.RegripToss) top = Mathf.Max(top, spear.position.y); }
        Assert.True(top > a.GetBoneTransform(HumanBodyBones.RightHand).position.y + 0.8f);
    }

    [Fact]
    public void APeersComboTriggersAreMappedAndPlayItsHits()
    {
        Fresh();
        Equip(Peer, "SpearFlint");
        Run(0.2f);
        var seen = new System.Collections.Generic.List<string>();
        // SetControls(true, false, false) presses attack for the peer. Without a shield the peer
        // plays the _Free clips, reached through its mapped knife_stab triggers.
        for (int press = 0; press < 3; press++) { Peer.SetControls(true, false, false); seen.AddRange(Watch(Peer, press < 2 ? 0.2f : 1.5f)); }
        Assert.Equal(new[] { "knife_stab0:SpearL1_Free", "knife_stab1:SpearL2_Free", "knife_stab2:SpearL3_Free" }, seen.Where(s => s.Contains("Spear")).Distinct());
        Assert.Contains(World.Log, l => l.StartsWith("[MP] Peer trigger spearcombo0 -> knife_stab0"));
        Assert.Contains(World.Log, l => l.StartsWith("[MP] Peer plays SpearL1_Free"));
        Equip(Local, "SpearFlint");
        Press("Attack");
        // The local player's own press leaves its Pending list empty; only the peer's triggers are
        // tracked.
        Assert.Empty(Local.GetComponent<ComboState>().Pending);
    }

    [Fact]
    public void APeerTriggerThatNeverPlaysIsResetOnceStale()
    {
        Fresh();
        Equip(Peer, "SpearFlint");
        Run(0.2f);
        var anim = AnimatorOf(Peer);
        // With its animator disabled, the peer's trigger bool is never consumed. It stays set
        // after a step and is cleared as stale within 0.7 s, since no clip of the peer's own is
        // showing.
        anim.enabled = false;
        Peer.SetControls(true, false, false);
        EngineLoop.Step(Step);
        Assert.True(anim.GetBool("knife_stab0"));
        Run(0.7f);
        Assert.False(anim.GetBool("knife_stab0"));
        Assert.Contains(World.Log, l => l.StartsWith("[MP] stale trigger 'knife_stab0' cleared on Peer"));
    }

    [Fact]
    public void AFreshCombosClipDropsTheEarlierCombosPendingTrigger()
    {
        Fresh();
        Equip(Peer, "SpearFlint");
        Run(0.2f);
        Peer.SetControls(true, false, false); Run(0.2f); Peer.SetControls(true, false, false); Run(0.2f); Peer.SetControls(true, false, false);
        Until(() => Clip(Peer) == "SpearL3_Free");
        var anim = AnimatorOf(Peer);
        var zanim = Peer.GetComponent<ZSyncAnimation>();
        anim.enabled = false;
        // Sends a trigger from the earlier combo, then starts a fresh one, while the animator
        // cannot consume either. Once SpearL1_Free shows, the leftover knife_stab1 is cleared as
        // an orphan.
        zanim.SetTrigger("spearcombo1");
        EngineLoop.Step(Step);
        zanim.SetTrigger("spearcombo0");
        EngineLoop.Step(Step);
        Assert.True(anim.GetBool("knife_stab1"));
        anim.enabled = true;
        Until(() => Clip(Peer) == "SpearL1_Free");
        Run(0.1f);
        Assert.False(anim.GetBool("knife_stab1"));
        Assert.Contains(World.Log, l => l.StartsWith("[MP] orphan trigger 'knife_stab1' from an earlier combo cleared on Peer"));
    }
}

/// <summary>Jobs 14 and 15: the Wires Combat Flow immunity and the animation dump.</summary>
public class WiresAndDumpTests
{
    [Fact]
    public void WiresCancelIsSkippedDuringADefenceHitOnly()
    {
        // The --wires run detects the mod. Its cancel does not cut the defence hit made with block
        // on, but does cut the normal hit after block is off. A run without the flag reports no
        // detection.
        string with = Start.Run("equip spear\nequip shield\nblock on\nwait 0.2\nattack\nwait 0.1\ncancel\nblock off\nwait 1.5\nattack\nwait 0.1\ncancel\n", "--wires");
        Assert.Contains("Wires Combat Flow detected", with);
        Assert.Equal(new[] { "cancel: not cut", "cancel: cut" }, with.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("cancel:")));
        Assert.Contains("Wires Combat Flow not detected", Start.Run("wait 0.1\n"));
    }

    [Fact]
    public void TheDumpIsOffButWritesTheAttacksAndThePlayersClipsWhenCalled()
    {
        Fresh();
        Assert.False(Plugin.Dump.Value);
        // The dump is off in config but writes its file when called directly. Attacks are listed
        // with the item's translated label and their role; the knife's third stab is hit 3/3 of
        // its 3 chain levels.
        AnimationDump.Write(Local);
        var lines = File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "SpearCombo-animations.txt")).ToList();
        int attacks = lines.IndexOf("== Attacks of player weapons (craftable) ==");
        Assert.StartsWith("knife-lunge", lines[attacks + 1]);
        Assert.Contains("knife_stab2   (Flint knife, primary hit 3/3)", lines);
        Assert.Contains("spear_poke   (Flint spear, primary)", lines);
        Assert.Contains("spear_throw   (Flint spear, secondary)", lines);
        // In the clip section, knife_slash0 shows the 0.5 s length that PlayerController gives it.
        Assert.Contains("knife_slash0  (0.50s)", lines.Skip(lines.FindIndex(l => l.StartsWith("== Animation clips"))));
    }
}
