// Stand-in for Valheim's console, game, input, localization and utilities.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public readonly List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action(args);
        }
    }

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length
        {
            get { return Args.Length; }
        }

        public string this[int i]
        {
            get { return Args[i]; }
        }

        // Everything after the command word.
        public string ArgsAll
        {
            get
            {
                int space = FullLine.IndexOf(' ');
                return space < 0 ? "" : FullLine.Substring(space + 1);
            }
        }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    // Runs a line as typed into the console; false when no command has that name.
    public bool TryRunCommand(string text)
    {
        string line = text.Trim();
        if (line.Length == 0)
            return false;
        var args = new ConsoleEventArgs(line, this);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            return false;
        command.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_playerDamageRate = 1f;
    public float m_enemyDamageScale = 1f;

    private void Awake()
    {
        instance = this;
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 position)
    {
        return m_enemyDamageScale;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_radialOpen;

    public static bool InRadial()
    {
        return instance != null && instance.m_radialOpen;
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, int> Pressed = new Dictionary<string, int>();

    // Host entry: the button is down during the next frame.
    public static void Press(string button)
    {
        Pressed[button] = Time.frameCount + 1;
    }

    public static bool GetButtonDown(string name)
    {
        return Pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;
    }

    public static bool GetButton(string name)
    {
        return GetButtonDown(name);
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// Holds one entry instead of the game's loaded language data, so most tokens fall back to
    /// their bare word.
    /// </summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string> { { "KEY_Use", "E" } };

    // Replaces each $token with its translation, or with the bare word when it has none.
    public string Localize(string text)
    {
        var b = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$')
            {
                b.Append(text[i]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                end++;
            string word = text.Substring(i + 1, end - i - 1);
            b.Append(m_translations.TryGetValue(word, out string t) ? t : word);
            i = end - 1;
        }
        return b.ToString();
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (clone >= 0)
            name = name.Substring(0, clone);
        int space = name.IndexOf(" (", System.StringComparison.Ordinal);
        return space >= 0 ? name.Substring(0, space) : name;
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }
}

public static class StringExtensionMethods
{
    // Deterministic across runs, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}
