using System;
using System.Linq;
using System.Reflection;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Game.Tests
{
    /// <summary>Shared scene pieces for the tests: the repo's files, serialized fields, ground and characters.</summary>
    public static class TestWorld
    {
        /// <summary>The game's input actions asset, as the example's scenes load it.</summary>
        public static InputActionAsset LoadInput() => GameScenes.LoadInput();

        /// <summary>Sets a serialized (private) field, as the Inspector would; call inside EngineLoop.Build.</summary>
        public static void Set(object target, string field, object value) => GameScenes.Set(target, field, value);

        /// <summary>One frame with the key pressed, the next with it released.</summary>
        public static void Tap(string key)
        {
            InputHost.Press(key);
            EngineLoop.Step();
            InputHost.Release(key);
            EngineLoop.Step();
        }

        /// <summary>Name of the active scene.</summary>
        public static string ActiveScene => SceneManager.GetActiveScene().name;

        /// <summary>Runs a moment, then steps until the character stands on ground again (at most 5 s).</summary>
        public static void RunUntilLanded(Movement m)
        {
            EngineLoop.Run(0.2f);
            for (int i = 0; i < 300 && !m.isGrounded; i++) EngineLoop.Step();
        }

        /// <summary>Steps until the digger has left the sand (at most 2 s).</summary>
        public static void UntilOutOfTheSand(DiggingAbility d)
        {
            for (int i = 0; i < 120 && d.IsBurrowing; i++) EngineLoop.Step();
        }

        /// <summary>A trigger box of the given centre and size on a GameObject of the given name.</summary>
        public static GameObject TriggerBox(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = center;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            return go;
        }

        /// <summary>A trigger box named after T, carrying T (a zone, exit or hazard).</summary>
        public static T TriggerBox<T>(Vector3 center, Vector3 size) where T : Component =>
            TriggerBox(typeof(T).Name, center, size).AddComponent<T>();

        /// <summary>A projectile as the game's prefab holds it: Rigidbody, sphere collider and Projectile.</summary>
        public static GameObject Projectile(Vector3 position)
        {
            var go = new GameObject("Projectile");
            go.transform.position = position;
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>().radius = 0.25f;
            go.AddComponent<global::Projectile>();
            return go;
        }

        /// <summary>A plain camera at (x, y, −10) looking down +z at the play plane.</summary>
        public static Camera Cam(string name, float x, float y)
        {
            var cam = new GameObject(name).AddComponent<Camera>();
            cam.transform.position = new Vector3(x, y, -10f);
            return cam;
        }

        /// <summary>A static box whose top face lies at <paramref name="topY"/>.</summary>
        public static GameObject Ground(float topY = 0f, float width = 60f)
        {
            var go = new GameObject("Ground");
            go.transform.position = new Vector3(0f, topY - 0.5f, 0f);
            go.AddComponent<BoxCollider>().size = new Vector3(width, 1f, 4f);
            return go;
        }

        /// <summary>
        /// A character as the prefab holds it (tag "Player", Rigidbody, capsule of height 2 standing on
        /// <paramref name="feet"/>, Movement reading the game's input asset, a "Model" child turned by
        /// FacingDirectionRotator). Call inside EngineLoop.Build.
        /// </summary>
        public static Movement Character(Vector3 feet, string name = "Top Character") =>
            GameScenes.Character(name, feet, LoadInput());

        /// <summary>A 1×1-unit sprite (Sprites/Default unless a material is given), optionally under a parent.</summary>
        public static SpriteRenderer Sprite(string name, Transform parent = null, Vector3 localPosition = default, Material material = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = UnityEngine.Sprite.Create(new Texture2D(100, 100), new Rect(0f, 0f, 100f, 100f), new Vector2(0.5f, 0.5f));
            if (material != null) sr.sharedMaterial = material;
            return sr;
        }

        /// <summary>What a renderer's property block holds: the values scripts pushed to its shader.</summary>
        public static MaterialPropertyBlock Block(Renderer renderer)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block;
        }

        /// <summary>
        /// A GameAudioManager whose every sound holds one clip named after its field, of
        /// <paramref name="clipSeconds"/> length, so tests can tell which sound played. Call inside EngineLoop.Build.
        /// </summary>
        public static GameAudioManager AudioManager(float clipSeconds = 1f) =>
            Clips(new GameObject("GameAudioManager").AddComponent<GameAudioManager>(), clipSeconds);

        /// <summary>Gives every sound of <paramref name="mgr"/> one clip named after its field.</summary>
        public static GameAudioManager Clips(GameAudioManager mgr, float clipSeconds = 1f)
        {
            foreach (var f in typeof(GameAudioManager).GetFields())
                if (f.GetValue(mgr) is GameAudioManager.SoundEntry entry)
                    entry.clips = new[] { AudioClip.Create(f.Name, (int)(44100 * clipSeconds), 1, 44100, false) };
            return mgr;
        }

        /// <summary>Clip names of the audio sources now playing, sorted.</summary>
        public static string[] PlayingClips() => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .Where(s => s.isPlaying).Select(s => s.clip.name).OrderBy(n => n).ToArray();

        /// <summary>
        /// The two characters as a level holds them: the top one on ground at y 0, the bottom one on
        /// ground at y −10, and the CharacterSwitchManager handing control between them (reading the
        /// game's input asset). With <paramref name="bottomDigs"/> the bottom one is a Digger. Call inside EngineLoop.Build.
        /// </summary>
        public static (CharacterSwitchManager manager, Movement top, Movement bottom) TwoCharacters(float topFeetY = 0f, bool bottomDigs = false)
        {
            Ground(0f);
            Ground(-10f);
            Movement top    = Character(new Vector3(0f, topFeetY, 0f), "Top Character");
            Movement bottom = bottomDigs ? Digger(new Vector3(0f, -10f, 0f)).GetComponent<Movement>()
                                         : Character(new Vector3(0f, -10f, 0f), "Bottom Character");
            var manager = new GameObject("CharacterSwitchManager").AddComponent<CharacterSwitchManager>();
            Set(manager, "topCharacter", top);
            Set(manager, "bottomCharacter", bottom);
            Set(manager, "inputActions", LoadInput());
            return (manager, top, bottom);
        }

        /// <summary>
        /// The split-screen camera rig: per half a Camera with a CinemachineBrain ("Top/Bottom Split
        /// Screen Brain") and a CinemachineCamera with a position composer and an impulse listener on the
        /// half's channel (1 top, 2 bottom), joined by a DividedCameraManager that follows the given
        /// characters. Call inside EngineLoop.Build.
        /// </summary>
        public static DividedCameraManager SplitScreen(Transform top, Transform bottom)
        {
            var manager = new GameObject("DividedCameraManager").AddComponent<DividedCameraManager>();
            foreach (var (half, character) in new[] { ("Top", top), ("Bottom", bottom) })
            {
                var physical = new GameObject($"{half} Split Screen Brain").AddComponent<Camera>();
                physical.gameObject.AddComponent<CinemachineBrain>();
                var vcam = new GameObject($"{half}VirtualCamera").AddComponent<CinemachineCamera>();
                vcam.gameObject.AddComponent<CinemachinePositionComposer>();
                vcam.gameObject.AddComponent<CinemachineImpulseListener>().ChannelMask = half == "Top" ? 1 : 2;
                Set(manager, half == "Top" ? "topPhysicalCamera" : "bottomPhysicalCamera", physical);
                Set(manager, half == "Top" ? "topVirtualCamera" : "bottomVirtualCamera", vcam);
                Set(manager, half == "Top" ? "topCharacter" : "bottomCharacter", character);
            }
            return manager;
        }

        /// <summary>
        /// GravityShiftAbility on a character, its Move and Jump references taken from the same input
        /// asset the character's Movement reads, as the prefab wires them. Call inside EngineLoop.Build.
        /// </summary>
        public static GravityShiftAbility GravityShift(Movement character)
        {
            var asset = (InputActionAsset)typeof(Movement)
                .GetField("inputActions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(character);
            var ability = character.gameObject.AddComponent<GravityShiftAbility>();
            Set(ability, "moveAction", InputActionReference.Create(asset.FindAction("Player/Move")));
            Set(ability, "jumpAction", InputActionReference.Create(asset.FindAction("Player/Jump")));
            return ability;
        }

        /// <summary>A flat clingable ceiling (ClingingSurface, normal down) whose underside lies at <paramref name="undersideY"/>.</summary>
        public static ClingingSurface ClingCeiling(float undersideY, float width = 20f)
        {
            var go = new GameObject("ClingableCeiling");
            go.transform.position = new Vector3(0f, undersideY + 0.5f, 0f);
            go.AddComponent<BoxCollider>().size = new Vector3(width, 1f, 4f);
            return go.AddComponent<ClingingSurface>();
        }

        /// <summary>
        /// The bottom character (its name holds "White", as SandWallHint looks for): Character() plus
        /// DiggingAbility reading the game's input asset, and BurrowVisuals. Call inside EngineLoop.Build.
        /// </summary>
        public static DiggingAbility Digger(Vector3 feet, string name = "Divided White")
        {
            var go  = Character(feet, name).gameObject;
            var dig = go.AddComponent<DiggingAbility>();
            Set(dig, "inputActions", LoadInput());
            go.AddComponent<BurrowVisuals>();
            return dig;
        }

        /// <summary>A sand wall: a box collider and sand renderer of the given centre and size, with DiggableWall.</summary>
        public static DiggableWall SandWall(Vector3 center, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "SandWall";
            go.transform.position   = center;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go.AddComponent<DiggableWall>();
        }

        /// <summary>
        /// The character's model rig: an Animator, and a "rig_deform" child at (0,1,0) holding the deform
        /// bones the procedural scripts look for (DEF-spine › DEF-neck, DEF-thigh.L, DEF-tail › DEF-tail.001).
        /// Call inside EngineLoop.Build.
        /// </summary>
        public static Transform Rig(Movement character)
        {
            character.gameObject.AddComponent<Animator>();
            Transform Bone(string name, Transform parent)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                return t;
            }
            Transform rig = Bone("rig_deform", character.transform);
            rig.localPosition = new Vector3(0f, 1f, 0f);
            Bone("DEF-neck", Bone("DEF-spine", rig));
            Bone("DEF-thigh.L", rig);
            Bone("DEF-tail.001", Bone("DEF-tail", rig));
            return rig;
        }

        /// <summary>
        /// The ability popup canvas: a root with a CanvasGroup and AbilityUnlockPopup, and per half a slot
        /// (RectTransform, CanvasGroup, name and hint labels) and that half's character. Call inside EngineLoop.Build.
        /// </summary>
        public static AbilityUnlockPopup AbilityPopup(Movement top, Movement bottom)
        {
            var canvas = new GameObject("AbilityPopupCanvas", typeof(RectTransform));
            canvas.AddComponent<CanvasGroup>();
            var popup = canvas.AddComponent<AbilityUnlockPopup>();
            foreach (var half in new[] { "top", "bottom" })
            {
                var slot = new GameObject(half + "Slot", typeof(RectTransform));
                slot.transform.SetParent(canvas.transform, false);
                Set(popup, half + "SlotRoot", slot.GetComponent<RectTransform>());
                Set(popup, half + "SlotGroup", slot.AddComponent<CanvasGroup>());
                foreach (var label in new[] { "NameLabel", "HintLabel" })
                {
                    var text = new GameObject(half + label, typeof(RectTransform));
                    text.transform.SetParent(slot.transform, false);
                    Set(popup, half + label, text.AddComponent<TMPro.TextMeshProUGUI>());
                }
            }
            Set(popup, "topCharacterMovement", top);
            Set(popup, "bottomCharacterMovement", bottom);
            return popup;
        }

        /// <summary>A "Body" child with a SkinnedMeshRenderer holding a one-triangle mesh. Call inside EngineLoop.Build.</summary>
        public static SkinnedMeshRenderer Body(Movement character)
        {
            var go = new GameObject("Body");
            go.transform.SetParent(character.transform, false);
            var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateNormals();
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            return smr;
        }
    }
}
