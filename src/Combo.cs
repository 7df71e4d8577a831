using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;
using static SpearCombo.Plugin;

namespace SpearCombo;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class EquipPatch
{
    // Prefix: the combo is set up for the item about to be equipped.
    private static void Prefix(ItemDrop.ItemData item)
    {
        Combo.Apply(item != null ? item.m_shared : null);
    }
}

[HarmonyPatch(typeof(VisEquipment), "AttachItem")]
internal static class AttachPatch
{
    // Only when the game put the model on: an explicitly unequipped weapon must not bring its flip back while the model is gone.
    private static void Postfix(int itemHash, GameObject __result)
    {
        // Nothing is flipped when the option is off or no model was attached.
        if (!Flip.Value || __result == null) return;
        ItemDrop.ItemData.SharedData item = Combo.SharedFromHash(itemHash);
        if (Combo.IsComboSpear(item))
            SpearFlip.Flip(__result, item.m_name == "$item_spear_wolffang");
    }
}
