// The start: loads the plugin as BepInEx would, spawns the local player's character wearing the
// hat named on the command line, starts the run, steps a few seconds of frames and prints the
// class and the items in the player's slots.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using PeakClassMod;
using Photon.Pun;
using UnityEngine;

string hatName = args.Length > 0 ? args[0] : "Hat_Medic";

GameWorld.Build();
Chainloader.LoadPlugins(typeof(PeakClassModPlugin).Assembly);
GameWorld.SpawnKiosk();

Character character = GameWorld.SpawnCharacter(PhotonNetwork.LocalPlayer, hatName, Vector3.zero, inAirport: true);
Engine.Run(1f);
RunManager.Instance.StartRun();
Engine.Run(5f);

Console.WriteLine();
Console.WriteLine($"Hat:   {hatName}");
Console.WriteLine($"Class: {PeakClassModPlugin.currentClass}");
Console.WriteLine($"Slots: {string.Join(", ", character.player.itemSlots.Select(s => s.ToString()))}");
