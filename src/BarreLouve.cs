/*
 * Builds a HUD strip with one medallion per wolf power, and swaps the character-select preview's
 * look for the game wolf's visual. The BarreLouve constructor creates one Alveole per entry of
 * CapacitesLouve.Pouvoirs, in that order. MettreAJour, given the player, then works out each
 * slot's acquired state and remaining wait, and rewrites colours and text only when something
 * shown has changed. ApercuLouve adds a Harmony postfix to FejdStartup.SetupCharacterPreview. That
 * postfix clones the Visual child of a cached root Wolf object under the preview instance, then
 * hides the preview's own Visual by scaling it to zero.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace MelvoLin
{
    /// <summary>
    /// Barre des pouvoirs de la louve : un médaillon par pouvoir sur une cartouche étroite. Un voile
    /// radial montre la recharge restante, et la touche du joueur est affichée sous le médaillon.
    /// </summary>
    public class BarreLouve
    {
        /// <summary>
        /// Pas is the horizontal step between slot centres and also sets the bar width: with three
        /// powers the root is 3 * 100 + 110 = 410 wide before the 0.75 Reduction scale is applied.
        /// </summary>
        private const float Taille = 82f, Pas = 100f, Hauteur = 112f, Reduction = 0.75f, Bas = 77f;
        public const float Sommet = 161f;
        private static readonly Color Os = new Color(0.90f, 0.86f, 0.80f), Gris = new Color(0.59f, 0.55f, 0.50f),
            OrVif = new Color(1f, 0.81f, 0.35f);
        private readonly RectTransform racine;
        private readonly System.Collections.Generic.List<Alveole> alveoles = new System.Collections.Generic.List<Alveole>();
        /// <summary>
        /// Wolf level painted by the previous MettreAJour; -1 until the first call, which compares
        /// the current level against it.
        /// </summary>
        private int niveau = -1;

        private class Alveole
        {
            public CapacitesLouve.Pouvoir Pouvoir;
            public Image Icone, Voile;
            public TextMeshProUGUI Temps, Touche;
            public CanvasGroup Groupe;
            public bool Acquis;
            /// <summary>
            /// MettreAJour uses -1 for an unacquired slot, so this starting value makes the first
            /// refresh of such a slot repaint it.
            /// </summary>
            public int Secondes = -99;
            public string NomTouche;
        }

        /// <summary>
        /// Slot i is offset 55 + 100 * i + 50 from the left edge, so slot 2 sits at 305; alveoles
        /// keeps the same order as CapacitesLouve.Pouvoirs.
        /// </summary>
        public BarreLouve(LouveHud hud, RectTransform dans)
        {
            var pouvoirs = CapacitesLouve.Pouvoirs;
            racine = LouveHud.Rect("Pouvoirs", dans);
            LouveHud.Placer(racine, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, Bas),
                new Vector2(Pas * pouvoirs.Length + 110f, Hauteur));
            racine.localScale = new Vector3(Reduction, Reduction, 1f);

            var cartouche = LouveHud.Nouvelle("Cartouche", racine, LouveHud.Dessin("hud_cartouche", new Vector4(96f, 0f, 96f, 0f)), Color.white);
            cartouche.type = Image.Type.Sliced;
            cartouche.pixelsPerUnitMultiplier = 1.1428572f;
            LouveHud.Etirer(cartouche.rectTransform, 0f);

            for (var i = 0; i < pouvoirs.Length; i++)
            {
                var pouvoir = pouvoirs[i];
                var slot = LouveHud.Rect("Pouvoir" + pouvoir.Niveau, racine);
                LouveHud.Placer(slot, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(55f + Pas * i + 50f, 2f), new Vector2(Taille, Taille));
                // The CanvasGroup lets MettreAJour dim the whole slot, key badge included, with a
                // single alpha.
                var a = new Alveole { Pouvoir = pouvoir, Groupe = slot.gameObject.AddComponent<CanvasGroup>() };

                // Children are created in drawing order: the disc, the icon, the dark recharge
                // veil over the icon, then the timer text on top.
                LouveHud.Etirer(LouveHud.Nouvelle("Disque", slot, LouveHud.Dessin("hud_disque", 0f), Color.white).rectTransform, 0f);
                a.Icone = LouveHud.Nouvelle("Icone", slot, LouveHud.Dessin("hud_icone_" + pouvoir.Niveau, 0f), Color.white);
                LouveHud.Etirer(a.Icone.rectTransform, -9.02f);
                a.Voile = LouveHud.Nouvelle("Recharge", slot, LouveHud.Dessin("hud_pastille", 0f), new Color(0.016f, 0.012f, 0.008f, 0.76f));
                // A radial fill starting at the top and running clockwise; fillAmount is the share
                // of recharge still left, so the dark wedge shrinks as the wait runs down.
                a.Voile.type = Image.Type.Filled;
                a.Voile.fillMethod = Image.FillMethod.Radial360;
                a.Voile.fillOrigin = (int)Image.Origin360.Top;
                a.Voile.fillClockwise = true;
                a.Voile.fillAmount = 0f;
                LouveHud.Etirer(a.Voile.rectTransform, 0f);
                a.Temps = hud.Texte("Temps", slot, 30f, Os, TextAlignmentOptions.Center, false);
                LouveHud.Etirer(a.Temps.rectTransform, 10f);

                // Key badge hung at the bottom of the slot, with its own disc behind the letter.
                var pastille = LouveHud.Rect("Touche", slot);
                LouveHud.Placer(pastille, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f), new Vector2(0f, -11f), new Vector2(34f, 34f));
                LouveHud.Etirer(LouveHud.Nouvelle("Disque", pastille, LouveHud.Dessin("hud_disque", 0f), Color.white).rectTransform, 0f);
                a.Touche = hud.Texte("Lettre", pastille, 19f, OrVif, TextAlignmentOptions.Center, true);
                LouveHud.Etirer(a.Touche.rectTransform, 20f);

                alveoles.Add(a);
            }
        }

        public void MettreAJour(Player joueur)
        {
            var niveauLoup = CompetenceLoup.NiveauDe(joueur);
            var marquee = Marques.Couleur(niveauLoup);
            foreach (var a in alveoles)
            {
                // A power counts as acquired only when its Code flag is set and the wolf level
                // reaches its Niveau; the wait is read only for acquired powers.
                var acquis = a.Pouvoir.Code && niveauLoup >= a.Pouvoir.Niveau;
                var attente = acquis ? CapacitesLouve.Attente(a.Pouvoir.Niveau) : 0f;
                var secondes = acquis ? Mathf.CeilToInt(attente) : -1;

                // The level is part of the check because the tint of a ready icon comes from
                // Marques.Couleur(niveauLoup).
                if (secondes != a.Secondes || acquis != a.Acquis || niveauLoup != niveau)
                {
                    a.Secondes = secondes;
                    a.Acquis = acquis;
                    a.Groupe.alpha = acquis ? 1f : 0.72f;
                    // Unacquired gives a faint grey (alpha 0.22), cooling down gives solid grey,
                    // and ready gives the level tint.
                    a.Icone.color = !acquis ? new Color(Gris.r, Gris.g, Gris.b, 0.22f) : secondes > 0 ? Gris : marquee;
                    // Unacquired shows the level needed; cooling down shows minutes:seconds, so 75
                    // s gives "1:15"; ready shows nothing.
                    a.Temps.text = !acquis ? a.Pouvoir.Niveau.ToString()
                        : secondes > 0 ? string.Format("{0}:{1:00}", secondes / 60, secondes % 60) : "";
                    a.Temps.color = acquis ? Os : Gris;
                    a.Touche.color = acquis ? OrVif : Gris;
                }

                // Wait divided by the power's recharge, floored at 1 s and clamped to 0..1: 12 s
                // left of 30 gives 0.4.
                var fraction = attente > 0f ? Mathf.Clamp01(attente / Mathf.Max(1f, CapacitesLouve.Recharge(a.Pouvoir))) : 0f;
                // Changes under 0.004 are skipped, and the second test still clears a small
                // leftover wedge once the wait reaches zero.
                if (Mathf.Abs(a.Voile.fillAmount - fraction) > 0.004f || (fraction == 0f && a.Voile.fillAmount != 0f))
                {
                    a.Voile.fillAmount = fraction;
                }
                var nomTouche = CapacitesLouve.NomTouche(a.Pouvoir);
                // The key name is read on every call, but the label text is assigned only when the
                // name differs from the stored one.
                if (nomTouche != a.NomTouche) { a.NomTouche = nomTouche; a.Touche.text = nomTouche; }
            }
            // Stored after the loop so that every slot in this call was compared with the previous
            // call's level.
            niveau = niveauLoup;
        }
    }

    /// <summary>
    /// Aperçu de la sélection de personnage : un personnage transformé en louve y apparaît avec le
    /// visuel du loup du jeu à la place du sien.
    /// </summary>
    public static class ApercuLouve
    {
        /// <summary>
        /// Root Wolf object found by searching all loaded objects; the search repeats only while
        /// this is null.
        /// </summary>
        private static GameObject modele;
        /// <summary>
        /// Accessor for FejdStartup's m_playerInstance, the preview object handed to Montrer.
        /// </summary>
        private static readonly AccessTools.FieldRef<FejdStartup, GameObject> Apercu =
            AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");

        [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
        public static class Apercu_Patch
        {
            /// <summary>
            /// Any exception is logged as a warning, so a failure leaves the normal preview as it
            /// is.
            /// </summary>
            public static void Postfix(FejdStartup __instance)
            {
                try
                {
                    Montrer(Apercu(__instance));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[" + Hote.Nom + "] Aperçu de la louve à la sélection du personnage : " + e.Message);
                }
            }
        }

        private static void Montrer(GameObject objet)
        {
            var joueur = objet != null ? objet.GetComponent<Player>() : null;
            // Acts only for a player with SE_Louve time left whose transformation is not paused.
            if (joueur == null || SE_Louve.Restant(joueur) <= 0f || Metamorphose.EnPause(joueur)) return;
            if (modele == null)
            {
                // Resources.FindObjectsOfTypeAll also returns objects not placed in the scene, so
                // the filter keeps a parentless object named Wolf that has a Character.
                modele = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g =>
                    g != null && g.name == "Wolf" && g.transform.parent == null && g.GetComponent<Character>() != null);
            }
            var source = modele != null ? modele.transform.Find("Visual") : null;
            var visuel = objet.transform.Find("Visual");
            if (source == null || visuel == null) return;

            // Instantiated under the preview with worldPositionStays false, so the copy takes its
            // position from the player object.
            var copie = UnityEngine.Object.Instantiate(source.gameObject, objet.transform, false);
            copie.name = "LouveVisuel";
            // Colliders, rigidbodies and animation-event components are stripped so the copy only
            // draws and animates.
            foreach (var c in copie.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (var r in copie.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(r);
            foreach (var e in copie.GetComponentsInChildren<CharacterAnimEvent>(true)) UnityEngine.Object.Destroy(e);
            var animateur = copie.GetComponentInChildren<Animator>(true);
            if (animateur != null)
            {
                animateur.logWarnings = false;
                animateur.fireEvents = false;
                animateur.updateMode = AnimatorUpdateMode.Normal;
                // AlwaysAnimate keeps the animator running even when its renderers are culled.
                animateur.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // Scaling the player's own Visual to zero hides it without disabling it.
            visuel.localScale = Vector3.zero;
            copie.AddComponent<MarquesLouve>().Demarrer(joueur);
        }
    }
}
