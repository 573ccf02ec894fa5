using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MelvoLin
{
    // Le temps d'un effet. Il naît de la moindre rune, il achève de lui-même.
    public class Ephemere : MonoBehaviour
    {
        private float debut;
        private float duree = 1f;
        private System.Action<float> suivre;
        /// <summary>
        /// Restarts the timer from now each call; duration is floored at 0.01 s so the per-frame
        /// division below never divides by zero or goes negative.
        /// </summary>
        public void Regler(float dureeVoulue, System.Action<float> aChaqueImage)
        {
            debut = Time.time;
            duree = Mathf.Max(0.01f, dureeVoulue);
            suivre = aChaqueImage;
        }

        private void Update()
        {
            // Normalised progress: with duree 2 s, 0.5 s after Regler gives t = 0.25; the callback
            // only ever sees t in [0, 1).
            float t = (Time.time - debut) / duree;
            // The object removes itself once its time is up, so the callback is never invoked with
            // t at or past 1.
            if (t >= 1f) { Destroy(gameObject); return; }
            suivre?.Invoke(t);
        }
    }

    // L'état de Fenrir : pour un temps, la louve grandit et ses marques s'embrasent.
    public class EtatFenrir : MonoBehaviour
    {
        /// <summary>
        /// A negative end time means "not active"; Finir relies on it to do nothing when called
        /// twice or before any start.
        /// </summary>
        private float fin = -1f;

        public void Demarrer(float duree)
        {
            // Calling Demarrer again while active extends the end time rather than stacking
            // growth, since size and glow are set, not multiplied.
            fin = Time.time + duree;
            AllureVisuelle allure = GetComponent<AllureVisuelle>();
            if (allure != null) allure.Grandeur = 1.3f;
            GetComponent<MarquesLouve>()?.Embraser(2.6f);
        }

        public void Finir()
        {
            // Guard so a repeat call or the automatic timeout does not reset size and glow a
            // second time.
            if (fin < 0f) return;
            fin = -1f;
            AllureVisuelle allure = GetComponent<AllureVisuelle>();
            if (allure != null) allure.Grandeur = 1f;
            GetComponent<MarquesLouve>()?.Embraser(1f);
        }

        private void Update()
        {
            // The fin > 0 test keeps the inactive -1 state from ending an effect that never
            // started.
            if (fin > 0f && Time.time > fin) Finir();
        }
    }

    // Tout ce que l'on voit et tout ce que l'on ressent, accroché au joueur.
    public class AuraLouve : MonoBehaviour
    {
        private Player joueur;
        private AllureVisuelle allure;
        private MarquesLouve marques;
        private SkinnedMeshRenderer peau;
        private ParticleSystem braises, givre, rayon, poussieres;
        private GameObject brume;
        private Light lune;
        private float prochain, forceLune;
        private bool court, froid, voile, sousLaLune;
        /// <summary>
        /// Starts at -1 so the first Regler sees a level change and tints the embers at least once.
        /// </summary>
        private int niveau = -1;

        public void Demarrer(Player louve, SkinnedMeshRenderer peauDeLaLouve)
        {
            joueur = louve; peau = peauDeLaLouve;
            allure = GetComponent<AllureVisuelle>();
            marques = GetComponent<MarquesLouve>();
        }

        private void Update()
        {
            // Nothing runs until Demarrer has supplied the player and the scene is loaded.
            if (joueur == null || allure == null || ZNetScene.instance == null) return;

            // State checks run at most five times a second; the moonlight fade and pulse below
            // still run every frame.
            if (Time.time >= prochain)
            {
                prochain = Time.time + 0.2f;
                try { Regler(); }
                catch (Exception e)
                {
                    // S'il arrive quoi que ce soit d'imprévu, seule s'éteint la magie visible de la louve.
                    Debug.LogWarning($"[{Hote.Nom}] Aura de la louve : {e.Message}");
                    // Disabling the component stops later frames from throwing and logging the
                    // same error again.
                    enabled = false; return;
                }
            }

            // La lune se lève et se couche : transition en douceur entre le jour et la nuit.
            forceLune = Mathf.MoveTowards(forceLune, sousLaLune ? 1f : 0f, Time.deltaTime * 0.9f);
            // Light fades at 0.9 per second, so going from dark to full takes about 1.1 s; it is
            // switched off near zero instead of drawing at zero intensity.
            if (lune != null) { lune.intensity = 1.1f * forceLune; lune.enabled = forceLune > 0.01f; }

            // L'éclat des marques : voilé dans la brume, battant sous la lune.
            if (marques != null)
                marques.Pulser(voile ? 0.35f
                              : (forceLune > 0.01f ? 1f + 0.3f * forceLune * (0.5f + 0.5f * Mathf.Sin(Time.time * 2.2f))
                                                   : 1f));
        }

        private void Regler()
        {
            // Level drives every threshold below: 10 for embers, 40 for mist, 45 for moonlight.
            int niv = CompetenceLoup.NiveauDe(joueur);
            Color col = Marques.Couleur(niv);
            // Tracks level so the ember gradient is rebuilt only when the colour can have changed.
            bool aChange = niv != niveau; niveau = niv;

            int pose = allure.Pose;
            Vector3 v = allure.Vitesse;
            float vh = new Vector2(v.x, v.z).magnitude;
            // Low two bits of the pose must both be clear to count as on the ground; bit 4 marks
            // the curled-up pose used by the mist.
            bool auSol = (pose & (AllureLouve.EnAir | AllureLouve.EnEsquive)) == 0;

            // Les braises : dès le niveau 10, au pas de course, au sol.
            court = niv >= 10 && auSol && vh > 5.2f;
            // Each effect is built lazily the first time its condition holds and then only
            // toggled, never rebuilt.
            if (court && braises == null) braises = Braises(col);
            if (braises != null)
            {
                // Recolour only on a level change; an existing gradient otherwise stays as it is.
                if (aChange) TeinterBraises(col);
                Emettre(braises, court);
            }

            // Le givre : dans le froid.
            froid = Froid();
            // Frost is shaped on the skin mesh, so it is never created without one.
            if (froid && givre == null && peau != null) givre = Givre();
            if (givre != null) Emettre(givre, froid);

            // La brume : recroquevillée dans sa sphère d'ombre, la louve n'est plus visible (niveau 40).
            voile = niv >= 40 && (pose & AllureLouve.Affut) != 0;
            if (voile && brume == null) brume = Brume();
            // SetActive only on a change, to avoid touching the object every tick.
            if (brume != null && brume.activeSelf != voile) brume.SetActive(voile);

            // Le rayon de lune : au niveau 45, immobile sous la lune, la nuit.
            sousLaLune = niv >= 45 && auSol && vh < 0.25f && EnvMan.IsNight() && !voile;
            // Lune creates both the beam and the dust together, which is why only rayon is tested
            // here.
            if (sousLaLune && rayon == null) Lune();
            if (rayon != null)
            {
                Emettre(rayon, sousLaLune);
                // Dust is driven with the beam; Emettre tolerates a null system.
                Emettre(poussieres, sousLaLune);
            }
        }

        private static void Emettre(ParticleSystem ps, bool actif)
        {
            if (ps == null) return;
            var emission = ps.emission;
            // Disabling emission lets existing particles finish their life instead of vanishing.
            if (emission.enabled != actif) emission.enabled = actif;
            // Only started when needed; a stopped system resumes when its effect is wanted again.
            if (actif && !ps.isPlaying) ps.Play();
        }

        private bool Froid()
        {
            // Weather cold counts anywhere; otherwise only the Mountain and DeepNorth biomes count
            // as cold.
            if (EnvMan.instance != null && (EnvMan.IsFreezing() || EnvMan.IsCold())) return true;
            Heightmap.Biome b = joueur.GetCurrentBiome();
            return b == Heightmap.Biome.Mountain || b == Heightmap.Biome.DeepNorth;
        }

        // Les braises : la louve laisse une traînée de pixels à chaque pas.
        private ParticleSystem Braises(Color couleur)
        {
            ParticleSystem ps = MagieLouve.Systeme("Braises", transform, new Vector3(0, 0.12f, 0),
                                                   MagieLouve.Pixels(), 160);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.07f);
            // Emitted per distance travelled, so a still wolf leaves no trail even while enabled.
            var emission = ps.emission; emission.rateOverDistance = new ParticleSystem.MinMaxCurve(5);
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.45f, 0.05f, 1.1f);
            MagieLouve.Flotter(ps, 0.6f, 0.9f);
            var taille = ps.sizeOverLifetime; taille.enabled = true;
            taille.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1f, 1, 0.15f));
            // Assigned before tinting because TeinterBraises works on the braises field, not on
            // the local.
            braises = ps;
            TeinterBraises(couleur);
            ps.Play(); return ps;
        }

        // Chaque pixel naît blanc et prend la teinte de la louve au fil de sa vie.
        private void TeinterBraises(Color couleur)
        {
            var main = braises.main; main.startColor = Color.white;
            var col = braises.colorOverLifetime; col.enabled = true;
            // Starting colour is set to white so the gradient alone decides the tint.
            col.color = MagieLouve.Degrade(Color.white, couleur, 1f, 1f, 0f, 0.2f);
        }

        // Le givre : le pelage blanchit en un souffle blanc qui traîne sur lui à petites disparitions.
        private ParticleSystem Givre()
        {
            ParticleSystem ps = MagieLouve.Systeme("Givre", transform, Vector3.zero, MagieLouve.Pixels(), 80);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.14f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.07f);
            // startColor du givre : un blanc froid (pur blanc + une touche de bleu).
            main.startColor = new Color(0.82f, 0.95f, 1f, 1f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.03f);
            var emission = ps.emission; emission.rateOverTime = new ParticleSystem.MinMaxCurve(11);
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.skinnedMeshRenderer = peau; shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            MagieLouve.Flotter(ps, 0.15f, 0.6f);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Alpha rises, dips to 0.25 mid-life, rises again and fades out, giving the flicker of
            // small disappearances.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                              new GradientAlphaKey(0.25f, 0.45f), new GradientAlphaKey(1f, 0.7f),
                              new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ps.Play(); return ps;
        }

        // La brume : le « vfx_Frost » de la chaîne, posé à ses pieds et qui la suit.
        // Seules restent les gerbes « frost » ; les autres et les lumières sont éteintes.
        private GameObject Brume()
        {
            GameObject frost = MagieLouve.Effet("vfx_Frost", transform.position, transform.rotation,
                                                null, 100000f, 1f);
            if (frost == null) return new GameObject("Louve_Brume");
            // Parented keeping its world position, so it follows the wolf from where it spawned.
            frost.name = "Louve_Brume"; frost.transform.SetParent(transform, true);

            foreach (ParticleSystem ps in frost.GetComponentsInChildren<ParticleSystem>(true))
            {
                var r = ps.GetComponent<ParticleSystemRenderer>();
                bool filamentFrost = r != null && r.sharedMaterial != null
                                     && r.sharedMaterial.name == "frost";
                // Every system whose material is not "frost" is silenced.
                if (!filamentFrost) { var em = ps.emission; em.enabled = false; continue; }
                // Le « frost » est teinté d'un gris froid.
                var main = ps.main;
                Color c = main.startColor.color;
                // Alpha keeps 90% of the original, clamped to [0, 1].
                main.startColor = new Color(0.34f, 0.38f, 0.46f, Mathf.Clamp01(c.a * 0.9f));
            }

            foreach (Light lumiere in frost.GetComponentsInChildren<Light>(true)) lumiere.enabled = false;
            return frost;
        }

        // La lune : un rayon d'argent venu du ciel et, dans sa colonne, une pluie fine de poussière.
        private void Lune()
        {
            Color argent = new Color(0.72f, 0.85f, 1f);

            rayon = MagieLouve.Systeme("RayonDeLune", transform, new Vector3(0, -0.1f, 0),
                                       MagieLouve.Lueur("louve_magie_rayon"), 6, true);
            MagieLouve.Rayons(rayon, argent, 11f, 1.5f, 3.2f, 0.34f);
            var emission = rayon.emission; emission.rateOverTime = new ParticleSystem.MinMaxCurve(1.1f);
            var shape = rayon.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;                     // un rond, pas un pavé
            shape.radius = 0.25f; shape.rotation = new Vector3(90, 0, 0);
            rayon.Play();

            // La poussière tombe dans la colonne du rayon.
            poussieres = MagieLouve.Systeme("PoussieresDeLune", transform, new Vector3(0, 3.2f, 0),
                                            MagieLouve.Pixels(), 60);
            var main = poussieres.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
            main.startColor = argent;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.045f);
            var em = poussieres.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(9);
            var forme = poussieres.shape;
            forme.enabled = true;
            forme.shapeType = ParticleSystemShapeType.Circle;        // un rond dans la colonne du rayon
            forme.radius = 0.8f; forme.rotation = new Vector3(90, 0, 0);
            MagieLouve.Flotter(poussieres, 0.12f, 0.5f);
            var col = poussieres.colorOverLifetime; col.enabled = true;
            col.color = MagieLouve.Degrade(Color.white, Color.white, 0f, 1f, 0f, 0.25f);
            poussieres.Play();

            // La lumière posée sur elle, froide comme un clair de lune.
            GameObject lumiere = new GameObject("Louve_LumiereDeLune");
            lumiere.transform.SetParent(transform, false);
            lumiere.transform.localPosition = new Vector3(0, 2.2f, 0);
            lune = lumiere.AddComponent<Light>();
            lune.type = LightType.Point; lune.shadows = LightShadows.None;
            // Starts at zero; Update fades it in through forceLune.
            lune.color = argent; lune.range = 6f; lune.intensity = 0f;
        }
    }

    // DEUX ESPRITS
    //
    // Deux loups-esprits, apprivoisés pour trente secondes, qui suivent la louve.
    public static class EspritsLouve
    {
        public static readonly int CleNiveau = "louve_esprit".GetStableHashCode();
        public static readonly int CleFin = "louve_esprit_fin".GetStableHashCode();
        public static readonly int CleMaitresse = "louve_esprit_de".GetStableHashCode();
        public static readonly int CleVie = "louve_esprit_vie".GetStableHashCode();
        public const float Duree = 30f;

        // La vie d'un esprit : quatre à huit fois celle d'un loup, selon le niveau au-delà de 35.
        public static float Vie(Character loup, int niveau)
            => loup.GetMaxHealthBase() * (4f + 4f * Mathf.Clamp01((niveau - 35) / 65f));

        public static void Invoquer(Player joueur, int niveau)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Wolf") : null;
            // Without the wolf prefab or a network session nothing is summoned.
            if (prefab == null || ZNet.instance == null) return;

            // Ils repartent au bout de trente secondes.
            long fin = (long)((ZNet.instance.GetTimeSeconds() + Duree) * 1000);

            // One spirit on each side, 1.7 m left and right and 0.9 m ahead.
            for (int cote = 0; cote < 2; cote++)
            {
                Vector3 pos = joueur.transform.position
                              + joueur.transform.right * (cote == 0 ? -1.7f : 1.7f)
                              + joueur.transform.forward * 0.9f;
                // Snaps to the ground only if it lies within 3 m of the player's height, so a
                // cliff or overhang does not teleport the spirit.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float sol, 1000)
                    && sol > pos.y - 3f && sol < pos.y + 3f) pos.y = sol;
                pos.y += 0.25f;

                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, joueur.transform.rotation);

                var nview = go.GetComponent<ZNetView>();
                ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // Without a network record the spirit could not be marked or timed, so it is
                // removed.
                if (z == null) { UnityEngine.Object.Destroy(go); continue; }

                // Clamped to 1..100 so the stored level is always positive; EstEsprit depends on
                // that.
                z.Set(CleNiveau, Mathf.Clamp(niveau, 1, 100));
                z.Set(CleFin, fin);
                z.Set(CleMaitresse, joueur.GetPlayerID());     // pour la retrouver s'il la perd

                MonsterAI ia = go.GetComponent<MonsterAI>();
                if (ia != null) { ia.MakeTame(); ia.SetFollowTarget(joueur.gameObject); }       // et il la suit
                else go.GetComponent<Character>()?.SetTamed(true);

                Character loup = go.GetComponent<Character>();
                if (loup != null)
                {
                    // La vie, décidée d'avance et gardée dans sa fiche.
                    float vie = Vie(loup, niveau);
                    // Health is saved in the record so the owner can restore it after a reload
                    // resets it.
                    z.Set(CleVie, vie);
                    loup.SetMaxHealth(vie); loup.SetHealth(vie);
                }

                // The Character.Start patch may already have added it.
                if (go.GetComponent<EspritLouve>() == null) go.AddComponent<EspritLouve>();
                MagieLouve.Lancer(joueur, Sorte.EspritApparait, pos, joueur.transform.forward);
            }
        }

        // UN LOUP-ESPRIT ET SA MAGIE

        // La distinction d'avec un loup normal, posée par le tour de création.
        public static bool EstEsprit(Component c)
        {
            var nview = c != null ? c.GetComponent<ZNetView>() : null;
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Any positive stored level marks a spirit; ordinary wolves have no key and read 0.
            return z != null && z.GetInt(CleNiveau, 0) > 0;
        }

        // 1) Un esprit chargé de nouveau reprend son allure.
        [HarmonyPatch(typeof(Character), "Start")]
        public static class Esprit_Allure_Patch
        {
            public static void Postfix(Character __instance)
            {
                // Players are skipped first, the cheapest test.
                if (__instance is Player) return;
                if (__instance.GetComponent<EspritLouve>() != null) return;
                if (!EstEsprit(__instance)) return;
                __instance.gameObject.AddComponent<EspritLouve>();
            }
        }

        // 2) Un esprit ne laisse aucun butin.
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        public static class Esprit_Butin_Patch
        {
            /// <summary>
            /// Returning false skips the original drop logic for spirits.
            /// </summary>
            public static bool Prefix(CharacterDrop __instance) => !EstEsprit(__instance);
        }

        // 3) Un esprit ne fait pas de petits.
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        public static class Esprit_Petits_Patch
        {
            public static bool Prefix(Procreation __instance) => !EstEsprit(__instance);
        }
    }

    // UN LOUP-ESPRIT
    //
    // Pelage sombre et lueur à la couleur de la louve ; il résiste aux coups et repart à la fin de son temps.
    // Sa vie est décidée d'avance et gardée dans sa fiche.
    public class EspritLouve : MonoBehaviour
    {
        private ZNetView nview;
        private Character loup;
        private Color couleur;
        private float prochain;
        private bool parti;
        private Material materiau;

        private static readonly int IdCouleur = Shader.PropertyToID("_Color");
        private static readonly int IdEmission = Shader.PropertyToID("_EmissionColor");

        private void Start()
        {
            nview = GetComponent<ZNetView>();
            loup = GetComponent<Character>();
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Falls back to level 1 colour if the record is missing.
            couleur = Marques.Couleur(z != null ? z.GetInt(EspritsLouve.CleNiveau, 1) : 1);

            // Il résiste aux coups, aux lames et aux flèches.
            if (loup != null)
            {
                // Only blunt, slash and pierce are raised; other damage types keep the wolf's own
                // modifiers.
                Resister(ref loup.m_damageModifiers.m_blunt);
                Resister(ref loup.m_damageModifiers.m_slash);
                Resister(ref loup.m_damageModifiers.m_pierce);
            }

            try
            {
                // The largest skinned mesh by vertex count is taken as the body.
                SkinnedMeshRenderer cape = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                           .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0)
                                           .FirstOrDefault();
                if (cape != null)
                {
                    // Reading material makes a per-instance copy, so only this wolf darkens.
                    var mat = cape.material;     // assombri
                    materiau = mat;              // détruite avec lui dans OnDestroy
                    mat.SetColor(IdCouleur, new Color(0.10f, 0.11f, 0.14f, 1f));
                    mat.EnableKeyword("_EMISSION"); mat.SetColor(IdEmission, couleur * 0.85f);

                    ParticleSystem aura = MagieLouve.Systeme("AuraEsprit",
                                                             cape.transform.parent != null
                                                                 ? cape.transform.parent : transform,
                                                             Vector3.zero, MagieLouve.Pixels(), 120);
                    var main = aura.main;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
                    main.startColor = Color.white;
                    main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
                    var em = aura.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(26);
                    var shape = aura.shape;
                    shape.enabled = true; shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                    shape.skinnedMeshRenderer = cape; shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                    var col = aura.colorOverLifetime; col.enabled = true;
                    col.color = MagieLouve.Degrade(Color.white, couleur, 0f, 1f, 0f, 0.2f);
                    aura.Play();
                }

                GameObject lueur = new GameObject("Louve_LueurEsprit");
                lueur.transform.SetParent(transform, false);
                lueur.transform.localPosition = new Vector3(0, 0.9f, 0);
                Light lt = lueur.AddComponent<Light>();
                lt.type = LightType.Point; lt.shadows = LightShadows.None;
                lt.color = couleur; lt.range = 4f; lt.intensity = 1.3f;
            }
            catch (Exception e)
            {
                // Failure here only loses the looks; resistances above are already applied.
                Debug.LogWarning($"[{Hote.Nom}] Allure d'un loup-esprit : {e.Message}");
            }
        }

        private void OnDestroy()
        {
            if (materiau != null) Destroy(materiau);
        }

        // Au moins résistant, sans rien enlever à une résistance plus forte.
        private static void Resister(ref HitData.DamageModifier modificateur)
        {
            // Stronger or ignoring modifiers are kept as they are.
            if (modificateur == HitData.DamageModifier.Resistant
                || modificateur == HitData.DamageModifier.VeryResistant
                || modificateur == HitData.DamageModifier.Immune
                || modificateur == HitData.DamageModifier.Ignore) return;
            modificateur = HitData.DamageModifier.Resistant;
        }

        private void Update()
        {
            // Checked twice a second; once departed, nothing more runs.
            if (parti || Time.time < prochain || nview == null || !nview.IsValid() || ZNet.instance == null) return;
            prochain = Time.time + 0.5f;

            ZDO z = nview.GetZDO();

            // Seul le propriétaire veille sur l'esprit.
            if (!nview.IsOwner()) return;

            // La vie décidée à sa création lui revient si elle a été remise à zéro.
            float vie = z.GetFloat(EspritsLouve.CleVie, 0f);
            // The 1-point margin avoids resetting over float rounding.
            if (vie > 0f && loup != null && loup.GetMaxHealth() < vie - 1f) loup.SetMaxHealth(vie);

            // S'il a perdu sa maîtresse, il la retrouve.
            MonsterAI ia = GetComponent<MonsterAI>();
            if (ia != null && ia.GetFollowTarget() == null)
            {
                // Only found if that player is currently loaded.
                Player maitresse = Player.GetPlayer(z.GetLong(EspritsLouve.CleMaitresse, 0L));
                if (maitresse != null) ia.SetFollowTarget(maitresse.gameObject);
            }

            // Son temps n'est pas fini.
            if (ZNet.instance.GetTimeSeconds() * 1000 < z.GetLong(EspritsLouve.CleFin, 0L)) return;

            // Set before destroying so no later tick repeats the departure.
            parti = true;
            Vector3 pos = transform.position;
            Player joueurLocal = Player.m_localPlayer;
            if (joueurLocal != null && Louve.EstLouve(joueurLocal))
                MagieLouve.Lancer(joueurLocal, Sorte.EspritDisparait, pos, Vector3.forward);
            else
                // Sans louve ici, un simple effet à la couleur de l'esprit.
                MagieLouve.Effet("vfx_odin_despawn", pos + Vector3.up * 0.5f, Quaternion.identity, couleur, 0f, 1f);
            // Destroyed through the network scene so all peers drop it.
            ZNetScene.instance.Destroy(gameObject);
        }
    }
    // LES LOUPS SAUVAGES

    // Les loups sauvages épargnent la louve, sauf si on les provoque : alors toute la meute
    // proche s'en prend à elle pendant deux minutes.
    public static class LoupsSauvages
    {
        public static readonly int CleProvoque = "louve_provoque".GetStableHashCode();
        private const float Rancune = 120f;
        private const float Meute = 16f;

        public static bool EstLoupSauvage(Character c)
            => c != null && (c.m_name == "$enemy_wolf" || c.m_name == "$enemy_wolfcub")
               && !c.IsTamed();

        private static ZDO Fiche(Character c)
        {
            ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        public static bool Provoque(Character loup)
        {
            ZDO z = Fiche(loup);
            return z != null && ZNet.instance != null
                   && z.GetLong(CleProvoque, 0L) > (long)(ZNet.instance.GetTimeSeconds() * 1000);       // toujours la rancune
        }

        // Un loup sauvage ne voit pas la louve comme une ennemie, sauf s'il a été provoqué.
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
        public static class Loups_Paix_Patch
        {
            public static void Postfix(Character a, Character b, ref bool __result)
            {
                // Only an existing hostility is ever removed; nothing is made an enemy here.
                if (!__result) return;                          // déjà en paix
                if (!(b is Player)) return;                     // seulement envers un joueur
                if (Louve.EstLouve(b) == false) return;          // qui est la louve
                if (!LoupsSauvages.EstLoupSauvage(a)) return;   // et seulement les loups sauvages
                if (LoupsSauvages.Provoque(a)) return;          // sauf s'ils ont été provoqués
                // Peace is one-sided here: only the wolf's view of the she-wolf is changed.
                __result = false;
            }
        }

        // Au premier « RPC_Damage » reçu de la louve, tous les loups assez proches s'émeuvent.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        public static class Loups_Morsure_Patch
        {
            public static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || ZNet.instance == null) return;
                if (!LoupsSauvages.EstLoupSauvage(__instance)) return;
                Character attaquant = hit.GetAttacker();
                if (!(attaquant is Player) || !Louve.EstLouve(attaquant)) return;     // seule la louve attire la meute

                // Grudge lasts 120 s; each new hit pushes it forward again.
                long fin = (long)((ZNet.instance.GetTimeSeconds() + Rancune) * 1000);
                foreach (Character autre in Character.GetAllCharacters())
                {
                    if (!LoupsSauvages.EstLoupSauvage(autre)) continue;
                    // Pack radius is 16 m from the wolf that was hit, the hit wolf included.
                    if (Vector3.Distance(autre.transform.position, __instance.transform.position) > Meute) continue;
                    ZNetView nview = autre.GetComponent<ZNetView>();
                    // Peers that do not own a wolf skip it, so only owned wolves are marked from
                    // this peer.
                    if (nview != null && nview.IsValid() && nview.IsOwner())               // le propriétaire de chaque monstre est le seul maître de son temps
                        nview.GetZDO().Set(CleProvoque, fin);
                }
            }
        }
    }
}
