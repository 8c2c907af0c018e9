/*
 * Registers the item before the game loads item folders, sets its price from the host's settings,
 * and guarantees one defibrillator in the shop. For Device items the price patch skips GetValue:
 * the host writes the configured price and sends it to the others via GetValueRPC. The shop patch
 * runs last among prefixes of ShopPopulateItemVolumes. It removes the item from every random pool,
 * spawns it into one slot, then removes and destroys that slot so the normal fill cannot reuse it.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Defibrillator.Mod {
    [HarmonyPatch(typeof(StatsManager),nameof(StatsManager.LoadItemsFromFolder))]
    internal static class RegisterPatch {
        [HarmonyPrefix]
        static void Prefix() => ItemFactory.EnsureRegistered();
    }

    [HarmonyPatch(typeof(ItemAttributes),"GetValue")]
    internal static class PricePatch {
        [HarmonyPrefix]
        static bool Prefix(ItemAttributes __instance) {
            // Every other item runs the original GetValue.
            if(!__instance.GetComponent<Device>()) return true;
            if(SemiFunc.IsMasterClientOrSingleplayer()) {
                int price=Plugin.Instance.Settings.Price;
                GameAccess.SetPrice(__instance,price);
                var view=__instance.GetComponent<Photon.Pun.PhotonView>();
                // A ViewID of 0 means the view has no network id yet, so no RPC is sent.
                if(SemiFunc.IsMultiplayer()&&view.ViewID!=0)
                    view.RPC("GetValueRPC",Photon.Pun.RpcTarget.Others,price);
            }
            // Returning false skips the original on clients too, who then wait for the host's RPC.
            return false;
        }
    }

    [HarmonyPatch]
    internal static class ShopPatch {
        static MethodBase TargetMethod()
            => AccessTools.GetDeclaredMethods(typeof(PunManager))
                .Single(method=>method.Name=="ShopPopulateItemVolumes"&&method.GetParameters().Length==1);

        [HarmonyPrefix][HarmonyPriority(Priority.Last)]
        static void Prefix(PunManager __instance,object[] __args) {
            if(!SemiFunc.IsMasterClientOrSingleplayer()||!ShopManager.instance) return;
            ItemFactory.EnsureRegistered();
            var item=ItemFactory.Item;if(!item) return;
            var shop=ShopManager.instance;
            shop.potentialItems.RemoveAll(candidate=>candidate==item);
            shop.potentialItemConsumables.RemoveAll(candidate=>candidate==item);
            shop.potentialItemUpgrades.RemoveAll(candidate=>candidate==item);
            shop.potentialItemHealthPacks.RemoveAll(candidate=>candidate==item);
            // Prefers a slot of the item's own volume type, else any live slot.
            var slot=shop.itemVolumes.FirstOrDefault(candidate=>candidate&&candidate.itemVolume==item.itemVolume)
                ??shop.itemVolumes.FirstOrDefault(candidate=>candidate);
            if(!slot) {
                Plugin.Error("No shop slot available for the guaranteed defibrillator.");
                return;
            }
            var originalSize=slot.itemVolume;
            try {
                // The slot's volume is swapped to the item's for the spawn, and finally restores
                // it even when the spawn fails or throws. The arguments are the slot, a one-item
                // list, 0, false and the patched method's own argument.
                slot.itemVolume=item.itemVolume;
                var arguments=new object[]{slot,new System.Collections.Generic.List<Item>{item},0,false,__args[0]};
                var method=typeof(PunManager).GetMethod("SpawnShopItem",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                if(!(bool)method.Invoke(__instance,arguments)) {
                    Plugin.Error("Failed to reserve the defibrillator shop slot.");
                    return;
                }
                shop.itemVolumes.Remove(slot);
                UnityEngine.Object.Destroy(slot.gameObject);
                Plugin.LogInfo("Reserved one defibrillator shop slot at price "+Plugin.Instance.Settings.Price+".");
            } catch(Exception error) {
                Plugin.Error("Defibrillator shop injection failed. "+error);
            } finally {
                slot.itemVolume=originalSize;
            }
        }
    }
}
