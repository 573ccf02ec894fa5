/*
 * Harmony patches raise flags on EtatEquipement while the game unequips everything on a humanoid
 * or re-equips a player's inventory on load. Each Prefix sets its flag before the original method
 * runs, and each Finalizer clears it afterwards.
 */
using HarmonyLib;

namespace MelvoLin;

/// <summary>Signale les déséquipements en masse.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
public static class EtatEquipement_ToutRetirer_Patch
{
    public static void Prefix() => EtatEquipement.ToutRetirer = true;

    public static System.Exception Finalizer(System.Exception __exception)
    {
        // Finalizers run even when the original throws, so the flag is never left raised;
        // returning __exception rethrows it unchanged.
        EtatEquipement.ToutRetirer = false;
        return __exception;
    }
}

/// <summary>Signale le rééquipement en masse du chargement d'un personnage.</summary>
[HarmonyPatch(typeof(Player), "EquipInventoryItems")]
public static class EtatEquipement_Chargement_Patch
{
    public static void Prefix() => EtatEquipement.Chargement = true;

    public static System.Exception Finalizer(System.Exception __exception)
    {
        EtatEquipement.Chargement = false;
        return __exception;
    }
}
