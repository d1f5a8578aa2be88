// The host's script commands (see README): frames, mouse, click, destroy, show, gui.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RepoOmniPossession;
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        public void Run(string line)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            switch (w[0])
            {
                case "frames": Frames(int.Parse(w[1]), w.Skip(2).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray()); break;
                case "mouse": Mouse(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture)); break;
                case "click": Click(line.Substring(line.IndexOf("click", StringComparison.Ordinal) + 5).Trim()); break;
                case "destroy": UnityEngine.Object.Destroy(Enemies[w[1]].transform.root.gameObject); break;
                case "show": Output.WriteLine(Show(w.Skip(1).ToArray())); break;
                case "gui": Output.WriteLine("gui: " + string.Join(" | ", EngineHost.GuiTexts)); break;
                default: throw new ArgumentException("unknown command: " + line);
            }
        }

        public void Frames(int n, params KeyCode[] keys)
        {
            EngineHost.SetInput(keys, mouseX, mouseY);
            for (int i = 0; i < n; i++) EngineHost.Frame();
            EngineHost.SetInput(Array.Empty<KeyCode>(), mouseX, mouseY);
        }

        public void Mouse(float dx, float dy) { mouseX = dx; mouseY = dy; }

        public void Click(string text) => EngineHost.Click(text);

        // The possessed enemy (else the first one) and the object carrying its enemy class.
        public GameObject Subject => OmniPossessionManager.CurrentEnemyObject ?? Enemies.Values.FirstOrDefault();

        public static object Field(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(target);
            }
            return "<none>";
        }

        public Component EnemyComponent(GameObject go) =>
            go == null ? null : go.GetComponents<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name.StartsWith("Enemy") && c.GetType() != typeof(Enemy)
                && c.GetType().Name != "EnemyHealthBar" && c.GetType().Name != "EnemyParent");

        public string Show(params string[] fields)
        {
            GameObject e = Subject;
            Component ec = EnemyComponent(e);
            int renderersOn = Player.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled);
            string s = (OmniPossessionManager.IsPossessed ? "possessed " + Format(OmniPossessionManager.CurrentEnemyObject) : "not possessed")
                + (e == null ? "" : " | " + e.name + " at " + Format(e.transform.position) + " heading " + Format(e.transform.eulerAngles.y)
                    + " state " + (ec == null ? "-" : Format(Field(ec, "currentState"))))
                + " | camera " + (Camera == null ? "-" : Format(Camera.transform.position) + " yaw " + Format(Camera.transform.eulerAngles.y)
                    + " pitch " + Format(Camera.transform.eulerAngles.x) + " parent " + Format(Camera.transform.parent))
                + " | player renderers on " + renderersOn + " | godMode " + Format(Field(Avatar.playerHealth, "godMode"))
                + " | DebugNoTumble " + Format(PlayerController.instance == null ? null : Field(PlayerController.instance, "DebugNoTumble"));
            foreach (string f in fields) s += " | " + f + " " + (ec == null ? "-" : Format(Field(ec, f)));
            return s;
        }
    }
}
