/*
 * Keeps a timed status effect's remaining seconds in the player's custom data so that Setup can
 * resume a countdown instead of restarting it. Setup reads the saved value and calls Louve.Debut.
 * Updates may extend the time and save it again about once per second. Stop saves only on death or
 * a requested pause, then calls Louve.Fin.
 */
using System.Globalization;
using UnityEngine;

namespace MelvoLin
{
    public class SE_Louve : SE_Stats
    {
        private float sauvegarde;

        public override void Setup(Character character)
        {
            // A saved value at or above m_ttl is ignored. For example, with m_ttl 600 and 150
            // saved, m_time becomes 450 and the message shows ceil(150/60) = 3.
            float reste = (character is Player player) ? Restant(player) : 0f;
            if (reste > 0f && reste < m_ttl)
            {
                m_time = m_ttl - reste;
                m_startMessage = Textes.T("encore_louve", Mathf.CeilToInt(reste / 60f));
            }
            // This is set later, so it replaces the resume message.
            if (Metamorphose.ArriveeVoulue && character is Player joueur)
            {
                m_startMessage = Textes.T("meta_louve", Metamorphose.Duree(Metamorphose.Disponible(joueur, m_ttl - m_time)));
            }
            base.Setup(character);
            if (character is Player louve)
            {
                Louve.Debut(louve);
                Sauver();
            }
        }

        public static float Restant(Player joueur)
        {
            // Missing or unparsable data reads as 0, which means there is nothing to resume.
            if (!joueur.m_customData.TryGetValue(Louve.CleRestant, out string value) || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
            {
                return 0f;
            }
            return result;
        }

        private void Sauver()
        {
            if (m_character is Player player)
            {
                // The value is stored in whole seconds and is at least 1, so 0.4 seconds left is
                // stored as 1.
                player.m_customData[Louve.CleRestant] = Mathf.Max(1f, m_ttl - m_time).ToString("0", CultureInfo.InvariantCulture);
            }
        }

        public override void UpdateStatusEffect(float dt)
        {
            if (m_ttl > 0f && m_character is Player player)
            {
                // Extra seconds lower m_time, clamped at 0, so the remaining time never exceeds
                // m_ttl.
                float ajout = Metamorphose.Prolonger(player, m_ttl - m_time - dt);
                if (ajout > 0f)
                {
                    m_time = Mathf.Max(0f, m_time - ajout);
                    Sauver();
                }
            }
            base.UpdateStatusEffect(dt);
            // The counter resets to 0 rather than subtracting, so saves run at most about once per
            // second.
            sauvegarde += dt;
            if (sauvegarde >= 1f)
            {
                sauvegarde = 0f;
                Sauver();
            }
        }

        public override void Stop()
        {
            if (m_character is Player player)
            {
                // Death counts only while time remains, and a pause counts only when there was no
                // death.
                bool mort = player.IsDead() && !IsDone();
                bool enPause = !mort && Metamorphose.PauseDemandee;
                if (mort || enPause)
                {
                    Sauver();
                }
                if (mort)
                {
                    m_stopMessage = "";
                }
                else if (enPause)
                {
                    m_stopMessage = Textes.T("meta_humaine", Metamorphose.Duree(Metamorphose.Disponible(player, m_ttl - m_time)));
                }
                else if (Metamorphose.PlusDeGouttes)
                {
                    m_stopMessage = Textes.T("meta_fin_gouttes");
                }
                // The flag is cleared on every player stop, so it shapes only one message.
                Metamorphose.PlusDeGouttes = false;
                Louve.Fin(player, mort || enPause, !mort);
            }
            base.Stop();
        }

        public override void ModifyWalkVelocity(ref Vector3 vel)
        {
            base.ModifyWalkVelocity(ref vel);
            LouveJoueur louveJoueur = Louve.Etat(m_character);
            if (louveJoueur != null)
            {
                louveJoueur.AppliquerElan(ref vel);
                louveJoueur.TirerLaisse(ref vel);
            }
        }
    }
}
