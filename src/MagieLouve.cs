/*
 * Sends a requested magic effect to every player and, on each one, builds it from game effect
 * prefabs recoloured to the player's colour, plus sparks, runes, trails, ray columns and flashes
 * of light made here. Lancer sends the kind as a number over RPC. Jouer receives it, takes the
 * colour from the player's level, and a switch maps each kind to a mix of Effet spawns and the
 * builders below. Game prefabs are instantiated without network setup, stripped of their Aoe
 * damage, tinted hue by hue and destroyed on a timer. Materials and embedded images are looked up
 * once and kept in two static dictionaries shared by every builder. Each particle builder starts
 * from Systeme, which hands back a stopped, empty system that the caller configures and then
 * plays.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using System.Linq;

namespace MelvoLin
{
    /// Les sons et les effets de la magie.
    ///
    /// Les effets de base sont ceux du jeu lui-même (fx_Fader_Roar, fx_JotunWitch_MagicBlast, fx_ShieldCharge_5,
    /// fx_summon_spirit_spawn, vfx_odin_despawn, fx_perfectdodge…) : le jeu a déjà tout ce qu'il faut pour faire
    /// de la magie. On leur ajoute ses propres couleurs — en changeant la teinte de chaque particule, jamais sa
    /// force — et, lorsque le jeu n'en a pas, ses propres étincelles, ses propres rayons de lumière et sa propre
    /// lumière. Chaque matière est lue une fois puis gardée pour la suite, et la matière des particules est
    /// reprise du jeu pour que les étincelles s'accordent avec ce qui les entoure.
    public static class MagieLouve
    {
        // la demande d'effet est envoyée à tous les joueurs
        public const string Rpc = "Louve_Magie";

        /// <summary>
        /// Only the sender needs a live network view. The kind travels as an int, so Jouer must
        /// cast it back to Sorte. A null player or an invalid view sends nothing and raises
        /// nothing.
        /// </summary>
        public static void Lancer(Player louve, Sorte sorte, Vector3 point, Vector3 direction)
        {
            ZNetView vue = louve != null ? louve.GetComponent<ZNetView>() : null;
            if (vue != null && vue.IsValid())
                vue.InvokeRPC(ZNetView.Everybody, Rpc, (int)sorte, point, direction);
        }

        /// Joué chez chaque joueur. Un effet du jeu qui n'existerait plus ne joue simplement pas.
        public static void Jouer(Player louve, int sorte, Vector3 point, Vector3 direction)
        {
            // A null player stops here, because both the colour and the trail parent are read from
            // it.
            if (louve == null) return;
            // A failing builder or lookup is caught below and logged with the kind number. Effects
            // already spawned before the failure stay in the world.
            try
            {
                // The tint follows the player's level, so the same spell looks different at each
                // rank. Every builder in this switch gets this one colour.
                Color couleur = Marques.Couleur(CompetenceLoup.NiveauDe(louve));
                LouveJoueur etat = Louve.Etat(louve);
                // The visual body may be absent. Trails and the Fenrir state attach to it, so
                // those steps are skipped when it is null, while the world-space effects still
                // play.
                GameObject visuel = etat != null ? etat.Visuel : null;
                Vector3 haut = Vector3.up;
                // A number with no matching case falls through the switch and shows nothing.
                switch ((Sorte)sorte)
                {
                    // Heights are offsets up from the given point. Here 60 sparks at speed 9 last
                    // 0.5 to 1.1 s, and the light reaches 15 at intensity 3.5 for 0.9 s.
                    case Sorte.Hati:
                        Effet("fx_Fader_Roar", point + haut * 0.9f, Quaternion.identity, couleur);
                        Effet("fx_JotunWitch_MagicBlast", point + haut * 0.7f, Quaternion.identity, couleur);
                        Etincelles(point + haut, couleur, 60, 9f, 1.1f, 0.09f);
                        Eclat(point + haut * 1.2f, couleur, 15f, 0.9f, 3.5f);
                        break;
                    case Sorte.BondDepart:
                        // The trail rides on the moving body and emits for 0.45 s, and its points
                        // stay visible for the default 0.5 s.
                        if (visuel != null) Trainee(visuel.transform, Uni(couleur), 0.45f, 0.9f);
                        Etincelles(point + haut * 0.4f, couleur, 16, 2.5f, 0.6f, 0.07f);
                        break;
                    case Sorte.BondArrivee:
                        Effet("fx_ShieldCharge_5", point + haut * 0.3f, Quaternion.identity, couleur);
                        Etincelles(point + haut * 0.5f, couleur, 34, 5f, 0.8f, 0.08f);
                        Eclat(point + haut * 0.6f, couleur, 7f, 0.45f, 2.6f);
                        break;
                    case Sorte.EspritApparait:
                        Effet("fx_summon_spirit_spawn", point, Quaternion.identity, couleur);
                        Eclat(point + haut, couleur, 8f, 1.2f, 2.4f);
                        break;
                    case Sorte.EspritDisparait:
                        Effet("vfx_odin_despawn", point + haut * 0.5f, Quaternion.identity, couleur);
                        // A montee of 1.4 gives a gravity of -0.168, so these sparks drift upward
                        // much more than with the default of -0.048.
                        Etincelles(point + haut * 0.7f, couleur, 26, 1.6f, 1.6f, 0.08f, montee: 1.4f);
                        break;
                    case Sorte.BifrostDepart:
                        // The rainbow trail ignores the level colour and keeps its own fixed keys.
                        if (visuel != null) Trainee(visuel.transform, ArcEnCiel(), 0.36f, 1.5f, 0.75f);
                        // The dodge effect is turned to face the travel direction. Regard falls
                        // back to no rotation when the direction is near zero.
                        Effet("fx_perfectdodge", point + haut * 0.7f, Regard(direction), couleur);
                        Eclat(point + haut, couleur, 9f, 0.4f, 3f);
                        break;
                    case Sorte.BifrostArrivee:
                        Effet("fx_JotunWitch_MagicBlast", point + haut * 0.7f, Quaternion.identity, couleur);
                        Etincelles(point + haut * 0.7f, couleur, 40, 6f, 0.9f, 0.08f);
                        Eclat(point + haut, couleur, 10f, 0.6f, 3.2f);
                        break;
                    case Sorte.Ragnarok:
                        Effet("fx_GP_Activation", point, Quaternion.identity, couleur);
                        Effet("fx_Fader_Roar", point + haut, Quaternion.identity, couleur);
                        // A column 16 high of three rays, each 1.68 to 2.4 wide, lasts 2.6 s, and
                        // its object is destroyed at 3.1 s.
                        Colonne(point, couleur, 16f, 2.6f, 2.4f);
                        Eclat(point + haut * 2f, couleur, 20f, 1.6f, 4f);
                        break;
                    case Sorte.Fenrir:
                        Effet("fx_GP_Activation", point, Quaternion.identity, couleur);
                        Effet("fx_fenring_icenova", point, Quaternion.identity, couleur);
                        Eclat(point + haut * 1.5f, couleur, 16f, 1.2f, 4f);
                        if (visuel != null)
                            (visuel.GetComponent<EtatFenrir>() ?? visuel.AddComponent<EtatFenrir>()).Demarrer(22f);
                        break;
                    case Sorte.FenrirFin:
                        if (visuel != null)
                        {
                            // FenrirFin only ends a state that is found on the visual. Without
                            // one, the burst below still plays.
                            EtatFenrir fenrir = visuel.GetComponent<EtatFenrir>();
                            if (fenrir != null) fenrir.Finir();
                        }
                        Effet("fx_JotunWitch_MagicBlast", point + haut, Quaternion.identity, couleur);
                        Etincelles(point + haut, couleur, 70, 8f, 1.5f, 0.1f);
                        break;
                    case Sorte.Rune:
                        // The rune sits 0.35 above the point, while its sparks start at the point
                        // itself.
                        Rune(point + haut * 0.35f, couleur);
                        Etincelles(point, couleur, 10, 2.2f, 0.5f, 0.06f);
                        break;
                    case Sorte.Festin:
                        Effet("vfx_ghost_death", point, Quaternion.identity, couleur);
                        // This second effect is placed on the player's centre, not on the given
                        // point.
                        Effet("fx_Potion_frostresist", louve.GetCenterPoint(), Quaternion.identity, couleur);
                        break;
                    case Sorte.Ecorce:
                        Effet("fx_GoblinShieldHit", louve.GetCenterPoint(), Quaternion.identity, couleur);
                        break;
                    case Sorte.Voile:
                        Etincelles(point, couleur, 30, 4f, 0.7f, 0.08f);
                        Eclat(point, couleur, 6f, 0.35f, 2.4f);
                        break;
                }
            }
            catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Magie de la louve (" + sorte + ") : " + e.Message); }
        }

        // L'effet regarde dans la direction donnée ; sans direction, il garde sa rotation de base.
        static Quaternion Regard(Vector3 direction)
        {
            // Any vector shorter than about 0.032 counts as no direction, which keeps LookRotation
            // away from a zero vector.
            return direction.sqrMagnitude > 0.001f ? Quaternion.LookRotation(direction) : Quaternion.identity;
        }

        // ---------------------------------------------------------------- les effets du jeu

        static readonly Dictionary<string, Material> Matieres = new Dictionary<string, Material>();
        /// <summary>
        /// Textures are cached by resource name. The Matieres dictionary above holds game materials
        /// under their own names, copies under "lueur:" plus the image name, and the fallback under
        /// "secours".
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        /// Que font les prefabs du jeu ? Le nombre de systèmes et de lumières de chacun, les matières
        /// reprises, les images embarquées, puis nos propres systèmes.
        public static string EssaiBanc(string dossier)
        {
            // Each listed prefab is spawned at the origin with a fixed orange tint. Its particle
            // systems and lights are counted, inactive children included, and it is then destroyed
            // at once. A prefab that cannot be found is reported as ABSENT.
            StringBuilder sb = new StringBuilder();
            string[] prefabs = new[] { "fx_Fader_Roar", "fx_JotunWitch_MagicBlast", "fx_ShieldCharge_5",
                "fx_summon_spirit_spawn", "vfx_odin_despawn", "fx_perfectdodge", "fx_GP_Activation", "fx_fenring_icenova",
                "vfx_ghost_death", "fx_Potion_frostresist", "fx_GoblinShieldHit", "vfx_Frost" };
            foreach (string prefab in prefabs)
            {
                GameObject eff = Effet(prefab, Vector3.zero, Quaternion.identity, new Color(1f, 0.47f, 0f));
                sb.Append(prefab).Append(eff == null ? " ABSENT" : " " + eff.GetComponentsInChildren<ParticleSystem>(true).Length +
                    " systèmes, " + eff.GetComponentsInChildren<Light>(true).Length + " lumières").Append(" | ");
                if (eff != null) UnityEngine.Object.Destroy(eff);
            }
            // Pixels falls back to Secours and Lueur always builds a material, so reading .name
            // here never meets a null.
            sb.Append("matières : pixels « " + Pixels().name + " », lueur « " + Lueur("louve_magie_rune").name + " » | images : ");
            // Texture is called up to three times per name, but only the first call reads the
            // resource; the others hit the cache.
            sb.Append(string.Join(", ", new[] { "louve_magie_rune", "louve_magie_rayon", "louve_magie_trainee" }
                .Select(t => t + (Texture(t) != null ? " " + Texture(t).width + "x" + Texture(t).height : " ABSENTE")).ToArray()));
            // The builders run once at the origin in red. Etincelles, Rune and Colonne schedule
            // their own destruction, and Eclat hands its light to Ephemere.
            Etincelles(Vector3.zero, Color.red, 20, 3f, 0.5f, 0.08f);
            Rune(Vector3.zero, Color.red);
            Colonne(Vector3.zero, Color.red, 10f, 1f, 2f);
            Eclat(Vector3.zero, Color.red, 5f, 0.5f, 2f);
            sb.Append(" | nos systèmes : fabriqués");
            return sb.ToString();
        }

        /// Une image embarquée dans le mod, lue une fois puis gardée.
        public static Texture2D Texture(string nom)
        {
            // A cached texture that Unity has since destroyed compares equal to null, so it is
            // read again instead of being returned dead.
            Texture2D image;
            if (Textures.TryGetValue(nom, out image) && image != null) return image;
            // The resource name is the given name plus ".png". An absent resource returns null
            // without caching, so each later call looks again.
            using (System.IO.Stream f = typeof(MagieLouve).Assembly.GetManifestResourceStream(nom + ".png"))
            {
                if (f == null) return null;
                byte[] octets = new byte[f.Length];
                // Read can return fewer bytes than asked. The loop keeps reading until the buffer
                // is full or the stream gives nothing more.
                for (int lu = 0; lu < octets.Length; )
                {
                    int r = f.Read(octets, lu, octets.Length - lu);
                    if (r <= 0) break;
                    lu += r;
                }
                // LoadImage resizes the texture to the decoded image, so the 2x2 size does not
                // last. Clamp keeps an edge from wrapping onto the opposite side.
                image = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Louve_" + nom, wrapMode = TextureWrapMode.Clamp };
                ImageConversion.LoadImage(image, octets);
                // This assignment both stores the texture in the cache and returns it.
                return Textures[nom] = image;
            }
        }

        /// La matière des pixels, prise chez le jeu ; une matière de secours à défaut.
        public static Material Pixels()
        {
            // The first material named pixel_additive found in these prefabs, tried in this order,
            // is shared as is and not copied. Colour must therefore come from particle colours,
            // never from changes to this material.
            return MatiereDuJeu("pixel_additive", "fx_perfectdodge", "fx_ShieldCharge_1", "fx_Fader_Roar")
                ?? Secours();
        }

        /// Une image mise sur la matière des lueurs du jeu — rune, rayon, traînée.
        public static Material Lueur(string image)
        {
            // The "lueur:" prefix keeps these copies apart from game materials stored in the same
            // dictionary under their own names.
            string cle = "lueur:" + image;
            Material matiere;
            if (Matieres.TryGetValue(cle, out matiere) && matiere != null) return matiere;
            Material modele = MatiereDuJeu("light_glow", "fx_GP_Activation", "fx_Potion_frostresist", "vfx_Potion_health_medium");
            // A copy is made so that setting its image never alters the game's shared glow
            // material. Without the image resource, the copy keeps the template's own texture.
            matiere = new Material(modele != null ? modele : Secours()) { name = "Louve_" + image };
            Texture2D pixels = Texture(image);
            if (pixels != null) matiere.mainTexture = pixels;
            return Matieres[cle] = matiere;
        }

        /// <summary>
        /// Scans the prefabs in the order given, inactive children included, and caches the first
        /// shared material whose name matches exactly. Nothing is cached when nothing matches or
        /// when there is no scene yet, so a call made before the scene loads tries again later.
        /// </summary>
        static Material MatiereDuJeu(string nom, params string[] prefabs)
        {
            Material matiere;
            if (Matieres.TryGetValue(nom, out matiere) && matiere != null) return matiere;
            if (ZNetScene.instance != null)
                foreach (string prefab in prefabs)
                {
                    GameObject pf = ZNetScene.instance.GetPrefab(prefab);
                    if (pf == null) continue;
                    foreach (ParticleSystemRenderer rendu in pf.GetComponentsInChildren<ParticleSystemRenderer>(true))
                        if (rendu.sharedMaterial != null && rendu.sharedMaterial.name == nom)
                            return Matieres[nom] = rendu.sharedMaterial;
                }
            return null;
        }

        // une matière de secours, quand le jeu n'a rien sous la main
        static Material Secours()
        {
            Material m;
            if (Matieres.TryGetValue("secours", out m) && m != null) return m;
            // The fallback is built once with the Sprites/Default shader and then reused from the
            // cache.
            return Matieres["secours"] = new Material(Shader.Find("Sprites/Default")) { name = "Louve_Secours" };
        }

        /// Fait un effet du jeu, local et automatiquement effacé.
        public static GameObject Effet(string prefab, Vector3 position, Quaternion rotation,
            Color? teinte = null, float duree = 0f, float luminosite = 1f)
        {
            // Any failure, from lookup to tinting, is logged with the prefab name and returns
            // null, just as a missing prefab does.
            try
            {
                GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (pf == null) return null;
                // sans réseau : l'effet reste chez ce joueur.
                bool avant = false; GameObject instance;
                // The flag is static and shared by all views. It is set only around this one
                // Instantiate and restored in finally, even if Instantiate throws.
                try { avant = ZNetView.m_forceDisableInit; ZNetView.m_forceDisableInit = true; instance = UnityEngine.Object.Instantiate(pf, position, rotation); }
                finally { ZNetView.m_forceDisableInit = avant; }
                // Aoe endommage et repousse : on n'en garde que le rendu.
                foreach (Aoe aoe in instance.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.Destroy(aoe);
                // Tinting reaches every child renderer and light, after the damage parts are gone
                // and before the timer is set.
                if (teinte.HasValue) Teindre(instance, teinte.Value, luminosite);
                TimedDestruction temps = instance.GetComponent<TimedDestruction>();
                // An explicit duree wins. Otherwise the prefab's own timeout plus 0.5 s is used,
                // so a timeout of 4 s becomes 4.5 s. With neither, the object lasts 8 s.
                UnityEngine.Object.Destroy(instance, duree > 0f ? duree : (temps != null ? temps.m_timeout + 0.5f : 8f));
                return instance;
            }
            catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Effet " + prefab + " : " + e.Message); return null; }
        }

        /// Change la couleur de tout ce qu'un effet du jeu montre : particules, lumières, traînées. Ce qui est
        /// presque blanc garde sa couleur du jeu.
        public static void Teindre(GameObject objet, Color couleur, float luminosite = 1f)
        {
            // The target colour is split once into hue and saturation. Its value goes unused, so
            // each part keeps its own brightness.
            float teinte, saturation, valeur;
            Color.RGBToHSV(couleur, out teinte, out saturation, out valeur);
            foreach (ParticleSystem ps in objet.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // The start colour is always retinted. The other colour modules are retinted only
                // when enabled, since a disabled module draws nothing.
                main.startColor = Teinte(main.startColor, teinte, saturation, luminosite);
                ParticleSystem.ColorOverLifetimeModule vie = ps.colorOverLifetime;
                if (vie.enabled) vie.color = Teinte(vie.color, teinte, saturation, luminosite);
                ParticleSystem.ColorBySpeedModule vitesse = ps.colorBySpeed;
                if (vitesse.enabled) vitesse.color = Teinte(vitesse.color, teinte, saturation, luminosite);
                ParticleSystem.TrailModule traine = ps.trails;
                if (traine.enabled)
                {
                    traine.colorOverLifetime = Teinte(traine.colorOverLifetime, teinte, saturation, luminosite);
                    traine.colorOverTrail = Teinte(traine.colorOverTrail, teinte, saturation, luminosite);
                }
            }
            foreach (Light lumiere in objet.GetComponentsInChildren<Light>(true))
                lumiere.color = Teinte(lumiere.color, teinte, saturation, 1f);
            foreach (TrailRenderer trait in objet.GetComponentsInChildren<TrailRenderer>(true))
                trait.colorGradient = Teinte(trait.colorGradient, teinte, saturation, luminosite);
            foreach (LineRenderer trait in objet.GetComponentsInChildren<LineRenderer>(true))
                trait.colorGradient = Teinte(trait.colorGradient, teinte, saturation, luminosite);
        }

        // Ce qui est coloré est repris nuance par nuance ; ce qui est du blanc presque pur reste du blanc.
        static Color Teinte(Color c, float teinte, float saturation, float luminosite)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Worked case: a part with saturation 0.8 under a fully saturated target gets 0.8*0.35
            // + 1*0.65 = 0.93 and the target hue, but keeps its value. A part with saturation
            // below 0.12 keeps its colour. The HDR flag keeps values above 1 from being clipped.
            Color nouveau = s < 0.12f ? c : Color.HSVToRGB(teinte, Mathf.Clamp01(s * 0.35f + saturation * 0.65f), v, true);
            // luminosite scales every part, near-white ones too, and alpha always stays the
            // original.
            return new Color(nouveau.r * luminosite, nouveau.g * luminosite, nouveau.b * luminosite, c.a);
        }

        static Gradient Teinte(Gradient g, float teinte, float saturation, float luminosite)
        {
            // colorKeys hands back a copy, so the edited keys go onto a new Gradient. The original
            // gradient, which the prefab may share, is left as it was.
            if (g == null) return null;
            GradientColorKey[] cles = g.colorKeys;
            for (int i = 0; i < cles.Length; i++)
                cles[i].color = Teinte(cles[i].color, teinte, saturation, luminosite);
            Gradient nouveau = new Gradient { mode = g.mode };
            nouveau.SetKeys(cles, g.alphaKeys);
            return nouveau;
        }

        static ParticleSystem.MinMaxGradient Teinte(ParticleSystem.MinMaxGradient g, float teinte, float saturation, float luminosite)
        {
            // Each mode is rebuilt from the same fields it reads, so a two-colour random range
            // stays a range with both ends retinted.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Teinte(g.color, teinte, saturation, luminosite));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Teinte(g.colorMin, teinte, saturation, luminosite),
                        Teinte(g.colorMax, teinte, saturation, luminosite));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Teinte(g.gradient, teinte, saturation, luminosite));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Teinte(g.gradientMin, teinte, saturation, luminosite),
                        Teinte(g.gradientMax, teinte, saturation, luminosite));
                default:
                    // Any other mode is rebuilt from its gradient field and then given back its
                    // original mode.
                    return new ParticleSystem.MinMaxGradient(Teinte(g.gradient, teinte, saturation, luminosite)) { mode = g.mode };
            }
        }

        // -------- les dégradés

        /// Un dégradé en trois temps : la couleur de début, puis celle de fin dès le milieu et jusqu'au bout.
        public static Gradient Degrade(Color debut, Color fin, float alphaDebut, float alphaMilieu, float alphaFin, float milieu = 0.3f)
        {
            // Clamping keeps the middle key strictly between the ends. With milieu 0.3, colour
            // moves from debut at 0 to fin at 0.3 and holds to 1, while alpha goes alphaDebut,
            // alphaMilieu and alphaFin at 0, 0.3 and 1.
            float m = Mathf.Clamp(milieu, 0.01f, 0.99f);
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(debut, 0f), new GradientColorKey(fin, m), new GradientColorKey(fin, 1f) },
                new[] { new GradientAlphaKey(alphaDebut, 0f), new GradientAlphaKey(alphaMilieu, m), new GradientAlphaKey(alphaFin, 1f) });
            return g;
        }

        // une seule couleur, plus claire au départ, qui s'efface
        static Gradient Uni(Color c)
        {
            // The start colour is 60% of the way to white. Alpha goes from 1, to 0.8 at a quarter
            // of the way, to 0 at the end.
            return Degrade(Color.Lerp(c, Color.white, 0.6f), c, 1f, 0.8f, 0f, 0.25f);
        }

        // les couleurs de l'arc-en-ciel, du blanc au violet
        static Gradient ArcEnCiel()
        {
            Gradient g = new Gradient();
            // Seven colour keys: a white head, then red, yellow, green, blue and violet, with
            // violet held from 0.86 to the end. Alpha stays near full until 0.6 and then fades to
            // 0.
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(1f, 0.25f, 0.2f), 0.15f),
                    new GradientColorKey(new Color(1f, 0.85f, 0.2f), 0.32f),
                    new GradientColorKey(new Color(0.25f, 1f, 0.4f), 0.5f),
                    new GradientColorKey(new Color(0.2f, 0.75f, 1f), 0.68f),
                    new GradientColorKey(new Color(0.65f, 0.3f, 1f), 0.86f),
                    new GradientColorKey(new Color(0.65f, 0.3f, 1f), 1f)
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.6f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // -------- nos propres effets : création de systèmes de particules entiers

        /// Un système vierge, sans ombre et sans émission. Local = ses particules suivent leur parent.
        public static ParticleSystem Systeme(string nom, Transform parent, Vector3 position, Material matiere, int maximum, bool local = false)
        {
            // With a parent, the object takes the parent's layer and the position is local.
            // Without one, the position is in world space.
            GameObject obj = new GameObject("Louve_" + nom);
            if (parent != null)
            {
                obj.layer = parent.gameObject.layer;
                obj.transform.SetParent(parent, false);
                obj.transform.localPosition = position;
            }
            else obj.transform.position = position;
            ParticleSystem ps = obj.AddComponent<ParticleSystem>();
            // A newly added system may start playing. It is stopped and cleared at once because
            // Unity refuses some main-module changes, such as duration, while a system plays.
            // Callers set their values, then call Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = maximum;
            // Local simulation carries live particles along with the parent. World leaves them
            // where they were emitted.
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            ParticleSystem.EmissionModule em = ps.emission;
            // Emission is zero and the shape is off, so nothing appears until a caller adds a
            // burst, a rate or a shape.
            em.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;
            ParticleSystemRenderer rendu = obj.GetComponent<ParticleSystemRenderer>();
            // sharedMaterial assigns the material object itself, so any change to it would reach
            // every renderer that uses it.
            rendu.sharedMaterial = matiere;
            rendu.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendu.receiveShadows = false;
            return ps;
        }

        /// Une poussière d'étincelles envoyée dans toutes les directions, qui retombe doucement.
        public static void Etincelles(Vector3 centre, Color couleur, int nombre, float vitesse, float duree, float taille, float montee = 0.4f)
        {
            try
            {
                // The cap is at least 8 particles, even for a smaller burst.
                ParticleSystem p = Systeme("Etincelles", null, centre, Pixels(), Mathf.Max(nombre, 8));
                ParticleSystem.MainModule main = p.main;
                main.loop = false;
                main.duration = 0.2f;
                // Each spark picks a life between 45% and 100% of duree, a speed between a quarter
                // and all of vitesse, and a size between half and all of taille. For example,
                // duree 1.1 gives 0.495 to 1.1 s.
                main.startLifetime = new ParticleSystem.MinMaxCurve(duree * 0.45f, duree);
                main.startSpeed = new ParticleSystem.MinMaxCurve(vitesse * 0.25f, vitesse);
                main.startSize = new ParticleSystem.MinMaxCurve(taille * 0.5f, taille);
                main.startColor = Color.white;
                // A negative gravity lifts the sparks: the default montee of 0.4 gives -0.048.
                main.gravityModifier = -montee * 0.12f;
                // All sparks leave in one burst at time 0, with the count cast to short.
                p.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)nombre) });
                ParticleSystem.ShapeModule shape = p.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.2f;
                ParticleSystem.LimitVelocityOverLifetimeModule freine = p.limitVelocityOverLifetime;
                // Speed is capped at 35% of vitesse with damping 0.12, so a spark launched at 9
                // slows toward 3.15 and then drifts.
                freine.enabled = true; freine.dampen = 0.12f; freine.limit = vitesse * 0.35f;
                ParticleSystem.ColorOverLifetimeModule vie = p.colorOverLifetime;
                vie.enabled = true;
                // Colour starts white, reaches the given colour by 20% of life, then fades to
                // transparent.
                vie.color = Degrade(Color.white, couleur, 1f, 1f, 0f, 0.2f);
                ParticleSystem.SizeOverLifetimeModule tailleVie = p.sizeOverLifetime;
                tailleVie.enabled = true;
                // Size shrinks linearly to 20% of its start.
                tailleVie.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
                p.Play();
                // The object outlives the longest possible spark, duree, by half a second.
                UnityEngine.Object.Destroy(p.gameObject, duree + 0.5f);
            }
            catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Étincelles : " + e.Message); }
        }

        /// Une rune qui apparaît et s'efface, près du sol.
        public static void Rune(Vector3 point, Color couleur)
        {
            try
            {
                // The material carries the embedded rune image, and a cap of two holds the single
                // particle of the burst.
                ParticleSystem p = Systeme("Rune", null, point, Lueur("louve_magie_rune"), 2);
                ParticleSystem.MainModule main = p.main;
                main.loop = false;
                main.duration = 0.2f;
                main.startLifetime = 0.95f;
                main.startSpeed = 0f;
                main.startSize = 0.95f;
                // The start colour carries the hue. The lifetime gradient below is white, so it
                // only shapes alpha: 0, then full at 18%, then 0.
                main.startColor = Color.Lerp(couleur, Color.white, 0.25f);
                main.gravityModifier = -0.035f;
                p.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
                ParticleSystem.ColorOverLifetimeModule vie = p.colorOverLifetime;
                vie.enabled = true;
                vie.color = Degrade(Color.white, Color.white, 0f, 1f, 0f, 0.18f);
                ParticleSystem.SizeOverLifetimeModule tailleVie = p.sizeOverLifetime;
                tailleVie.enabled = true;
                // The rune grows from 55% to 112% by 18% of its life, then settles to full size.
                tailleVie.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.55f), new Keyframe(0.18f, 1.12f), new Keyframe(1f, 1f)));
                p.Play();
                // 1.5 s leaves room after the 0.95 s life.
                UnityEngine.Object.Destroy(p.gameObject, 1.5f);
            }
            catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Rune : " + e.Message); }
        }

        /// Une traînée lumineuse derrière le corps qui bouge.
        public static void Trainee(Transform corps, Gradient couleurs, float duree, float largeur, float rester = 0.5f)
        {
            try
            {
                GameObject obj = new GameObject("Louve_Trainee");
                // The trail is a child of the body, 0.75 up and on the body's layer, so it follows
                // every movement.
                obj.layer = corps.gameObject.layer;
                obj.transform.SetParent(corps, false);
                obj.transform.localPosition = new Vector3(0f, 0.75f, 0f);
                TrailRenderer trait = obj.AddComponent<TrailRenderer>();
                trait.sharedMaterial = Lueur("louve_magie_trainee");
                // Each point of the trail stays visible for rester seconds.
                trait.time = rester;
                trait.minVertexDistance = 0.12f;
                // Width tapers from largeur at the head to 15% at the tail.
                trait.widthCurve = new AnimationCurve(new Keyframe(0f, largeur), new Keyframe(1f, largeur * 0.15f));
                trait.colorGradient = couleurs;
                trait.textureMode = LineTextureMode.Stretch;
                trait.alignment = LineAlignment.View;
                trait.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trait.receiveShadows = false;
                trait.numCapVertices = 4;
                // Ephemere gets the total time duree + rester + 0.2. The callback turns k back
                // into seconds with that same total and stops emitting once duree has passed, so
                // the tail can fade. For BondDepart, 0.45 + 0.5 + 0.2 = 1.15, so emission stops at
                // k of about 0.39.
                obj.AddComponent<Ephemere>().Regler(duree + rester + 0.2f, k => { trait.emitting = k * (duree + rester + 0.2f) < duree; });
            }
            catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Traînée : " + e.Message); }
        }

        /// Une colonne de rayons — Ragnarök.
        public static void Colonne(Vector3 pied, Color couleur, float hauteur, float duree, float largeur)
        {
            try
            {
                // Rayons sets the look and the renderer first. Loop and duration are then set on
                // the system that Systeme left stopped.
                ParticleSystem p = Systeme("Colonne", null, pied, Lueur("louve_magie_rayon"), 8);
                Rayons(p, couleur, hauteur, largeur, duree, 0.7f);
                ParticleSystem.MainModule main = p.main; main.loop = false; main.duration = 0.3f;
                // Three rays leave in a single burst, within a cap of 8.
                p.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)3) });
                p.Play();
                UnityEngine.Object.Destroy(p.gameObject, duree + 0.5f);
            }
            catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Colonne : " + e.Message); }
        }

        /// Les rayons eux-mêmes : hauts, minces et dressés.
        public static void Rayons(ParticleSystem ps, Color couleur, float hauteur, float largeur, float duree, float force)
        {
            ParticleSystem.MainModule main = ps.main;
            // The rays do not move. Their size is set per axis: width varies between 70% and 100%
            // of largeur, while height is fixed.
            main.startLifetime = duree;
            main.startSpeed = 0f;
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(largeur * 0.7f, largeur);
            main.startSizeY = hauteur;
            main.startSizeZ = 1f;
            // force becomes the start alpha. It is then multiplied by a lifetime fade from 0, to
            // full at 30%, and back to 0.
            main.startColor = new Color(couleur.r, couleur.g, couleur.b, force);
            ParticleSystem.ColorOverLifetimeModule vie = ps.colorOverLifetime;
            vie.enabled = true;
            vie.color = Degrade(Color.white, Color.white, 0f, 1f, 0f, 0.3f);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // Vertical billboards turn to face the camera only around the upright axis, so the
            // rays stay standing.
            r.renderMode = ParticleSystemRenderMode.VerticalBillboard;
            // The pivot shifts each quad by half its size along its vertical axis, moving it off
            // its centre point.
            r.pivot = new Vector3(0f, 0.5f, 0f);
        }

        /// Une lumière forte qui retombe.
        public static void Eclat(Vector3 centre, Color couleur, float portee, float duree, float force)
        {
            try
            {
                GameObject obj = new GameObject("Louve_Eclat");
                obj.transform.position = centre;
                Light lum = obj.AddComponent<Light>();
                // A point light without shadows. The Ephemere callback sets the intensity to
                // force*(1-k)^2, so a force of 3.5 drops to 0.875 halfway through.
                lum.type = LightType.Point; lum.shadows = LightShadows.None;
                lum.color = couleur; lum.range = portee; lum.intensity = force;
                obj.AddComponent<Ephemere>().Regler(duree, k => { lum.intensity = force * (1f - k) * (1f - k); });
            }
            catch (Exception e) { Debug.LogWarning("[" + Hote.Nom + "] Éclat : " + e.Message); }
        }

        /// Des lucioles qui flottent sans fin autour d'une cible.
        public static GameObject Lucioles(Character cible, Color couleur)
        {
            // The system is parented to the target, at the target's centre converted to local
            // coordinates. It simulates in world space, so the fireflies stay behind as the target
            // moves.
            ParticleSystem ps = Systeme("Lucioles", cible.transform, cible.transform.InverseTransformPoint(cible.GetCenterPoint()),
                Pixels(), 60, local: false);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.11f);
            main.startColor = couleur;
            main.gravityModifier = -0.02f;
            ParticleSystem.EmissionModule em = ps.emission;
            // Seven per second, each living 1.6 to 2.6 s, keeps roughly 11 to 18 alive, well under
            // the cap of 60.
            em.rateOverTime = 7f;
            ParticleSystem.ShapeModule shape = ps.shape;
            // The sphere radius is at least 0.4 and grows with a larger target.
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = Mathf.Max(0.4f, cible.GetRadius());
            Flotter(ps, 0.5f, 0.7f);
            ParticleSystem.ColorOverLifetimeModule vie = ps.colorOverLifetime;
            vie.enabled = true;
            vie.color = Degrade(Color.white, couleur, 0f, 1f, 0f, 0.2f);
            ps.Play();
            // No destroy timer is set. The returned object lasts until the caller destroys it, or
            // until the target it is parented to goes.
            return ps.gameObject;
        }

        /// Un bruit qui fait flotter les particules au lieu de les laisser aller droit.
        public static void Flotter(ParticleSystem ps, float force, float frequence)
        {
            // Noise with scrolling makes the paths wander over time instead of following a fixed
            // field.
            ParticleSystem.NoiseModule n = ps.noise;
            n.enabled = true;
            n.strength = force; n.frequency = frequence;
            n.scrollSpeed = 0.4f;
        }

    }
}
