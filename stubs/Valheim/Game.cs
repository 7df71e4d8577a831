// Stand-in for the game's own content (assembly_valheim): the items and recipes of ObjectDB,
// the player's animator controller (a state per attack trigger playing the game's clip, idle,
// and "Shield blocking" held by the blocking bool) and the player rig, spawned as the local
// player or as another player's character seen on this client.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the content the tests play against. CreateObjectDB replaces Localization.instance and
/// ObjectDB.instance, then registers six items, each with a recipe and a translated label.
/// PlayerController builds an AnimatorController once and caches it; its attack states are named
/// after their triggers, and each clip fires OnAttackTrigger at its hit time. SpawnPlayer builds a
/// bone rig, puts that controller on its Animator and marks the network view as owned only when
/// local. It also gives the player an unarmed item that is kept out of ObjectDB. CharacterAnimEvent
/// passes each OnAttackTrigger event up to the rig's Character.
/// </summary>
public static class Game
{
    private static AnimatorController s_playerController;

    private static AnimationClip Clip(string name, float length, float hitAt = -1f) => new AnimationClip
    {
        name = name, length = length,
        events = hitAt < 0f ? new AnimationEvent[0] : new[] { new AnimationEvent { functionName = "OnAttackTrigger", time = hitAt } },
    };

