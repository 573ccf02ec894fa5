/*
 * Turns a player character into a wolf and back. The driving state is two values in the player's
 * ZDO: a wolf flag and the id of the leash holder. Only the owning client writes them. On every
 * client, Update compares the wolf flag with the local Transforme flag and calls Transformer or
 * Retransformer. These swap the character's animator, animation events and synced animator to a
 * copy of the wolf model. The owner also runs the dash, dodge, pounce and leash physics through
 * hooks that the movement and attack code calls. LateUpdate poses the howl and draws the collar
 * and rope.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MelvoLin
{
    /// Transformation en louve d'un joueur. L'état (louve ou non, qui tient la laisse) vit dans le
    /// ZDO et seul son propriétaire le modifie ; chaque client reconstruit pour lui-même le visuel
    /// du loup, le collier et la laisse.
    public class LouveJoueur : MonoBehaviour, Interactable
    {
        /// <summary>
        /// Registry from character to its component. Awake fills it and OnDestroy empties it. A
        /// later Awake for the same Character replaces the earlier entry.
        /// </summary>
        public static readonly Dictionary<Character, LouveJoueur> Tous = new Dictionary<Character, LouveJoueur>();

        /// <summary>
        /// Harmony references into private fields of the game's Character and ZSyncAnimation.
        /// Transformer writes these fields directly, so the game's own animation code then drives
        /// the wolf's animator without being aware of it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimPerso =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> EvtPerso =
            AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");
        private static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> AnimSync =
            AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");
        /// <summary>
        /// The character's own walking velocity, which AppliquerElan reads to offset the dash
        /// velocity.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> VitesseMarche =
            AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        /// <summary>
        /// Delegate to the player's private dodge stamina cost, so the wolf dodge charges the same
        /// stamina as the normal dodge.
        /// </summary>
        private static readonly System.Func<Player, float> CoutEsquive =
            AccessTools.MethodDelegate<System.Func<Player, float>>(
                AccessTools.Method(typeof(Player), "GetDodgeStaminaUse"));

        /// <summary>
        /// Shader property id that the Instinct glow writes through MaterialMan.
        /// </summary>
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Layers that the rope's ground raycasts can hit.
        /// </summary>
        private static readonly int MasqueSol = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");

        private readonly List<Renderer> rendusHumains = new List<Renderer>();
        /// <summary>
        /// Ground heights under the rope at a quarter, a half and three quarters of its span,
        /// refreshed every 0.1 s. float.MinValue marks a sample whose ray hit nothing.
        /// </summary>
        private readonly float[] solCorde = new float[3];

        private Player joueur;
        private ZNetView nview;
        private ZSyncAnimation zanim;
        private ItemDrop mainsNues;
        private Animator animHumain;
        private Animator animLouve;
        private CharacterAnimEvent evtHumain;
        private CharacterAnimEvent evtLouve;
        private float prochainMasquage;
        private GameObject collier;
        private GameObject meche;
        private Transform anneau;
        private GameObject corde;
        private Mesh maillageCorde;
        private Vector3[] cordeCentres;
        private Vector3[] cordeSommets;
        private Vector3[] cordeNormales;
        private float prochainSol;
        /// <summary>
        /// Set after a failed transformation. Transformer then returns at once on every later
        /// frame, so the failing setup is not retried and the player keeps the human look.
        /// </summary>
        private bool echecVisuel;
        /// <summary>
        /// Combo step that PreparerCoup chooses. AttaqueLancee commits it only if the light attack
        /// actually starts.
        /// </summary>
        private int coupPrevu;
        /// <summary>
        /// Last value written to the ZDO dodge-invulnerability flag, so the flag is only written
        /// when it changes.
        /// </summary>
        private bool invincibleReseau;
        /// <summary>
        /// Seconds during which the holder's position has been unknown. SurveillerLaisse drops the
        /// leash once this passes 10.
        /// </summary>
        private float tenantAbsentDepuis;
        private float prochaineTeleportation;
        private float prochainRappel;
        private float prochainInstinct;
        private float prochainePulsation;

        /// <summary>
        /// A value of -1 means no combo is in progress. The -99 times put every timer far in the
        /// past, so EnEsquive, Invincible and EnElan all start false.
        /// </summary>
        private int coupCombo = -1;
        private float dernierCoup = -99f;
        private float elanDebut = -99f;
        private float esquiveFin = -99f;
        private float invincibleJusqua = -99f;

        /// <summary>
        /// Further Harmony references, which Mener writes to steer the character toward its holder
        /// in place of player input.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> Direction =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, bool> Course =
            AccessTools.FieldRefAccess<Character, bool>("m_run");
        private static readonly AccessTools.FieldRef<Character, bool> Marche =
            AccessTools.FieldRefAccess<Character, bool>("m_walk");
        /// <summary>
        /// Asks the game whether the character currently takes input; Update gates the howl key on
        /// it.
        /// </summary>
        private static readonly System.Func<Character, bool> PrendEntree =
            AccessTools.MethodDelegate<System.Func<Character, bool>>(
                AccessTools.Method(typeof(Character), "TakeInput"));

        /// Créatures surlignées par l'Instinct et leur couleur, pour pouvoir les éteindre ensuite.
        private readonly Dictionary<Character, Color> surlignes = new Dictionary<Character, Color>();
        /// <summary>
        /// Scratch list of characters to un-highlight. Removing keys from surlignes while
        /// enumerating them would throw, so the keys are collected here first.
        /// </summary>
        private readonly List<Character> aEteindre = new List<Character>();

        /// <summary>
        /// Local state, true once this client has built the wolf visual. It can differ from Louve
        /// until the next Update, and it stays false if the visual failed.
        /// </summary>
        public bool Transforme { get; private set; }
        public GameObject Visuel { get; private set; }
        /// La restauration attend un instant après l'arrivée du premier ZDO : sur un client qui rejoint,
        /// les propriétés du joueur ne sont pas encore toutes synchronisées.
        private float restaurationA = -1f;

        // ----- Hurlement -----
        private float hurlementDebut = -99f;
        /// <summary>
        /// Length of the current howl. RPC_Hurler sets it from the audio clip; the default is 3 s.
        /// </summary>
        private float hurlementDuree = 3f;
        /// <summary>
        /// Plays the howl animation clip. While the clip is running, PoseHurlement leaves the bones
        /// alone.
        /// </summary>
        private readonly ClipLouve clipHurlement = new ClipLouve();
        private Transform osCou;
        private Transform osTete;
        private Transform osMachoire;
        /// Source audio spatialisée propre au hurlement.
        private AudioSource voix;

        /// <summary>
        /// Time windows set by Esquiver, Ruer and Elan. Each one compares Time.time with a stored
        /// time, so it turns false on its own.
        /// </summary>
        public bool EnEsquive => Time.time < esquiveFin;
        public bool Invincible => Time.time < invincibleJusqua;
        public bool EnElan => Time.time - elanDebut <= elanDuree;
        /// Un mannequin a un seul pilote : le propriétaire du ZDO.
        public bool Proprietaire => nview != null && nview.IsValid() && nview.IsOwner();
        /// <summary>
        /// The shared wolf flag, read straight from the ZDO.
        /// </summary>
        public bool Louve => nview != null && nview.IsValid() && nview.GetZDO().GetBool(MelvoLin.Louve.HashLouve);
        /// <summary>
        /// ZDOID of the leash holder, or ZDOID.None when the network view is not valid.
        /// </summary>
        public ZDOID Tenant => nview != null && nview.IsValid() ? nview.GetZDO().GetZDOID(MelvoLin.Louve.HashLaisse) : ZDOID.None;

        /// <summary>
        /// Caches components and registers this instance in Tous. The three RPCs are hooked only if
        /// the network view already has a ZDO. The status-effect restore in Update is scheduled 2 s
        /// later.
        /// </summary>
        private void Awake()
        {
            joueur = GetComponent<Player>();
            nview = GetComponent<ZNetView>();
            zanim = GetComponent<ZSyncAnimation>();
            Tous[joueur] = this;
            if (nview != null && nview.GetZDO() != null)
            {
                nview.Register<ZDOID>(MelvoLin.Louve.RpcLaisse, RPC_Laisse);
                nview.Register(Hurlement.Rpc, RPC_Hurler);
                nview.Register<int, Vector3, Vector3>(MagieLouve.Rpc, RPC_Magie);
            }
            restaurationA = Time.time + 2f;
        }

        /// <summary>
        /// Unregisters, resets any Instinct glow on other characters and destroys the rope. The
        /// rope is a standalone object, not a child of the player.
        /// </summary>
        private void OnDestroy()
        {
            Tous.Remove(joueur);
            EteindreInstinct();
            if (corde != null)
            {
                Destroy(corde);
            }
        }

        // ------------------------------------------------------------------ transformation

        /// Début de la transformation, côté propriétaire : les crocs remplacent les mains nues.
        public void DebutLouve(ItemDrop crocs)
        {
            if (!Proprietaire)
            {
                return;
            }
            // The human unarmed weapon is saved only once. A second call while already a wolf
            // therefore does not overwrite it with the fangs; FinLouve restores it.
            if (mainsNues == null)
            {
                mainsNues = joueur.m_unarmedWeapon;
            }
            if (crocs != null)
            {
                joueur.m_unarmedWeapon = crocs;
            }
            // The leash is cleared before the wolf flag is raised, so a new wolf always starts
            // untethered.
            nview.GetZDO().Set(MelvoLin.Louve.HashLaisse, ZDOID.None);
            nview.GetZDO().Set(MelvoLin.Louve.HashLouve, true);
        }

        /// Fin de transformation : côté local d'abord (mains nues, dash), puis côté propriétaire.
        public void FinLouve()
        {
            if (mainsNues != null)
            {
                joueur.m_unarmedWeapon = mainsNues;
            }
            // The timers go back to -99 so that EnElan, EnEsquive and Invincible read false at
            // once. This happens on owners and non-owners alike.
            elanDebut = esquiveFin = invincibleJusqua = -99f;
            coupCombo = -1;
            if (!Proprietaire)
            {
                return;
            }
            nview.GetZDO().Set(MelvoLin.Louve.HashLouve, false);
            nview.GetZDO().Set(MelvoLin.Louve.HashLaisse, ZDOID.None);
            // Clears a dodge invulnerability that may still be set in the ZDO.
            RendreInvincibleReseau(false);
        }

        // ------------------------------------------------------------------ combat

        /// L'Humanoid décide la « geste » avant d'animer l'attaque : on lui annonce le coup du combo.
        public int PreparerCoup(int nombre)
        {
            // The combo continues only if the previous light hit landed less than 2 s ago. For
            // example, with 3 moves and coupCombo at 2, the next move is (2+1)%3 = 0. After a
            // pause it restarts at 0, and starting from -1 also gives 0.
            coupPrevu = Time.time - dernierCoup < 2f ? (coupCombo + 1) % nombre : 0;
            return coupPrevu;
        }

        /// Appelée juste après StartAttack : une attaque légère suit le combo, une forte bondit sur une
        /// proie.
        public void AttaqueLancee(bool secondaire)
        {
            if (!Transforme || !Proprietaire)
            {
                return; // l'attaque a pu être refusée (épuisement, parade…)
            }
            // Speeds at or below 0.01 are left unchanged.
            if (animLouve != null && animLouve.speed > 0.01f)
            {
                // StartAttack remet la vitesse du graphe à 1.0 : celle du réglage tombe à chaque attaque.
                animLouve.speed = VitesseAttaque;
            }
            if (!secondaire)
            {
                coupCombo = coupPrevu;
                dernierCoup = Time.time;
                return; // l'animation vient du graphe de la louve
            }
            // A heavy attack breaks the combo, then pounces along the flattened facing direction.
            coupCombo = -1;
            Vector3 devant = joueur.transform.forward;
            devant.y = 0f;
            devant.Normalize();
            // The pounce length is the setting clamped to 1–10 m, times a factor from
            // CapacitesLouve. Prey is searched for 1.5 m beyond that length.
            float bond = Mathf.Clamp(MelvoLin.Louve.DistanceBond.Value, 1f, 10f) * CapacitesLouve.FacteurBond(joueur);
            Character proie = ProieDevant(devant, bond + 1.5f);
            if (proie != null)
            {
                Vector3 versProie = proie.transform.position - joueur.transform.position;
                versProie.y = 0f;
                // Stops the pounce short of the prey. A prey 5 m away with a 0.5 m radius gives 5
                // - 0.5 - 0.9 = 3.6 m, which is then clamped between 0.5 m and the full pounce
                // length.
                bond = Mathf.Clamp(versProie.magnitude - proie.GetRadius() - 0.9f, 0.5f, bond);
                devant = versProie.normalized;
                // The wolf turns to face the prey. The rigidbody rotation is set to the same value
                // so that transform and physics agree.
                joueur.transform.rotation = Quaternion.LookRotation(devant);
                Rigidbody corps = joueur.GetComponent<Rigidbody>();
                if (corps != null)
                {
                    corps.rotation = joueur.transform.rotation;
                }
            }
            // The pounce dash lasts 0.4 s with an upward kick of 2.4.
            Elan(devant, 0.4f, bond, 2.4f);
            CapacitesLouve.Bond(joueur, 0.4f);
        }

        /// <summary>
        /// Attack animation speed from the setting, clamped to 0.5–2.
        /// </summary>
        private static float VitesseAttaque =>
            Mathf.Clamp(MelvoLin.Louve.VitesseAttaques.Value, 0.5f, 2f);

        /// L'ennemi le plus proche à portée, dans un cône de 30° devant la louve et à moins de 2,5 m
        /// de dénivelé.
        private Character ProieDevant(Vector3 devant, float portee)
        {
            // Scans every character and keeps the nearest living enemy. The angle test accepts up
            // to 30° either side of devant, a 60° wedge in total. Height is checked separately
            // because the distance is measured flat.
            Character meilleure = null;
            float meilleureDist = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == joueur || c.IsDead() || !BaseAI.IsEnemy(joueur, c))
                {
                    continue;
                }
                Vector3 versLui = c.transform.position - joueur.transform.position;
                versLui.y = 0f;
                float dist = versLui.magnitude;
                // Targets closer than 0.1 m are skipped because their flattened direction is
                // almost zero.
                if (dist > portee || dist < 0.1f || Vector3.Angle(devant, versLui) > 30f
                    || Mathf.Abs(c.transform.position.y - joueur.transform.position.y) > 2.5f)
                {
                    continue;
                }
                if (dist < meilleureDist)
                {
                    meilleureDist = dist;
                    meilleure = c;
                }
            }
            return meilleure;
        }

        /// L'esquive de la louve. Sans direction d'entrée, elle part vers l'avant, ou en arrière si
        /// `parade`.
        public bool Esquiver(Vector3 entree, bool parade)
        {
            // A new dodge is refused until 0.15 s after the previous dodge window ends. With the
            // 0.43 s window set below, that is 0.58 s after the previous dodge started.
            if (!Transforme || !Proprietaire || Time.time < esquiveFin + 0.15f)
            {
                return false;
            }
            if (!joueur.IsOnGround() || joueur.IsDead() || joueur.InAttack() || joueur.IsStaggering()
                || joueur.IsEncumbered() || joueur.IsAttached() || joueur.IsSwimming())
            {
                return false;
            }
            Vector3 regard = joueur.GetLookDir();
            regard.y = 0f;
            regard.Normalize();
            // Input z moves along the flattened look direction and input x along its right-hand
            // side (up × look). For example, input (1,0,0) while looking toward +z gives +x.
            Vector3 dir = entree.z * regard + entree.x * Vector3.Cross(Vector3.up, regard);
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = parade ? -regard : regard;
            }
            dir.y = 0f;
            dir.Normalize();
            // Stamina is checked before any state changes, so a failed dodge only flashes the bar.
            float cout = CoutEsquive(joueur);
            if (!joueur.HaveStamina(cout))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return false;
            }
            joueur.UseStamina(cout);
            joueur.RaiseSkill(Skills.SkillType.Dodge, 0.1f);
            joueur.AddNoise(5f);
            joueur.m_dodgeEffects.Create(joueur.transform.position, Quaternion.identity, joueur.transform, 1f, -1, joueur.GetZDOID());
            zanim?.SetTrigger("jump");
            // A 3.6 m dash over 0.38 s with a 1.6 upward kick. The dodge window runs 0.05 s past
            // the dash, while invulnerability covers only the first 0.32 s.
            Elan(dir, 0.38f, 3.6f, 1.6f);
            esquiveFin = Time.time + 0.38f + 0.05f;
            invincibleJusqua = Time.time + 0.32f;
            RendreInvincibleReseau(true);
            return true;
        }

        /// Ruée : un élan court pendant lequel la louve est invulnérable.
        public void Ruer(Vector3 dir, float duree, float distance)
        {
            // Invulnerable for the whole dash, with the same 0.05 s tail on the dodge window and a
            // small 0.8 upward kick.
            Elan(dir, duree, distance, 0.8f);
            esquiveFin = Time.time + duree + 0.05f;
            invincibleJusqua = Time.time + duree;
            RendreInvincibleReseau(true);
        }

        /// <summary>
        /// Only records the dash parameters; AppliquerElan applies them on each physics step.
        /// </summary>
        private void Elan(Vector3 dir, float duree, float distance, float saut)
        {
            elanDir = dir;
            elanDebut = Time.time;
            elanDuree = duree;
            // Speed falls linearly from v to v/2, so the mean speed is 0.75v and the distance
            // covered is v·0.75·duree. For example, 3.6 m over 0.38 s gives v ≈ 12.6 m/s, ending
            // near 6.3 m/s.
            elanVitesse = distance / (0.75f * duree); // la vitesse décroît de moitié au fil de l'élan
            elanSaut = saut;
            elanSaute = false;
        }

        private Vector3 elanDir;
        private float elanDuree;
        private float elanVitesse;
        private float elanSaut;
        /// <summary>
        /// elanSaute makes the upward kick apply on the first physics step of the dash only.
        /// </summary>
        private bool elanSaute;

        /// Après le mouvement normal de MovementFixedUpdate : la vitesse horizontale devient celle de
        /// l'élan, et un petit saut est donné une fois au départ.
        public void AppliquerElan(ref Vector3 vitesse)
        {
            float duree = Time.time - elanDebut;
            // Outside the dash window, or once the wolf visual is gone, the incoming velocity is
            // left untouched.
            if (duree < 0f || duree > elanDuree || !Transforme)
            {
                return;
            }
            float vitesseElan = elanVitesse * (1f - 0.5f * duree / elanDuree);
            Vector3 propre = Vector3.zero;
            // On the ground, the gap between the character's walking velocity and the incoming
            // velocity is flattened, capped at 20 m/s and subtracted from the dash velocity set
            // below.
            if (joueur.IsOnGround())
            {
                propre = VitesseMarche(joueur) - vitesse;
                propre.y = 0f;
                if (propre.magnitude > 20f)
                {
                    propre = propre.normalized * 20f;
                }
            }
            vitesse.x = elanDir.x * vitesseElan - propre.x;
            vitesse.z = elanDir.z * vitesseElan - propre.z;
            // Max keeps any larger upward speed that the character already has.
            if (!elanSaute)
            {
                elanSaute = true;
                vitesse.y = Mathf.Max(vitesse.y, elanSaut);
            }
        }

        /// L'invulnérabilité d'esquive passe par le ZDO pour que les autres clients la respectent.
        private void RendreInvincibleReseau(bool oui)
        {
            // Writes only when the value changes and only on the owner. Update clears the flag
            // once Invincible expires.
            if (invincibleReseau == oui || !Proprietaire)
            {
                return;
            }
            invincibleReseau = oui;
            nview.GetZDO().Set(ZDOVars.s_dodgeinv, oui);
        }

        // ------------------------------------------------------------------ mise à jour

        private void Update()
        {
            // Nothing runs until the network view is valid. The steps below then run in this order
            // every frame.
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // Advances the howl clip every frame, even before the transformation.
            clipHurlement.Suivre();
            // One-time restore, about 2 s after Awake and on the local owner only. It re-adds the
            // wolf status effect if SE_Louve still has time left, the transformation is not paused
            // and the effect is not already active.
            if (restaurationA > 0f && Time.time > restaurationA && Proprietaire
                && joueur == Player.m_localPlayer)
            {
                restaurationA = -1f;
                if (SE_Louve.Restant(joueur) > 0f && !Metamorphose.EnPause(joueur)
                    && MelvoLin.Louve.Effet != null
                    && !joueur.GetSEMan().HaveStatusEffect(MelvoLin.Louve.Effet.NameHash()))
                {
                    joueur.GetSEMan().AddStatusEffect(MelvoLin.Louve.Effet, true);
                }
            }
            // The toggle key is ignored when it is set to None or when ArbreLouve.EntreeLibre
            // refuses input.
            if (Proprietaire && joueur == Player.m_localPlayer && Metamorphose.Touche != null
                && Metamorphose.Touche.Value != KeyCode.None && Input.GetKeyDown(Metamorphose.Touche.Value)
                && ArbreLouve.EntreeLibre())
            {
                Metamorphose.Basculer(joueur);
            }
            // La progression de la compétence ne se suit que chez le joueur local.
            if (Transforme && Proprietaire && joueur == Player.m_localPlayer && !joueur.IsDead())
            {
                CompetenceLoup.Suivre(joueur, nview, Time.deltaTime);
            }

            // A dead player is always shown as human. Every client makes the visual follow the ZDO
            // flag, not only the owner.
            bool doitEtreLouve = Louve && !joueur.IsDead();
            if (doitEtreLouve != Transforme)
            {
                if (doitEtreLouve)
                {
                    Transformer();
                }
                else
                {
                    Retransformer();
                }
            }

            if (Transforme && Time.time >= prochainMasquage)
            {
                // Le jeu peut réafficher le corps humain ou réactiver son animateur : on les
                // masque de nouveau à intervalles réguliers.
                prochainMasquage = Time.time + 0.25f;
                MasquerHumain(true);
                if (animHumain != null && animHumain.enabled)
                {
                    animHumain.enabled = false;
                }
            }

            // The leash watchdog and the attack speed correction run only on the owner, the one
            // client that moves this character.
            if (Proprietaire && Transforme)
            {
                SurveillerLaisse();
                // StartAttack remet la vitesse des animations du personnage à 1.0 : on rétablit
                // celle du réglage pendant l'attaque.
                if (animLouve != null && animLouve.speed > 0.01f
                    && Mathf.Abs(animLouve.speed - VitesseAttaque) > 0.001f && joueur.InAttack())
                {
                    animLouve.speed = VitesseAttaque;
                }
            }
            // Clears the shared invulnerability flag as soon as the local window ends.
            if (invincibleReseau && !Invincible)
            {
                RendreInvincibleReseau(false);
            }

            // Howl key for the local player. Hurler itself checks ownership and cooldown.
            if (joueur == Player.m_localPlayer && Transforme && Hurlement.Touche != null
                && Input.GetKeyDown(Hurlement.Touche.Value) && PrendEntree(joueur))
            {
                Hurler();
            }

            // L'Instinct ne tourne que chez le joueur local.
            if (joueur == Player.m_localPlayer && Transforme)
            {
                // Instinct rescans every 0.5 s while the glow pulses every 0.1 s. When this is not
                // the local wolf, leftover highlights are reset instead.
                if (Time.time >= prochainInstinct)
                {
                    prochainInstinct = Time.time + 0.5f;
                    Instinct();
                }
                if (Time.time >= prochainePulsation)
                {
                    prochainePulsation = Time.time + 0.1f;
                    PulserInstinct();
                }
            }
            else if (surlignes.Count > 0)
            {
                EteindreInstinct();
            }
        }

        /// <summary>
        /// Runs after the animator has posed the bones, so the howl pose is added on top of this
        /// frame's animation. The collar and rope show only while a living holder is found.
        /// </summary>
        private void LateUpdate()
        {
            if (Transforme)
            {
                PoseHurlement();
            }
            if (!Transforme)
            {
                if (corde != null && corde.activeSelf)
                {
                    corde.SetActive(false);
                }
                return;
            }
            Character tenant = TrouverTenant();
            bool montre = tenant != null;
            if (collier != null && collier.activeSelf != montre)
            {
                collier.SetActive(montre);
            }
            if (!montre)
            {
                if (corde != null && corde.activeSelf)
                {
                    corde.SetActive(false);
                }
                return;
            }
            // The rope runs from the collar ring to the holder's hand or center. Without a ring,
            // it starts from the wolf's center.
            DessinerCorde(anneau != null ? anneau.position : joueur.GetCenterPoint(), PointMain(tenant));
        }

        // ------------------------------------------------------------------ hurlement

        /// Déclenche le hurlement chez tous les clients.
        public bool Hurler()
        {
            // Refused while dead or attacking, and until 0.8 s after the previous howl ended.
            if (!Transforme || !Proprietaire || joueur.IsDead() || joueur.InAttack()
                || Time.time < hurlementDebut + hurlementDuree + 0.8f)
            {
                return false;
            }
            // The RPC reaches every client, this one included, and RPC_Hurler then starts the
            // sound and animation on each.
            nview.InvokeRPC(ZNetView.Everybody, Hurlement.Rpc);
            CompetenceLoup.Hurlement(joueur);
            return true;
        }

        /// <summary>
        /// True while a howl plays, based on the start time that RPC_Hurler records.
        /// </summary>
        public bool Hurle => Time.time < hurlementDebut + hurlementDuree;
        /// <summary>
        /// Forwards a spell RPC to MagieLouve on each client.
        /// </summary>
        private void RPC_Magie(long expediteur, int sorte, Vector3 point, Vector3 direction)
        {
            MagieLouve.Jouer(joueur, sorte, point, direction);
        }

        /// <summary>
        /// Ignored by a client that has not built the wolf visual.
        /// </summary>
        private void RPC_Hurler(long expediteur)
        {
            if (!Transforme)
            {
                return;
            }
            AudioClip fichier = Hurlement.Son();
            hurlementDebut = Time.time;
            // Pitch is 1.08 ± 0.02. The howl lasts as long as the clip at that pitch, clamped to
            // 2.5–6 s. For example, a 4.32 s clip at 1.08 lasts 4 s.
            float tonalite = 1.08f + Random.Range(-0.02f, 0.02f);
            hurlementDuree = fichier != null ? Mathf.Clamp(fichier.length / tonalite, 2.5f, 6f) : 3f;
            // Starts the named clip on the wolf animator for the same duration. Without a sound
            // file, the animation still plays for 3 s.
            clipHurlement.Jouer(animLouve, "C_Hawl", hurlementDuree);
            if (fichier == null)
            {
                return;
            }
            // The voice source is created once, as a child of the player at mouth height. It is
            // fully 3D, with linear falloff from 8 to 110 m and no Doppler effect.
            if (voix == null)
            {
                GameObject goVoix = new GameObject("LouveVoix");
                goVoix.transform.SetParent(transform, false);
                goVoix.transform.localPosition = new Vector3(0f, 1.4f, 0.7f); // gueule
                voix = goVoix.AddComponent<AudioSource>();
                voix.playOnAwake = false;
                voix.spatialBlend = 1f;
                voix.rolloffMode = AudioRolloffMode.Linear;
                voix.minDistance = 8f;
                voix.maxDistance = 110f;
                voix.dopplerLevel = 0f;
            }
            // Mixer group, volume and pitch are set on every howl, so a settings change applies to
            // the next howl.
            voix.outputAudioMixerGroup = Hote.GroupeEffets;
            voix.volume = Mathf.Clamp01(Hurlement.Volume.Value);
            voix.pitch = tonalite;
            voix.clip = fichier;
            voix.Play();
        }

        /// Cou et tête se redressent, la mâchoire descend. L'animation est locale (chaque client
        /// l'applique dans son propre LateUpdate) ; seul le déclenchement voyage par RPC.
        private void PoseHurlement()
        {
            // A procedural pose, used only while the howl clip is not running.
            float duree = Time.time - hurlementDebut;
            if (duree < 0f || duree > hurlementDuree || osTete == null || clipHurlement.EnCours)
            {
                return;
            }
            // montée, tenue, relâchement — jamais de rotation instantanée
            float part = Mathf.SmoothStep(0f, 1f, duree / 0.35f)
                       * (1f - Mathf.SmoothStep(0f, 1f, (duree - (hurlementDuree - 0.5f)) / 0.5f));
            // part ramps from 0 to 1 over the first 0.35 s and back to 0 over the last 0.5 s. For
            // example, in a 3 s howl at 2.75 s, the fall-off term is 0.5, so part is 0.5.
            Vector3 cote = joueur.transform.right; // axe latéral du personnage
            if (osCou != null && osCou != osTete)
            {
                // Each rotation is pre-multiplied around the character's right axis onto this
                // frame's animated rotation, so it does not pile up from frame to frame. The neck
                // lifts up to 32° and the head up to 30°.
                osCou.rotation = Quaternion.AngleAxis(-32f * part, cote) * osCou.rotation;
            }
            osTete.rotation = Quaternion.AngleAxis(-30f * part, cote) * osTete.rotation;
            if (osMachoire != null)
            {
                // The jaw opens up to 24°, wobbling between 75% and 100% of that angle at 5.5
                // rad/s.
                osMachoire.rotation = Quaternion.AngleAxis(
                    24f * part * (0.75f + 0.25f * Mathf.Sin(duree * 5.5f)), cote) * osMachoire.rotation;
            }
        }

        /// <summary>
        /// Builds the visual from the Wolf prefab and hands the character's animation over to it.
        /// Any failure sets echecVisuel and restores the human state.
        /// </summary>
        private void Transformer()
        {
            if (echecVisuel)
            {
                return;
            }
            try
            {
                GameObject prefabLoup = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Wolf") : null;
                Transform visuelLoup = prefabLoup != null ? prefabLoup.transform.Find("Visual") : null;
                if (visuelLoup == null)
                {
                    echecVisuel = true;
                    Debug.LogWarning("[" + Hote.Nom + "] Modèle du loup introuvable : la louve garde son apparence.");
                    return;
                }
                // Instantiated under the player, then stripped of colliders and rigidbodies. The
                // copy is display only, and the player keeps its own physics.
                Visuel = Instantiate(visuelLoup.gameObject, transform, false);
                Visuel.name = "LouveVisuel";
                foreach (Collider c in Visuel.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(c);
                }
                foreach (Rigidbody r in Visuel.GetComponentsInChildren<Rigidbody>(true))
                {
                    Destroy(r);
                }

                animLouve = Visuel.GetComponentInChildren<Animator>(true);
                evtLouve = animLouve != null ? animLouve.GetComponent<CharacterAnimEvent>() : null;
                if (animLouve == null)
                {
                    Destroy(Visuel);
                    echecVisuel = true;
                    return;
                }
                // Le joueur local anime toujours sa louve ; chez les autres, les os ne sont plus mis
                // à jour hors de vue.
                animLouve.logWarnings = false;
                animLouve.cullingMode = joueur == Player.m_localPlayer ? AnimatorCullingMode.AlwaysAnimate : AnimatorCullingMode.CullUpdateTransforms;

                // Le personnage pilote désormais l'animateur et les événements d'animation du loup.
                animHumain = AnimPerso(joueur);
                // The human animator and events are kept so that Retransformer can put them back.
                evtHumain = EvtPerso(joueur);
                AnimPerso(joueur) = animLouve;
                if (evtLouve != null) EvtPerso(joueur) = evtLouve;
                if (zanim != null)
                {
                    // La synchronisation réseau des paramètres suit aussi l'animateur du loup.
                    AnimSync(zanim) = animLouve;
                }
                // AllureLouve follows the synced animation; Retransformer calls
                // AllureLouve.Oublier to stop that.
                AllureLouve.Suivre(zanim);
                if (animHumain != null)
                {
                    animHumain.enabled = false;
                }
                if (evtHumain != null)
                {
                    evtHumain.enabled = false;
                }
                MasquerHumain(true);
                ConstruireCollier();
                // MarquesLouve is added to the visual, so it is destroyed along with it.
                Visuel.AddComponent<MarquesLouve>().Demarrer(joueur);

                // Les os du cou, de la tête et de la mâchoire pour le hurlement
                Transform[] os = Visuel.GetComponentsInChildren<Transform>(true);
                // Takes the first transform whose name contains each word, ignoring case. Any of
                // the three may be null; PoseHurlement checks osTete, osCou and osMachoire before
                // using them.
                osCou = os.FirstOrDefault(t => t.name.IndexOf("neck", System.StringComparison.OrdinalIgnoreCase) >= 0);
                osTete = os.FirstOrDefault(t => t.name.IndexOf("head", System.StringComparison.OrdinalIgnoreCase) >= 0);
                osMachoire = os.FirstOrDefault(t => t.name.IndexOf("jaw", System.StringComparison.OrdinalIgnoreCase) >= 0);

                // Set last, so an exception above leaves Transforme false.
                Transforme = true;
            }
            catch (System.Exception e)
            {
                // En cas d'échec, on revient aussitôt à l'apparence humaine.
                echecVisuel = true;
                Debug.LogError($"[{Hote.Nom}] Transformation en louve impossible : {e}");
                Retransformer();
            }
        }

        /// <summary>
        /// Undoes Transformer step by step. Each step checks for null, so the method also handles a
        /// partially built state when called from Transformer's catch block.
        /// </summary>
        private void Retransformer()
        {
            if (animHumain != null)
            {
                AnimPerso(joueur) = animHumain;
                if (zanim != null)
                {
                    AnimSync(zanim) = animHumain;
                }
                AllureLouve.Oublier(zanim);
                animHumain.enabled = true;
            }
            if (evtHumain != null)
            {
                EvtPerso(joueur) = evtHumain;
                evtHumain.enabled = true;
            }
            MasquerHumain(false);
            clipHurlement.Arreter();
            if (joueur == Player.m_localPlayer)
            {
                CompetenceLoup.Oublier();
            }
            // Les maillages faits pour cette louve partent avec elle.
            foreach (GameObject fait in new[] { collier, meche })
            {
                // Meshes created at runtime are not destroyed with their GameObject. The collar
                // mesh and the mesh of meche are therefore destroyed explicitly before the visual.
                if (fait != null)
                {
                    Destroy(fait.GetComponent<MeshFilter>().sharedMesh);
                }
            }
            if (Visuel != null)
            {
                Destroy(Visuel);
            }
            // References into the destroyed visual are cleared so that no later frame uses them.
            Visuel = null;
            collier = null;
            meche = null;
            anneau = null;
            osCou = osTete = osMachoire = null;
            hurlementDebut = -99f;
            if (voix != null)
            {
                voix.Stop();
            }
            animLouve = null;
            evtLouve = null;
            // The rope object is only hidden; DessinerCorde reuses it.
            if (corde != null)
            {
                corde.SetActive(false);
            }
            EteindreInstinct();
            Transforme = false;
        }

        /// <summary>
        /// Toggles forceRenderingOff on every renderer under the human visual, inactive ones
        /// included, and writes only the values that change. The shared list avoids an allocation
        /// on each call and is emptied afterward.
        /// </summary>
        private void MasquerHumain(bool masquer)
        {
            GameObject visuelHumain = joueur.GetVisual();
            if (visuelHumain == null)
            {
                return;
            }
            visuelHumain.GetComponentsInChildren(true, rendusHumains);
            foreach (Renderer r in rendusHumains)
            {
                if (r != null && r.forceRenderingOff != masquer)
                {
                    r.forceRenderingOff = masquer;
                }
            }
            rendusHumains.Clear();
        }

        // ------------------------------------------------------------------ collier

        private void ConstruireCollier()
        {
            // Fits a collar to the neck from the posed skin. It finds the neck and head bones,
            // estimates the neck cross-section, builds ribbon, ring and medal meshes, and attaches
            // them to the neck bone. Without a neck bone, skin or collar materials, no collar is
            // made.
            Transform[] os = Visuel.GetComponentsInChildren<Transform>(true);
            Transform cou = os.FirstOrDefault(t => t.name.IndexOf("neck", System.StringComparison.OrdinalIgnoreCase) >= 0);
            Transform tete = os.FirstOrDefault(t => t.name.IndexOf("head", System.StringComparison.OrdinalIgnoreCase) >= 0);
            // When no bone name contains the neck word, the head bone's parent stands in.
            if (cou == null && tete != null)
            {
                cou = tete.parent;
            }
            // The skinned renderer with the most vertices is taken as the body.
            SkinnedMeshRenderer peau = Visuel.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
            Material[] materiaux = MelvoLin.Louve.MateriauxCollier();
            if (cou == null || peau == null || materiaux == null)
            {
                return;
            }

            // Axe du cou, de l'os du cou vers la tête ; le collier est centré au tiers de cette longueur.
            Vector3 baseCou = cou.position;
            // Without a distinct head bone, the neck bone's local up direction gives the axis.
            Vector3 dirTete = tete != null && tete != cou ? tete.position - baseCou : cou.TransformDirection(Vector3.up);
            float longueur = Mathf.Max(0.05f, dirTete.magnitude);
            Vector3 axe = dirTete.normalized;
            // The collar centre sits 35% of the way along the neck. For example, a 0.3 m
            // neck-to-head distance puts it 0.105 m from the neck bone. longueur never drops below
            // 0.05 m.
            Vector3 centre = baseCou + axe * (longueur * 0.35f);
            Vector3[] monde = PointsMonde(peau);
            // Meche builds a second object from the same posed points. Retransformer destroys its
            // mesh together with the collar's.
            meche = Meche.Construire(peau, monde, tete, Visuel.transform.forward, Visuel.layer);
            // bas is world down projected across the neck axis. For a nearly vertical neck that
            // projection is tiny, so world forward is projected instead; cote then completes the
            // frame.
            Vector3 bas = Vector3.ProjectOnPlane(Vector3.down, axe).normalized;
            if (bas.sqrMagnitude < 0.5f)
            {
                bas = Vector3.ProjectOnPlane(Vector3.forward, axe).normalized;
            }
            Vector3 cote = Vector3.Cross(axe, bas).normalized;

            // Sommets du cou choisis par leurs poids : l'os du cou doit être leur os principal, avec
            // un poids d'au moins 0,5.
            int indexCou = System.Array.IndexOf(peau.bones, cou);
            BoneWeight[] poids = peau.sharedMesh.isReadable ? peau.sharedMesh.boneWeights : null;
            // Weights are used only when the mesh is readable, the neck bone belongs to the skin,
            // and the weight count matches the posed points.
            bool parPoids = indexCou >= 0 && poids != null && poids.Length == monde.Length;
            // Weighted pass: vertices mainly bound to the neck bone that lie within half the neck
            // length of the centre, measured along the axis.
            List<Vector3> rayons = Radiaux(monde, centre, axe, i => parPoids
                && poids[i].boneIndex0 == indexCou && poids[i].weight0 >= 0.5f, longueur * 0.5f);
            // Repli sans os fiable : tous les sommets d'une tranche étroite autour du centre.
            if (rayons.Count < 8)
            {
                // The fallback slice's half-width is 30% of the neck length, clamped to 4–8 cm.
                // For example, a 0.3 m neck gives 0.08 m.
                rayons = Radiaux(monde, centre, axe, i => true, Mathf.Clamp(longueur * 0.3f, 0.04f, 0.08f));
            }

            // Rayons du collier : centile haut des distances à l'axe, après rejet des sommets trop
            // éloignés de la médiane ; sinon valeurs par défaut.
            float rayonBas = 0.115f;
            // Default radii, kept when fewer than 8 vertices were measured.
            float rayonCote = 0.100f;
            if (rayons.Count >= 8)
            {
                // Vertices more than 40% beyond the median radius are dropped. The 95th percentile
                // of their extent along bas and along cote then gives the two radii of an ellipse.
                float mediane = Centile(rayons.Select(r => r.magnitude).ToList(), 0.5f);
                List<Vector3> coupe = rayons.Where(r => r.magnitude < mediane * 1.4f).ToList();
                rayonBas = Centile(coupe.Select(r => Mathf.Abs(Vector3.Dot(r, bas))).ToList(), 0.95f);
                rayonCote = Centile(coupe.Select(r => Mathf.Abs(Vector3.Dot(r, cote))).ToList(), 0.95f);
            }
            // Légère marge vers l'extérieur pour que le collier ne rentre pas dans la fourrure.
            rayonBas = Mathf.Clamp(rayonBas, 0.04f, 0.26f) + 0.018f;
            // Each radius is clamped to 4–26 cm, then 1.8 cm is added. For example, a measured
            // 0.115 m becomes 0.133 m.
            rayonCote = Mathf.Clamp(rayonCote, 0.04f, 0.26f) + 0.018f;
            Debug.Log($"[{Hote.Nom}] Collier de louve : os {cou.name}, {rayons.Count} sommets mesurés, " +
                $"rayons {rayonBas:0.000} x {rayonCote:0.000} m");

            // Le ruban : une ellipse autour du cou, extrudée en tube plat.
            Maillage forme = new Maillage();
            List<Vector3> arceauPts = new List<Vector3>();
            // 37 points, the last one equal to the first, so the ellipse closes.
            for (int i = 0; i <= 36; i++)
            {
                float a = Mathf.PI * 2f * i / 36f;
                arceauPts.Add(centre + bas * (Mathf.Cos(a) * rayonBas) + cote * (Mathf.Sin(a) * rayonCote));
            }
            Vector3[] droitesArceau = new Vector3[arceauPts.Count];
            Vector3[] hautsArceau = new Vector3[arceauPts.Count];
            // Tangents come from neighbouring points, one-sided at both ends. Each point's outward
            // radius, and its cross product with the tangent, form the frame passed to Tube.
            for (int i = 0; i < arceauPts.Count; i++)
            {
                Vector3 tangente = (arceauPts[Mathf.Min(arceauPts.Count - 1, i + 1)]
                    - arceauPts[Mathf.Max(0, i - 1)]).normalized;
                Vector3 rayonArceau = (arceauPts[i] - centre).normalized;
                hautsArceau[i] = rayonArceau;
                droitesArceau[i] = Vector3.Cross(rayonArceau, tangente).normalized;
            }
            // Tube size from the larger radius: 42% of it, clamped to 2–5 cm. For example, 0.133 m
            // gives 0.056 m, clamped to 0.05 m.
            float rayonTube = Mathf.Clamp(Mathf.Max(rayonBas, rayonCote) * 0.42f, 0.02f, 0.05f);
            forme.Tube(0, arceauPts, droitesArceau, hautsArceau,
                Enumerable.Repeat(rayonTube * 0.5f, arceauPts.Count).ToArray(),
                Enumerable.Repeat(0.008f, arceauPts.Count).ToArray(), 12, 4f, false, false);

            // L'anneau de la laisse sous la gorge, et une médaille à deux faces pendue dessous.
            Vector3 attache = centre + bas * (rayonBas + 0.006f);
            // Ring radius is 45% of the tube size, clamped to 1.2–2 cm. The ring is centred one
            // radius below the collar's underside, so its top touches the collar.
            float rayonBoucle = Mathf.Clamp(rayonTube * 0.45f, 0.012f, 0.02f);
            Vector3 centreBoucle = attache + bas * rayonBoucle;
            List<Vector3> bouclePts = new List<Vector3>();
            // The ring lies in the plane of bas and the neck axis, so it faces sideways along
            // cote.
            for (int i = 0; i <= 24; i++)
            {
                float a = Mathf.PI * 2f * i / 24f;
                bouclePts.Add(centreBoucle + bas * (Mathf.Cos(a) * rayonBoucle) + axe * (Mathf.Sin(a) * rayonBoucle));
            }
            Maillage.Reperes(bouclePts, cote, out Vector3[] tangBoucle, out Vector3[] normBoucle);
            // A constant 2.8 mm size is passed for both per-point arrays of the ring's Tube.
            float[] epaisseur = Enumerable.Repeat(0.0028f, bouclePts.Count).ToArray();
            forme.Tube(1, bouclePts, tangBoucle, normBoucle, epaisseur, epaisseur, 10, 2f, false, false);
            // The medal hangs 2 cm below the ring. Its two disks sit 3 mm apart along cote, with
            // bas and axe passed in swapped order.
            Vector3 medaille = centreBoucle + bas * (rayonBoucle + 0.02f);
            forme.Disque(1, medaille - cote * 0.0015f, bas, axe, 0.016f, 20);
            forme.Disque(1, medaille + cote * 0.0015f, axe, bas, 0.016f, 20);

            // Sommets ramenés dans le repère du cou, qui porte le collier.
            Mesh maillageCollier = forme.Creer("Louve_Collier");
            // Vertices and normals are built in world space, then converted into the neck bone's
            // local space. This matches the cou transform passed to Outils3D.Objet, so the collar
            // follows the animated neck.
            Vector3[] pts = maillageCollier.vertices;
            Vector3[] nrm = maillageCollier.normals;
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i] = cou.InverseTransformPoint(pts[i]);
                nrm[i] = cou.InverseTransformDirection(nrm[i]).normalized;
            }
            maillageCollier.vertices = pts;
            maillageCollier.normals = nrm;
            // Bounds and tangents are recomputed after the change of space.
            maillageCollier.RecalculateBounds();
            maillageCollier.RecalculateTangents();
            collier = Outils3D.Objet("Louve_Collier", maillageCollier, materiaux, cou);
            collier.layer = Visuel.layer;

            // Point d'attache de la laisse, au bas de l'anneau.
            anneau = new GameObject("Louve_Anneau").transform;
            anneau.SetParent(cou, false);
            // The world position is set after parenting, so the ring keeps that offset from the
            // neck as the neck moves.
            anneau.position = centreBoucle + bas * rayonBoucle;
            // Kept hidden until LateUpdate finds a holder.
            collier.SetActive(false);
        }

        /// Sommets de la peau en coordonnées monde, dans la pose actuelle. Si le maillage est lisible,
        /// ils sont calculés depuis les poids et les os ; sinon la peau est figée par BakeMesh, avec ou
        /// sans l'échelle du renderer selon ce qui colle le mieux à ses bornes.
        private static Vector3[] PointsMonde(SkinnedMeshRenderer peau)
        {
            Mesh maillage = peau.sharedMesh;
            Transform[] os = peau.bones;
            if (maillage.isReadable && os != null && os.Length > 0)
            {
                Vector3[] sommets = maillage.vertices;
                BoneWeight[] poids = maillage.boneWeights;
                Matrix4x4[] liaisons = maillage.bindposes;
                if (poids.Length == sommets.Length && liaisons.Length == os.Length)
                {
                    Matrix4x4[] monde = new Matrix4x4[os.Length];
                    for (int i = 0; i < os.Length; i++)
                    {
                        // Each bone matrix combines the bone's current world transform with its
                        // bind pose. A missing bone gives a zero matrix, so its share of any
                        // vertex adds nothing.
                        monde[i] = os[i] != null ? os[i].localToWorldMatrix * liaisons[i] : Matrix4x4.zero;
                    }
                    Vector3[] sommetsPoses = new Vector3[sommets.Length];
                    for (int i = 0; i < sommets.Length; i++)
                    {
                        BoneWeight p = poids[i];
                        // Linear blend skinning over four weighted bone transforms. For example,
                        // weights of 0.7 and 0.3 place the vertex 70/30 between the two
                        // bone-transformed positions.
                        sommetsPoses[i] = monde[p.boneIndex0].MultiplyPoint3x4(sommets[i]) * p.weight0
                                 + monde[p.boneIndex1].MultiplyPoint3x4(sommets[i]) * p.weight1
                                 + monde[p.boneIndex2].MultiplyPoint3x4(sommets[i]) * p.weight2
                                 + monde[p.boneIndex3].MultiplyPoint3x4(sommets[i]) * p.weight3;
                    }
                    return sommetsPoses;
                }
            }
            // Fallback used when the mesh is unreadable or the counts do not match.
            Mesh figé = new Mesh();
            peau.BakeMesh(figé);
            Vector3[] depuisMesh = figé.vertices;
            // The vertex array has already been copied out, so the temporary mesh is destroyed at
            // once.
            Destroy(figé);
            Matrix4x4 m = peau.transform.localToWorldMatrix;
            Matrix4x4 matriceSansEchelle = Matrix4x4.TRS(peau.transform.position, peau.transform.rotation, Vector3.one);
            Vector3[] avecEchelle = depuisMesh.Select(p => m.MultiplyPoint3x4(p)).ToArray();
            Vector3[] sansEchelle = depuisMesh.Select(p => matriceSansEchelle.MultiplyPoint3x4(p)).ToArray();
            // Picks the candidate whose bounding-box diagonal is closest to the renderer's world
            // bounds. Ties go to the scaled version.
            return Mathf.Abs(Boite(avecEchelle).size.magnitude - peau.bounds.size.magnitude)
                 <= Mathf.Abs(Boite(sansEchelle).size.magnitude - peau.bounds.size.magnitude)
                ? avecEchelle : sansEchelle;
        }

        /// Composantes RADIALES (perpendiculaires à l'axe) des sommets retenus, sur une demi-longueur
        /// autour du centre ; les sommets à plus de 30 cm de l'axe sont écartés.
        private static List<Vector3> Radiaux(
            Vector3[] sommets, Vector3 centre, Vector3 axe, System.Func<int, bool> retenu, float demiLongueur)
        {
            // Returns offset vectors rather than lengths, so callers can project them onto bas and
            // cote. Offsets of 0.3 m or more are dropped.
            List<Vector3> rayons = new List<Vector3>();
            for (int i = 0; i < sommets.Length; i++)
            {
                if (!retenu(i))
                {
                    continue;
                }
                Vector3 depuis = sommets[i] - centre;
                // le_long is the signed distance along the axis; subtracting it leaves the
                // perpendicular part.
                float le_long = Vector3.Dot(depuis, axe);
                if (Mathf.Abs(le_long) > demiLongueur)
                {
                    continue;
                }
                Vector3 rayon = depuis - axe * le_long;
                if (rayon.magnitude < 0.3f)
                {
                    rayons.Add(rayon);
                }
            }
            return rayons;
        }

        /// <summary>
        /// Nearest-rank percentile that sorts the caller's list in place; an empty list gives 0.
        /// For example, with 21 values, q 0.95 picks index 19 and q 0.5 picks index 10.
        /// </summary>
        private static float Centile(List<float> valeurs, float q)
        {
            if (valeurs.Count == 0)
            {
                return 0f;
            }
            valeurs.Sort();
            return valeurs[Mathf.Clamp(Mathf.RoundToInt(q * (valeurs.Count - 1)), 0, valeurs.Count - 1)];
        }

        private static Bounds Boite(Vector3[] points)
        {
            // Starts from the first point with zero size, so the box is not stretched to reach the
            // origin. Empty input gives a zero-size box at the origin.
            Bounds b = new Bounds(points.Length > 0 ? points[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in points)
            {
                b.Encapsulate(p);
            }
            return b;
        }

        // ------------------------------------------------------------------ laisse et tenant

        public Character TrouverTenant()
        {
            // Returns null when nobody holds the leash, or when the holder is not instantiated on
            // this client, has no Character component, or is dead.
            ZDOID id = Tenant;
            if (id.IsNone() || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            return c != null && !c.IsDead() ? c : null;
        }

        /// Main droite d'un joueur non transformé qui tient la laisse ; sinon le centre du tenant.
        private static Vector3 PointMain(Character tenant)
        {
            // A holder who is a transformed wolf, or a player without a right-hand bone, falls
            // back to the center point.
            if (tenant is Player p)
            {
                LouveJoueur louve = MelvoLin.Louve.Etat(p);
                VisEquipment equipement = p.GetComponent<VisEquipment>();
                if (louve == null || !louve.Transforme)
                {
                    if (equipement != null && equipement.m_rightHand != null)
                    {
                        return equipement.m_rightHand.position;
                    }
                }
            }
            return tenant.GetCenterPoint();
        }

        private void RPC_Laisse(long expediteur, ZDOID tenant)
        {
            // Only the wolf's owner decides, and only while the wolf flag is set. The sender id is
            // ignored; only the ZDOID argument counts.
            if (!Proprietaire || !Louve)
            {
                return;
            }
            ZDOID actuel = Tenant;
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(tenant) : null;
            // Holder name for the message. A localized placeholder is used when the holder is not
            // a loaded player.
            string nomTenant = instance != null && instance.GetComponent<Player>() != null
                ? instance.GetComponent<Player>().GetPlayerName() : Textes.T("quelquun");
            // A request from the current holder toggles the leash off, even if that holder is not
            // loaded on the owner's client.
            if (actuel == tenant)
            {
                nview.GetZDO().Set(MelvoLin.Louve.HashLaisse, ZDOID.None);
                joueur.Message(MessageHud.MessageType.Center, Textes.T("laisse_retiree_par", nomTenant));
                return;
            }
            // A new holder is accepted only if instantiated on the owner's client. Otherwise the
            // request is dropped without any message.
            if (instance != null)
            {
                nview.GetZDO().Set(MelvoLin.Louve.HashLaisse, tenant);
                joueur.Message(MessageHud.MessageType.Center, Textes.T("laisse_passee_par", nomTenant));
                tenantAbsentDepuis = 0f;
            }
        }

        /// Attache la laisse au tenant donné, ou la retire sans tenant ; côté propriétaire.
        public void AttacherPour(Character tenant)
        {
            // Direct write by the owner, without RPC_Laisse's toggle or message; a null tenant
            // clears the leash.
            if (Proprietaire)
            {
                nview.GetZDO().Set(MelvoLin.Louve.HashLaisse, tenant != null ? tenant.GetZDOID() : ZDOID.None);
            }
        }

        /// Si le tenant s'éloigne trop (téléportation…), la louve le rejoint à deux pas derrière lui.
        private void SurveillerLaisse()
        {
            ZDOID tenantId = Tenant;
            if (tenantId.IsNone())
            {
                return;
            }
            Character tenant = TrouverTenant();
            // Target position comes from the live holder if loaded, else from their ZDO position,
            // else from their public entry in the player list.
            Vector3? cible = tenant != null ? tenant.transform.position : PositionConnue(tenantId);
            if (cible == null)
            {
                // Position du tenant inconnue : on attend un peu, puis on lâche la laisse.
                tenantAbsentDepuis += Time.deltaTime;
                // The 10 s are accumulated frame by frame, and the count resets whenever a
                // position is known again.
                if (tenantAbsentDepuis > 10f)
                {
                    nview.GetZDO().Set(MelvoLin.Louve.HashLaisse, ZDOID.None);
                }
                return;
            }
            tenantAbsentDepuis = 0f;
            float distance = Vector3.Distance(cible.Value, joueur.transform.position);
            float longueur = Mathf.Max(1f, MelvoLin.Louve.LongueurLaisse.Value);

            // Beyond 25 m, the wolf is teleported 2 m from the holder on the wolf's own side, at
            // most once every 6 s. The last argument is true only beyond 60 m.
            if (distance > 25f)
            {
                if (Time.time >= prochaineTeleportation && !joueur.IsTeleporting())
                {
                    prochaineTeleportation = Time.time + 6f;
                    Vector3 derriere = joueur.transform.position - cible.Value;
                    derriere.y = 0f;
                    // When wolf and holder share the same spot, Vector3.back gives the side.
                    Vector3 cap = cible.Value + (derriere.sqrMagnitude > 0.01f ? derriere.normalized : Vector3.back) * 2f;
                    joueur.TeleportTo(cap, joueur.transform.rotation, distance > 60f);
                    joueur.Message(MessageHud.MessageType.Center, Textes.T("laisse_entraine"));
                }
            }
            else if (tenant != null && distance > longueur + 6f && !joueur.IsAttached())
            {
                // Laisse trop tendue : la louve est ramenée au bout de la laisse, du côté où elle se
                // trouve, jamais plus bas que son tenant.
                Vector3 fuite = joueur.transform.position - tenant.transform.position;
                // Only within 25 m, with a loaded holder, and while not attached, and only when
                // more than 6 m past the leash length. For example, with a 5 m leash the snap
                // happens beyond 11 m and places the wolf 5.5 m from the holder.
                fuite.y = 0f;
                Vector3 cap = tenant.transform.position + fuite.normalized * (longueur + 0.5f);
                cap.y = Mathf.Max(cap.y, tenant.transform.position.y);
                Rigidbody corps = joueur.GetComponent<Rigidbody>();
                if (corps != null)
                {
                    corps.position = cap;
                }
                // Rigidbody and transform are both moved so that they agree.
                joueur.transform.position = cap;
            }
        }

        /// <summary>
        /// Returns null when neither a ZDO nor a public player entry matches the id.
        /// </summary>
        private static Vector3? PositionConnue(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo != null)
            {
                return zdo.GetPosition();
            }
            if (ZNet.instance != null)
            {
                foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
                {
                    if (p.m_characterID == id && p.m_publicPosition)
                    {
                        return p.m_position;
                    }
                }
            }
            return null;
        }

        /// Tenue en laisse, la louve suit son tenant : immobile sous 1,8 m, elle court au-delà de
        /// 3,2 m. Si le joueur tente de diriger lui-même, un rappel s'affiche de temps en temps.
        public void Mener(Vector3 voulu)
        {
            // Overwrites the movement fields on each call, so the player's own input in voulu only
            // triggers the reminder.
            if (!Transforme || !Proprietaire)
            {
                return;
            }
            Character tenant = TrouverTenant();
            if (tenant == null)
            {
                return;
            }
            Vector3 versTenant = tenant.transform.position - joueur.transform.position;
            versTenant.y = 0f;
            float distance = versTenant.magnitude;

            // Unit direction toward the holder beyond 1.8 m, zero inside that distance. Running is
            // on only beyond 3.2 m, and walk and auto-run are forced off.
            Direction(joueur) = distance > 1.8f ? versTenant / distance : Vector3.zero;
            Course(joueur) = distance > 3.2f;
            Marche(joueur) = false;
            joueur.m_autoRun = false;

            // Reminder at most once every 6 s, naming the holder when the holder is a player.
            if (voulu.sqrMagnitude > 0.1f && Time.time >= prochainRappel)
            {
                prochainRappel = Time.time + 6f;
                string nom = tenant is Player tp ? tp.GetPlayerName() : Textes.T("ton_maitre");
                joueur.Message(MessageHud.MessageType.TopLeft, Textes.T("laisse_mene", nom));
            }
        }

        /// Après MovementFixedUpdate : la louve ne dépasse pas la longueur de la laisse.
        public void TirerLaisse(ref Vector3 vitesse)
        {
            if (!Transforme || !Proprietaire)
            {
                return;
            }
            Character tenant = TrouverTenant();
            if (tenant == null)
            {
                return;
            }
            Vector3 vers = joueur.transform.position - tenant.transform.position;
            vers.y = 0f;
            float distance = vers.magnitude;
            float longueur = Mathf.Max(1f, MelvoLin.Louve.LongueurLaisse.Value);
            // Within the leash length nothing changes; the 0.01 check keeps the division below
            // away from zero.
            if (distance <= longueur || distance < 0.01f)
            {
                return;
            }
            Vector3 axe = vers / distance;
            // The outward component along the holder-to-wolf axis is removed; inward motion is
            // kept.
            float versAxe = Vector3.Dot(vitesse, axe);
            if (versAxe > 0f)
            {
                vitesse -= axe * versAxe; // plus d'éloignement
            }
            // Pull of 4 m/s per metre past the length, capped at 9 m/s. With a 5 m leash, 6 m
            // gives 4 m/s and 8 m gives 9 m/s.
            vitesse -= axe * Mathf.Min(9f, (distance - longueur) * 4f); // rappel proportionnel
        }

        // ------------------------------------------------------------------ corde

        private void DessinerCorde(Vector3 a, Vector3 b)
        {
            // Nothing is drawn without the rope material. The rope is a standalone world-space
            // object, created lazily and not attached to the wolf.
            Material mat = MelvoLin.Louve.MateriauCorde();
            if (mat == null)
            {
                return;
            }
            if (corde == null)
            {
                corde = new GameObject("Louve_Laisse");
                maillageCorde = new Mesh { name = "Louve_Laisse" };
                // Marked dynamic because its vertices change every frame.
                maillageCorde.MarkDynamic();
                corde.AddComponent<MeshFilter>().sharedMesh = maillageCorde;
                corde.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
            if (!corde.activeSelf)
            {
                corde.SetActive(true);
            }
            // 18 centre points along the rope, with 7 vertices per ring.
            if (cordeCentres == null)
            {
                cordeCentres = new Vector3[18];
                cordeSommets = new Vector3[18 * 7];
                cordeNormales = new Vector3[cordeSommets.Length];
            }

            float ecart = Vector3.Distance(a, b);
            // Sag comes from the parabola length approximation L ≈ s + 8d²/(3s), so d =
            // √(3s(L−s)/8). It is capped at 2.5 cm plus 8.5% of the span, then 1 cm is added. For
            // example, L = 5 and s = 3 give √2.25 = 1.5, capped to 0.28, so 0.29 m. A taut rope (s
            // ≥ L) sags 1 cm.
            float fleche = Mathf.Min(Mathf.Sqrt(3f * ecart * Mathf.Max(0f, Mathf.Max(1f, MelvoLin.Louve.LongueurLaisse.Value) - ecart) / 8f),
                0.025f + 0.085f * ecart) + 0.01f;
            if (Time.time >= prochainSol)
            {
                prochainSol = Time.time + 0.1f;
                // Rays start 0.5 m above the higher end and reach down to 3 m below the sample
                // point's height.
                float haut = Mathf.Max(a.y, b.y) + 0.5f;
                for (int i = 0; i < solCorde.Length; i++)
                {
                    Vector3 sur = Vector3.Lerp(a, b, (i + 1f) / (solCorde.Length + 1f));
                    solCorde[i] = Physics.Raycast(new Vector3(sur.x, haut, sur.z), Vector3.down, out RaycastHit h,
                        haut - sur.y + 3f, MasqueSol) ? h.point.y : float.MinValue;
                }
            }
            Vector3[] centres = cordeCentres;
            for (int i = 0; i < 18; i++)
            {
                float r = i / (float)(18 - 1);
                // Parabolic drop of 4r(1−r)·fleche: zero at both ends and equal to fleche at the
                // middle.
                Vector3 p = Vector3.Lerp(a, b, r) + Vector3.down * (fleche * 4f * r * (1f - r));
                // Nearest ground sample, at index round(4r)−1 clamped to 0–2. r = 0 and 0.25 use
                // the first sample, 0.5 the second, and 0.75 and 1 the third.
                float sol = solCorde[Mathf.Clamp(Mathf.RoundToInt(r * (solCorde.Length + 1f)) - 1, 0, solCorde.Length - 1)];
                // Lifted to 3.9 cm above the ground sample, but never above the straight line
                // between the ends. A float.MinValue sample leaves the point where it is.
                p.y = Mathf.Max(p.y, Mathf.Min(sol + 0.009f + 0.03f, Mathf.Lerp(a.y, b.y, r)));
                centres[i] = p;
            }
            // Vertices are stored relative to a, and the object sits at a with no rotation.
            Vector3 origine = a;
            corde.transform.position = origine;
            corde.transform.rotation = Quaternion.identity;
            Vector3[] sommets = cordeSommets;
            Vector3[] normales = cordeNormales;
            for (int i = 0; i < 18; i++)
            {
                Vector3 tan = (centres[Mathf.Min(18 - 1, i + 1)] - centres[Mathf.Max(0, i - 1)]).normalized;
                // Ring frame: a horizontal side vector from up × tangent, or world right when the
                // rope is vertical, plus the binormal.
                Vector3 nrm = Vector3.Cross(Vector3.up, tan);
                if (nrm.sqrMagnitude < 0.000001f) nrm = Vector3.right;
                nrm.Normalize();
                Vector3 bnr = Vector3.Cross(tan, nrm);
                // j runs from 0 to 6, so the seventh vertex repeats the first at 2π and the seam
                // has its own vertex. Radius is 9 mm, with outward normals.
                for (int j = 0; j <= 6; j++)
                {
                    float theta = Mathf.PI * 2f * j / 6;
                    Vector3 direction = nrm * Mathf.Cos(theta) + bnr * Mathf.Sin(theta);
                    sommets[i * 7 + j] = centres[i] - origine + direction * 0.009f;
                    normales[i * 7 + j] = direction;
                }
            }
            // Triangles are built only when the vertex count changes, that is, on the first draw
            // with 126 vertices. Later frames only update positions.
            if (maillageCorde.vertexCount != sommets.Length)
            {
                maillageCorde.Clear();
                maillageCorde.vertices = sommets;
                List<int> faces = new List<int>();
                for (int i = 0; i < 18 - 1; i++)
                {
                    for (int j = 0; j < 6; j++) {
                        // Each quad between ring i and ring i+1 is split into two triangles; z1 is
                        // the same vertex on the next ring. 17 segments of 6 quads give 204
                        // triangles.
                        int z0 = i * 7 + j, z1 = z0 + 6 + 1;
                        faces.AddRange(new[] { z0, z0 + 1, z1, z0 + 1, z1 + 1, z1 });
                    }
                }
                maillageCorde.triangles = faces.ToArray();
            }
            else
            {
                maillageCorde.vertices = sommets;
            }
            // Normals and bounds are refreshed every frame because the rope moves.
            maillageCorde.normals = normales;
            maillageCorde.RecalculateBounds();
        }

        // ------------------------------------------------------------------ Action E

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Accepts only a tap by the local player on another player's wolf. The wolf's owner
            // may be a remote client, so the change is requested through RPC_Laisse.
            if (hold || !Louve || !(user is Player tenant) || tenant == joueur || tenant != Player.m_localPlayer)
            {
                return false;
            }
            // A player who is a wolf cannot hold a leash.
            if (MelvoLin.Louve.EstLouve(tenant))
            {
                tenant.Message(MessageHud.MessageType.Center, Textes.T("louve_sans_laisse"));
                return false;
            }
            ZDOID id = tenant.GetZDOID();
            // The message is chosen from the state seen here, before the owner answers. The owner
            // toggles by the same equality rule.
            bool retirer = Tenant == id;
            // Le propriétaire de la louve traite la demande et tranche.
            nview.InvokeRPC(MelvoLin.Louve.RpcLaisse, id);
            tenant.Message(MessageHud.MessageType.Center,
                Textes.T(retirer ? "tu_retires_laisse" : "tu_passes_laisse", joueur.GetPlayerName()));
            return true;
        }

        /// <summary>
        /// Items cannot be used on the wolf.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Hover text for other players only; it is null for the wolf itself or when no wolf flag
        /// is set. The action depends on whether the viewer holds the leash, another player holds
        /// it, or it is free or held by a non-player.
        /// </summary>
        public string TexteSurvol()
        {
            if (!Louve || joueur == Player.m_localPlayer)
            {
                return null;
            }
            Player local = Player.m_localPlayer;
            ZDOID tenant = Tenant;
            string action;
            if (local != null && tenant == local.GetZDOID())
            {
                action = Textes.T("survol_retirer");
            }
            else if (!tenant.IsNone() && TrouverTenant() is Player lautre)
            {
                action = Textes.T("survol_tenue", lautre.GetPlayerName());
            }
            else
            {
                action = Textes.T("survol_passer");
            }
            return Localization.instance.Localize(Textes.T("survol_nom", joueur.GetPlayerName()) + "\n" + action);
        }

        // ------------------------------------------------------------------ Instinct & magies

        /// L'INSTINCT : dans un rayon autour de la louve, les créatures sont surlignées selon leur
        /// nature. Seul le joueur local voit ce surlignage.
        private float prochainRafraichissement;

        /// <summary>
        /// Does nothing without MaterialMan. The radius is the setting, at least 5 m. Every 3 s the
        /// glow is reapplied to every highlighted creature; otherwise only newly found ones get it.
        /// </summary>
        private void Instinct()
        {
            if (MaterialMan.instance == null)
            {
                return;
            }
            float rayon = Mathf.Max(5f, MelvoLin.Louve.RayonInstinct.Value);
            bool avecEclat = Time.time >= prochainRafraichissement;
            if (avecEclat)
            {
                prochainRafraichissement = Time.time + 3f;
            }
            aEteindre.Clear();
            // Dead, destroyed and out-of-range characters are collected first and reset after the
            // loop.
            foreach (Character c in surlignes.Keys)
            {
                if (c == null || c.IsDead() || (c.transform.position - joueur.transform.position).sqrMagnitude > rayon * rayon)
                {
                    aEteindre.Add(c);
                }
            }
            foreach (Character c in aEteindre)
            {
                Eteindre(c);
            }

            // Other transformed wolves are never highlighted, and they lose any highlight they
            // had.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == joueur || c.IsDead() || (c.transform.position - joueur.transform.position).sqrMagnitude > rayon * rayon)
                {
                    continue;
                }
                LouveJoueur autreLouve = MelvoLin.Louve.Etat(c);
                if (autreLouve != null && autreLouve.Transforme)
                {
                    if (surlignes.ContainsKey(c))
                    {
                        Eteindre(c);
                    }
                    continue;
                }
                // bleu : joueurs et bêtes apprivoisées ; rouge : ennemis ; or : les autres
                Color couleur = c.IsPlayer() || c.IsTamed()
                    ? new Color(0.35f, 0.65f, 1f)
                    : BaseAI.IsEnemy(joueur, c) ? new Color(1f, 0.22f, 0.12f) : new Color(1f, 0.72f, 0.25f);
                // L'éclat n'est réappliqué qu'aux nouvelles créatures, ou à toutes lors d'un
                // rafraîchissement.
                bool nouveau = !surlignes.ContainsKey(c);
                // The colour is stored even when not reapplied, so PulserInstinct always uses the
                // current colour.
                surlignes[c] = couleur;
                if (nouveau || avecEclat)
                {
                    MaterialMan.instance.SetValue(c.gameObject, Emission, couleur * (0.55f * Pulsation), true);
                }
            }
        }

        /// Fait battre l'éclat des créatures surlignées entre deux relevés.
        private void PulserInstinct()
        {
            if (MaterialMan.instance == null || surlignes.Count == 0)
            {
                return;
            }
            // Pulsation swings between 0.5 and 1 with a period of about 2.9 s, so the glow ranges
            // from 0.275 to 0.55 times the colour.
            float intensite = 0.55f * Pulsation;
            foreach (KeyValuePair<Character, Color> surligne in surlignes)
            {
                if (surligne.Key != null)
                {
                    MaterialMan.instance.SetValue(surligne.Key.gameObject, Emission, surligne.Value * intensite, false);
                }
            }
        }

        private static float Pulsation => 0.75f + 0.25f * Mathf.Sin(Time.time * 2.2f);

        private void Eteindre(Character c)
        {
            // Removed from the map first, so even a destroyed character leaves surlignes.
            surlignes.Remove(c);
            if (c == null || MaterialMan.instance == null)
            {
                return; // personnage disparu : le matériau part avec lui
            }
            MaterialMan.instance.ResetValue(c.gameObject, Emission);
            // A wolf's visual is reset as well.
            LouveJoueur autreLouve = MelvoLin.Louve.Etat(c);
            if (autreLouve != null && autreLouve.Visuel != null)
            {
                MaterialMan.instance.ResetValue(autreLouve.Visuel, Emission);
            }
        }

        private void EteindreInstinct()
        {
            aEteindre.Clear();
            // The keys are copied first because Eteindre removes entries from surlignes.
            aEteindre.AddRange(surlignes.Keys);
            foreach (Character c in aEteindre)
            {
                Eteindre(c);
            }
            surlignes.Clear();
        }
    }
}
