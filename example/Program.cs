// The start: plays BepInEx's part (the config folder, the list of loaded plug-ins, loading the
// plug-in's DLL) and the game's (a player who puts on a suit, talks, is hurt, walks, rides the ship,
// sits in emotes with TooManyEmotes' props, bends an arm and dies), and prints what comes back.
// The first argument names the suit.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

// Every run of frames uses this length, and Move and Play turn seconds into frames with
// Math.Round: 0.2 s is 12 frames, and the hurt readings fall 1, 1 + 83 = 84 and 84 + 12 = 96
// frames after the damage, that is one frame, 1.4 s and 1.6 s.
const float Frame = 1f / 60f;
string suit = args.Length > 0 ? args[0] : "Coco";

// Set before the DLL is loaded, so the plug-in's config files go under the working directory's
// BepInEx/config.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
// Registers these GUIDs as loaded plug-ins, so a plug-in that looks them up in
// Chainloader.PluginInfos finds them.
foreach (string guid in new[] { "meow.ModelReplacementAPI", "x753.More_Suits", "FlipMods.TooManyEmotes" })
    Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "CocoSuit.dll"));

// The game: a player puts on the suit, then stands, talks, is hurt.
PlayerControllerB player = PlayerControllerB.Spawn();
player.WearSuit(suit);
Engine.Step(Frame);
// The null-conditional gives null when the player has no BodyReplacementBase, so that case prints
// no and ends the run at the return below instead of failing.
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

// Motion: walking, standing on the ship while it moves, sitting in an emote, an arm bent far.
GameObject prefab = AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "coco")).LoadAsset<GameObject>("Assets/Coco/Coco.prefab");
// tip follows the live model; restTip is read from the prefab asset, which plays no frames, so it
// stays in the rest pose.
Transform tip = Bone(model, "Coco_TailTip_end"), restTip = Bone(prefab, "Coco_TailTip_end");
// Move shifts the mover before each frame: 60 frames of 0.05 m carry the player 3 m along +x.
Move(1f, player.transform, new Vector3(3f, 0f, 0f));
Console.WriteLine($"Walking sideways 1 s at 3 m/s: the tail tip lags {Behind(Vector3.right):F3} m behind its rest place");
Move(2f, player.transform, Vector3.zero);
Console.WriteLine($"Standing still 2 s: the tail tip is {Behind(Vector3.right):F3} m behind its rest place");
GameObject ship = new GameObject("Ship");
// worldPositionStays keeps the player where it stands; from here it moves only because its parent,
// the ship, does.
player.transform.SetParent(ship.transform, true);
Move(1f, ship.transform, new Vector3(5f, 0f, 0f));
Console.WriteLine($"On the ship while it moves 1 s at 5 m/s: the tail tip is {Behind(Vector3.right):F3} m behind its rest place (held at rest)");

player.performingEmote = true;
// Thighs at -90° and shins at +90° about x fold the player's legs as for sitting.
Rig("thigh.L").localRotation = Rig("thigh.R").localRotation = Quaternion.Euler(new Vector3(-90f, 0f, 0f));
Rig("shin.L").localRotation = Rig("shin.R").localRotation = Quaternion.Euler(new Vector3(90f, 0f, 0f));
Animator coco = model.GetComponent<Animator>();
float Height(HumanBodyBones b) => coco.GetBoneTransform(b).position.y - player.transform.position.y;
foreach ((string seat, float spine) in new[] { ("on a chair", 0.55f), ("on the floor", 0.1f) })
{
    // Only the spine's height differs between the two seats, 0.55 for the chair and 0.1 for the
    // floor; props are placed only for the chair, the one seat above 0.5.
    Rig("spine").localPosition = new Vector3(0f, spine, 0f);
    Move(0.5f, player.transform, Vector3.zero);
    Console.WriteLine($"Sitting {seat} in an emote, legs bent: Coco's hips {Height(HumanBodyBones.Hips):F3} m above the player's feet, lower legs and feet at least "
        + $"{new[] { HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot }.Min(Height):F3} m");
    if (spine > 0.5f) EmoteProps();
}
player.performingEmote = false;
Rig("spine").localPosition = new Vector3(0f, 1f, 0f);
Rig("thigh.L").localRotation = Rig("thigh.R").localRotation = Rig("shin.L").localRotation = Rig("shin.R").localRotation = Quaternion.identity;

