// The start: plays BepInEx's part (the config folder, the list of loaded plug-ins, loading the
// plug-in's DLL) and the game's (a player who puts on a suit). The first argument names the suit.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

const float Frame = 1f / 60f;
string suit = args.Length > 0 ? args[0] : "Coco";

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
foreach (string guid in new[] { "meow.ModelReplacementAPI", "x753.More_Suits" })
    Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "CocoSuit.dll"));

// The game: a player puts on the suit, then stands, talks, is hurt.
PlayerControllerB player = PlayerControllerB.Spawn();
player.WearSuit(suit);
Engine.Step(Frame);
GameObject model = player.GetComponent<BodyReplacementBase>()?.replacementModel;
Console.WriteLine($"Player wearing \"{suit}\" has the Coco model: {(model != null ? "yes" : "no")}");
if (model == null) return;
SkinnedMeshRenderer body = model.GetComponentInChildren<SkinnedMeshRenderer>();
Material eyes = body.sharedMaterials[1], ball = body.sharedMaterials[2];
Console.WriteLine($"Eyes (slot 1): _EmissiveColor {C(eyes.GetColor("_EmissiveColor"))}, _EmissiveColorMap {eyes.GetTexture("_EmissiveColorMap")?.name}"
    + $" (its _BaseColorMap: {eyes.GetTexture("_BaseColorMap")?.name}), _Smoothness {eyes.GetFloat("_Smoothness")}");
Console.WriteLine($"Emote ball (slot 2): _EmissiveColor {C(ball.GetColor("_EmissiveColor"))}, _EmissiveIntensity {ball.GetFloat("_EmissiveIntensity")}");

Play("standing 1 s", 1f);
player.voicePlayerState.IsSpeaking = true;
player.voicePlayerState.Amplitude = 0.1f;
Play("talking 0.2 s", 0.2f);
player.voicePlayerState.IsSpeaking = false;
Play("quiet 0.1 s", 0.1f);
Play("quiet 0.5 s more", 0.5f);
player.DamagePlayer(20);
Play("hurt, 1 frame later", Frame);
Play("hurt, 1.4 s later", 1.4f - Frame);
Play("hurt, 1.6 s later", 0.2f);

player.KillPlayer();
player.voicePlayerState.IsSpeaking = true;
Play("dead, talking, 2 s", 2f);

static string C(Color c) => $"({c.r:0.####}, {c.g:0.####}, {c.b:0.####})";

void Play(string step, float seconds)
{
    for (int i = 0; i < Math.Round(seconds / Frame); i++) Engine.Step(Frame);
    Mesh mesh = body.sharedMesh;
    Console.WriteLine($"{step,-22} " + string.Join(", ", new[] { "mouth_open", "frown", "smile", "eyes_sad", "eyes_angry" }
        .Select(s => $"{s} {body.GetBlendShapeWeight(mesh.GetBlendShapeIndex(s)):F1}")));
}
