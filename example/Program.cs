// The host's part: BepInEx loads the plug-in from its folder, the game starts its world, spawns
// the local player and runs a few seconds of frames. Usage: dotnet run --project example [folder]
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

string dossier = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "shewolf-example");
Paths.PluginPath = Path.Combine(dossier, "plugins");
Paths.ConfigPath = Path.Combine(dossier, "config");
Directory.CreateDirectory(Paths.PluginPath);
Directory.CreateDirectory(Paths.ConfigPath);

// BepInEx: the plug-in's class, found by its attribute, as a component of the loader's object.
Assembly dll = typeof(SheWolf.SheWolfPlugin).Assembly;
foreach (Type type in dll.GetTypes())
{
    if (type.GetCustomAttribute<BepInPlugin>() != null) new GameObject("BepInEx_Manager").AddComponent(type);
}

Monde.Demarrer();
Game.instance.SpawnPlayer(Vector3.zero);
Moteur.Avancer(3f);
System.Console.WriteLine("Joueur : " + Player.m_localPlayer?.GetHoverName() + ", config : " + Path.Combine(Paths.ConfigPath, SheWolf.SheWolfPlugin.PluginGUID + ".cfg"));