    /// <summary>The player's controller: states named for the triggers, each playing the game's clip.</summary>
    public static AnimatorController PlayerController()
    {
        if (s_playerController != null) return s_playerController;
        var c = new AnimatorController { name = "player" };
        c.states.Add(new AnimatorState { name = "idle", motion = Clip("Idle", 1f), loop = true });
        c.states.Add(new AnimatorState { name = "Shield blocking", motion = Clip("Sword And Shield Idle", 1f), loop = true, whileBool = "blocking" });
        c.parameters.Add(new AnimatorControllerParameter { name = "blocking", type = AnimatorControllerParameterType.Bool });
        void Attack(string trigger, string clip, float length, float hitAt)
        {
            c.states.Add(new AnimatorState { name = trigger, motion = Clip(clip, length, hitAt), trigger = trigger });
            c.parameters.Add(new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger });
        }
        Attack("spear_poke", "spear_poke", 0.9f, 0.4f);
        Attack("spear_throw", "throw_spear", 1.2f, 0.55f);
        for (int i = 0; i < 3; i++)
        {
            Attack("knife_stab" + i, "knife_slash" + i, i < 2 ? 0.5f : 0.8f, i < 2 ? 0.2f : 0.35f);
            Attack("swing_longsword" + i, "swing_longsword" + i, 0.8f, 0.35f);
        }
        Attack("sword_secondary", "Sword-Attack-R4", 1.2f, 0.5f);
        Attack("mace_secondary", "MaceAltAttack", 1.3f, 0.6f);
        Attack("swing_torch", "swing_torch", 0.8f, 0.35f);
        Attack("punch0", "Punch0", 0.5f, 0.2f);
        Attack("punch1", "Punch1", 0.5f, 0.2f);
        Attack("kick", "Kick", 0.9f, 0.4f);
        return s_playerController = c;
    }

    private static Attack NewAttack(string animation, int levels = 1, float stamina = 10f,
        Attack.AttackType type = Attack.AttackType.Horizontal)
        => new Attack { m_attackAnimation = animation, m_attackChainLevels = levels, m_attackStamina = stamina, m_attackType = type };

    private static ItemDrop.ItemData Item(ObjectDB db, string prefab, string token, string label, ItemDrop.ItemData.ItemType type,
        Skills.SkillType skill, Attack attack, Attack secondary)
    {
        var go = new GameObject(prefab);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        var s = drop.m_itemData.m_shared;
        s.m_name = token;
        s.m_itemType = type;
        s.m_skillType = skill;
        s.m_attack = attack;
        s.m_secondaryAttack = secondary;
        if (db == null) return drop.m_itemData;
        db.m_items.Add(go);
        db.m_recipes.Add(new Recipe { name = "Recipe_" + prefab, m_item = drop });
        Localization.instance.m_translations[token] = label;
        return drop.m_itemData;
    }

    /// <summary>ObjectDB with a spear, a knife with a 3-level attack, a sword, a mace, a shield and a torch.</summary>
    public static ObjectDB CreateObjectDB()
    {
        Localization.instance = new Localization();
        var db = ObjectDB.instance = new ObjectDB();
        var W = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        Item(db, "SpearFlint", "$item_spear_flint", "Flint spear", W, Skills.SkillType.Spears, NewAttack("spear_poke"),
            new Attack { m_attackAnimation = "spear_throw", m_attackStamina = 8f, m_attackType = Attack.AttackType.Projectile, m_consumeItem = true });
        Item(db, "KnifeFlint", "$item_knife_flint", "Flint knife", W, Skills.SkillType.Knives, NewAttack("knife_stab", 3, 6f), null);
        Item(db, "SwordIron", "$item_sword_iron", "Iron sword", W, Skills.SkillType.Swords, NewAttack("swing_longsword", 3),
            NewAttack("sword_secondary", 1, 20f));
        Item(db, "MaceBronze", "$item_mace_bronze", "Bronze mace", W, Skills.SkillType.Clubs, NewAttack("swing_longsword", 3),
            NewAttack("mace_secondary", 1, 20f));
        Item(db, "ShieldWood", "$item_shield_wood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, null, null);
        Item(db, "Torch", "$item_torch", "Torch", ItemDrop.ItemData.ItemType.Torch, Skills.SkillType.Clubs, NewAttack("swing_torch"), null);
        return db;
    }

    private static Transform Bone(Transform parent, string name, float x, float y, float z)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(x, y, z);
        return t;
    }

    /// <summary>A player at the position: the rig with its Animator, the network view (owned only by the local player) and the equipment joints.</summary>
    public static Player SpawnPlayer(string name, Vector3 position, bool local)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var visual = Bone(go.transform, "Visual", 0f, 0f, 0f);
        var spine2 = Bone(Bone(Bone(Bone(visual, "Armature", 0f, 0f, 0f), "Hips", 0f, 1f, 0f), "Spine", 0f, 0.1f, 0f), "Spine1", 0f, 0.15f, 0f);
        spine2 = Bone(spine2, "Spine2", 0f, 0.15f, 0f);
        var hand = Bone(Bone(Bone(Bone(spine2, "RightShoulder", 0.1f, 0.15f, 0f), "RightArm", 0.1f, 0f, 0f), "RightForeArm", 0f, -0.28f, 0f), "RightHand", 0f, -0.26f, 0.05f);
        var rightAttach = Bone(hand, "RightHand_Attach", -0.02f, -0.08f, 0f);
        Bone(hand, "RightHandIndex1", 0f, -0.09f, 0.03f);
        Bone(Bone(Bone(hand, "RightHandMiddle1", 0f, -0.095f, 0.01f), "RightHandMiddle2", -0.01f, -0.04f, 0f), "RightHandMiddle3", -0.015f, -0.025f, 0f);
        Bone(hand, "RightHandRing1", 0f, -0.09f, -0.01f);
        Bone(hand, "RightHandPinky1", 0f, -0.08f, -0.03f);
        var leftHand = Bone(Bone(Bone(Bone(spine2, "LeftShoulder", -0.1f, 0.15f, 0f), "LeftArm", -0.1f, 0f, 0f), "LeftForeArm", 0f, -0.28f, 0f), "LeftHand", 0f, -0.26f, 0.05f);
        var leftAttach = Bone(leftHand, "LeftHand_Attach", 0.02f, -0.08f, 0f);

        var animator = visual.gameObject.AddComponent<Animator>();
        animator.avatar = new Avatar(new Dictionary<HumanBodyBones, string>
        {
            { HumanBodyBones.Hips, "Hips" }, { HumanBodyBones.Spine, "Spine" }, { HumanBodyBones.Chest, "Spine1" },
            { HumanBodyBones.UpperChest, "Spine2" }, { HumanBodyBones.RightHand, "RightHand" },
            { HumanBodyBones.RightIndexProximal, "RightHandIndex1" }, { HumanBodyBones.RightMiddleProximal, "RightHandMiddle1" },
            { HumanBodyBones.RightMiddleDistal, "RightHandMiddle3" }, { HumanBodyBones.RightLittleProximal, "RightHandPinky1" },
        });
        animator.runtimeAnimatorController = PlayerController();

        var nview = go.AddComponent<ZNetView>();
        nview.m_zdo = new ZDO();
        nview.m_owner = local;
        go.AddComponent<ZSyncAnimation>();
        var vis = go.AddComponent<VisEquipment>();
        vis.m_rightHand = rightAttach;
        vis.m_leftHand = leftAttach;
        var player = go.AddComponent<Player>();
        player.m_unarmedWeapon = Item(null, "PlayerUnarmed", "$item_unarmed", "Unarmed", ItemDrop.ItemData.ItemType.Hands,
            Skills.SkillType.Unarmed, NewAttack("punch", 2, 5f), NewAttack("kick", 1, 10f));
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        if (local) Player.m_localPlayer = player;
        return player;
    }
}

/// <summary>Receives the clips' animation events on the rig and hands them to the character.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private void OnAttackTrigger() => GetComponentInParent<Character>()?.OnAttackTrigger();
}
