/*
 * Draws a replacement heads-up display over the game's own while the local player is transformed,
 * and puts the game's display back once the transformation ends or the setting is switched off.
 * Each frame, LateUpdate works out whether the overlay is wanted and calls Activer or Desactiver
 * only when that differs from the current state, then calls MettreAJour while the overlay is
 * active. Any exception sets the static enPanne flag, which keeps the overlay off from then on.
 * Construire builds the whole UI tree once, on the first activation, from small helpers and from
 * sprites that Dessin loads out of embedded PNG resources and caches. Each change made to the
 * game's HUD saves the original value, so Desactiver can undo it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvoLin;

/// <summary>Interface spéciale (vision en fourrure, emblème de la louve, fenêtres noir et or)
/// pendant la transformation en louve.
/// Special interface while transformed (fur-framed vision, she-wolf emblem, black and gold windows).</summary>
public partial class LouveHud : MonoBehaviour
{
  /// <summary>
  /// Stays null until Configurer binds it, and LateUpdate checks for null, so the overlay cannot
  /// appear before the setting exists.
  /// </summary>
  public static ConfigEntry<bool> Active = null!;

  /// <summary>
  /// Binds the on/off switch in the "Louve" section, on by default; the value is read again every
  /// frame, so toggling it takes effect on the next LateUpdate.
  /// </summary>
  public static void Configurer(ConfigFile config)
  {
    Active = config.Bind("Louve", "InterfaceLouve", true,
      "Special interface while transformed (fur-framed vision, she-wolf emblem, black and gold windows).\nInterface spéciale (vision en fourrure, emblème de la louve, fenêtres noir et or) pendant la transformation en louve.");
  }

  /// <summary>
  /// Set by Awake to the most recently awakened component.
  /// </summary>
  public static LouveHud Instance { get; private set; } = null!;
  /// <summary>
  /// The game's Hud component on the same GameObject; Construire parents the overlay under its root
  /// object and Activer recolours its bars.
  /// </summary>
  private Hud hud = null!;
  /// <summary>
  /// True while the overlay is shown; LateUpdate compares it with the wanted state so Activer and
  /// Desactiver run only on a change.
  /// </summary>
  private bool actif;

  /// <summary>
  /// Root of the whole overlay, built once by Construire on first activation and afterwards only
  /// shown or hidden.
  /// </summary>
  private RectTransform racine = null!;
  private Image voileSang = null!;
  private readonly List<Image> chevrons = new();  // temps restant de la transformation
  private readonly List<Image> coeurs = new();    // amour : un cœur par point d'amour
  private readonly List<Image> pattes = new();    // gestation : pattes de couleur
  private readonly List<Image> chevronsVie = new();  // anneau des points de vie
  /// <summary>
  /// One slot per meal, three in all, filled by ConstruireCadranDeVie and refreshed by
  /// MettreAJourVie.
  /// </summary>
  private readonly Image[] repasIcone = new Image[3];
  private readonly Image[] repasAnneau = new Image[3];
  private readonly TextMeshProUGUI[] repasTemps = new TextMeshProUGUI[3];
  /// <summary>
  /// Segments per ring; each chevron is turned 360/30 = 12 degrees further than the previous one.
  /// </summary>
  private const int Chevrons  = 30;
  private const float TailleEmbleme = 214f;
  private const float BasEmbleme = 20f;
  /// <summary>
  /// The logo and disc are inset by TailleEmbleme times this fraction, 214 × 0.1 = 21.4 units on
  /// every side.
  /// </summary>
  private const float MargeLogo = 0.1f;
  private TextMeshProUGUI temps = null!;          // "Louve : 4:32"
  private TextMeshProUGUI laisse = null!;         // tenant de la laisse
  private TextMeshProUGUI portee = null!;         // temps restant de la gestation, ou l'amour
  private TextMeshProUGUI aide = null!;           // quelles touches sont actives
  private TextMeshProUGUI vieTexte = null!;
  private TextMeshProUGUI vieMaxTexte = null!;
  private Image iconeLaisse = null!;
  private Image fondAide = null!;
  private TMP_FontAsset? police;
  private TMP_FontAsset? policeCourante;
  private bool policesCherchees;
  private Material? materiauTexte;
  private Material? materiauCourant;
  /// <summary>
  /// Time.time deadlines that throttle work: the help line every 5 s, the meal rings every 0.5 s
  /// and the move of the game's power every 1 s.
  /// </summary>
  private float prochaineAide;
  private float prochainRepas;
  private float prochainPouvoirDuJeu;
  /// <summary>
  /// Last whole second written into the time text; -1 forces a rewrite, and MettreAJour skips its
  /// later text work while the rounded-up remaining second is unchanged.
  /// </summary>
  private int derniereSeconde = -1;
  /// <summary>
  /// Cached displayed values, so the number texts are rewritten only when the integer changes; -1
  /// forces the first write.
  /// </summary>
  private int vieAffichee = -1;
  private int vieMaxAffichee = -1;
  /// <summary>
  /// Created last in Construire and updated every active frame; its top edge (BarreLouve.Sommet)
  /// decides where the game's stamina bars are moved.
  /// </summary>
  private BarreLouve? barre;

  // Une panne est mémorisée, pas retentée à chaque image.
  // A breakdown is remembered, not retried at every frame.
  private static bool enPanne;

  // Réticule d'origine, remplacé par celui de la louve pendant la transformation.
  // Original crosshair, replaced by the wolf's one during the transformation.
  private Sprite? reticuleOrigine;
  /// <summary>
  /// CanvasGroup on the game's health panel, added when missing; alpha 0 hides the panel without
  /// deactivating it, and Desactiver sets it back to 1.
  /// </summary>
  private CanvasGroup? santeDuJeu;
  /// <summary>
  /// Original local positions of the game's elements, captured only before their first move; the
  /// matching flags tell Desactiver whether anything needs restoring.
  /// </summary>
  private Vector3 pouvoirDuJeuOrigine;
  private bool pouvoirDuJeuDeplace;
  private Vector3 barresDuJeuOrigine;
  private Vector3 eitrDuJeuOrigine;
  private bool barresDuJeuDeplacees;
  /// <summary>
  /// Frames added under game windows by Decorer; they are shown and hidden along with the overlay,
  /// and null entries are skipped when toggling.
  /// </summary>
  private readonly List<GameObject> decors = new();
  // HashSet pour ne pas recréer le cadre ni muter le fond à chaque image.
  // A HashSet, so no frame is rebuilt and no background mutated at every frame.
  private readonly HashSet<Transform> fenetresDecorees = new();
  /// <summary>
  /// Original colour of each window background made transparent, so Activer can zero its alpha
  /// again and Desactiver can restore it exactly.
  /// </summary>
  private readonly Dictionary<Image, Color> fondsDuJeu = new();
  /// <summary>
  /// Reused buffer for GetWorldCorners, so no array is allocated each frame.
  /// </summary>
  private readonly Vector3[] coins = new Vector3[4];

  private static readonly Color Ambre = new(0.89f, 0.64f, 0.1f);
  private static readonly Color Os = new(0.9f, 0.86f, 0.8f);
  private static readonly Color Sang = new(0.62f, 0.07f, 0.05f);
  private static readonly Color Sombre = new(0.07f, 0.05f, 0.04f, 0.92f);
  private static readonly Color Or = new(0.85f, 0.64f, 0.25f);
  private static readonly Color Gris = new(0.59f, 0.55f, 0.5f);
  private static readonly Color Vide = new(0.9f, 0.86f, 0.8f, 0.3f);
  /// <summary>
  /// Static sprite cache shared by all instances, keyed by resource name plus slicing borders.
  /// </summary>
  private static readonly Dictionary<string, Sprite> Images = new();

  private void Awake()
  {
    hud = GetComponent<Hud>();
    Instance = this;
  }

  /// <summary>
  /// Runs after every Update of the frame, so the player's values read here are that frame's final
  /// ones.
  /// </summary>
  private void LateUpdate()
  {
    Player? p = Player.m_localPlayer;
    LouveJoueur? etat = p != null ? Louve.Etat(p) : null;

    // The overlay is wanted only when no failure was recorded, the setting is bound and on, the
    // Hud was found, and the local player has a wolf state marked as transformed.
    bool voulue = !enPanne && Active != null && Active.Value && hud != null && etat != null && etat.Transforme;

    try
    {
      if (voulue != actif)
      {
        if (voulue) Activer();
        else Desactiver();
      }
      // When actif is true at this point, voulue was true, so neither p nor etat is null.
      if (actif) MettreAJour(p!, etat!);
    }
    catch (Exception ex)
    {
      // The failure is logged and latched in enPanne so it is not retried every frame, and
      // Desactiver undoes whatever Activer or MettreAJour had already changed.
      UnityEngine.Debug.LogWarning(string.Format("[{0}] Interface louve désactivée : {1}", Hote.Nom, ex));
      enPanne = true;
      Desactiver();
    }
  }

  private void OnDestroy()
  {
    // Puts the game's HUD back if the component goes away while the overlay is active.
    Desactiver();
  }

  /// <summary>Affiché pendant la transformation. Shown while transformed.</summary>
  private void Activer()
  {
    // Set before any other step, so that if something below throws, the Desactiver called from
    // LateUpdate's catch does not return early and still undoes the partial changes.
    actif = true;
    // Built lazily, only on the first activation.
    if (racine == null) Construire();
    racine.gameObject.SetActive(true);
    racine.SetAsFirstSibling();
    foreach (GameObject d in decors.Where(d => d != null)) d.SetActive(true);

    if (hud.m_crosshair != null)
    {
      // The current crosshair is saved before it is swapped, so Desactiver can put it back.
      reticuleOrigine = hud.m_crosshair.sprite;
      hud.m_crosshair.sprite = Dessin("hud_reticule");
    }
    // Recolours the game's health and stamina bars red and amber; Desactiver calls ResetColor on
    // the same four bars.
    hud.m_healthBarFast?.SetColor(new Color(0.78f, 0.1f, 0.07f));
    hud.m_healthBarSlow?.SetColor(new Color(0.42f, 0.05f, 0.04f));
    hud.m_staminaBar2Fast?.SetColor(Ambre);
    hud.m_staminaBar2Slow?.SetColor(new Color(0.55f, 0.36f, 0.06f));
    // La santé du jeu est cachée : CanvasGroup alpha 0, repris à la sortie.
    // The game's health is hidden: CanvasGroup alpha 0, restored on exit.
    if (hud.m_healthPanel != null)
    {
      santeDuJeu = hud.m_healthPanel.GetComponent<CanvasGroup>();
      if (santeDuJeu == null) santeDuJeu = hud.m_healthPanel.gameObject.AddComponent<CanvasGroup>();
      santeDuJeu.alpha = 0f;
    }
    // Fonds des fenêtres décorées : leur alpha tombe à 0.
    // Backgrounds of decorated windows: their alpha drops to 0.
    foreach (KeyValuePair<Image, Color> f in fondsDuJeu)
      if (f.Key != null) f.Key.color = new Color(f.Value.r, f.Value.g, f.Value.b, 0f);
    // Resetting the caches and deadlines makes the first MettreAJour rewrite every number, meal
    // ring and help line at once.
    vieAffichee = vieMaxAffichee = -1; prochainRepas = 0f;
    derniereSeconde = -1; prochaineAide = 0f;
  }

  private void Desactiver()
  {
    // Returns early when already inactive, so calls from OnDestroy, the catch in LateUpdate or
    // repeated calls do nothing extra.
    if (!actif) return;
    actif = false;
    if (racine != null) racine.gameObject.SetActive(false);
    foreach (GameObject d in decors.Where(d => d != null)) d.SetActive(false);
    if (santeDuJeu != null) santeDuJeu.alpha = 1f;
    // Restores the power's position only if RangerPouvoirDuJeu moved it, then clears the flag so
    // the next activation captures a fresh origin.
    if (pouvoirDuJeuDeplace && hud != null && hud.m_gpRoot != null) hud.m_gpRoot.localPosition = pouvoirDuJeuOrigine;
    pouvoirDuJeuDeplace = false;
    // The bars likewise go back to where they were before the first move.
    if (barresDuJeuDeplacees && hud != null)
    {
      if (hud.m_staminaBar2Root != null) hud.m_staminaBar2Root.localPosition = barresDuJeuOrigine;
      if (hud.m_eitrBarRoot != null) hud.m_eitrBarRoot.localPosition = eitrDuJeuOrigine;
    }
    barresDuJeuDeplacees = false;
    // Les fonds retrouvent leur couleur première. Backgrounds get their own colour back.
    foreach (KeyValuePair<Image, Color> f in fondsDuJeu)
      if (f.Key != null) f.Key.color = f.Value;
    // The hud check matters because this also runs from OnDestroy.
    if (hud != null)
    {
      if (hud.m_crosshair != null && reticuleOrigine != null) hud.m_crosshair.sprite = reticuleOrigine;
      hud.m_healthBarFast?.ResetColor(); hud.m_healthBarSlow?.ResetColor();
      hud.m_staminaBar2Fast?.ResetColor(); hud.m_staminaBar2Slow?.ResetColor();
    }
  }

  private void Construire()
  {
    Polices();
    // Parents to the game's root object when there is one, otherwise to the Hud's own transform.
    Transform canevas = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;

    racine = Rect("LouveHud", canevas);
    Etirer(racine, 0f);
    racine.gameObject.AddComponent<Canvas>();   // objet propre : passe devant tout le HUD

    // Full-screen vignette stretched over the whole root.
    Etirer(Nouvelle("Vision", racine, Dessin("hud_vignette"), new Color(1f, 1f, 1f, 0.92f)).rectTransform, 0f);
    // Voile rouge quand les points de vie tombent (inactif sinon).
    // Red haze when hit points fall (inactive otherwise).
    voileSang = Nouvelle("Sang", racine, Dessin("hud_sang"), new Color(0.75f, 0.05f, 0.03f, 0f));
    // Starts at alpha 0; MettreAJour enables it and sets its alpha only while health is below 35
    // %.
    Etirer(voileSang.rectTransform, 0f);

    // Emblème : logo au bord droit, entouré des chevrons du temps de transformation.
    // Emblem: logo at the right edge, ringed by the transformation time chevrons.
    RectTransform embleme = Rect("Embleme", racine);
    // Anchored at the bottom-right corner with a bottom-right pivot, 22 units in from the right
    // edge and BasEmbleme units up.
    Placer(embleme, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-22f, BasEmbleme),
           new Vector2(TailleEmbleme, TailleEmbleme));
    Sprite segment = Dessin("hud_segment");
    for (int i = 0; i < Chevrons; i++)
    {
      Image chevron = Nouvelle("Chevron" + i, embleme, segment, Ambre);
      Etirer(chevron.rectTransform, 0f);
      // Chevron i is turned -12 × i degrees, so the indices run clockwise: 0 at 0°, 1 at -12°, 29
      // at -348°.
      chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -360f * i / Chevrons);
      chevrons.Add(chevron);
    }
    Etirer(Nouvelle("Logo", embleme, Dessin("hud_logo"), Color.white).rectTransform, -TailleEmbleme * MargeLogo);

    // Plaque de l'état : titre, temps, laisse, cœurs et pattes.
    // State plate: title, time, leash, hearts and paws.
    RectTransform etat = Rect("Etat", racine);
    float ancreEtat = 41.4f;
    float hauteurTitre = 171.2f;
    // The 150-unit plate is centred on the 171.2-unit title height: y = 41.4 + (171.2 - 150) / 2 =
    // 52.
    Placer(etat, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-236f, ancreEtat + (hauteurTitre - 150f) / 2f),
           new Vector2(330f, 150f));
    Image plaque = Nouvelle("Plaque", racine, Dessin("hud_plaque_etat"), Color.white);
    // The plate art reaches past its frame by 6/164 of its height, 171.2 × 6 / 164 ≈ 6.26 units
    // above and below, so its total height is about 183.7.
    float depassement = hauteurTitre * 6f / 164f;
    Placer(plaque.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-110f, ancreEtat - depassement),
           new Vector2(520f, hauteurTitre + 2f * depassement));
    // Taking the emblem's sibling index pushes the emblem one place later, so the emblem draws
    // over the plate.
    plaque.transform.SetSiblingIndex(embleme.GetSiblingIndex());  // derrière l'emblème
    TMP_Text titre = Texte("Titre", etat, 38f, Ambre, TextAlignmentOptions.BottomRight, false);
    // The title fills the top 44 units of the state area, across its full width.
    Placer(titre.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
           new Vector2(0f, 0f), Vector2.zero, new Vector2(0f, -44f), Vector2.zero);
    titre.text = Textes.T("hud_titre");

    // The help line sits just above the plate: y = 41.4 + 171.2 + 6.26 + 6 ≈ 224.9.
    Vector2 cadreAide = new(-236f, ancreEtat + hauteurTitre + depassement + 6f);
    fondAide = Nouvelle("FondAide", racine, null, new Color(0.05f, 0.03f, 0.02f, 0.55f));
    // Width starts at 0; MettreAJour sets it from the help text's preferred width.
    Placer(fondAide.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), cadreAide + new Vector2(10f, -3f), new Vector2(0f, 30f));
    aide = Texte("Aide", racine, 20f, Os, TextAlignmentOptions.BottomRight, false);
    Placer(aide.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), cadreAide, new Vector2(640f, 26f));
    prochaineAide = 0f;

    temps = Texte("Temps", etat, 24f, Os, TextAlignmentOptions.TopRight, false);
    Placer(temps.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f),
           new Vector2(0f, 0f), Vector2.zero, new Vector2(0f, -76f), new Vector2(0f, -44f));

    iconeLaisse = Nouvelle("IconeLaisse", etat, Dessin("hud_laisse"), Color.white);
    Placer(iconeLaisse.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 40f), new Vector2(26f, 26f));
    laisse = Texte("Laisse", etat, 18f, new Color(0.98f, 0.62f, 0.8f), TextAlignmentOptions.Right, false);
    Placer(laisse.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
           new Vector2(0f, 0f), Vector2.zero, new Vector2(0f, 40f), new Vector2(-32f, 66f));

    // Five hearts and five paws share the same corner, spaced 24 and 26 units leftwards from index
    // 0; MettreAJour shows either hearts or paws, never both at once.
    for (int i = 0; i < 5; i++)
    {
      Image coeur = Nouvelle("Coeur" + i, etat, Dessin("hud_coeur"), Color.white);
      Placer(coeur.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-i * 24f, 10f), new Vector2(20f, 20f));
      coeurs.Add(coeur);
      Image patte = Nouvelle("Patte" + i, etat, Dessin("hud_patte"), Color.white);
      Placer(patte.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-i * 26f, 8f), new Vector2(22f, 22f));
      pattes.Add(patte);
    }
    portee = Texte("Portee", etat, 18f, Os, TextAlignmentOptions.Right, false);
    // Its right edge is moved in MettreAJour so the text clears the visible hearts or paws.
    Placer(portee.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
           new Vector2(0f, 0f), Vector2.zero, new Vector2(0f, 6f), new Vector2(-140f, 32f));

    ConstruireCadranDeVie();

    barre = new BarreLouve(this, racine);
  }

  // Cadran de vie sur une plaque inversée au coin bas gauche : chevrons de vie, vie et vie
  // maximale, puis trois anneaux de repas, chacun avec son plat au milieu et son temps dessous.
  // Life dial on a mirrored plate at the lower-left corner: life chevrons, health and max
  // health, then three meal rings, each with its dish in the middle and its time below.
  private void ConstruireCadranDeVie()
  {
    // Same anchor, height and overhang values as the state plate in Construire, so both plates
    // line up.
    float ancre = 41.4f;
    float hauteur = 171.2f;
    float depassement = hauteur * 6f / 164f;
    Image plaque = Nouvelle("PlaqueVie", racine, Dessin("hud_plaque_etat"), Color.white);
    // The pivot is at the bottom centre, so the mirroring below flips the plate around its own
    // middle.
    Placer(plaque.rectTransform, new Vector2(0f, 0f), new Vector2(0.5f, 0f), new Vector2(345f, ancre - depassement), new Vector2(470f, hauteur + 2f * depassement));
    // A negative x scale mirrors the plate art horizontally, reusing the state plate's sprite.
    plaque.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
    RectTransform cadran = Rect("CadranVie", racine);
    Placer(cadran, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(22f, BasEmbleme),
           new Vector2(TailleEmbleme, TailleEmbleme));
    Sprite segment = Dessin("hud_segment");
    for (int i = 0; i < Chevrons; i++)
    {
      // The life chevrons start dark; MettreAJourVie colours them from the health fraction.
      Image chevron = Nouvelle("Chevron" + i, cadran, segment, Sombre);
      Etirer(chevron.rectTransform, 0f);
      chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -360f * i / Chevrons);
      chevronsVie.Add(chevron);
    }
    Etirer(Nouvelle("Disque", cadran, Dessin("hud_disque"), Color.white).rectTransform, -TailleEmbleme * MargeLogo);
    vieTexte = Texte("Vie", cadran, 74f, new Color(1f, 0.98f, 0.93f), TextAlignmentOptions.Center, false);
    Placer(vieTexte.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
           new Vector2(0f, 6f), new Vector2(160f, 80f));
    Placer(Nouvelle("Trait", cadran, null, new Color(Or.r, Or.g, Or.b, 0.8f)).rectTransform,
           new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -34f), new Vector2(68f, 2f));
    vieMaxTexte = Texte("VieMax", cadran, 26f, Os, TextAlignmentOptions.Center, false);
    Placer(vieMaxTexte.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -52f), new Vector2(120f, 30f));

    float hauteurRepas = 135f;
    for (int i = 0; i < 3; i++)
    {
      RectTransform rond = Rect("Repas" + i, racine);
      // Meal rounds are 94 units apart from x = 258 (258, 352, 446) at height 135, with a
      // left-centre pivot.
      Placer(rond, new Vector2(0f, 0f), new Vector2(0f, 0.5f), new Vector2(258f + i * 94f, hauteurRepas), new Vector2(78f, 78f));
      Etirer(Nouvelle("Disque", rond, Dessin("hud_disque"), Color.white).rectTransform, 0f);
      Image anneau = Nouvelle("Temps", rond, Dessin("hud_anneau"), Ambre);
      // Radial fill starting at the top and running clockwise; fillAmount 0 leaves the ring empty
      // until a meal is read.
      anneau.type = Image.Type.Filled;
      anneau.fillMethod = Image.FillMethod.Radial360;
      anneau.fillOrigin = (int)Image.Origin360.Top;
      anneau.fillClockwise = true;
      anneau.fillAmount = 0f;
      Etirer(anneau.rectTransform, 0f);
      repasAnneau[i] = anneau;
      Image plat = Nouvelle("Plat", rond, null, Color.white);
      plat.preserveAspect = true;
      Etirer(plat.rectTransform, -15f);
      // Hidden until MettreAJourVie finds a meal in this slot.
      plat.enabled = false;
      repasIcone[i] = plat;
      repasTemps[i] = Texte("Minutes", rond, 23f, new Color(1f, 0.98f, 0.93f), TextAlignmentOptions.Center, false);
      // The top-centre pivot, anchored at the round's bottom centre, hangs the time text just
      // below the ring.
      Placer(repasTemps[i].rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(0f, -1f), new Vector2(120f, 26f));
    }
  }

  private void MettreAJourVie(Player p)
  {
    float vie = p.GetHealth();
    // Max health is floored at 1 so the division below cannot divide by zero.
    float vieMax = Mathf.Max(1f, p.GetMaxHealth());
    // Rounded up, so 0.2 health shows as 1 rather than 0.
    int vieEntiere = Mathf.CeilToInt(vie);
    int vieMaxEntiere = Mathf.CeilToInt(vieMax);
    float part = Mathf.Clamp01(vie / vieMax);
    // Sous un quart, le rouge palpite. Below a quarter, the red pulses.
    Color couleur = part > 0.25f
      ? new Color(0.78f, 0.1f, 0.07f)
      : Color.Lerp(new Color(0.55f, 0.06f, 0.04f), new Color(1f, 0.2f, 0.12f), 0.5f + 0.5f * Mathf.Sin(Time.time * 6f));
    for (int i = 0; i < chevronsVie.Count; i++)
    {
      // Chevrons fill from the highest index down, in tenths rounded up. At part 0.5, part × 30 -
      // (29 - i) gives i - 14, so indices 15 to 29 are full and 14 is empty. At part 0.51 it gives
      // 0.3 for i = 14, which shows as 0.3.
      float plein = Mathf.Ceil(Mathf.Clamp01(part * Chevrons - (Chevrons - 1 - i)) * 10f) / 10f;
      // A lit chevron goes from 35 % to 100 % of the way from the dark colour to the life colour
      // as its fill rises.
      Color c = plein > 0f ? Color.Lerp(Sombre, couleur, 0.35f + 0.65f * plein) : Sombre;
      if (chevronsVie[i].color != c) chevronsVie[i].color = c;
    }
    // The texts are rewritten only when the rounded integer changes.
    if (vieEntiere != vieAffichee)
    {
      vieAffichee = vieEntiere;
      vieTexte.text = vieEntiere.ToString();
    }
    if (vieMaxEntiere != vieMaxAffichee)
    {
      vieMaxAffichee = vieMaxEntiere;
      vieMaxTexte.text = vieMaxEntiere.ToString();
    }

    // The meal section below runs at most every half second.
    if (Time.time < prochainRepas) return;
    prochainRepas = Time.time + 0.5f;
    List<Player.Food> repas = p.GetFoods();
    for (int i = 0; i < 3; i++)
    {
      // Slots past the end of the food list, or a missing list, count as empty.
      Player.Food? plat = repas != null && i < repas.Count ? repas[i] : null;
      bool present = plat != null && plat.m_item != null;
      repasIcone[i].enabled = present;
      if (!present)
      {
        repasAnneau[i].fillAmount = 0f;
        repasTemps[i].text = "";
        continue;
      }
      repasIcone[i].sprite = plat!.m_item.GetIcon();
      // Remaining fraction of the burn time, with the burn time floored at 1 s; for example, 900 s
      // left of 1800 s fills half the ring.
      float reste = Mathf.Clamp01(plat.m_time / Mathf.Max(1f, plat.m_item.m_shared.m_foodBurnTime));
      // A meal that can be eaten again turns its ring and its time text reddish.
      bool aReprendre = plat.CanEatAgain();
      repasAnneau[i].fillAmount = reste;
      repasAnneau[i].color = aReprendre ? new Color(0.89f, 0.27f, 0.16f) : Ambre;
      // From 60 s up, minutes are rounded up (61 s shows "2 min"); below that, seconds are rounded
      // up (59.2 s shows "60 s").
      repasTemps[i].text = plat.m_time >= 60f
        ? Mathf.CeilToInt(plat.m_time / 60f) + " min"
        : Mathf.CeilToInt(plat.m_time) + " s";
      repasTemps[i].color = aReprendre ? new Color(1f, 0.55f, 0.42f) : new Color(1f, 0.98f, 0.93f);
    }
  }

  private void MettreAJour(Player p, LouveJoueur etat)
  {
    MettreAJourVie(p);
    barre?.MettreAJour(p);
    // Called every frame; it only moves the bars when they sit below the target, so once in place
    // it does nothing.
    RangerBarresDuJeu();
    if (Time.time >= prochainPouvoirDuJeu)
    {
      prochainPouvoirDuJeu = Time.time + 1f;
      RangerPouvoirDuJeu();
    }

    // Windows are decorated only while the inventory is visible; Decorer returns at once for any
    // window it has already handled.
    InventoryGui inventaire = InventoryGui.instance;
    if (inventaire != null && InventoryGui.IsVisible())
    {
      Decorer(inventaire.m_player, 2f);
      if (inventaire.m_container != null && inventaire.m_container.gameObject.activeInHierarchy)
        Decorer(inventaire.m_container, 2f);
      if (inventaire.m_crafting != null && inventaire.m_crafting.gameObject.activeInHierarchy)
        Decorer(inventaire.m_crafting, 2f);
    }

    // Voile de sang sous 35 % de vie. Blood haze below 35 % health.
    float sante = p.GetHealthPercentage();
    // Below 35 % health, the base goes from 0.3 at 35 % to 0.75 at 0 %, then a sine raised to the
    // sixth power pulses it between 40 % and 100 % with sharp peaks. At 17.5 % health the base is
    // 0.525, so the alpha swings between 0.21 and 0.525.
    float intensite = sante < 0.35f
      ? Mathf.Lerp(0.3f, 0.75f, (0.35f - sante) / 0.35f) * (0.4f + 0.6f * Mathf.Pow(Mathf.Abs(Mathf.Sin(Time.time * 4.2f)), 6f))
      : 0f;
    // The image is disabled when nearly invisible, instead of drawing it at almost zero alpha.
    bool visible = intensite > 0.004f;
    if (voileSang.enabled != visible) voileSang.enabled = visible;
    if (visible) voileSang.color = new Color(0.75f, 0.05f, 0.03f, Mathf.Clamp01(intensite));

    // Looks up the transformation status effect by name hash; it is null when no effect is defined
    // or the player does not have it.
    StatusEffect? effet = Louve.Effet != null ? p.GetSEMan().GetStatusEffect(Louve.Effet.NameHash()) : null;
    float restant = effet != null ? Metamorphose.Disponible(p, effet.GetRemaningTime()) : 0f;
    // Fraction of the effect's duration still available, or 0 when there is no effect or its
    // duration is not positive.
    float part = effet != null && effet.m_ttl > 0f ? Mathf.Clamp01(restant / effet.m_ttl) : 0f;
    // Under 15 % left, the ring pulses between dark and bright red instead of staying amber.
    Color couleur = part > 0.15f
      ? Ambre
      : Color.Lerp(new Color(0.55f, 0.06f, 0.04f), new Color(0.95f, 0.16f, 0.1f), 0.5f + 0.5f * Mathf.Sin(Time.time * 5f));
    for (int i = 0; i < chevrons.Count; i++)
    {
      // Same tenths-of-a-chevron fill as the life ring, driven by the remaining transformation
      // fraction.
      float plein = Mathf.Ceil(Mathf.Clamp01(part * Chevrons - (Chevrons - 1 - i)) * 10f) / 10f;
      chevrons[i].color = plein > 0f ? Color.Lerp(Sombre, couleur, 0.35f + 0.65f * plein) : Sombre;
    }

    // The help line is rebuilt every 5 s, so key rebinding shows up without rebuilding it every
    // frame.
    if (Time.time >= prochaineAide)
    {
      prochaineAide = Time.time + 5f;
      aide.text = Textes.T("hud_commandes", Touche("$KEY_SecondaryAttack"), Touche("$KEY_Block"), Touche("$KEY_Jump"),
        Doree(Hurlement.Touche != null ? Hurlement.Touche.Value.ToString() : "H"));
      // The backing panel is sized to the text plus 22 units of padding.
      fondAide.rectTransform.sizeDelta = new Vector2(aide.preferredWidth + 22f, 30f);
    }

    int seconde = Mathf.CeilToInt(restant);
    // Everything below (time, leash, gestation and hearts) refreshes only when the rounded-up
    // remaining second changes.
    if (seconde == derniereSeconde) return;
    derniereSeconde = seconde;
    // Formatted as minutes:seconds, for example 272 s shows "4:32".
    temps.text = Textes.T("hud_temps", string.Format("{0}:{1:00}", seconde / 60, seconde % 60));

    Character? tenant = etat.TrouverTenant();
    iconeLaisse.enabled = tenant != null;
    // Players are named by their player name, any other holder by its hover name.
    laisse.text = tenant != null
      ? Textes.T("hud_laisse", tenant is Player joueur ? joueur.GetPlayerName() : tenant.GetHoverName())
      : "";

    float gestation = Portee.Restant(p);
    // Gestation length in seconds from the minutes setting, 3 minutes when the setting is unbound,
    // and at least 1 s.
    float duree = Mathf.Max(1f, (Portee.GestationMinutes?.Value ?? 3f) * 60f);
    Procreation? modele = Portee.Modele();
    // The required love points are clamped to 1 through the number of hearts (5), or default to 3
    // without a model.
    int requis = modele != null ? Mathf.Clamp(modele.m_requiredLovePoints, 1, coeurs.Count) : 3;
    int amour = Mathf.RoundToInt(Portee.Lire(p, Portee.CleAmour));
    for (int i = 0; i < pattes.Count; i++)
    {
      // Only the first three paws are used during gestation.
      pattes[i].enabled = gestation > 0f && i < 3;
      // With progress = 1 - gestation / duree, paw i lights when progress × 3 > 2 - i + 0.02. At
      // 90 s left of 180 s, progress × 3 = 1.5, so paws 2 and 1 are lit and paw 0 is not.
      pattes[i].color = (1f - gestation / duree) * 3f > 2 - i + 0.02f ? Ambre : Vide;
      coeurs[i].enabled = gestation <= 0f && amour > 0 && i < requis;
      // Heart i lights when requis - i ≤ amour. With requis 3 and amour 1, only heart 2, the
      // leftmost of the three, is lit.
      coeurs[i].color = requis - i <= amour ? new Color(0.86f, 0.16f, 0.22f) : Vide;
    }
    int secondesPortee = Mathf.CeilToInt(gestation);
    portee.text = gestation > 0f
      ? Textes.T("hud_portee", string.Format("{0}:{1:00}", secondesPortee / 60, secondesPortee % 60))
      : amour > 0 ? Textes.T("hud_amour") : "";
    // The text is pushed left past the icons: 78 units for three paws, 24 per required heart, plus
    // an 8-unit gap.
    float decalage = gestation > 0f ? 78f : amour > 0 ? requis * 24f : 0f;
    portee.rectTransform.offsetMax = new Vector2(-decalage - 8f, 32f);
  }

  private void Decorer(RectTransform fenetre, float marge)
  {
    // HashSet.Add returns false for a window already seen, so each window gets only one frame for
    // the life of this component.
    if (fenetre == null || !fenetresDecorees.Add(fenetre)) return;

    // Le fond d'origine devient transparent ; le cadre noir et or se glisse dessous.
    // The original background turns transparent; the black and gold frame slips under it.
    Image? fond = FondDe(fenetre);
    // The original colour is stored only once, so a second pass cannot record the transparent
    // colour as the original.
    if (fond != null && !fondsDuJeu.ContainsKey(fond))
    {
      fondsDuJeu[fond] = fond.color;
      fond.color = new Color(fond.color.r, fond.color.g, fond.color.b, 0f);
    }
    // The frame goes under the background when there is one, otherwise under the window; its
    // sprite has 64-unit borders for nine-slicing.
    Image cadre = Nouvelle("LouveFenetre", fond != null ? fond.transform : fenetre, Dessin("hud_fenetre", 64f), Color.white);
    cadre.type = Image.Type.Sliced;
    cadre.pixelsPerUnitMultiplier = 1.25f;
    // A margin of 2 makes the frame stick out 2 units past its parent on every side.
    Etirer(cadre.rectTransform, marge);
    // As first sibling, the frame draws before, and so behind, its siblings.
    cadre.rectTransform.SetAsFirstSibling();
    decors.Add(cadre.gameObject);
  }

  /// <summary>Les barres d'endurance (et d'eitr) du jeu remontent au-dessus de la plaque de la
  /// louve. The game's stamina (and eitr) bars move up above the wolf's plate.</summary>
  private void RangerBarresDuJeu()
  {
    RectTransform? barres = hud != null ? hud.m_staminaBar2Root : null;
    if (barres == null || racine == null) return;
    barres.GetWorldCorners(coins);
    // Lowest world y among the four corners, which stays correct even if the bars are rotated.
    float basBarres = Mathf.Min(Mathf.Min(coins[0].y, coins[1].y), Mathf.Min(coins[2].y, coins[3].y));
    // Target height in world space: BarreLouve.Sommet + 14 units above the bottom edge of the
    // overlay root.
    float sousLouve = racine.TransformPoint(new Vector3(0f, racine.rect.yMin + BarreLouve.Sommet + 14f, 0f)).y;
    // The bars only move up, and only when they are more than 0.5 world units below the target.
    if (sousLouve - basBarres <= 0.5f) return;
    Vector3 delta = new(0f, sousLouve - basBarres, 0f);
    RectTransform? eitr = hud!.m_eitrBarRoot;
    // The original positions are captured once, before the first move, so Desactiver can put
    // them back.
    if (!barresDuJeuDeplacees)
    {
      // Captured only before the first move, so repeated moves keep the true original for
      // Desactiver.
      barresDuJeuOrigine = barres.localPosition;
      if (eitr != null) eitrDuJeuOrigine = eitr.localPosition;
      barresDuJeuDeplacees = true;
    }
    barres.position += delta;
    // The eitr bar is moved separately unless it is a child of the stamina bars, which would
    // already carry it along.
    if (eitr != null && !eitr.IsChildOf(barres)) eitr.position += delta;
  }

  /// <summary>Le pouvoir du jeu est centré sur un point fixe à côté du cadran de vie ; sa
  /// place d'origine revient à la sortie. The game's power is centred on a fixed point beside
  /// the life dial; its original place comes back on exit.</summary>
  private void RangerPouvoirDuJeu()
  {
    RectTransform? pouvoir = hud != null ? hud.m_gpRoot : null;
    if (pouvoir == null || racine == null) return;
    // The original position is taken once, on the first call after activation.
    if (!pouvoirDuJeuDeplace) { pouvoirDuJeuOrigine = pouvoir.localPosition; pouvoirDuJeuDeplace = true; }
    // Target centre in the root's local space: 612 units from its left edge and BasEmbleme + 111 =
    // 131 units above its bottom edge.
    Vector3 ancre = racine.TransformPoint(new Vector3(racine.rect.xMin + 612f, racine.rect.yMin + BasEmbleme + 107f + 4f, 0f));
    pouvoir.GetWorldCorners(coins);
    // The power's current centre is the midpoint of its bottom-left and top-right world corners.
    Vector3 ecart = ancre - (coins[0] + coins[2]) * 0.5f;
    ecart.z = 0f;
    // Moves only when off by more than 0.5 units (squared 0.25), so a power already in place is
    // left alone.
    if (ecart.sqrMagnitude > 0.25f) pouvoir.position += ecart;
  }

  /// <summary>
  /// Picks the window's background: an Image that is a child or grandchild (inactive ones
  /// included), named with "bkg" or "background" in any case, covering at least half the window's
  /// area. Direct children are preferred, and the result is null when none match.
  /// </summary>
  private static Image? FondDe(RectTransform fenetre)
  {
    // The area is floored at 1, so a zero-sized window still gives a usable threshold.
    float aire = Mathf.Max(1f, fenetre.rect.width * fenetre.rect.height);
    return fenetre.GetComponentsInChildren<Image>(true)
      .Where(i => i.transform != fenetre && i.transform.parent != null
        && (i.transform.parent == fenetre || i.transform.parent.parent == fenetre)
        && (i.name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0
            || i.name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0)
        && i.rectTransform.rect.width * i.rectTransform.rect.height >= 0.5f * aire)
      .OrderBy(i => i.transform.parent != fenetre ? 1 : 0)
      .FirstOrDefault();
  }

  /// <summary>
  /// Same border on all four sides.
  /// </summary>
  public static Sprite Dessin(string nom, float bord = 0f) => Dessin(nom, new Vector4(bord, bord, bord, bord));

  public static Sprite Dessin(string nom, Vector4 bords)
  {
    // The key includes the borders, so one PNG sliced two ways gives two separate cached sprites.
    string cle = nom + ":" + bords;
    // The null check also catches a cached sprite that Unity has destroyed, which is then
    // reloaded.
    if (Images.TryGetValue(cle, out Sprite? deja) && deja != null)
      return deja;
    using var flux = typeof(LouveHud).Assembly.GetManifestResourceStream(nom + ".png");
    // A missing resource logs a warning and returns null without caching, so the next call looks
    // it up again.
    if (flux == null) { UnityEngine.Debug.LogWarning("[" + Hote.Nom + "] Image " + nom + ".png absente de la DLL."); return null!; }
    var octets = new byte[flux.Length]; flux.Read(octets, 0, octets.Length);
    // The 2×2 size is replaced by LoadImage, which resizes the texture to the PNG; passing true to
    // LoadImage also drops the CPU-side copy.
    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "LouveHud_" + nom };
    ImageConversion.LoadImage(texture, octets, true);
    texture.wrapMode = TextureWrapMode.Clamp;       // pas de bavure aux bords
    texture.filterMode = FilterMode.Trilinear;
    texture.anisoLevel = 2;
    Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f),
                             100f, 0, SpriteMeshType.FullRect, bords);
    sprite.name = "LouveHud_" + nom;
    return Images[cle] = sprite;
  }

  internal static RectTransform Rect(string nom, Transform parent)
  {
    // Each new object takes its parent's layer so it renders with the rest of the HUD.
    var objet = new GameObject(nom, typeof(RectTransform)){ layer = parent.gameObject.layer };
    // Passing false keeps local values, so the new rect is laid out in the parent's space.
    objet.transform.SetParent(parent, false);
    return (RectTransform)objet.transform;
  }

  internal static Image Nouvelle(string nom, Transform parent, Sprite? sprite, Color couleur)
  {
    Image image = Rect(nom, parent).gameObject.AddComponent<Image>();
    // Raycasting is off, so the overlay never catches clicks meant for the game's UI.
    image.sprite = sprite; image.color = couleur; image.raycastTarget = false;
    return image;
  }

  /// <summary>
  /// When courant is true, the secondary font is used; every call in this class passes false, so
  /// all texts use the main font.
  /// </summary>
  internal TextMeshProUGUI Texte(string nom, Transform parent, float taille, Color couleur, TextAlignmentOptions alignement, bool courant)
  {
    Polices();
    TextMeshProUGUI texte = Rect(nom, parent).gameObject.AddComponent<TextMeshProUGUI>();
    texte.font = courant ? policeCourante : police;
    texte.fontSize = taille; texte.color = couleur; texte.alignment = alignement;
    texte.textWrappingMode = TextWrappingModes.NoWrap; texte.raycastTarget = false;
    return texte;
  }

  // Polices : Norse (grasse de préférence) pour la louve, Averia (serif de préférence) ensuite ;
  // à défaut, celle de la santé du jeu.
  // Fonts: Norse (bold preferred) for the wolf, Averia (serif preferred) next; failing that,
  // the game's health font.
  private void Polices()
  {
    // The font search runs only once; later calls return at once even if nothing was found.
    if (policesCherchees) return;
    policesCherchees = true;
    // FindObjectsOfTypeAll sees loaded font assets even when no active object uses them.
    TMP_FontAsset[] toutes = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f => f != null).ToArray();
    // Ordering descending on a boolean puts bold matches first; without any Norse font, the game's
    // health text font is used.
    police = toutes.Where(f => f.name.IndexOf("norse", StringComparison.OrdinalIgnoreCase) >= 0)
                   .OrderByDescending(f => f.name.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0)
                   .FirstOrDefault()
             ?? (hud != null ? hud.m_healthText?.font : null);
    policeCourante = toutes.Where(f => f.name.IndexOf("averia", StringComparison.OrdinalIgnoreCase) >= 0)
                           .OrderByDescending(f => f.name.IndexOf("serif", StringComparison.OrdinalIgnoreCase) >= 0)
                           .FirstOrDefault()
                     ?? police;
  }

  /// <summary>
  /// The key string goes through localization twice before it is wrapped in the gold colour.
  /// </summary>
  private static string Touche(string cle) => Doree(Localization.instance.Localize(Localization.instance.Localize(cle)));

  /// <summary>
  /// TextMeshPro rich-text colour tag around the key name.
  /// </summary>
  private static string Doree(string touche) => "<color=#E8B04A>" + touche + "</color>";

  /// <summary>
  /// Fills the parent; a positive margin grows the rect past the parent on every side and a
  /// negative one insets it.
  /// </summary>
  internal static void Etirer(RectTransform rt, float marge = 0f)
  {
    rt.anchorMin = Vector2.zero;
    rt.anchorMax = Vector2.one;
    rt.pivot = new Vector2(0.5f, 0.5f);
    rt.offsetMin = new Vector2(-marge, -marge);
    rt.offsetMax = new Vector2(marge, marge);
  }

  /// <summary>
  /// Fixed size at a single anchor point.
  /// </summary>
  internal static void Placer(RectTransform rt, Vector2 ancre, Vector2 pivot, Vector2 position, Vector2 taille)
  {
    rt.anchorMin = rt.anchorMax = ancre;
    rt.pivot = pivot;
    rt.anchoredPosition = position;
    rt.sizeDelta = taille;
  }

  /// <summary>
  /// Stretched between two anchors; the offsets are set after the anchored position, so they are
  /// what finally decides the edges.
  /// </summary>
  internal static void Placer(RectTransform rt, Vector2 ancreMin, Vector2 ancreMax, Vector2 pivot, Vector2 position,
                              Vector2 offsetMin, Vector2 offsetMax)
  {
    rt.anchorMin = ancreMin;
    rt.anchorMax = ancreMax;
    rt.pivot = pivot;
    rt.anchoredPosition = position;
    rt.offsetMin = offsetMin;
    rt.offsetMax = offsetMax;
  }
}
