// Stand-in for the Unity player: loads the scene's one object, runs frames of 1/60 s and feeds the
// keyboard, mouse and event system from commands, one a line, on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FactoryPrototype.Player
{
    public sealed class UnityPlayer
    {
        public PrototypeController Game { get; }

        /// <summary>Creates the scene's object as Unity loads a scene: inactive, the controller
        /// added, its Font set, then activated, so Awake runs after the field is set.</summary>
        public UnityPlayer()
        {
            var scene = new GameObject("Prototype");
            scene.SetActive(false);
            Game = scene.AddComponent<PrototypeController>();
            Game.Font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            scene.SetActive(true);
        }

        public static void Main()
        {
            var player = new UnityPlayer();
            string line;
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
            {
                var output = player.Run(line);
                if (output == null) break;
                Console.Write(output);
            }
        }

        public void Frames(int count) { for (int i = 0; i < count && !Engine.QuitRequested; i++) Engine.Frame(); }

        /// <summary>Runs one command and returns what it prints, or null on quit.</summary>
        public string Run(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string rest = words.Length > 1 ? words[1] : "";
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float Number(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "frames": Frames((int)Number(0)); break;
                case "wait": Frames(Mathf.RoundToInt(Number(0) * 60)); break;
                case "key": Keyboard.current.Set(rest, true); Frames(1); Keyboard.current.Set(rest, false); Frames(1); break;
                case "hold": Keyboard.current.Set(rest, true); Frames(1); break;
                case "release": Keyboard.current.Set(rest, false); Frames(1); break;
                case "mouse": Mouse.current.SetPosition(new Vector2(Number(0), Number(1))); Frames(1); break;
                case "world":
                    Mouse.current.SetPosition(Game.ViewCamera.WorldToScreenPoint(new Vector3(Number(0), Number(1), 0)));
                    Frames(1); break;
                case "down": Mouse.current.SetButton(rest, true); Frames(1); break;
                case "up": Mouse.current.SetButton(rest, false); Frames(1); break;
                case "click": Mouse.current.SetButton(rest, true); Frames(1); Mouse.current.SetButton(rest, false); Frames(1); break;
                case "scroll": Mouse.current.SetScroll(Number(0)); Frames(1); break;
                case "ui":
                    bool right = rest.EndsWith(" right");
                    EventSystem.Click(Find(right ? rest[..^6] : rest), right
                        ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
                    Frames(1); break;
                case "drag":
                    // Names hold spaces, so the split is where both sides name an active object.
                    var split = Enumerable.Range(1, args.Length - 1).Select(i => (string.Join(' ', args[..i]), string.Join(' ', args[i..])))
                        .First(p => Ui().Any(o => Named(o, p.Item1)) && Ui().Any(o => Named(o, p.Item2)));
                    EventSystem.Drag(Find(split.Item1), Find(split.Item2)); Frames(1); break;
                case "select": EventSystem.Select(Find(rest)); Frames(1); break;
                case "type": EventSystem.Type(rest); Frames(1); break;
                case "screen": return ReadScreen();
                case "quit": return null;
                default: return "unknown command: " + words[0] + "\n";
            }
            return "";
        }

        /// <summary>The active UI objects in hierarchy order.</summary>
        static IEnumerable<GameObject> Ui() => Engine.Roots.Where(r => r.activeInHierarchy && r.GetComponent<Canvas>())
            .SelectMany(r => r.GetComponentsInChildren<RectTransform>()).Select(t => t.gameObject);

        static bool Named(GameObject o, string name) => Path(o) == name || Path(o).EndsWith("/" + name);

        static string Path(GameObject o) => o.transform.parent ? Path(o.transform.parent.gameObject) + "/" + o.name : o.name;

        /// <summary>Finds the active UI object of that name, or of that Parent/Child path.</summary>
        public static GameObject Find(string name) => Ui().FirstOrDefault(o => Named(o, name))
            ?? throw new ArgumentException("no active UI object " + name);

        /// <summary>What a person reads: the camera, then every active text and button.</summary>
        public string ReadScreen()
        {
            var text = new StringBuilder();
            var camera = Game.ViewCamera;
            if (camera)
                text.AppendFormat(CultureInfo.InvariantCulture, "camera {0:0.##} {1:0.##} zoom {2:0.##}\n",
                    camera.transform.position.x, camera.transform.position.y, camera.orthographicSize);
            foreach (var o in Ui())
            {
                var label = o.GetComponent<TMP_Text>();
                if (label && label.isActiveAndEnabled && !string.IsNullOrEmpty(label.text)) text.Append(Path(o)).Append(": ").Append(label.text.Replace("\n", " | ")).Append('\n');
                var button = o.GetComponent<Button>();
                if (button) text.Append(Path(o)).Append(button.IsInteractable() ? " [button]\n" : " [button, disabled]\n");
            }
            return text.ToString();
        }
    }
}
