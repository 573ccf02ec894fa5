/*
 * Tests the she-wolf's body rules inside the running game: what she may equip, eat, use and open,
 * and how her bite combo, pounce and dodge move and chain. It also checks how her wolf animator
 * follows the player's values and what survives her death and shows in the character preview. Most
 * tests transform the local player with TransformationTests.Boire, act through Commandes or direct
 * game calls, and move time with Moteur. They read refusals from the HUD message list and end with
 * TransformationTests.Finir in finally. Coup and Commandes are also used by the skill-tree tests.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelvoLin;
using UnityEngine;
using Xunit;

namespace SheWolf.Tests
{
    [Collection("Jeu")]
    public class CorpsTests
    {
        private static List<string> Messages => MessageHud.instance.m_messages;
        private static ItemDrop.ItemData Ajouter(Player p, string nom) => p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(nom), 1);

        [Fact]
        public void LaLouveNAPasDeMains()
        {
            Player p = Player.m_localPlayer;
            // The item kept in massue is a leather helmet; it and one club are equipped before the
            // transformation.
            ItemDrop.ItemData massue = Ajouter(p, "HelmetLeather");
            ItemDrop.ItemData autre = Ajouter(p, "Club");
            ItemDrop.ItemData arme = Ajouter(p, "Club");
            Assert.True(p.EquipItem(massue));
            Assert.True(p.EquipItem(arme));
            p = TransformationTests.Boire();
            try
            {
                Moteur.Avancer(1f);
                // Equipping the second club is refused with a message.
                Assert.False(p.EquipItem(autre));
                Assert.Contains(Textes.T("sans_mains_equiper"), Messages);
                Moteur.Avancer(1f);
                p.UnequipItem(massue);
                // Unequipping the helmet is refused and it stays worn; dropping it is refused too.
                Assert.True(p.IsItemEquiped(massue));
                Assert.Contains(Textes.T("garde_equipement"), Messages);
                Assert.False(p.DropItem(p.GetInventory(), massue, 1));
                Moteur.Avancer(1f);
                InventoryGui.instance.m_selectedRecipe = ObjectDB.instance.m_recipes[0];
                // DoCrafting is private and is called through Traverse with the first recipe
                // selected. The selection is cleared right after.
                Traverse.Create(InventoryGui.instance).Method("DoCrafting", p).GetValue();
                InventoryGui.instance.m_selectedRecipe = null;
                Assert.Contains(Textes.T("sans_artisanat"), Messages);
                // The club equipped as a human is no longer equipped once she has transformed.
                Assert.False(p.IsItemEquiped(arme));
                Traverse.Create(p).Method("ShowHandItems", false, false).GetValue();
                Assert.False(p.IsItemEquiped(arme));
                // Calling ShowHandItems directly does not bring the club back; her weapon is the
                // unarmed one.
                Assert.Same(p.m_unarmedWeapon.m_itemData.m_shared, p.GetCurrentWeapon().m_shared);
                p.EquipInventoryItems();
                // Re-equipping keeps the helmet, and UnequipAllItems is the only call here that
                // removes it.
                Assert.True(p.IsItemEquiped(massue));
                p.UnequipAllItems();
                Assert.False(p.IsItemEquiped(massue));
            }
            finally
            {
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LaLouveMangeCru()
        {
            Player p = TransformationTests.Boire();
            try
            {
                // Foods are cleared so the single food left must come from the raw meat.
                p.GetFoods().Clear();
                ItemDrop.ItemData cru = Ajouter(p, "RawMeat");
                p.UseItem(null, cru, false);
                Assert.Equal(0, p.GetInventory().CountItems(cru.m_shared.m_name));
                // Raw meat is eaten and gives 30 health, with the eaten-raw message.
                Assert.Equal(30f, p.GetFoods().Single().m_health);
                Assert.Contains(Textes.T("mange_cru", Localization.instance.Localize(cru.m_shared.m_name)), Messages);
                ItemDrop.ItemData hydromel = Ajouter(p, "MeadHealthMinor");
                p.UseItem(null, hydromel, false);
                // Mead is still drunk and leaves the inventory.
                Assert.Equal(0, p.GetInventory().CountItems(hydromel.m_shared.m_name));
                Moteur.Avancer(1f);
                ItemDrop.ItemData resine = Ajouter(p, "Resin");
                p.UseItem(null, resine, false);
                Assert.Equal(1, p.GetInventory().CountItems(resine.m_shared.m_name));
                // Resin is refused and stays in the inventory.
                Assert.Equal(Textes.T("sans_mains_utiliser"), Messages.Last());
            }
            finally
            {
                p.GetFoods().Clear();
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LaLouveNOuvreQueCeQuiLuiEstPermis()
        {
            Player p = TransformationTests.Boire();
            // The door sits on a child of an empty parent, and destroying the parent in finally
            // removes both.
            GameObject porte = new GameObject("porte");
            Door d = new GameObject("battant").AddComponent<Door>();
            d.transform.SetParent(porte.transform);
            Fermenter fermenteur = new GameObject("fermenteur").AddComponent<Fermenter>();
            CookingStation cuisson = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cookingstation")).GetComponent<CookingStation>();
            try
            {
                Assert.True(p.Interact(d.gameObject, false, false));
                Assert.True(d.m_ouverte);
                Moteur.Avancer(1f);
                // A fermenter is refused until its status is Ready.
                Assert.False(p.Interact(fermenteur.gameObject, false, false));
                Assert.Equal(Textes.T("impossible"), Messages.Last());
                fermenteur.m_statut = Fermenter.Status.Ready;
                Assert.True(p.Interact(fermenteur.gameObject, false, false));
                Moteur.Avancer(1f);
                // The cooking station is refused until m_pret is set.
                Assert.False(p.Interact(cuisson.gameObject, false, false));
                cuisson.m_pret = true;
                Assert.True(p.Interact(cuisson.gameObject, false, false));
            }
            finally
            {
                Object.Destroy(porte);
                Object.Destroy(fermenteur.gameObject);
                Object.Destroy(cuisson.gameObject);
                TransformationTests.Finir(p);
            }
        }

        /// <summary>A blow that a dodge keeps off.</summary>
        internal static HitData Coup() => new HitData { m_damage = { m_blunt = 5f }, m_dodgeable = true };

        /// <summary>
        /// Each flag fills both the press and the held slot for attack, secondary and guard; the
        /// slot before esquive is always false.
        /// </summary>
        internal static void Commandes(Player p, Vector3 dir, bool attaque = false, bool secondaire = false, bool garde = false, bool saut = false, bool accroupi = false, bool esquive = false, bool course = false)
            => p.SetControls(dir, attaque, attaque, secondaire, secondaire, garde, garde, saut, accroupi, course, false, esquive);

        [Fact]
        public void LesCrocsEnchainentLeCombo()
        {
            Player p = TransformationTests.Boire();
            // Her animator speed must follow this setting; finally puts it back to 1.25.
            Louve.VitesseAttaques.Value = 1.5f;
            try
            {
                List<string> coups = new List<string>();
                foreach (float pause in new[] { 1f, 1f, 1f, 2.5f, 0f })
                {
                    Commandes(p, Vector3.zero, attaque: true);
                    Assert.True(p.InAttack());
                    coups.Add(p.GetCurrentWeapon().m_shared.m_attack.m_attackAnimation);
                    Moteur.Avancer(pause);
                }
                // With 1 s pauses the bites run attack1, attack2, attack3, then wrap to attack1.
                // The 2.5 s pause after that resets the chain, so the fifth bite is attack1, not
                // attack2.
                Assert.Equal(new[] { "attack1", "attack2", "attack3", "attack1", "attack1" }, coups);
                Assert.Equal(1.5f, p.GetComponent<LouveJoueur>().Visuel.GetComponent<Animator>().speed);
            }
            finally
            {
                Louve.VitesseAttaques.Value = 1.25f;
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LeBondVaVersLaProie()
        {
            Player p = TransformationTests.Boire();
            // Twenty degrees to the right of +z.
            Vector3 vers = Quaternion.Euler(0f, 20f, 0f) * Vector3.forward;
            Character proie = null;
            try
            {
                p.transform.rotation = Quaternion.identity;
                Vector3 depart = p.transform.position;
                Commandes(p, Vector3.zero, secondaire: true);
                Moteur.Avancer(0.6f);
                Vector3 saut = p.transform.position - depart;
                Assert.InRange(saut.z, 4f, 5f);
                // With nothing nearby the pounce goes 4 to 5 m straight ahead, drifting less than
                // 0.05 m sideways.
                Assert.InRange(Mathf.Abs(saut.x), 0f, 0.05f);

                Moteur.Avancer(1f);
                proie = Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), p.transform.position + vers * 4f, Quaternion.identity).GetComponent<Character>();
                Commandes(p, Vector3.zero, secondaire: true);
                // A wolf 4 m away along vers turns her to face it within one degree as the pounce
                // starts.
                Assert.InRange(Vector3.Angle(p.transform.forward, vers), 0f, 1f);
            }
            finally
            {
                if (proie != null) Object.Destroy(proie.gameObject);
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LEsquiveEstUnBondInvincible()
        {
            // Right after a drink a human neither attacks nor dodges; she does both.
            Player p = Player.m_localPlayer;
            p.UseItem(null, Ajouter(p, "MeadHealthMinor"), false);
            Commandes(p, Vector3.zero, attaque: true);
            Commandes(p, Vector3.zero, esquive: true);
            // Right after drinking, the human's attack and dodge are both refused.
            Assert.False(p.InAttack() || p.InDodge());
            Moteur.Avancer(1f);
            p = TransformationTests.Boire();
            try
            {
                p.transform.rotation = Quaternion.identity;
                float endurance = p.GetStamina();
                Vector3 depart = p.transform.position;
                Commandes(p, new Vector3(1f, 0f, 0f), esquive: true);
                // The second call releases the controls so the dodge is not asked for again.
                Commandes(p, Vector3.zero);
                Assert.True(p.InDodge());
                Assert.True(p.IsDodgeInvincible());
                Assert.True(p.GetStamina() < endurance);
                float vie = p.GetHealth();
                p.Damage(Coup());
                Assert.Equal(vie, p.GetHealth());
                Moteur.Avancer(0.6f);
                Assert.False(p.InDodge());
                p.Damage(Coup());
                Assert.True(p.GetHealth() < vie);
                // The dodge spends stamina, blocks dodgeable blows for 0.6 s, and carries her 3.3
                // to 3.9 m sideways.
                Assert.InRange((p.transform.position - depart).x, 3.3f, 3.9f);

                depart = p.transform.position;
                Commandes(p, Vector3.zero, garde: true, saut: true);
                Assert.False(p.IsBlocking());
                Assert.True(p.InDodge());
                Moteur.Avancer(0.6f);
                // Guard with jump gives a backward dodge of 3.3 to 3.9 m instead of a block.
                Assert.InRange((p.transform.position - depart).z, -3.9f, -3.3f);

                p.UseItem(null, Ajouter(p, "MeadHealthMinor"), false);
                Commandes(p, Vector3.zero, esquive: true);
                // After drinking she can still dodge at once.
                Assert.True(p.InDodge());
                Moteur.Avancer(0.5f);
                p.UseItem(null, Ajouter(p, "MeadHealthMinor"), false);
                Commandes(p, Vector3.zero, attaque: true);
                Assert.True(p.InAttack());
                Commandes(p, Vector3.zero, esquive: true);
                // During an attack started after drinking, a dodge request is ignored.
                Assert.False(p.InDodge());
            }
            finally
            {
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LAllureEstCelleDuLoup()
        {
            Player p = TransformationTests.Boire();
            try
            {
                ZSyncAnimation synchro = p.GetComponent<ZSyncAnimation>();
                Animator loup = p.GetComponent<LouveJoueur>().Visuel.GetComponent<Animator>();
                // Each pair is a player forward speed and the value her wolf animator must show
                // for it.
                foreach ((float donnee, float attendue) in new[] { (1.2f, 0.8f), (3f, 1.6f), (6f, 7f) })
                {
                    synchro.SetFloat(Character.s_forwardSpeed, donnee);
                    Assert.Equal(attendue, loup.GetFloat("forward_speed"), 2);
                }
                p.transform.rotation = Quaternion.Euler(0f, 10f, 0f);
                Moteur.Frame();
                // A 10 degree turn in one frame must give a small positive turn speed.
                Assert.InRange(loup.GetFloat("turn_speed"), 0.01f, 1.6f);
                synchro.SetTrigger("jump");
                // The player's jump trigger is not passed on to the wolf animator.
                Assert.False(loup.GetBool("jump"));

                Commandes(p, Vector3.zero, accroupi: true);
                Moteur.Frame();
                Assert.True(p.IsCrouching());
                // Crouching sets the Affut bit in the networked louve_pose value.
                Assert.Equal(AllureLouve.Affut, p.GetComponent<ZNetView>().GetZDO().GetInt("louve_pose") & AllureLouve.Affut);
                Commandes(p, Vector3.zero, accroupi: true);
            }
            finally
            {
                TransformationTests.Finir(p);
            }
        }

        [Fact]
        public void LaLouveMeurtEnLoupEtGardeSonTemps()
        {
            Player p = TransformationTests.Boire();
            Moteur.Avancer(2f);
            int messages = Messages.Count;
            // She dies after 2 s, and the ragdoll left behind is the wolf's.
            p.Damage(new HitData { m_damage = { m_blunt = 1000f } });
            Assert.Equal("Wolf_ragdoll(Clone)", Traverse.Create(p).Field("m_ragdoll").GetValue<Ragdoll>().name);
            Moteur.Frame();
            float reste = float.Parse(p.m_customData[Louve.CleRestant]);
            // One frame later her remaining time is stored in custom data; no death message is
            // added.
            Assert.InRange(reste, 2690f, 2699f);
            Assert.Equal(messages, Messages.Count);

            // A new player is spawned in place of the dead one.
            Player q = Game.instance.SpawnPlayer(Vector3.zero);
            try
            {
                Moteur.Avancer(1.5f);
                // At 1.5 s she is not yet transformed; by 2.5 s she is again, with the stored time
                // give or take 2 s.
                Assert.Null(TransformationTests.Forme(q));
                Moteur.Avancer(1f);
                Assert.True(Louve.EstLouve(q));
                Assert.InRange(TransformationTests.Forme(q).GetRemaningTime(), reste - 2f, reste);
                Assert.Contains(Textes.T("encore_louve", 45), Messages);
                Assert.True(q.GetComponent<LouveJoueur>().Transforme);
            }
            finally
            {
                // Ragdolls are cleared here because Nettoyer is not used in this class.
                foreach (Ragdoll r in Object.FindObjectsOfType<Ragdoll>()) Object.Destroy(r.gameObject);
                TransformationTests.Finir(q);
            }
        }

        [Fact]
        public void LApercuMontreLaLouve()
        {
            FejdStartup menu = new GameObject("menu").AddComponent<FejdStartup>();
            menu.m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
            PlayerProfile profil = new PlayerProfile("Louve");
            void Apercu() => Traverse.Create(menu).Method("SetupCharacterPreview", profil).GetValue();
            // SetupCharacterPreview and m_playerInstance are private and are reached through
            // Traverse.
            GameObject Instance() => Traverse.Create(menu).Field("m_playerInstance").GetValue<GameObject>();
            try
            {
                Apercu();
                Assert.Null(Instance().transform.Find("LouveVisuel"));
                // Without a remaining time, the preview shows the human at normal scale.
                Assert.Equal(Vector3.one, Instance().transform.Find("Visual").localScale);
                profil.m_customData[Louve.CleRestant] = "600";
                Apercu();
                Moteur.Avancer(0.1f);
                Transform loup = Instance().transform.Find("LouveVisuel");
                Assert.NotNull(loup.GetComponent<MarquesLouve>());
                // With a remaining time, the wolf visual with its markings appears and the human
                // model is scaled to zero.
                Assert.Equal(Vector3.zero, Instance().transform.Find("Visual").localScale);
                profil.m_customData[Metamorphose.ClePause] = "1";
                Apercu();
                Moteur.Avancer(0.1f);
                // With the pause key also set, no wolf is shown.
                Assert.Null(Instance().transform.Find("LouveVisuel"));
            }
            finally
            {
                Object.Destroy(menu.gameObject);
                Moteur.Avancer(0.1f);
            }
        }
    }
}
