// The stand-in game with the mod loader, not the game itself: it loads each plug-in DLL named on
// its command line as BepInEx does, sets up a small scene (a player rig, a MoveTypeController
// and its move provider) and plays frames from commands typed on standard input.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using GorillaLocomotion;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

namespace Game
{
    internal static class Program
    {
        private const string Usage =
            "frames N [DT] | hands L R | touch on|off | push X Z | stick X Z | posture stand|crawl | speed N | " +
            "look X Y Z | key F3|F4 | click N [V] | show";

        private static Player player;
        private static ContinuousMoveProviderBase provider;
        private static MoveTypeController controller;

        private static void Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            foreach (string path in args.Where(a => !a.StartsWith("--"))) LoadPlugin(path);
            SetUpScene(!args.Contains("--no-controller"));
            Keyboard.current = new Keyboard();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                bool done;
                try { done = Run(words); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { done = false; }
                if (!done) Console.WriteLine("error: '" + line.Trim() + "'; commands: " + Usage);
            }
            EngineLoop.Quit();
        }

        // As the mod loader does: the class that derives from BaseUnityPlugin and carries
        // [BepInPlugin] is added to a new GameObject, so its Awake runs.
        private static void LoadPlugin(string path)
        {
            // Each plugin type gets its own GameObject, named after the type, in the order the
            // DLLs are given on the command line; BepInEx instead puts every plugin on one shared
            // manager object and orders them by their declared dependencies.
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                    new GameObject(type.FullName).AddComponent(type);
        }

        // The body with the head (main camera, sphere collider) and the hands as children, two hand
        // followers, and the move provider at the game's walk speed of 3 m/s.
        private static void SetUpScene(bool withController)
        {
            var body = new GameObject("Player");
            player = body.AddComponent<Player>();
            Transform head = Part("Head", body.transform, new Vector3(0f, 0.5f, 0f));
            head.gameObject.AddComponent<Camera>();
            player.headCollider = head.gameObject.AddComponent<SphereCollider>();
            player.headCollider.radius = 0.15f;
            player.leftHandTransform = Part("LeftHand", body.transform, new Vector3(-0.2f, 0.2f, 0.5f));
            player.rightHandTransform = Part("RightHand", body.transform, new Vector3(0.2f, 0.2f, 0.5f));
            player.leftHandFollower = Part("LeftHandFollower", null, player.leftHandTransform.position);
            player.rightHandFollower = Part("RightHandFollower", null, player.rightHandTransform.position);
            player.locomotionEnabledLayers = 1;   // the Default layer

            provider = new GameObject("Locomotion").AddComponent<ContinuousMoveProviderBase>();
            provider.rig = body.transform;
            provider.moveSpeed = 3f;
            if (!withController) return;
            controller = new GameObject("MoveTypeController").AddComponent<MoveTypeController>();
            controller.debugSwitch = true;
            controller.standingSpeed = 3f;
            controller.cmpb = provider;
        }

        private static Transform Part(string name, Transform parent, Vector3 position)
        {
            Transform t = new GameObject(name).transform;
            t.position = position;
            t.parent = parent;
            return t;
        }

        // False for an unknown command; a bad or missing number throws.
        private static bool Run(string[] w)
        {
            switch (w[0])
            {
                case "frames":
                    int n = int.Parse(w[1]);
                    float dt = w.Length > 2 ? Number(w[2]) : 1f / 90f;
                    for (int i = 0; i < n; i++)
                    {
                        // Each frame runs a single OnGUI pass, which is a repaint, or a MouseUp
                        // when a click is pending; Unity calls OnGUI more than once a frame, with
                        // a Layout event before each other event.
                        EngineLoop.Frame(dt);
                        // A key is pressed during one frame only.
                        Keyboard.current.f3Key.wasPressedThisFrame = Keyboard.current.f4Key.wasPressedThisFrame = false;
                    }
                    return true;
                case "hands":
                    InputDevices.SetVelocity(XRNode.LeftHand, Hand(w[1]));
                    InputDevices.SetVelocity(XRNode.RightHand, Hand(w[2]));
                    return true;
                case "touch":
                    player.wasLeftHandTouching = player.wasRightHandTouching = Choice(w[1], "on", "off");
                    return true;
                case "push":
                    player.pushVelocity = new Vector3(Number(w[1]), 0f, Number(w[2]));
                    return true;
                case "stick":
                    provider.stick = new Vector3(Number(w[1]), 0f, Number(w[2]));
                    return true;
                case "posture" when controller != null:
                    controller.debugSwitch = Choice(w[1], "stand", "crawl");
                    // The game sets its own speed again when the posture changes.
                    provider.moveSpeed = controller.standingSpeed;
                    return true;
                case "speed":
                    provider.moveSpeed = Number(w[1]);
                    if (controller != null) controller.standingSpeed = provider.moveSpeed;
                    return true;
                case "look":
                    player.headCollider.transform.rotation =
                        Quaternion.LookRotation(new Vector3(Number(w[1]), Number(w[2]), Number(w[3])), Vector3.up);
                    return true;
                case "key":
                    (w[1] == "F3" ? Keyboard.current.f3Key : w[1] == "F4" ? Keyboard.current.f4Key
                                  : throw new FormatException()).wasPressedThisFrame = true;
                    return true;
                case "click":
                    EngineLoop.Click(int.Parse(w[1]), w.Length > 2 ? Number(w[2]) : 0f);
                    return true;
                case "show":
                    Show();
                    return true;
            }
            return false;
        }

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // A controller's speed as a velocity; "-" for one that is not tracked.
        private static Vector3? Hand(string s) => s == "-" ? (Vector3?)null : new Vector3(Number(s), 0f, 0f);

        private static bool Choice(string s, string yes, string no) => s == yes || (s == no ? false : throw new FormatException());

        private static void Show()
        {
            Console.WriteLine($"player {player.transform.position} head {player.headCollider.transform.position}");
            Console.WriteLine($"moveSpeed {provider.moveSpeed:F2}");
            var text = UnityEngine.Object.FindObjectOfType<TextMesh>(true);
            if (text == null) Console.WriteLine("hand text: none");
            else
                Console.WriteLine($"hand text: {(text.gameObject.activeSelf ? "shown" : "hidden")}, colour {text.color}, " +
                                  $"size {text.characterSize:F3}, at {text.transform.position}, facing {text.transform.forward}\n  " +
                                  text.text.Replace("\n", "\n  "));
            foreach (string control in EngineLoop.Controls) Console.WriteLine(control);
        }
    }
}
