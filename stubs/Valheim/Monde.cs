// Stand-in for the game's content and main scene: the prefabs the mod looks up by name (items,
// the mead cauldron, the cooking station, the player, the Wolf and its cub, effects, sounds, fonts)
// and the scene's managers (ZNet, ZNetScene, ObjectDB, Game, EnvMan, ZoneSystem, MessageHud, Chat,
// InventoryGui, the HUD). Plain shapes made here; no game data or art. The host calls
// Monde.Demarrer(), then Game.instance.SpawnPlayer.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Monde
{
    private static readonly List<GameObject> objets = new List<GameObject>();
    public static GameObject Scene;

    /// <summary>Builds the content, then wakes the scene: ZNetScene, ObjectDB, the HUD.</summary>
    public static void Demarrer()
    {
        Localization.MotsDuJeu["English"] = new Dictionary<string, string> { ["KEY_Use"] = "E", ["enemy_wolf"] = "Wolf" };
        foreach ((string touche, string nom) in new[] { ("SecondaryAttack", "MMB"), ("Block", "RMB"), ("Jump", "Space") }) Localization.MotsDuJeu["English"]["KEY_" + touche] = nom;

        AudioMixerGroup sfx = new AudioMixerGroup { name = "SFX" };
        GameObject sonCoup = Prefab("sfx_club_hit");
        AudioSource source = sonCoup.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = sfx;
        // The howl is silence: 44100 × 3 zero samples, which is three seconds of one channel at
        // 44100 Hz.
        AudioClip hurlement = AudioClip.Create("Werewolf_Howl1", 44100 * 3, 1, 44100, false);
        hurlement.SetData(new float[44100 * 3], 0);

        Objet("Hammer", ItemDrop.ItemData.ItemType.Tool, "$item_hammer");
        Objet("Resin", ItemDrop.ItemData.ItemType.Material, "$item_resin").m_maxStackSize = 50;
        SE_Stats potion = ScriptableObject.CreateInstance<SE_Stats>();
        potion.name = "Potion_health_minor";
        potion.m_ttl = 10f;
        ItemDrop.ItemData.SharedData mead = Objet("MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, "$item_mead_hp_minor");
        mead.m_consumeStatusEffect = potion;
        mead.m_maxStackSize = 10;
        ItemDrop.ItemData.SharedData club = Objet("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, "$item_club");
        club.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sonCoup } };
        club.m_attack.m_attackAnimation = "swing_axe";
        Objet("TrophyWolf", ItemDrop.ItemData.ItemType.Trophy, "$item_trophy_wolf");
        Modele(Objets.Last().transform, "attach");
        Objet("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, "$item_helmetleather");
        Objet("RawMeat", ItemDrop.ItemData.ItemType.Material, "$item_boar_meat");
        ItemDrop.ItemData.SharedData cuite = Objet("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, "$item_boar_meat_cooked");
        cuite.m_food = 30f;
        cuite.m_foodStamina = 10f;
        ItemDrop.ItemData.SharedData mains = Objet("PlayerUnarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Unarmed");
        mains.m_skillType = Skills.SkillType.Unarmed;
        mains.m_damages.m_blunt = 6f;
        mains.m_attack.m_attackAnimation = "punch";
        mains.m_secondaryAttack.m_attackAnimation = "kick";
        GameObject mainsNues = Objets.Last();
        Objets.Remove(mainsNues);

        GameObject chaudron = Prefab("piece_MeadCauldron");
        chaudron.AddComponent<ZNetView>();
        CraftingStation station = chaudron.AddComponent<CraftingStation>();
        station.m_name = "$piece_meadcauldron";
        GameObject cuisson = Prefab("piece_cookingstation");
        cuisson.AddComponent<ZNetView>();
        cuisson.AddComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion
        {
            m_from = Objets.First(o => o.name == "RawMeat").GetComponent<ItemDrop>(),
            m_to = Objets.First(o => o.name == "CookedMeat").GetComponent<ItemDrop>(),
        });
        // Unlike the game, where the cauldron brews a mead base that must still ferment, this
        // recipe makes the finished MeadHealthMinor at the cauldron from 10 Resin.
        Recipe recette = ScriptableObject.CreateInstance<Recipe>();
        recette.name = "Recipe_MeadHealthMinor";
        recette.m_item = Objets.First(o => o.name == "MeadHealthMinor").GetComponent<ItemDrop>();
        recette.m_craftingStation = station;
        recette.m_resources = new[] { new Piece.Requirement { m_resItem = Objets.First(o => o.name == "Resin").GetComponent<ItemDrop>(), m_amount = 10 } };

        GameObject corpsJoueur = Prefab("Player_ragdoll");
        corpsJoueur.AddComponent<Ragdoll>();
        GameObject joueur = Personnage<Player>("Player", "$player", 25f, Character.Faction.Players, corpsJoueur);
        joueur.AddComponent<Skills>();
        Player p = joueur.GetComponent<Player>();
        p.m_unarmedWeapon = mainsNues.GetComponent<ItemDrop>();
        VisEquipment vis = joueur.AddComponent<VisEquipment>();
        Transform visuel = joueur.transform.Find("Visual");
        vis.m_rightHand = Os(visuel, "RightHand", new Vector3(0.3f, 1.1f, 0.2f));
        Peau(visuel, new[] { vis.m_rightHand });

        GameObject corpsLoup = Prefab("Wolf_ragdoll");
        corpsLoup.AddComponent<Ragdoll>();
        GameObject petit = Personnage<Humanoid>("Wolf_cub", "$enemy_wolfcub", 20f, Character.Faction.ForestMonsters, corpsLoup);
        petit.AddComponent<MonsterAI>();
        petit.AddComponent<Tameable>();
        GameObject loup = Personnage<Humanoid>("Wolf", "$enemy_wolf", 80f, Character.Faction.ForestMonsters, corpsLoup);
        Humanoid h = loup.GetComponent<Humanoid>();
        h.m_defaultItems = new[] { "attack1", "attack2", "attack3" }.Select(a =>
        {
            GameObject attaque = Prefab("Wolf_" + a);
            ItemDrop d = attaque.AddComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = "Wolf_" + a;
            d.m_itemData.m_shared.m_attack.m_attackAnimation = a;
            d.m_itemData.m_shared.m_damages.m_slash = 20f;
            return attaque;
        }).ToArray();
        // The Wolf drops nothing here because its CharacterDrop gets no entries, while the game's
        // wolf drops items such as its trophy.
        loup.AddComponent<CharacterDrop>();
        loup.AddComponent<MonsterAI>();
        loup.AddComponent<Tameable>();
        Procreation regles = loup.AddComponent<Procreation>();
        regles.m_offspring = petit;
        Transform visuelLoup = loup.transform.Find("Visual");
        visuelLoup.GetComponent<Animator>().runtimeAnimatorController.animationClips = new[]
        {
            new AnimationClip { name = "C_Hawl", length = 2.5f }, new AnimationClip { name = "C_Run", length = 0.8f },
        };
        Transform pelvis = Os(visuelLoup, "Pelvis", new Vector3(0f, 0.7f, -0.4f));
        Transform spine2 = Os(Os(Os(pelvis, "Spine", new Vector3(0f, 0.72f, -0.1f)), "Spine1", new Vector3(0f, 0.74f, 0.15f)), "Spine2", new Vector3(0f, 0.76f, 0.35f));
        Transform tete = Os(Os(spine2, "Neck", new Vector3(0f, 0.85f, 0.55f)), "Head", new Vector3(0f, 0.95f, 0.75f));
        foreach ((string nom, Vector3 ou) in new[] { ("Jaw", new Vector3(0f, 0.9f, 0.9f)), ("Ear_L", new Vector3(-0.08f, 1.08f, 0.72f)), ("Ear_R", new Vector3(0.08f, 1.08f, 0.72f)), ("Eye_L", new Vector3(-0.05f, 1f, 0.85f)), ("Eye_R", new Vector3(0.05f, 1f, 0.85f)) })
        {
            Os(tete, nom, ou);
        }
        Os(Os(Os(Os(pelvis, "Tail", new Vector3(0f, 0.72f, -0.55f)), "Tail1", new Vector3(0f, 0.68f, -0.75f)), "Tail2", new Vector3(0f, 0.62f, -0.92f)), "Tail3", new Vector3(0f, 0.55f, -1.05f));
        Peau(visuelLoup, pelvis.GetComponentsInChildren<Transform>(true));

        TMP_FontAsset norse = ScriptableObject.CreateInstance<TMP_FontAsset>();
        norse.name = "Norse-Bold";
        TMP_FontAsset averia = ScriptableObject.CreateInstance<TMP_FontAsset>();
        averia.name = "AveriaSerifLibre-Bold";

        Scene = new GameObject("_GameMain");
        Scene.SetActive(false);
        ZNetScene scene = Scene.AddComponent<ZNetScene>();
        scene.m_prefabs = Objets.Concat(new[] { chaudron, cuisson, joueur, loup, petit, mainsNues }).ToList();
        GameObject frimas = Prefab("vfx_Frost");
        GameObject gerbe = new GameObject("frost");
        gerbe.transform.SetParent(frimas.transform, false);
        gerbe.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "frost" };
        scene.m_nonNetViewPrefabs.Add(frimas);
        // The game's effects that the mod plays by name: each a particle system; two carry the
        // materials the mod takes from them.
        foreach (string nom in new[] { "fx_Fader_Roar", "fx_JotunWitch_MagicBlast", "fx_ShieldCharge_5", "fx_summon_spirit_spawn", "vfx_odin_despawn", "fx_perfectdodge",
            "fx_GP_Activation", "fx_fenring_icenova", "vfx_ghost_death", "fx_Potion_frostresist", "fx_GoblinShieldHit", "vfx_Potion_health_medium" })
        {
            GameObject effet = Prefab(nom);
            ParticleSystemRenderer rendu = effet.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>();
            string matiere = nom == "fx_perfectdodge" ? "pixel_additive" : nom == "fx_GP_Activation" ? "light_glow" : null;
            if (matiere != null) rendu.sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = matiere };
            scene.m_nonNetViewPrefabs.Add(effet);
        }
        ObjectDB db = Scene.AddComponent<ObjectDB>();
        db.m_items = Objets.ToList();
        db.m_recipes = new List<Recipe> { recette };
        db.m_StatusEffects = new List<StatusEffect> { potion };
        Scene.AddComponent<ZNet>();
        Scene.AddComponent<Game>().m_playerPrefab = joueur;
        Scene.AddComponent<EnvMan>();
        Scene.AddComponent<ZoneSystem>();
        Scene.AddComponent<MessageHud>();
        Scene.AddComponent<Chat>();
        InventoryGui inventaire = Scene.AddComponent<InventoryGui>();
        inventaire.m_player = Fenetre("Player", Scene.transform);
        inventaire.m_container = Fenetre("Container", Scene.transform);
        inventaire.m_crafting = Fenetre("Crafting", Scene.transform);
        Scene.SetActive(true);

        GameObject gui = new GameObject("GUI", typeof(RectTransform));
        gui.SetActive(false);
        gui.AddComponent<Canvas>();
        RectTransform hudObjet = Ui("hud", gui.transform);
        Hud hud = hudObjet.gameObject.AddComponent<Hud>();
        hud.m_rootObject = Ui("hudroot", hudObjet).gameObject;
        hud.m_crosshair = Ui("crosshair", hud.m_rootObject.transform).gameObject.AddComponent<Image>();
        hud.m_crosshair.sprite = Sprite.Create(new Texture2D(16, 16) { name = "crosshair" }, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f);
        hud.m_healthPanel = Ui("healthpanel", hud.m_rootObject.transform);
        hud.m_healthBarFast = Barre("bar_fast", hud.m_healthPanel, new Color(0.8f, 0.2f, 0.2f));
        hud.m_healthBarSlow = Barre("bar_slow", hud.m_healthPanel, new Color(0.5f, 0.1f, 0.1f));
        hud.m_healthText = Ui("HealthText", hud.m_healthPanel).gameObject.AddComponent<TextMeshProUGUI>();
        hud.m_healthText.font = norse;
        hud.m_staminaBar2Root = Ui("staminapanel", hud.m_rootObject.transform);
        hud.m_staminaBar2Fast = Barre("bar_fast", hud.m_staminaBar2Root, new Color(1f, 0.8f, 0.2f));
        hud.m_staminaBar2Slow = Barre("bar_slow", hud.m_staminaBar2Root, new Color(0.6f, 0.4f, 0.1f));
        hud.m_eitrBarRoot = Ui("eitrpanel", hud.m_rootObject.transform);
        hud.m_gpRoot = Ui("GuardianPower", hud.m_rootObject.transform);
        gui.SetActive(true);
    }

    private static List<GameObject> Objets { get { return objets; } }

    /// <summary>A prefab: it sleeps under the inactive root until copied.</summary>
    private static GameObject Prefab(string nom)
    {
        return new GameObject(nom) { Modele = true };
    }

    private static ItemDrop.ItemData.SharedData Objet(string nom, ItemDrop.ItemData.ItemType type, string jeton)
    {
        GameObject go = Prefab(nom);
        go.AddComponent<ZNetView>();
        ItemDrop d = go.AddComponent<ItemDrop>();
        d.m_itemData.m_dropPrefab = go;
        d.m_itemData.m_shared.m_name = jeton;
        d.m_itemData.m_shared.m_itemType = type;
        d.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = nom }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f) };
        objets.Add(go);
        return d.m_itemData.m_shared;
    }

    /// <summary>A plain shape with the game's creature material.</summary>
    private static void Modele(Transform parent, string nom)
    {
        GameObject go = new GameObject(nom);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = Cube(new[] { Vector3.zero }, 0.1f);
        go.AddComponent<MeshRenderer>().sharedMaterial = Creature();
    }

    private static Material Creature()
    {
        Material m = new Material(Shader.Find("Custom/Creature")) { name = "creature" };
        m.SetColor("_Color", Color.white);
        m.SetTexture("_MainTex", new Texture2D(4, 4));
        m.SetTexture("_BumpMap", null);
        m.SetFloat("_Glossiness", 0.2f);
        m.SetFloat("_Metallic", 0f);
        m.SetColor("_EmissionColor", Color.black);
        return m;
    }

    private static GameObject Personnage<T>(string nom, string jeton, float vie, Character.Faction faction, GameObject corps) where T : Character
    {
        GameObject go = Prefab(nom);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        GameObject visuel = new GameObject("Visual");
        visuel.transform.SetParent(go.transform, false);
        Animator a = visuel.AddComponent<Animator>();
        a.runtimeAnimatorController = new RuntimeAnimatorController { name = nom };
        visuel.AddComponent<CharacterAnimEvent>();
        go.AddComponent<ZSyncAnimation>();
        T c = go.AddComponent<T>();
        c.m_name = jeton;
        c.m_health = vie;
        c.m_faction = faction;
        c.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = corps } };
        return go;
    }

    private static Transform Os(Transform parent, string nom, Vector3 position)
    {
        Transform t = new GameObject(nom).transform;
        t.SetParent(parent, false);
        t.position = position;
        return t;
    }

    /// <summary>A readable skinned body: a small cube around each bone, weighted to it.</summary>
    private static void Peau(Transform visuel, Transform[] os)
    {
        GameObject corps = new GameObject("Body");
        corps.transform.SetParent(visuel, false);
        SkinnedMeshRenderer peau = corps.AddComponent<SkinnedMeshRenderer>();
        Mesh m = Cube(os.Select(o => corps.transform.InverseTransformPoint(o.position)).ToArray(), 0.05f);
        m.boneWeights = Enumerable.Range(0, m.vertexCount).Select(i => new BoneWeight { boneIndex0 = i / 8, weight0 = 1f }).ToArray();
        m.bindposes = os.Select(o => o.worldToLocalMatrix * corps.transform.localToWorldMatrix).ToArray();
        peau.sharedMesh = m;
        peau.bones = os;
        peau.sharedMaterial = Creature();
    }

    private static Mesh Cube(Vector3[] centres, float demi)
    {
        List<Vector3> sommets = new List<Vector3>();
        List<int> triangles = new List<int>();
        int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        foreach (Vector3 c in centres)
        {
            int b = sommets.Count;
            for (int i = 0; i < 8; i++) sommets.Add(c + new Vector3((i & 1) == 0 ? -demi : demi, (i & 2) == 0 ? -demi : demi, (i & 4) == 0 ? -demi : demi));
            triangles.AddRange(faces.Select(f => b + f));
        }
        Mesh m = new Mesh { name = "cube" };
        m.SetVertices(sommets);
        m.SetTriangles(triangles, 0);
        m.RecalculateBounds();
        return m;
    }

    private static RectTransform Ui(string nom, Transform parent)
    {
        GameObject go = new GameObject(nom, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static GuiBar Barre(string nom, Transform parent, Color couleur)
    {
        RectTransform rt = Ui(nom, parent);
        GuiBar barre = rt.gameObject.AddComponent<GuiBar>();
        barre.m_bar = Ui("bar", rt).gameObject.AddComponent<Image>();
        barre.m_bar.color = couleur;
        return barre;
    }

    /// <summary>An inventory window with its background image, named as in the game.</summary>
    private static RectTransform Fenetre(string nom, Transform parent)
    {
        RectTransform rt = Ui(nom, parent);
        Ui("bkg", rt).gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
        return rt;
    }
}
