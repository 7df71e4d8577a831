// Stand-in for the game's items, damage and data (assembly_valheim): ItemDrop and its item
// data, Skills, ObjectDB with recipes, Localization, VisEquipment attaching item models to the
// hands, HitData and the floating DamageText.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the item, damage and text types the plugin reads. Items carry shared data with a primary
/// and a secondary attack, and ObjectDB finds prefabs by name or by stable hash. Localization
/// returns the text unchanged when the token is unknown. VisEquipment rebuilds a hand's model only
/// when that hand's item hash changes. DamageText only records each number it is asked to show, in
/// m_shown, which is never cleared.
/// </summary>
public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Unarmed }
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Bow, Shield, Hands, Torch, TwoHandedWeapon, TwoHandedWeaponLeft, Tool }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public bool HaveSecondaryAttack()
            => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack;
            public Attack m_secondaryAttack;
        }
    }
}

public class Recipe : Object
{
    public ItemDrop m_item;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class Localization
{
    public static Localization instance;
    internal readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string Localize(string text) => m_translations.TryGetValue(text, out var t) ? t : text;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;

    public void SetRightItem(string name) => Swap(name, ref m_currentRightItemHash, ref m_rightItemInstance, m_rightHand);
    public void SetLeftItem(string name) => Swap(name, ref m_currentLeftItemHash, ref m_leftItemInstance, m_leftHand);

    private void Swap(string name, ref int current, ref GameObject instance, Transform joint)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (hash == current) return;
        if (instance != null) Destroy(instance);
        current = hash;
        instance = hash != 0 ? AttachItem(hash, 0, joint) : null;
    }

    /// <summary>Puts the item's model on the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool isRagdoll = false)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null) return null;
        var model = new GameObject(prefab.name);
        model.transform.SetParent(joint, false);
        return model;
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce;
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce;
    }

    public DamageTypes m_damage;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class DamageText
{
    public static readonly DamageText instance = new DamageText();
    /// <summary>Every number shown so far.</summary>
    public readonly List<float> m_shown = new List<float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false) => m_shown.Add(dmg);
}
