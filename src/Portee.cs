/*
 * Lets the transformed local player breed with a nearby tamed wolf, using the rules of the Wolf
 * prefab's Procreation component. Portee holds the configuration and the customData keys, reads
 * and writes those keys as invariant-culture floats, and builds the SE_Portee status effect with a
 * paw icon drawn in code. LouvePortee, attached to the player, searches for a partner every few
 * seconds and stores one love point per successful try until enough are gathered, then starts a
 * gestation countdown. The countdown moves only while the player is transformed and is saved once
 * a second. When it reaches zero, MettreBas clears the keys and spawns tamed cubs behind the
 * player.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MelvoLin
{
    /// <summary>
    /// Reproduction de la louve : des petits peuvent naître d'un loup apprivoisé voisin, nourri et prêt.
    /// Les cœurs, le temps de gestation restant et le niveau de la portée sont gardés dans le customData
    /// du personnage.
    /// </summary>
    public static class Portee
    {
        /// <summary>
        /// The key strings below index the player's m_customData, whose values are stored as text.
        /// </summary>
        public const string NomEffet = "SE_RalvevelLouvePortee";
        public const string CleGestation = "ralvevel_louve_gestation";
        public const string CleAmour = "ralvevel_louve_amour";
        public const string CleNiveau = "ralvevel_louve_portee_niveau";

        public static ConfigEntry<bool> Active;
        public static ConfigEntry<float> GestationMinutes;
        public static ConfigEntry<int> LouveteauxMax;

        public static SE_Portee Effet;

        /// <summary>
        /// CreerEffet, SE_Portee.Setup and MettreBas read these entries without null checks, so
        /// Configurer must run before them.
        /// </summary>
        public static void Configurer(ConfigFile config)
        {
            Active = config.Bind("Louve", "Reproduction", true,
                "The she-wolf can have pups with tamed wolves (fed and calm, a few metres away).\nLa louve peut avoir des petits avec les loups apprivoisés (nourris et calmes, à quelques mètres).");
            GestationMinutes = config.Bind("Louve", "GestationMinutes", 3f,
                "Gestation time (minutes of play) before the pups are born.\nDurée de la gestation (minutes de jeu) avant la naissance des louveteaux.");
            LouveteauxMax = config.Bind("Louve", "LouveteauxMax", 2,
                "Maximum number of pups per litter (at least 1, random).\nNombre maximal de louveteaux par portée (1 au minimum, tirage au hasard).");
        }

        /// <summary>Règles de reproduction du loup du jeu.</summary>
        public static Procreation Modele()
        {
            // Null when ZNetScene is not ready or has no Wolf prefab; LouvePortee.Update then
            // skips this attempt.
            var loup = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Wolf") : null;
            return loup != null ? loup.GetComponent<Procreation>() : null;
        }

        /// <summary>Temps de gestation restant du joueur (0 s'il n'y en a pas).</summary>
        public static float Restant(Player joueur) { return Lire(joueur, CleGestation); }

        /// <summary>
        /// A missing key or unparsable text both give 0, and 0 means "nothing" for all three keys;
        /// the invariant culture keeps a value saved as "12.5" readable on a machine whose culture
        /// uses a comma.
        /// </summary>
        public static float Lire(Player joueur, string cle)
        {
            string valeur;
            float reponse;
            return joueur.m_customData.TryGetValue(cle, out valeur)
                && float.TryParse(valeur, NumberStyles.Float, CultureInfo.InvariantCulture, out reponse) ? reponse : 0f;
        }

        public static void Ecrire(Player joueur, string cle, float valeur)
        {
            // "0.#" keeps at most one decimal: 12.34 is saved as "12.3" and 179.96 as "180"; whole
            // love points round-trip exactly.
            joueur.m_customData[cle] = valeur.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static SE_Portee CreerEffet()
        {
            var effet = ScriptableObject.CreateInstance<SE_Portee>();
            effet.name = NomEffet;
            effet.m_name = Textes.Jeton("portee_nom");
            effet.m_category = "ralvevel_louve_portee";
            effet.m_icon = IconePatte();
            effet.m_tooltip = Textes.Jeton("portee_info");
            // Duration in seconds, never below 0.1 minutes: the default 3 minutes gives 180 s, and
            // a setting of 0 gives 6 s.
            effet.m_ttl = Mathf.Max(0.1f, GestationMinutes.Value) * 60f;
            return effet;
        }

        /// <summary>Une patte (un coussinet et quatre doigts) dessinée dans une texture de 64 pixels.</summary>
        private static Sprite IconePatte()
        {
            // Fill colour comes from Louve.CouleurCollierHex through Outils3D.Couleur, with a pink
            // passed as the second argument.
            var rose = Outils3D.Couleur(Louve.CouleurCollierHex.Value, new Color(0.88f, 0.32f, 0.59f));
            var encre = new Color(0.24f, 0.13f, 0.08f);
            // Each Vector4 is an ellipse given as centre x, y and radii z, w: the large pad at
            // (32, 23) with radii 14 by 12, then four toes.
            var amandes = new[] { new Vector4(32f, 23f, 14f, 12f), new Vector4(15f, 40f, 6.5f, 8f),
                new Vector4(25.5f, 51f, 6.5f, 8f), new Vector4(38.5f, 51f, 6.5f, 8f), new Vector4(49f, 40f, 6.5f, 8f) };
            var pixels = new Color[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    var point = new Vector2(x + 0.5f, y + 0.5f);
                    var dehors = float.MaxValue;
                    foreach (var amande in amandes)
                    {
                        var depuis = new Vector2((point.x - amande.x) / amande.z, (point.y - amande.y) / amande.w);
                        // Approximate signed distance to the nearest shape, negative inside: the
                        // pad centre gives -1 * 12 = -12, and (46, 23) gives (1 - 1) * 12 = 0, on
                        // the edge.
                        dehors = Mathf.Min(dehors, (depuis.magnitude - 1f) * Mathf.Min(amande.z, amande.w));
                    }
                    // interieur blends ink to fill over about one pixel at the edge; filet extends
                    // two pixels beyond it, which leaves an ink outline: at dehors 1 the pixel is
                    // opaque ink, at dehors 3 it is transparent.
                    var interieur = Mathf.Clamp01(0.5f - dehors);
                    var filet = Mathf.Clamp01(0.5f - (dehors - 2f));
                    var couleur = Color.Lerp(encre, rose, interieur);
                    couleur.a = filet;
                    pixels[y * 64 + x] = couleur;
                }
            // No mipmaps; the sprite uses the whole texture, pivots at its centre, and uses 100
            // pixels per unit.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Louve_Portee_Icone" };
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    public class SE_Portee : StatusEffect
    {
        public override void Setup(Character character)
        {
            // Recomputes the duration from the config; if the player has a shorter saved remaining
            // time, m_time becomes the elapsed part, so a ttl of 180 with 60 left gives 120.
            m_ttl = Mathf.Max(0.1f, Portee.GestationMinutes.Value) * 60f;
            var reste = character as Player != null ? Portee.Restant((Player)character) : 0f;
            if (reste > 0f && reste < m_ttl) m_time = m_ttl - reste;
            base.Setup(character);
        }
    }

    /// <summary>
    /// Pilote la portée du joueur local : pendant la transformation, cherche un loup apprivoisé
    /// prêt à s'accoupler, fait avancer la gestation et fait naître les louveteaux.
    /// </summary>
    public class LouvePortee : MonoBehaviour
    {
        private Player joueur;
        /// <summary>
        /// -1 means not yet loaded from customData; after that it is the live countdown in seconds,
        /// and 0 or less means no litter is on the way.
        /// </summary>
        private float gestation = -1f;
        private float prochainEssai;
        private float prochainConseil;
        private float prochaineSauvegarde;
        /// <summary>
        /// Static, so the log of discarded wolves is capped at six lines across all instances.
        /// </summary>
        private static int diagnostics;

        private void Awake()
        {
            joueur = GetComponent<Player>();
            // The first partner search waits five seconds after Awake.
            prochainEssai = Time.time + 5f;
        }

        private void Update()
        {
            if (joueur != Player.m_localPlayer || Portee.Active == null || !Portee.Active.Value) return;
            var louve = Louve.Etat(joueur);
            var actif = louve != null && louve.Transforme && !joueur.IsDead() && !joueur.IsTeleporting();
            // Loaded from customData once, on the first update that gets past the local-player and
            // Active checks.
            if (gestation < 0f) gestation = Portee.Restant(joueur);

            // While a litter is on the way there is no partner search, and the countdown stands
            // still when the player is not transformed, is dead, or is teleporting.
            if (gestation > 0f)
            {
                if (!actif) return;
                gestation -= Time.deltaTime;
                if (gestation <= 0f) { MettreBas(); return; }
                // Saving once a second loses at most about a second of progress; the effect is
                // re-added only while more than two seconds remain.
                if (Time.time >= prochaineSauvegarde)
                {
                    prochaineSauvegarde = Time.time + 1f;
                    Portee.Ecrire(joueur, Portee.CleGestation, gestation);
                    if (gestation > 2f && Portee.Effet != null && !joueur.GetSEMan().HaveStatusEffect(Portee.Effet.NameHash()))
                        joueur.GetSEMan().AddStatusEffect(Portee.Effet, true, 0, 0f, -1);
                }
                return;
            }

            if (!actif || Time.time < prochainEssai) return;
            var regles = Portee.Modele();
            if (regles == null) return;
            // The next try waits for the Wolf's m_updateInterval, with a minimum of two seconds.
            prochainEssai = Time.time + Mathf.Max(2f, regles.m_updateInterval);
            ChercherPartenaire(regles);
        }

        private void ChercherPartenaire(Procreation regles)
        {
            var nom = regles.gameObject.name;
            // Search radius is the wolf's partner range plus one metre, with a minimum of 4 m.
            var portee = Mathf.Max(4f, regles.m_partnerCheckRange + 1f);
            Character partenaire = null;
            Character affame = null;
            var distanceMeilleure = float.MaxValue;
            var detail = "";
            foreach (var instance in BaseAI.BaseAIInstances)
            {
                // Candidates share the Wolf prefab name, are alive and tamed, and are not
                // EspritsLouve spirits.
                if (instance == null || Utils.GetPrefabName(instance.gameObject) != nom) continue;
                var candidat = instance.GetComponent<Character>();
                if (candidat == null || candidat.IsDead() || !candidat.IsTamed() || EspritsLouve.EstEsprit(candidat)) continue;
                var distance = Vector3.Distance(candidat.transform.position, joueur.transform.position);
                // Rejected wolves within 15 m go into detail for the log; the last hungry one is
                // kept for the hint, and the nearest remaining wolf wins.
                if (distance > portee) { if (distance < 15f) detail += string.Format(" {0:0.0} m (trop loin)", distance); continue; }
                var apprivoisement = instance.GetComponent<Tameable>();
                if (apprivoisement != null && apprivoisement.IsHungry()) { affame = candidat; detail += string.Format(" {0:0.0} m (affamé)", distance); continue; }
                var procreation = instance.GetComponent<Procreation>();
                if (procreation != null && !procreation.ReadyForProcreation()) { detail += string.Format(" {0:0.0} m (pas prêt)", distance); continue; }
                if (distance < distanceMeilleure) { distanceMeilleure = distance; partenaire = candidat; }
            }
            if (partenaire == null)
            {
                if (detail.Length > 0 && diagnostics++ < 6)
                    Debug.Log("[" + Hote.Nom + "] Louve : loups apprivoisés écartés :" + detail);
                if (affame != null) Conseil(Textes.T("portee_affame", affame.GetHoverName()));
                return;
            }
            var petit = Petit(regles);
            // Adults and cubs within m_totalCheckRange are counted together; reaching
            // m_maxCreatures stops the attempt with a hint.
            if (SpawnSystem.GetNrOfInstances(regles.gameObject, joueur.transform.position, regles.m_totalCheckRange, false, false)
                    + (petit != null ? SpawnSystem.GetNrOfInstances(petit, joueur.transform.position, regles.m_totalCheckRange, false, false) : 0)
                >= regles.m_maxCreatures)
            {
                Conseil(Textes.T("portee_trop", regles.m_maxCreatures, regles.m_totalCheckRange));
                return;
            }
            // The attempt continues only when the roll is above m_pregnancyChance, so a chance of
            // 0.33 lets about two tries in three through.
            if (UnityEngine.Random.value <= regles.m_pregnancyChance) return;

            // Un cœur par essai réussi ; assez de cœurs lancent la gestation.
            regles.m_loveEffects.Create(joueur.transform.position, joueur.transform.rotation, null, 1f, -1);
            regles.m_loveEffects.Create(partenaire.transform.position, partenaire.transform.rotation, null, 1f, -1);
            var requis = Mathf.Max(1, regles.m_requiredLovePoints);
            // Saved love points are rounded back to an integer, so the first heart gives 1.
            var coeurs = Mathf.RoundToInt(Portee.Lire(joueur, Portee.CleAmour)) + 1;
            Debug.Log(string.Format("[{0}] Louve : cœur avec {1} à {2:0.0} m ({3}/{4})",
                Hote.Nom, partenaire.GetHoverName(), distanceMeilleure, coeurs, requis));
            // Below the required count the new total is saved and shown, for example 2/4.
            if (coeurs < requis)
            {
                Portee.Ecrire(joueur, Portee.CleAmour, coeurs);
                joueur.Message(MessageHud.MessageType.TopLeft, Textes.T("portee_coeur", partenaire.GetHoverName(), coeurs, requis));
                return;
            }
            // Reaching the count clears the love points and starts a full gestation; the litter
            // level is the larger of the minimum offspring level and the partner's level, so a
            // level-2 partner gives 2.
            joueur.m_customData.Remove(Portee.CleAmour);
            gestation = Mathf.Max(0.1f, Portee.GestationMinutes.Value) * 60f;
            Portee.Ecrire(joueur, Portee.CleGestation, gestation);
            Portee.Ecrire(joueur, Portee.CleNiveau, Mathf.Max(regles.m_minOffspringLevel, partenaire.GetLevel()));
            if (Portee.Effet != null) joueur.GetSEMan().AddStatusEffect(Portee.Effet, true, 0, 0f, -1);
            joueur.Message(MessageHud.MessageType.Center, Textes.T("portee_attente", partenaire.GetHoverName()));
            CompetenceLoup.Accouplement(joueur);
        }

        /// <summary>Fait naître sans attendre la portée en cours de gestation, s'il y en a une.</summary>
        public void MettreBasSiAttendue()
        {
            // Reads customData itself in case Update has not loaded the countdown yet.
            if (gestation < 0f) gestation = Portee.Restant(joueur);
            if (gestation > 0f) MettreBas();
        }

        private void MettreBas()
        {
            // State is cleared before the cub prefab is looked up, so a missing prefab still ends
            // the gestation without any birth.
            gestation = 0f;
            // A missing or zero stored level gives level 1.
            var niveau = Mathf.Max(1, Mathf.RoundToInt(Portee.Lire(joueur, Portee.CleNiveau)));
            joueur.m_customData.Remove(Portee.CleGestation);
            joueur.m_customData.Remove(Portee.CleNiveau);
            if (Portee.Effet != null) joueur.GetSEMan().RemoveStatusEffect(Portee.Effet.NameHash(), true);

            var regles = Portee.Modele();
            var petit = Petit(regles);
            if (petit == null)
            {
                Debug.LogWarning("[" + Hote.Nom + "] Louveteau introuvable : pas de naissance.");
                return;
            }
            // The integer Random.Range excludes its upper bound, so a maximum of 2 gives one or
            // two cubs.
            var nombre = UnityEngine.Random.Range(1, Mathf.Max(1, Portee.LouveteauxMax.Value) + 1);
            for (var i = 0; i < nombre; i++)
            {
                // Cubs are fanned over 90 degrees behind the player, at -45, 0 and 45 degrees for
                // three; each stands 1.3 m back and 0.3 m up, facing the player.
                var ecart = nombre == 1 ? 0f : Mathf.Lerp(-45f, 45f, i / (float)(nombre - 1));
                var direction = Quaternion.Euler(0f, ecart, 0f) * -joueur.transform.forward;
                var position = joueur.transform.position + direction * 1.3f + Vector3.up * 0.3f;
                var bebe = UnityEngine.Object.Instantiate(petit, position, Quaternion.LookRotation(-direction, Vector3.up));
                var animal = bebe.GetComponent<Character>();
                if (animal != null) { animal.SetTamed(true); animal.SetLevel(niveau); }
                if (regles != null) regles.m_birthEffects.Create(bebe.transform.position, Quaternion.identity, null, 1f, -1);
            }
            joueur.Message(MessageHud.MessageType.Center, nombre > 1
                ? Textes.T("portee_nes", nombre) : Textes.T("portee_ne"));
            CompetenceLoup.Naissance(joueur);
            Debug.Log(string.Format("[{0}] Portée de la louve : {1} x {2} (niveau {3})",
                Hote.Nom, nombre, petit.name, niveau));
        }

        /// <summary>Le prefab du petit de la race plutôt que celui d'un adulte.</summary>
        private static GameObject Petit(Procreation regles)
        {
            if (ZNetScene.instance == null) return null;
            // The Procreation offspring prefab is looked up by name in ZNetScene; Wolf_cub is used
            // when that lookup yields nothing.
            var offspring = regles != null && regles.m_offspring != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(regles.m_offspring)) : null;
            return offspring != null ? offspring : ZNetScene.instance.GetPrefab("Wolf_cub");
        }

        private void Conseil(string texte)
        {
            // Hints are limited to one every 30 seconds.
            if (Time.time < prochainConseil) return;
            prochainConseil = Time.time + 30f;
            joueur.Message(MessageHud.MessageType.TopLeft, texte);
        }
    }
}
