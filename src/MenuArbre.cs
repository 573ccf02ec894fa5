/*
 * Hovering or clicking a tree zone selects its entry through Choisir with its Index, and a postfix
 * makes StoreGui.IsVisible report true while ArbreLouve.CompteCommeMenu is set.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelvoLin
{
    // Une zone de l'arbre : survolee ou cliquee, elle choisit son entree.
    public class ZoneArbre : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        public ArbreLouve Arbre;
        public int Index;
        public void OnPointerEnter(PointerEventData donnees) { Arbre?.Choisir(Index); }
        public void OnPointerClick(PointerEventData donnees) { Arbre?.Choisir(Index); }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
    public static class Arbre_Menu_Patch
    {
        public static void Postfix(ref bool __result)
        {
            // This only turns false into true, so an open store still reports visible whatever the
            // flag says.
            if (!__result && ArbreLouve.CompteCommeMenu) __result = true;
        }
    }
}
