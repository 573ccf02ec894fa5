// The game as the example starts it, once per test run: Harmony's patches and the mod's caches
// are process-wide, so every test runs in one collection on this one world.
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SheWolf.Tests
{
    public sealed class Jeu
    {
        public static readonly string Dossier = Path.Combine(Path.GetTempPath(), "shewolf-tests-" + Environment.ProcessId);
        public SheWolfPlugin Plugin { get; }

        public Jeu()
        {
            Paths.PluginPath = Path.Combine(Dossier, "plugins");
            Paths.ConfigPath = Path.Combine(Dossier, "config");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<SheWolfPlugin>();
            Monde.Demarrer();
            Game.instance.SpawnPlayer(Vector3.zero);
            Moteur.Avancer(0.5f);
        }

        /// <summary>Runs the README's start command on a folder; returns what it printed.</summary>
        public static string Exemple(string dossier)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            ProcessStartInfo info = new ProcessStartInfo("dotnet", $"\"{dll}\" \"{dossier}\"")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            using Process p = Process.Start(info);
            string sortie = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return sortie;
        }
    }

    [CollectionDefinition("Jeu")]
    public sealed class CollectionJeu : ICollectionFixture<Jeu> { }
}
