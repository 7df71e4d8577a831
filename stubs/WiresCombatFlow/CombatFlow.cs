// Stand-in for the other mod that WiresShim looks for (assembly WiresCombatFlow): its one job
// here, cutting a player's attack recovery short by ending the attack's clip.
using UnityEngine;

namespace WiresCombatFlow
{
    public static class CombatFlow
    {
        private static readonly int Idle = Animator.StringToHash("idle");

        /// <summary>Ends the running attack's clip; cancel names what asked for it (dodge, block, attack).</summary>
        public static bool TryCancel(Player player, int cancel)
        {
            if (player == null || !player.InAttack()) return false;
            player.GetComponentInChildren<Animator>().CrossFadeInFixedTime(Idle, 0.1f, 0);
            return true;
        }
    }
}
