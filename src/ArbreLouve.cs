/*
 * Builds and drives a talent-tree window for the she-wolf skill, laid out in 1240 × 880 design
 * pixels on its own overlay canvas. Update polls the toggle key, Escape or gamepad B, the arrow
 * keys and Enter, and every 0.25 s calls Rafraichir, which reads the skill level and progress and
 * hands them to Peindre. Construire creates every element once per language and stores them in
 * instance fields and in the static Capacites entries. Peindre only recolours and moves those
 * elements, and skips work through the niveauAffiche, partAffichee and choisieAffichee caches. The
 * static Ouvert flag and CompteCommeMenu expose whether the tree holds the input, and EssaiBanc
 * rebuilds the window in each language to list texts that overflow their boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MelvoLin
{
    // L'arbre de la louve. Une touche (Louve.ToucheArbre, F4 par défaut) l'ouvre devant le joueur. La
    // fenêtre s'éteint d'elle-même quand le joueur meurt ou disparaît. Échap ferme l'arbre.
    //
    // Fenêtre de 1240 × 880 : un cadran de 30 chevrons pour la progression vers le niveau suivant et une
    // échelle du niveau 1 au niveau 100. Trois branches montent de la souche (Fenrir/C, Seiðr/E, Máni/M) et
    // leurs jalons portent le dessin de leur pouvoir ou de leur trait.
    // Changer la langue en cours de session rebâtit la fenêtre à la prochaine ouverture.
    public class ArbreLouve : MonoBehaviour
    {
        /// <summary>
        /// Shorthand used only by the Capacites table; forme defaults to false, so most rows could
        /// leave it out even though the table spells it out.
        /// </summary>
        static ArbreLouve.Capacite C(int niveau, char branche, int recharge,
            bool pouvoir, bool forme = false) =>
            new ArbreLouve.Capacite { Niveau = niveau, Branche = branche, Recharge = recharge,
                Pouvoir = pouvoir, Forme = forme };

        /// <summary>
        /// Stays null until Configurer runs; Update returns at once while it is null, so the tree
        /// cannot open before configuration.
        /// </summary>
        public static ConfigEntry<KeyCode> Touche;
        /// <summary>
        /// Static, so it is shared by every instance; OnDestroy resets it so a destroyed component
        /// cannot leave it stuck at true.
        /// </summary>
        public static bool Ouvert { get; private set; }
        /// <summary>
        /// Frame number of the last real close; starting at -10 keeps CompteCommeMenu false in the
        /// first frames of the session.
        /// </summary>
        static int imageFermeture = -10;

        /// <summary>
        /// Design size of the window in pixels; Ajuster scales the whole window down from this size
        /// when the screen is too small.
        /// </summary>
        const float L = 1240f, H = 880f;
        /// <summary>
        /// Design y of level 100 (Haut) and of level 1 (Bas) on the vertical scale; Y maps levels
        /// between these two.
        /// </summary>
        const float Haut = 250f, Bas = 728f;
        /// <summary>
        /// Design x of the progress column and of its ten-level notches.
        /// </summary>
        const float Echelle = 92f;

        /// <summary>
        /// All of these are created by Construire and replaced on each rebuild, so they are only
        /// valid after the first Construire call.
        /// </summary>
        RectTransform racine, fenetre, jaugePleine, echellePleine, repere, surbrillance;
        Canvas ecran;
        UnityEngine.UI.Image souche, grandBord, grandCoeur, grandIcone, gouttesIcone;
        TextMeshProUGUI niveauTexte, versTexte, etatTexte, nomTexte, genreTexte, effetTexte, toucheTexte,
            lancerTexte, gouttesTexte;
        /// <summary>
        /// Last text written to the drops counter, compared in Gouttes to avoid rewriting an
        /// unchanged string every 0.25 s.
        /// </summary>
        string gouttesAffichees;
        GameObject toucheFond;
        /// <summary>
        /// Unscaled time of the next periodic refresh.
        /// </summary>
        float prochain;
        /// <summary>
        /// Language the window was last built in; Ouvrir compares it with Langue to decide on a
        /// rebuild.
        /// </summary>
        string langueAffichee;

        /// <summary>
        /// True while open and for one frame after a close: frameCount minus the close frame is 0
        /// in the closing frame and 1 in the next, so input checks made in the frame right after
        /// closing still count the tree as a menu.
        /// </summary>
        public static bool CompteCommeMenu => Ouvert || Time.frameCount - imageFermeture <= 1;

        /// <summary>
        /// Creates the toggle-key entry and runs the one-time settings migration to version 2.
        /// </summary>
        public static void Configurer(BepInEx.Configuration.ConfigFile config)
        {
            // Bind returns the stored value when the entry already exists, and F4 otherwise.
            Touche = config.Bind("Louve", "ToucheArbre", KeyCode.F4,
                "Key that opens and closes the she-wolf's talent tree.\n" +
                "Touche qui ouvre et ferme l'arbre de talents de la louve.");
            // Version 2 des réglages : la touche K de départ devient F4. Seule la valeur encore K est
            // changée ; une touche choisie dans la configuration est respectée.
            if (Louve.VersionReglages != null && Louve.VersionReglages.Value < 2)
            {
                if (Touche.Value == KeyCode.K) Touche.Value = KeyCode.F4;
                // The version is raised to 2 whatever the key was, so this migration runs only
                // once per configuration file.
                Louve.VersionReglages.Value = 2;
            }
        }

        /// <summary>
        /// Falls back to "English" when the game's localization object is absent; the result is
        /// used as the cache key for rebuilding.
        /// </summary>
        static string Langue => Localization.instance == null ? "English"
            : Localization.instance.GetSelectedLanguage();

        // Vrai quand l'arbre est fermé et qu'aucune fenêtre du jeu (console, chat, saisie de texte,
        // inventaire, menu) ne prend la saisie.
        public static bool EntreeLibre()
        {
            // Also refuses when there is no local player, so the toggle key cannot open the tree
            // from the main menu or while loading.
            if (Ouvert || Player.m_localPlayer == null) return false;
            if (Console.IsVisible()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (TextInput.IsVisible() || Minimap.InTextInput()) return false;
            if (InventoryGui.IsVisible()) return false;
            return !Menu.IsVisible();
        }

        // Les repères de l'échelle, du bas (niveau 1) au haut (niveau 100).
        static float Y(float niveau) => Bas - (niveau - 1) / 99f * (Bas - Haut);
        /// <summary>
        /// Maps a branch letter to its column index: C → 0, E → 1, anything else → 2. This index is
        /// used for both Colonnes and Branches.
        /// </summary>
        static int Rang(char branche) => branche == 'E' ? 1 : branche == 'C' ? 0 : 2;

        /// <summary>
        /// Per-frame input and refresh loop; the order of the checks below decides which key wins
        /// within a frame.
        /// </summary>
        void Update()
        {
            // Without a configured key there is nothing to poll.
            if (Touche == null) return;

            Player joueur = Player.m_localPlayer;
            if (Ouvert)
            {
                // Closes the tree on death, on loss of the player, or if the window object was
                // destroyed elsewhere. Execution then continues with Ouvert false, so the steps
                // below only reopen it if EntreeLibre allows it.
                if (joueur == null || joueur.IsDead() || racine == null)
                    Fermer(racine == null ? "fenêtre détruite" : "joueuse absente ou morte");
            }

            // La touche ouvre l'arbre quand la saisie est libre, et le referme quand il est ouvert.
            if (Input.GetKeyDown(Touche.Value) && (Ouvert || EntreeLibre()))
            {
                // The toggle key closes the tree without checking EntreeLibre, because EntreeLibre
                // is false whenever the tree is open.
                if (Ouvert) Fermer("touche"); else Ouvrir();
            }
            // Every step below assumes an open tree; this includes a tree opened by the toggle key
            // in this same frame.
            if (!Ouvert) return;

            // Échap ou B sur la manette ferment l'arbre.
            if (Input.GetKeyDown(KeyCode.Escape) || (ZInput.IsGamepadActive() && ZInput.GetButtonDown("JoyButtonB")))
            {
                // Returns so that the arrow, Enter and refresh steps do not act on a tree that has
                // just been hidden.
                Fermer("Échap"); return;
            }
            // Up moves to the next milestone in Capacites, which is the next higher level because
            // the table is sorted by level. Down moves to the previous one. Both are clamped, and
            // Choisir ignores an unchanged index.
            if (Input.GetKeyDown(KeyCode.UpArrow)) Choisir(Mathf.Min(Capacites.Length - 1, choisie + 1));
            if (Input.GetKeyDown(KeyCode.DownArrow)) Choisir(Mathf.Max(0, choisie - 1));
            // Entrée sur le jalon de la métamorphose referme l'arbre et change de forme.
            bool entree = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            // The test reads only the selected milestone's Forme flag; in the table that flag is
            // set only on the level-25 row.
            if (entree)
                if (choisie >= 0 && choisie < Capacites.Length && Capacites[choisie].Forme)
                {
                    // joueur is non-null here, because the block above closes the tree when the
                    // local player is missing. Closing first lets the tree hide before the form
                    // changes.
                    Fermer("métamorphose");
                    Metamorphose.Basculer(joueur);
                    return;
                }
            // Unscaled time keeps the refresh running when the game's time scale is zero. Example:
            // opening at 10.0 s refreshes again at 10.25 s, 10.5 s, and so on.
            if (Time.unscaledTime >= prochain) { prochain = Time.unscaledTime + 0.25f; Rafraichir(joueur); }
        }

        // Le facteur d'échelle de l'interface du jeu, lu sur le Canvas racine du HUD. En repli, une mesure
        // tirée de la résolution, rapportée à 1920 × 1080.
        static float EchelleDuJeu()
        {
            // The root canvas of the HUD carries the scale the game applies to its interface.
            Canvas canevasHud = Hud.instance != null ? Hud.instance.GetComponentInParent<Canvas>() : null;
            // A scale at or below 0.05 is treated as unusable, and the fallback below is used
            // instead.
            if (canevasHud != null && canevasHud.rootCanvas != null && canevasHud.rootCanvas.scaleFactor > 0.05f)
                return canevasHud.rootCanvas.scaleFactor;
            // Example: 2560 × 1440 gives min(1.333, 1.333) = 1.333; 1280 × 720 gives 0.667. The
            // result never goes below 0.25.
            return Mathf.Max(0.25f, Mathf.Min(Screen.width / 1920f, Screen.height / 1080f));
        }

        /// <summary>
        /// Applies the game's scale to the tree canvas, then shrinks the window to fit the screen
        /// with 20 px of margin on each side, measured in scaled units. Returns the window factor,
        /// clamped to 0.4–1.
        /// </summary>
        float Ajuster(float largeur, float hauteur, float echelle)
        {
            ecran.scaleFactor = echelle;
            // Example at scale 1: 1920 × 1080 gives min((1080-40)/880, (1920-40)/1240) = min(1.18,
            // 1.52), which is capped at 1. 1280 × 720 gives min(0.77, 1.0) = 0.77. The window is
            // never enlarged beyond its design size.
            float taille = Mathf.Max(0.4f, Mathf.Min(1f,
                Mathf.Min((hauteur / echelle - 40f) / H, (largeur / echelle - 40f) / L)));
            fenetre.localScale = Vector3.one * taille;
            return taille;
        }

        // Ouvre l'arbre devant le joueur.
        void Ouvrir()
        {
            // The shared HUD supplies sprites and text factories; without it nothing can be built.
            LouveHud hud = LouveHud.Instance;
            if (hud == null)
            {
                Debug.LogWarning($"[{Hote.Nom}] Arbre de la louve : pas d'interface de jeu, la fenêtre ne peut pas s'ouvrir.");
                return;
            }
            try
            {
                // Rebuilds when no window exists yet or when the game's language differs from the
                // language of the last build.
                if (racine == null || langueAffichee != Langue) Construire(hud);
                racine.gameObject.SetActive(true);

                float echelle = EchelleDuJeu();
                float taille = Ajuster(Screen.width, Screen.height, echelle);
                Ouvert = true;
                // -1 values never match a real level, part or selection, so the next Peindre
                // repaints every stage.
                niveauAffiche = choisieAffichee = -1; partAffichee = -1f;  // forcer le premier tableau
                int niveau = CompetenceLoup.NiveauDe(Player.m_localPlayer);
                // Selects the first milestone above the current level. Example: level 47 gives the
                // level-50 row (index 9). At level 100 FindIndex returns -1, which Max turns into
                // index 0.
                choisie = Mathf.Max(0, System.Array.FindIndex(Capacites, c => c.Niveau > niveau));
                Rafraichir(Player.m_localPlayer);
                Debug.Log($"[{Hote.Nom}] Arbre de la louve : ouvert (touche {Touche.Value}, niveau {niveau}, " +
                    $"écran {Screen.width} × {Screen.height}, échelle {echelle:0.00}, fenêtre × {taille:0.00}, " +
                    $"écran de l'arbre {(ecran.isActiveAndEnabled ? "actif" : "INACTIF")}).");
            }
            catch (Exception e) { Debug.LogWarning($"[{Hote.Nom}] Arbre de la louve : {e}"); Fermer("erreur"); }
        }

        /// <summary>
        /// Records the close frame only when the tree was actually open, so repeated calls do not
        /// extend CompteCommeMenu. It always hides the root when one exists.
        /// </summary>
        void Fermer(string raison)
        {
            if (Ouvert)
            {
                imageFermeture = Time.frameCount;
                Debug.Log($"[{Hote.Nom}] Arbre de la louve : fermé ({raison}).");
            }
            Ouvert = false;
            if (racine != null) racine.gameObject.SetActive(false);
        }

        void OnDestroy() => Ouvert = false;

        // Choisit un jalon par son index dans Capacites.
        public void Choisir(int index)
        {
            // Indices outside Capacites and the current selection are ignored. Before the first
            // Ouvrir, choisie is -1, so index 0 is accepted.
            if (index < 0 || index >= Capacites.Length || index == choisie) return;
            choisie = index;
            // While closed, only the index is stored; the next Ouvrir recomputes it anyway.
            if (Ouvert) Rafraichir(Player.m_localPlayer);
        }

        // Installe un élément par son centre, mesuré depuis le coin haut gauche, en pixels de conception.
        static RectTransform Poser(RectTransform rt, float x, float y, float largeur, float hauteur)
        {
            // Anchors at the parent's top-left corner and pivots on the centre, so x and y give
            // the element's centre in design pixels.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // y is negated because design coordinates grow downward while Unity's anchored y grows
            // upward.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(largeur, hauteur);
            return rt;
        }

        // Un dessin carré centré en (x, y).
        UnityEngine.UI.Image Forme(string nom, string image, Color couleur, float x, float y, float taille)
        {
            // A null image name passes a null sprite, which leaves a plain coloured square whose
            // sprite can be set later.
            var img = LouveHud.Nouvelle(nom, fenetre, image != null ? LouveHud.Dessin(image, 0f) : null, couleur);
            Poser(img.rectTransform, x, y, taille, taille);
            return img;
        }

        // Un rectangle aux deux extrémités données, tourné pour passer par les deux ; les traits de l'arbre.
        UnityEngine.UI.Image Trait(Vector2 a, Vector2 b, float epaisseur, Color couleur)
        {
            var img = LouveHud.Nouvelle("Trait", fenetre, null, couleur);
            // The rectangle is centred at the midpoint of a and b and is as long as the distance
            // between them, plus half the thickness so joined segments overlap at their ends.
            Vector2 ecart = b - a;
            Poser(img.rectTransform, (a.x + b.x) / 2f, (a.y + b.y) / 2f,
                ecart.magnitude + epaisseur * 0.5f, epaisseur);
            // The angle is negated for the same downward-y reason as in Poser. Example: a = (0, 0)
            // and b = (3, 4) give a length of 5 and a rotation of -53.13°.
            img.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(ecart.y, ecart.x) * Mathf.Rad2Deg);
            return img;
        }

        // Un texte posé par son centre.
        TextMeshProUGUI Ecrit(LouveHud hud, string nom, Transform parent, float x, float y, float largeur,
            float hauteur, float taille, Color couleur, TextAlignmentOptions alignement, bool courant)
        {
            // Delegates creation to the HUD's text factory, then positions the text by its centre
            // like every other element.
            var txt = hud.Texte(nom, parent, taille, couleur, alignement, courant);
            Poser(txt.rectTransform, x, y, largeur, hauteur);
            return txt;
        }

        /// <summary>
        /// Builds the whole window in the current language and leaves it inactive. It also rewrites
        /// the Centre and widget references of the static Capacites entries. The branch loop must
        /// run before the milestone loop, because it is the branch loop that sets each Centre.
        /// </summary>
        void Construire(LouveHud hud)
        {
            // Destroying the old root also destroys every child element.
            if (racine != null) UnityEngine.Object.Destroy(racine.gameObject);
            // The lists are cleared because Peindre walks them; if they were kept, they would mix
            // destroyed images from the old build with the new ones.
            chevrons.Clear(); traits.Clear(); crans.Clear(); graduations.Clear();
            // Recorded at the start, so Ouvrir's language test matches even if a later step
            // throws.
            langueAffichee = Langue;

            var canvas = new GameObject("LouveArbre", typeof(RectTransform)) { layer = 5 };
            racine = (RectTransform)canvas.transform;
            ecran = canvas.AddComponent<Canvas>();
            ecran.renderMode = RenderMode.ScreenSpaceOverlay;
            ecran.sortingOrder = 1680;
            // Même nombre de pixels par unité que l'interface du jeu.
            var echelleHud = Hud.instance != null ? Hud.instance.GetComponentInParent<CanvasScaler>() : null;
            // The tree canvas uses the same reference pixels per unit as the HUD, so sliced
            // sprites keep the same border thickness.
            if (echelleHud != null) ecran.referencePixelsPerUnit = echelleHud.referencePixelsPerUnit;
            canvas.AddComponent<GraphicRaycaster>();

            // Le voile assombrit le fond ; son raycast bloque les clics.
            var voile = LouveHud.Nouvelle("Voile", racine, null, new Color(0.02f, 0.015f, 0.01f, 0.5f));
            // The veil is stretched over the whole screen, and as a raycast target it takes the
            // clicks that would otherwise reach the game's interface.
            voile.raycastTarget = true;
            LouveHud.Etirer(voile.rectTransform);

            fenetre = LouveHud.Rect("Fenetre", racine);
            LouveHud.Placer(fenetre, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(L, H));
            var fond = LouveHud.Nouvelle("Fond", fenetre, LouveHud.Dessin("hud_fenetre", 64f), Color.white);
            // Sliced mode keeps the frame's corners intact while the sprite stretches to 1240 ×
            // 880.
            fond.type = Image.Type.Sliced;
            LouveHud.Etirer(fond.rectTransform);

            // Le cadran du niveau : 30 chevrons en cercle autour d'un disque qui porte le niveau.
            var segments = LouveHud.Rect("CadranNiveau", fenetre);
            Poser(segments, 96f, 86f, 104f, 104f);
            var segment = LouveHud.Dessin("hud_segment", 0f);
            // Each chevron fills the whole dial and is rotated 12° further than the previous one.
            // The index k is what Peindre uses to decide the fill order.
            for (int k = 0; k < 30; k++)
            {
                var chevron = LouveHud.Nouvelle("Chevron" + k, segments, segment, Eteint);
                LouveHud.Etirer(chevron.rectTransform);
                chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -(360f / 30) * k);
                chevrons.Add(chevron);
            }
            var disque = LouveHud.Nouvelle("Disque", segments, LouveHud.Dessin("hud_disque", 0f), Color.white);
            LouveHud.Etirer(disque.rectTransform, -104f * 0.1f);
            niveauTexte = hud.Texte("Niveau", segments, 40f, Os, TextAlignmentOptions.Center, false);
            LouveHud.Etirer(niveauTexte.rectTransform);

            // The header texts are written once at build time; only versTexte changes later in
            // Peindre.
            Ecrit(hud, "Sur", fenetre, 370f, 60f, 400f, 24f, 17f, Or,
                TextAlignmentOptions.Left, true).text = Textes.T("arbre_sur");
            Ecrit(hud, "Titre", fenetre, 370f, 100f, 400f, 60f, 56f, Os,
                TextAlignmentOptions.Left, false).text = Textes.T("competence_nom").ToUpperInvariant();
            versTexte = Ecrit(hud, "Vers", fenetre, 930f, 60f, 500f, 24f, 18f, Gris,
                TextAlignmentOptions.Right, true);
            // La jauge en pixels fixes.
            Poser(LouveHud.Nouvelle("JaugeBord", fenetre, null,
                new Color(Or.r, Or.g, Or.b, 0.6f)).rectTransform, 900f, 98f, 560f, 14f);
            // Gauge background 558 × 12 centred at x 900, so it spans x 621 to 1179.
            Poser(LouveHud.Nouvelle("JaugeFond", fenetre, null, Nuit).rectTransform, 900f, 98f, 558f, 12f);
            // The fill is pivoted on its left edge at x 622, so Peindre's width of 556 × part
            // grows it rightward up to x 1178, staying inside the background.
            jaugePleine = LouveHud.Nouvelle("JaugePleine", fenetre, null, Color.white).rectTransform;
            jaugePleine.anchorMin = jaugePleine.anchorMax = new Vector2(0f, 1f);
            jaugePleine.pivot = new Vector2(0f, 0.5f);
            jaugePleine.anchoredPosition = new Vector2(622f, -98f);
            Poser(LouveHud.Nouvelle("Filet", fenetre, null,
                new Color(Or.r, Or.g, Or.b, 0.35f)).rectTransform, 620f, 158f, 1152f, 1f);

            // La graduation : une colonne éteinte, sa part remplie et un cran par dizaine de niveaux.
            Trait(new Vector2(Echelle, Y(100f)), new Vector2(Echelle, Y(1f)),
                3f, Eteint);
            // Pivoted at the bottom on level 1, so the height Peindre sets makes it grow upward
            // along the column.
            echellePleine = LouveHud.Nouvelle("EchellePleine", fenetre, null, Color.white).rectTransform;
            echellePleine.anchorMin = echellePleine.anchorMax = new Vector2(0f, 1f);
            echellePleine.pivot = new Vector2(0.5f, 0f);
            echellePleine.anchoredPosition = new Vector2(Echelle, -Y(1f));
            // Each notch and label is stored with its level as the key, so Peindre can light those
            // at or below the current level.
            foreach (int jalon in new[] { 1, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 })
            {
                // Short horizontal tick from x 83 to 101, crossing the column at x 92.
                crans.Add(new KeyValuePair<int, UnityEngine.UI.Image>(jalon,
                    Trait(new Vector2(83f, Y(jalon)), new Vector2(101f, Y(jalon)),
                        3f, Eteint)));
                var graduation = Ecrit(hud, "Graduation" + jalon, fenetre, 44f, Y(jalon),
                    60f, 26f, 22f, Gris, TextAlignmentOptions.Right, false);
                graduation.text = jalon.ToString();
                graduations.Add(new KeyValuePair<int, TMPro.TextMeshProUGUI>(jalon, graduation));
            }
            // Le repère est un losange qui suit le niveau le long de l'échelle.
            repere = Forme("Repere", "hud_losange", OrVif, 108f, Y(1f), 16f).rectTransform;

            // Le compte des gouttes occupe la rangée libre entre la jauge et le filet.
            gouttesTexte = Ecrit(hud, "Gouttes", fenetre, 928f, 130f, 500f, 24f, 17f, Os,
                TextAlignmentOptions.Right, true);
            // Uses the first icon of the drops item; it is null when no drops prefab or icon list
            // is available, and in that case the icon image is hidden.
            var goutte = Louve.Gouttes != null
                ? Louve.Gouttes.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons?.FirstOrDefault()
                : null;
            gouttesIcone = Forme("GouttesIcone", null, Color.white, 1158f, 130f, 26f);
            gouttesIcone.sprite = goutte;
            gouttesIcone.enabled = goutte != null;
            // Clearing the cache forces Gouttes to write the new text object on the first refresh
            // after a rebuild.
            gouttesAffichees = null;
            // Les trois branches partent de la souche, sous la colonne du milieu.
            var centreSouche = new Vector2(Colonnes[1], Y(1f) + 54f);
            for (int b = 0; b < 3; b++)
            {
                // A faint full-height guide line for each column, from level 100 down to level 1.
                Trait(new Vector2(Colonnes[b], Y(100f)), new Vector2(Colonnes[b], Y(1f)),
                    1f, new Color(Or.r, Or.g, Or.b, 0.12f));
                var branche = Ecrit(hud, "Branche" + b, fenetre, Colonnes[b], 200f, 240f, 36f, 30f,
                    Or, TextAlignmentOptions.Center, false);
                branche.text = Branches[b];
                // The width of the title text, capped at 220, places the underline and the two
                // diamonds around the title.
                float largeurTitre = Mathf.Min(220f, branche.GetPreferredValues(Branches[b]).x);
                Poser(LouveHud.Nouvelle("BrancheFilet" + b, fenetre, null,
                    new Color(Or.r, Or.g, Or.b, 0.65f)).rectTransform,
                    Colonnes[b], 222f, largeurTitre + 12f, 1f);
                Forme("BranchePointeG" + b, "hud_losange", Or, Colonnes[b] - largeurTitre / 2f - 10f, 222f, 8f);
                Forme("BranchePointeD" + b, "hud_losange", Or, Colonnes[b] + largeurTitre / 2f + 10f, 222f, 8f);
                var departBranche = centreSouche;
                // Walks this column's milestones from low to high. Each link starts at the
                // previous milestone's centre, and the first link starts at the stump. The links
                // of the left and right columns therefore start diagonally from the middle
                // column's stump.
                foreach (var c in Capacites.Where(c => Rang(c.Branche) == b).OrderBy(c => c.Niveau))
                {
                    c.Centre = new Vector2(Colonnes[b], Y(c.Niveau));
                    // Each link is keyed by the level of the milestone it reaches, so Peindre
                    // lights it once that level is reached.
                    traits.Add(new KeyValuePair<int, UnityEngine.UI.Image>(c.Niveau,
                        Trait(departBranche, c.Centre, 3.5f, Eteint)));
                    departBranche = c.Centre;
                }
            }
            // La souche, au pied de la branche du milieu.
            Forme("SoucheBord", "hud_pastille", Or, centreSouche.x, centreSouche.y, 52f);
            // Peindre recolours this inner disc with the level colour; the outer gold disc under
            // it does not change.
            souche = Forme("Souche", "hud_pastille", Color.white, centreSouche.x, centreSouche.y, 44f);
            Ecrit(hud, "SoucheNiveau", fenetre, centreSouche.x, centreSouche.y, 44f, 26f, 21f, Encre,
                TextAlignmentOptions.Center, false).text = "1";
            // La surbrillance se pose sur le jalon choisi.
            surbrillance = Forme("Surbrillance", "hud_losange", OrVif,
                0f, 0f, 66f).rectTransform;
            // Each milestone gets a border, a core and an icon drawn in that order, so the icon
            // ends up on top.
            for (int i = 0; i < Capacites.Length; i++)
            {
                var cap = Capacites[i];
                string forme = cap.Dessin;
                // Le contour est un peu plus grand que le cœur, l'icône par-dessus.
                cap.Bord = Forme("Bord" + cap.Niveau, forme, BordEteint, cap.Centre.x, cap.Centre.y, 49f);
                cap.Coeur = Forme("Coeur" + cap.Niveau, forme, Encre, cap.Centre.x, cap.Centre.y, 42f);
                cap.Icone = Forme("Icone" + cap.Niveau, "hud_icone_" + cap.Niveau,
                    Gris, cap.Centre.x, cap.Centre.y, 40f);

                // Le nom se place à droite du jalon, ou à gauche pour la dernière colonne.
                bool nomAGauche = Rang(cap.Branche) == 2;
                // The centre is offset by 166 px toward the chosen side. With a width of 260, the
                // name starts 36 px from the milestone.
                cap.Titre = Ecrit(hud, "Nom" + cap.Niveau, fenetre,
                    cap.Centre.x + (nomAGauche ? -166f : 166f), cap.Centre.y,
                    260f, 26f, 17f, Gris,
                    nomAGauche ? TextAlignmentOptions.Right : TextAlignmentOptions.Left, true);
                // Le niveau en or, du côté du jalon : « 25  Nom » ou « Nom  25 ».
                string nomCap = Textes.T("cap_" + cap.Niveau + "_nom");
                // The level number is wrapped in a TextMeshPro rich-text colour tag, using the
                // gold colour in hex form.
                string niveauCap = "<color=#" + ColorUtility.ToHtmlStringRGB(Or) + ">" + cap.Niveau + "</color>";
                cap.Titre.text = nomAGauche ? nomCap + "  " + niveauCap : niveauCap + "  " + nomCap;
                // Auto-sizing lets long translated names shrink from 17 down to 12 points before
                // they overflow.
                cap.Titre.enableAutoSizing = true;
                cap.Titre.fontSizeMax = 17f;
                cap.Titre.fontSizeMin = 12f;

                // La zone de clic couvre le nom et le jalon.
                var zone = LouveHud.Nouvelle("Zone" + cap.Niveau, fenetre, null, new Color(0f, 0f, 0f, 0f));
                zone.raycastTarget = true;
                // The click area is 280 × 26, shifted 110 px toward the name. For a right-side
                // name it spans from 30 px behind the milestone centre to 250 px ahead of it.
                Poser(zone.rectTransform, cap.Centre.x + (nomAGauche ? -110f : 110f), cap.Centre.y, 280f, 26f);
                // The hover component receives this tree and the milestone's index in Capacites.
                var hover = zone.gameObject.AddComponent<ZoneArbre>();
                hover.Arbre = this;
                hover.Index = i;
            }

            // La carte de droite montre le jalon choisi : état, nom, genre, effet et touche.
            Poser(LouveHud.Nouvelle("DetailBord", fenetre, null,
                new Color(Or.r, Or.g, Or.b, 0.45f)).rectTransform, 1040f, 401f, 312f, 430f);
            Poser(LouveHud.Nouvelle("DetailFond", fenetre, null,
                new Color(0.035f, 0.027f, 0.023f, 1f)).rectTransform, 1040f, 401f, 310f, 428f);
            const float xCarte = 1040f;
            const float xIcone = 1142f, yJalon = 236f, xNom = 1003f;  // colonne d'icône
            // The large icon column repeats the selected milestone's border, core and icon;
            // Peindre swaps their sprites to match its shape.
            grandBord = Forme("GrandBord", "hud_losange", Or, xIcone, yJalon, 70f);
            grandCoeur = Forme("GrandCoeur", "hud_losange", Color.white, xIcone, yJalon, 64f);
            grandIcone = Forme("GrandIcone", null, Encre, xIcone, yJalon, 64f * 0.9f);
            // Auto-sizing between 15 and 11 points keeps the state line inside its 194 px box.
            etatTexte = Ecrit(hud, "Etat", fenetre, xNom, 216f, 194f, 22f, 15f, Gris,
                TextAlignmentOptions.Left, true);
            etatTexte.enableAutoSizing = true;
            etatTexte.fontSizeMax = 15f;
            etatTexte.fontSizeMin = 11f;
            nomTexte = Ecrit(hud, "Nom", fenetre, xNom, 272f, 194f, 80f, 34f, Os,
                TextAlignmentOptions.TopLeft, false);
            // Word wrapping lets long names take up to the 80 px height, with auto-size between 34
            // and 22 points.
            nomTexte.textWrappingMode = TextWrappingModes.Normal;
            nomTexte.enableAutoSizing = true;
            nomTexte.fontSizeMax = 34f;
            nomTexte.fontSizeMin = 22f;
            genreTexte = Ecrit(hud, "Genre", fenetre, xCarte, 346f, 268f, 50f, 16f,
                Gris, TextAlignmentOptions.TopLeft, true);
            Poser(LouveHud.Nouvelle("DetailFilet", fenetre, null,
                new Color(Or.r, Or.g, Or.b, 0.35f)).rectTransform, xCarte, 382f, 268f, 1f);
            // The effect text wraps inside a 268 × 160 box; EssaiBanc reports texts taller than
            // this box.
            effetTexte = Ecrit(hud, "Effet", fenetre, xCarte, 476f, 268f, 160f, 19f,
                Os, TextAlignmentOptions.TopLeft, true);
            effetTexte.textWrappingMode = TextWrappingModes.Normal;
            // The disc is kept as a GameObject so Peindre can hide it for milestones with no key.
            toucheFond = Forme("ToucheFond", "hud_disque", Color.white, 926f, 575f, 40f).gameObject;
            toucheTexte = Ecrit(hud, "Touche", fenetre, 926f, 575f, 60f, 30f, 21f, OrVif,
                TextAlignmentOptions.Center, true);
            lancerTexte = Ecrit(hud, "Lancer", fenetre, 1068f, 575f, 220f, 44f,
                17f, Os, TextAlignmentOptions.Left, true);
            lancerTexte.textWrappingMode = TextWrappingModes.Normal;

            // La légende se pose de gauche à droite, chaque part après la longueur réelle du texte précédent.
            float xLegende = 72f;
            foreach (var (dessin, cle, numero) in new (string, string, int)[] {
                ("hud_losange", "arbre_legende_permanent", 1),
                ("hud_carre", "arbre_legende_pouvoir", 2),
                ("hud_pastille", "arbre_legende_forme", 3) })
            {
                Forme("LegendeForme" + numero, dessin, Or, xLegende, 830f, 24f);
                string nom = Textes.T(cle);
                // The label is centred 110 px after the icon, with a width of 180, so its left
                // edge sits 20 px after the icon centre.
                var legende = Ecrit(hud, "Legende" + numero, fenetre, xLegende + 20f + 15f + 75f, 830f,
                    180f, 24f, 16f, Gris, TextAlignmentOptions.Left, true);
                legende.text = nom;
                // The next item starts after the icon gap, the measured text (capped at 180) and
                // 40 px. Example: a 100-px label moves xLegende from 72 to 232.
                xLegende += 20f + Mathf.Min(180f, legende.GetPreferredValues(nom).x) + 40f;
            }
            var rappel = Ecrit(hud, "Rappel", fenetre, 880f, 830f, 600f, 24f, 16f,
                Gris, TextAlignmentOptions.Right, true);
            // The key name is written into the reminder at build time; it is only refreshed by a
            // later rebuild.
            rappel.text = Textes.T("arbre_rappel", Touche.Value);
            // The window is always left hidden; Ouvrir activates it, and EssaiBanc activates it
            // for measuring.
            racine.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reads the skill's level and the fraction gained toward the next level, then paints them
        /// and updates the drops counter.
        /// </summary>
        void Rafraichir(Player joueur)
        {
            if (joueur == null || racine == null) return;
            int niveau = CompetenceLoup.NiveauDe(joueur);
            // Finds the skill entry by its type. If it is missing, the level falls back to 1 for
            // the requirement and the fraction is 0.
            Skills.Skill competence = joueur.GetSkills().GetSkillList().FirstOrDefault(s =>
                s.m_info != null && s.m_info.m_skill == CompetenceLoup.Type);
            const float Exposant = 1.5f, Facteur = 0.5f;
            // Requirement = floor(level + 1)^1.5 × 0.5 + 0.5. Example at level 10: 11^1.5 = 36.48,
            // halved to 18.24, plus 0.5 gives 18.74. An accumulator of 9.37 then fills half the
            // gauge.
            float besoin = Mathf.Pow(Mathf.Floor((competence != null ? competence.m_level : 1f) + 1f), Exposant)
                           * Facteur + Facteur;
            // At level 100 the gauge is shown full; otherwise the fraction is clamped to 0–1.
            Peindre(niveau, niveau >= 100
                ? 1f : competence == null ? 0f : Mathf.Clamp01(competence.m_accumulator / besoin));
            Gouttes(joueur, niveau);
        }

        // Le compte des gouttes sous la jauge ; l'icône se pose juste à gauche du texte.
        void Gouttes(Player joueur, int niveau)
        {
            // The counter text has two forms, chosen by whether the level reaches
            // Metamorphose.Niveau.
            int nombre = Metamorphose.Gouttes(joueur);
            // À partir du niveau 25, le temps de forme disponible s'ajoute au nombre de gouttes.
            string texte;
            if (niveau >= Metamorphose.Niveau)
            {
                var effet = Louve.Effet != null
                    ? joueur.GetSEMan().GetStatusEffect(Louve.Effet.NameHash())
                    : null;
                // The remaining time comes from the active status effect when there is one,
                // otherwise from SE_Louve.Restant. The available time is shown in whole minutes,
                // so 150 s shows as 2.
                float reste = effet != null ? effet.GetRemaningTime() : SE_Louve.Restant(joueur);
                texte = Textes.T("arbre_gouttes", nombre,
                    Mathf.FloorToInt(Metamorphose.Disponible(joueur, reste) / 60f));
            }
            else texte = Textes.T("arbre_gouttes_seules", nombre, Metamorphose.Niveau);
            if (texte == gouttesAffichees) return;   // évite la reconstruction du maillage de texte à chaque 0,25 s
            gouttesAffichees = texte;
            gouttesTexte.text = texte;
            // The text is right-aligned with its right edge at x 1178, so the icon is placed 18 px
            // left of the text's measured start. Example: a 200 px text puts the icon at x 960.
            float largeur = Mathf.Min(500f, gouttesTexte.GetPreferredValues(texte).x);
            gouttesIcone.rectTransform.anchoredPosition = new Vector2(1178f - largeur - 18f, -130f);
        }

        /// <summary>
        /// Repaints in three stages, each skipped when its cache matches: the progress fraction,
        /// then the level, then the selection card.
        /// </summary>
        void Peindre(int niveau, float part)
        {
            // La couleur de la marque du niveau.
            Color couleur = Marques.Couleur(niveau);

            // A change under 0.005 (half a percent) is not repainted unless the level also
            // changed.
            if (niveau != niveauAffiche || Mathf.Abs(part - partAffichee) > 0.005f)
            {
                partAffichee = part;
                for (int k = 0; k < chevrons.Count; k++)
                {
                    // Chevrons fill from the highest index downward, and the boundary chevron is
                    // partly lit. Example with part 0.51: 15.3 - (29 - k) gives chevron 15 fully
                    // lit (clamped from 1.3) and chevron 14 at 0.3, drawn at 0.35 + 0.195 = 0.545
                    // of the way from unlit to the level colour.
                    float allume = Mathf.Clamp01(part * chevrons.Count - (chevrons.Count - 1 - k));
                    chevrons[k].color = allume > 0f ? Color.Lerp(Eteint, couleur, 0.35f + 0.65f * allume) : Eteint;
                }
                // 556 px is the full inner width of the gauge.
                jaugePleine.sizeDelta = new Vector2(556f * part, 10f);
                jaugePleine.GetComponent<UnityEngine.UI.Image>().color = couleur;
                versTexte.text = niveau >= 100 ? Textes.T("arbre_max")
                    : Textes.T("arbre_vers", niveau + 1, Mathf.RoundToInt(part * 100f));
            }
            if (niveau != niveauAffiche)
            {
                niveauAffiche = niveau;
                // A level change resets the selection cache, so the last stage also repaints the
                // titles and the card for the new level.
                choisieAffichee = -1;   // les contours suivent la couleur du niveau atteint
                niveauTexte.text = niveau.ToString();
                // The height is the distance from level 1 up to the current level. Example: level
                // 50 gives 728 - 491.4 = 236.6 px; level 1 gives 0.
                echellePleine.sizeDelta = new Vector2(5f, Y(1f) - Y(niveau));
                echellePleine.GetComponent<UnityEngine.UI.Image>().color = couleur;
                repere.anchoredPosition = new Vector2(108f, -Y(niveau));
                foreach (var cran in crans) cran.Value.color = cran.Key <= niveau ? couleur : Eteint;
                foreach (var graduation in graduations) graduation.Value.color = graduation.Key <= niveau ? Os : Gris;
                foreach (var trait in traits) trait.Value.color = trait.Key <= niveau ? couleur : Eteint;
                souche.color = couleur;
                // Reached milestones get a gold border, a core in the level colour and a dark
                // icon; the others stay dim.
                foreach (var c in Capacites)
                {
                    bool fait = c.Niveau <= niveau;
                    c.Bord.color = fait ? Or : BordEteint;
                    c.Coeur.color = fait ? couleur : Encre;
                    c.Icone.color = fait ? Encre : Gris;
                }
            }
            // With an unchanged selection, only the cooldown line next to the key is updated.
            if (choisie == choisieAffichee) { Attente(); return; }
            choisieAffichee = choisie;
            for (int i = 0; i < Capacites.Length; i++)
                Capacites[i].Titre.color = Capacites[i].Niveau <= niveau || i == choisie ? Os : Gris;
            // Clamped so a selection of -1 shows the first milestone instead of failing.
            var cap = Capacites[Mathf.Clamp(choisie, 0, Capacites.Length - 1)];
            surbrillance.anchoredPosition = new Vector2(cap.Centre.x, -cap.Centre.y);
            // La surbrillance prend la forme du jalon choisi.
            surbrillance.GetComponent<UnityEngine.UI.Image>().sprite = LouveHud.Dessin(cap.Dessin, 0f);

            bool atteinte = niveau >= cap.Niveau;
            // A milestone missing from CapacitesLouve.EnJeu shows the not-in-game state, whatever
            // the level.
            bool enJeu = CapacitesLouve.EnJeu.Contains(cap.Niveau);
            grandBord.sprite = grandCoeur.sprite = LouveHud.Dessin(cap.Dessin, 0f);
            grandBord.color = atteinte ? Or : BordEteint;
            grandCoeur.color = atteinte ? couleur : Encre;
            grandIcone.sprite = LouveHud.Dessin("hud_icone_" + cap.Niveau, 0f);
            grandIcone.color = atteinte ? Encre : Gris;
            etatTexte.text = !enJeu ? Textes.T("arbre_pas_en_jeu")
                : atteinte ? Textes.T("arbre_debloquee")
                : Textes.T("arbre_dans", cap.Niveau);
            // The state line takes the level colour only when the milestone is both reached and in
            // game.
            etatTexte.color = !atteinte || !enJeu ? Gris : couleur;

            nomTexte.text = Textes.T("cap_" + cap.Niveau + "_nom");
            string branche = Branches[Rang(cap.Branche)];
            // Keeps the first letter and lowercases the rest, so "FENRIR" becomes "Fenrir" and
            // "SEIÐR" becomes "Seiðr".
            branche = branche.Substring(0, 1) + branche.Substring(1).ToLowerInvariant();
            // Forme is checked before Pouvoir, so a row with both flags would read as a form; only
            // powers show their Recharge value.
            string genre = cap.Forme ? Textes.T("arbre_forme")
                : cap.Pouvoir ? Textes.T("arbre_pouvoir", cap.Recharge)
                : Textes.T("arbre_permanent");
            genreTexte.text = Textes.T("arbre_niveau", cap.Niveau) + "  ·  " + branche + "\n" + genre;
            effetTexte.text = Textes.T("cap_" + cap.Niveau + "_effet");

            var pouvoir = cap.Pouvoir ? CapacitesLouve.Trouver(cap.Niveau) : null;
            // La touche s'affiche pour un pouvoir qui en a une et pour la métamorphose.
            bool avecTouche = pouvoir != null && pouvoir.Code || cap.Forme && Metamorphose.Touche != null;
            toucheFond.SetActive(avecTouche);
            // The form milestone shows the metamorphosis key; a power shows CapacitesLouve's key
            // name; anything else shows an empty string.
            toucheTexte.text = cap.Forme && Metamorphose.Touche != null ? Metamorphose.Touche.Value.ToString()
                : avecTouche ? CapacitesLouve.NomTouche(pouvoir) : "";
            Attente();
        }

        // À côté de la touche : pour la métamorphose, le rappel de sa touche ; pour un pouvoir à touche,
        // le temps avant qu'il soit prêt, puis « lancé » ; rien pour les autres jalons.
        void Attente()
        {
            // Runs on every refresh and rewrites the line only when the text changes, so the
            // countdown ticks without rebuilding an unchanged mesh.
            var cap = Capacites[Mathf.Clamp(choisie, 0, Capacites.Length - 1)];
            if (cap.Forme)
            {
                string rappel = Textes.T("arbre_meta_touche");
                if (lancerTexte.text != rappel) lancerTexte.text = rappel;
                return;
            }
            var pouvoir = cap.Pouvoir ? CapacitesLouve.Trouver(cap.Niveau) : null;
            if (pouvoir == null || !pouvoir.Code)
            {
                if (!string.IsNullOrEmpty(lancerTexte.text)) lancerTexte.text = "";
                return;
            }
            // The wait is rounded up to whole seconds, so 0.2 s still shows as 1; once it reaches
            // 0, the line switches to the cast text.
            float attente = CapacitesLouve.Attente(cap.Niveau);
            string ligne = attente > 0f
                ? Textes.T("arbre_pret_dans", Mathf.CeilToInt(attente))
                : Textes.T("arbre_lance");
            if (lancerTexte.text != ligne) lancerTexte.text = ligne;
        }

        // Banc de mesure : ouvre et ferme l'arbre, puis le bâtit dans chaque langue et compare chaque texte
        // à la taille de sa place. La liste des textes trop grands est écrite dans le dossier donné.
        public static string EssaiBanc(string dossier)
        {
            var rapport = new System.Text.StringBuilder();
            // Works on the first ArbreLouve found in the scene. When no HUD exists, one is created
            // just for the test.
            var arbre = FindAnyObjectByType<ArbreLouve>();
            if (arbre == null) return "composant ArbreLouve absent";
            if (LouveHud.Instance == null) new GameObject("EssaiHud").AddComponent<LouveHud>();

            // Opens for real, which sets Ouvert and activates the window, so the report reflects
            // the live state.
            arbre.Ouvrir();
            bool compte = false;
            // The report records the value Arbre_Menu_Patch.Postfix leaves in compte while the
            // tree is open.
            Arbre_Menu_Patch.Postfix(ref compte);
            if (arbre.racine == null || arbre.ecran == null) return "fenêtre non construite";
            Vector3[] coins = new Vector3[4];
            // World corners 0 and 2 are the bottom-left and top-right of the window, reported in
            // screen pixels for the overlay canvas.
            arbre.fenetre.GetWorldCorners(coins);
            rapport.Append($"touche {Touche.Value} | ouverture : ouvert={Ouvert}, objet actif={arbre.racine.gameObject.activeInHierarchy}, " +
                $"écran actif={arbre.ecran.isActiveAndEnabled}, écran racine={arbre.ecran.isRootCanvas}, mode {arbre.ecran.renderMode}, " +
                $"ordre {arbre.ecran.sortingOrder}, compte comme un menu={compte}, " +
                $"fenêtre de ({coins[0].x:0}, {coins[0].y:0}) à ({coins[2].x:0}, {coins[2].y:0}) dans {Screen.width} × {Screen.height} | ");
            arbre.Fermer("essai");
            rapport.Append($"fermeture : ouvert={Ouvert}, objet actif={arbre.racine.gameObject.activeSelf} | ");

            var trop = new List<string>();
            int textesMesures = 0;
            // Each language is built through Textes.LangueEssai, laid out for a 1920 × 1080 screen
            // at scale 1, and then painted at level 47 with a 0.62 fraction.
            foreach (string langue in Traductions.Langues)
            {
                Textes.LangueEssai = langue;
                arbre.Construire(LouveHud.Instance);
                arbre.racine.gameObject.SetActive(true);
                arbre.Ajuster(1920f, 1080f, 1f);   // un écran de 1920 × 1080 à l'échelle 1
                // Chaque jalon choisi tour à tour, au niveau 47.
                for (int i = 0; i < Capacites.Length; i++)
                {
                    arbre.choisie = i;
                    // Resetting the caches forces a full repaint, so each milestone's card texts
                    // are really written before measuring.
                    arbre.choisieAffichee = arbre.niveauAffiche = -1;
                    arbre.partAffichee = -1f;
                    arbre.Peindre(47, 0.62f);
                    foreach (var texte in arbre.racine.GetComponentsInChildren<TextMeshProUGUI>(true))
                    {
                        if (string.IsNullOrEmpty(texte.text)) continue;
                        textesMesures++;
                        var place = texte.rectTransform.rect;
                        bool passeALaLigne = texte.textWrappingMode != TextWrappingModes.NoWrap;
                        // Un texte qui s'ajuste seul est mesuré à sa plus petite taille.
                        bool ajuste = texte.enableAutoSizing;
                        // The flag is restored afterwards, but the font size stays at its minimum
                        // until the next build.
                        if (ajuste) { texte.enableAutoSizing = false; texte.fontSize = texte.fontSizeMin; }
                        // Wrapping texts are measured against their box width to get the height
                        // they need; single-line texts use their preferred size.
                        Vector2 mesure = passeALaLigne ? texte.GetPreferredValues(texte.text, place.width, 0f)
                            : new Vector2(texte.preferredWidth, texte.preferredHeight);
                        texte.enableAutoSizing = ajuste;
                        // Trop grand : plus large que sa place, ou plus haut quand il passe à la ligne.
                        if (mesure.x > place.width + 1f || (passeALaLigne && mesure.y > place.height + 1f))
                            trop.Add($"{langue} {texte.name} « {texte.text.Replace("\n", " / ")} » {mesure.x:0} × {mesure.y:0} pour {place.width:0} × {place.height:0}");
                    }
                }
            }
            Textes.LangueEssai = null;
            // Building again with LangueEssai cleared returns the window to the game's own
            // language, hidden.
            arbre.Construire(LouveHud.Instance);   // rend au jeu la fenêtre bâtie dans sa langue
            rapport.Append($"{Traductions.Langues.Length} langues, {textesMesures} textes mesurés, plus grands " +
                $"que leur place : {trop.Distinct().Count()}");
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dossier, "arbre_textes_trop_grands.txt"), trop.Distinct().ToArray());
            return rapport.ToString();
        }

        // Les vingt jalons, un tous les cinq niveaux : niveau, branche, recharge, pouvoir, forme.
        static readonly ArbreLouve.Capacite[] Capacites = {
            C(5,   'E', 0, false, false),
            C(10,  'C', 0, false, false),
            C(15,  'M', 5, true,  false),
            C(20,  'C', 0, false, false),
            C(25,  'E', 0, false, true),
            C(30,  'C', 0, false, false),
            C(35,  'M', 5, true,  false),
            C(40,  'E', 0, false, false),
            C(45,  'M', 0, false, false),
            C(50,  'C', 5, true,  false),
            C(55,  'M', 0, false, false),
            C(60,  'E', 5, true,  false),
            C(65,  'M', 0, false, false),
            C(70,  'E', 0, false, false),
            C(75,  'C', 0, false, false),
            C(80,  'M', 5, true,  false),
            C(85,  'E', 0, false, false),
            C(90,  'C', 0, false, false),
            C(95,  'E', 0, false, false),
            C(100, 'C', 10, true, false),
        };

        static readonly Color Os = new Color(0.93f, 0.89f, 0.83f);
        static readonly Color Gris = new Color(0.59f, 0.55f, 0.50f);
        static readonly Color Or = new Color(0.85f, 0.64f, 0.25f);
        static readonly Color OrVif = new Color(1.00f, 0.81f, 0.35f);
        static readonly Color Eteint = new Color(0.24f, 0.21f, 0.18f);
        static readonly Color Encre = new Color(0.078f, 0.063f, 0.051f);
        static readonly Color BordEteint = new Color(0.34f, 0.30f, 0.26f);
        static readonly Color Nuit = new Color(0.055f, 0.04f, 0.03f);
        /// <summary>
        /// x of each column, indexed by Rang: C, E, then M.
        /// </summary>
        static readonly float[] Colonnes = { 236f, 476f, 792f };
        /// <summary>
        /// Column titles, in the same order as Colonnes; Peindre lowercases all but the first
        /// letter for the card.
        /// </summary>
        static readonly string[] Branches = { "FENRIR", "SEIÐR", "MÁNI" };

        /// <summary>
        /// A milestone: its fixed data from the table, plus the position and widgets that
        /// Construire writes and Peindre recolours.
        /// </summary>
        class Capacite
        {
            public int Niveau;
            public int Recharge;
            public char Branche;
            public bool Pouvoir;
            public bool Forme;
            public UnityEngine.UI.Image Bord, Coeur, Icone;
            public TMPro.TextMeshProUGUI Titre;
            public Vector2 Centre;

            /// <summary>
            /// The shape follows the milestone kind, matching the legend: disc for the form, square
            /// for a power, diamond for a permanent trait.
            /// </summary>
            public string Dessin => Forme ? "hud_pastille" : Pouvoir ? "hud_carre" : "hud_losange";
        }
        /// <summary>
        /// Filled by Construire in rotation order; Peindre uses each index to decide the fill
        /// order.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.UI.Image> chevrons =
            new System.Collections.Generic.List<UnityEngine.UI.Image>();
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, UnityEngine.UI.Image>> traits =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, UnityEngine.UI.Image>>();
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, UnityEngine.UI.Image>> crans =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, UnityEngine.UI.Image>>();
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, TMPro.TextMeshProUGUI>> graduations =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, TMPro.TextMeshProUGUI>>();
        /// <summary>
        /// -1 until the first Ouvrir; Peindre and Attente clamp it to 0 when reading.
        /// </summary>
        private int choisie = -1;
        /// <summary>
        /// The -1 sentinels never match a real value, so the first Peindre after Ouvrir or in
        /// EssaiBanc repaints every stage.
        /// </summary>
        private int niveauAffiche = -1;
        private int choisieAffichee = -1;
        private float partAffichee = -1f;
    }
}
