/*
 * Reports player damage and deaths to Plugin.World through Harmony patches. Each health patch
 * records health in its prefix as __state and compares it in the postfix, so only an actual drop
 * counts. The Hurt method and the health RPC are patched separately. The death patch fires only on
 * the transition to dead, and then also clears that player's voice debuffs.
 */
using HarmonyLib;
using UnityEngine;

namespace Defibrillator.Mod {
    [HarmonyPatch(typeof(PlayerHealth),"Hurt")]
    internal static class LocalDamagePatch {
        [HarmonyPrefix]
        static void Prefix(PlayerHealth __instance,out int __state)
            => __state=GameAccess.GetHealth(__instance);
        [HarmonyPostfix]
        static void Postfix(PlayerHealth __instance,int __state){
            if(GameAccess.GetHealth(__instance)<__state) {
                var p=__instance.GetComponentInParent<PlayerAvatar>();
                if(p) Plugin.World.Damaged(p);
            }
        }
    }
    [HarmonyPatch(typeof(PlayerHealth),nameof(PlayerHealth.UpdateHealthRPC))]
    internal static class RemoteDamagePatch {
        [HarmonyPrefix]
        static void Prefix(PlayerHealth __instance,out int __state)
            => __state=GameAccess.GetHealth(__instance);
        [HarmonyPostfix]
        static void Postfix(PlayerHealth __instance,int __state){
            if(GameAccess.GetHealth(__instance)<__state) {
                var p=__instance.GetComponentInParent<PlayerAvatar>();
                if(p) Plugin.World.Damaged(p);
            }
        }
    }
    [HarmonyPatch(typeof(PlayerAvatar),nameof(PlayerAvatar.PlayerDeathDone))]
    internal static class DeathPatch {
        [HarmonyPrefix]
        static void Prefix(PlayerAvatar __instance,out bool __state)
            => __state=GameAccess.IsDead(__instance);
        [HarmonyPostfix]
        static void Postfix(PlayerAvatar __instance,bool __state){
            // A repeated call on an already dead player reports nothing.
            if(!__state&&GameAccess.IsDead(__instance)) {
                Plugin.World.Died(__instance);
                VoiceDebuffs.ClearPlayer(GameAccess.PlayerId(__instance));
            }
        }
    }
}