Rig("arm.L_upper").localRotation = Quaternion.Euler(new Vector3(0f, 0f, 150f));
Rig("arm.L_lower").localRotation = Quaternion.Euler(new Vector3(100f, 0f, 0f));
Move(0.5f, player.transform, Vector3.zero);
Transform chest = coco.GetBoneTransform(HumanBodyBones.Chest), upper = coco.GetBoneTransform(HumanBodyBones.LeftUpperArm);
// The upper arm's rest direction in the chest's frame, from the prefab; turned by the live chest
// rotation below, it is where the arm would point unbent, and its angle to the live arm is how far
// the arm has turned.
Vector3 restArm = Quaternion.Inverse(Bone(prefab, "Chest").rotation) * Bone(prefab, "LeftUpperArm").up;
Console.WriteLine($"Left arm bent far (player's shoulder 150°, elbow 100°): Coco's upper arm {Vector3.Angle(chest.rotation * restArm, upper.up):F1}° from its rest direction, "
    + $"forearm {Vector3.Angle(upper.up, coco.GetBoneTransform(HumanBodyBones.LeftLowerArm).up):F1}° from the upper arm");

player.KillPlayer();
player.voicePlayerState.IsSpeaking = true;
Play("dead, talking, 2 s", 2f);

// TooManyEmotes' part while sitting on the chair: three props under the player's "EmoteProps".
void EmoteProps()
{
    Transform parent = new GameObject("EmoteProps").transform;
    parent.SetParent(player.transform, false);
    Transform[] props =
    {
        Prop(parent, "guitar_prop(Clone)", Rig("hand.L").position, new Vector3(0.3f, 0.6f, 0.1f)),
        Prop(parent, "old_chair.prop(Clone)", player.transform.position + new Vector3(0f, 0.25f, -0.1f), new Vector3(0.5f, 0.5f, 0.5f)),
        Prop(parent, "jug_prop(Clone)", Rig("spine.004").position + new Vector3(0f, 0.1f, 0.15f), new Vector3(0.15f, 0.2f, 0.15f)),
    };
    // World positions before the 1.5 s play, so the printed differences are each prop's movement
    // during it.
    Vector3[] before = props.Select(p => p.position).ToArray();
    Move(1.5f, player.transform, Vector3.zero);
    Console.WriteLine($"Coco's left hand sits {coco.GetBoneTransform(HumanBodyBones.LeftMiddleProximal).position - Rig("hand.L").position} from the player's");
    for (int i = 0; i < props.Length; i++) Console.WriteLine($"{props[i].name} moved by {props[i].position - before[i]}");
    // Destroy is deferred: the props leave the scene at the end of the next Engine.Step.
    UnityEngine.Object.Destroy(parent.gameObject);
}

static Transform Prop(Transform parent, string name, Vector3 at, Vector3 size)
{
    Transform prop = new GameObject(name).transform;
    prop.SetParent(parent, false);
    prop.position = at;
    prop.gameObject.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, size);
    return prop;
}

static string C(Color c) => $"({c.r:0.####}, {c.g:0.####}, {c.b:0.####})";
// Searches inactive objects too; First throws InvalidOperationException when no transform has the
// name.
static Transform Bone(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
Transform Rig(string name) => Bone(player.gameObject, name);
float Behind(Vector3 direction) => Vector3.Dot(model.transform.localToWorldMatrix.MultiplyPoint3x4(restTip.position) - tip.position, direction);

void Move(float seconds, Transform mover, Vector3 velocity)
{
    for (int i = 0; i < Math.Round(seconds / Frame); i++)
    {
        mover.position += velocity * Frame;
        Engine.Step(Frame);
    }
}

void Play(string step, float seconds)
{
    for (int i = 0; i < Math.Round(seconds / Frame); i++) Engine.Step(Frame);
    Mesh mesh = body.sharedMesh;
    // {step,-22} pads the label to 22 characters so the columns line up; each weight is read by
    // the blend shape's name and shown with one decimal.
    Console.WriteLine($"{step,-22} " + string.Join(", ", new[] { "mouth_open", "frown", "smile", "eyes_sad", "eyes_angry" }
        .Select(s => $"{s} {body.GetBlendShapeWeight(mesh.GetBlendShapeIndex(s)):F1}")));
}
