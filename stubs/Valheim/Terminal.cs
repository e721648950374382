// Stand-in for the game's console and chat (Terminal, Chat). Of the game's own commands only
// "spawn <prefab> [level]" and "tame" are kept, so that a person can try the plugin's commands.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GuiInputField
{
    public string text { get; set; } = "";
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// isCheat is ignored in this stub, so every command runs at any time. In the game, a cheat
        /// command only runs while cheats are turned on.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLower();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    private static bool m_terminalInitialized;

    protected virtual string OutputPrefix => "[Console] ";

    protected virtual void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized)
        {
            return;
        }

        m_terminalInitialized = true;
        new ConsoleCommand("spawn", "[prefab] [level] - spawns a prefab in front of you", args =>
        {
            GameObject prefab = args.Length > 1 ? ZNetScene.instance?.GetPrefab(args.Args[1]) : null;
            if (prefab == null || Player.m_localPlayer == null)
            {
                args.Context.AddString("Missing object " + (args.Length > 1 ? args.Args[1] : ""));
                return;
            }

            // The prefab is placed 2 m along world x whatever way the player faces. The game's
            // spawn command places it in front of the player.
            GameObject spawned = Instantiate(prefab, Player.m_localPlayer.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity);
            if (args.Length > 2 && int.TryParse(args.Args[2], out int level))
            {
                spawned.GetComponent<Character>()?.SetLevel(level);
            }

            args.Context.AddString("Spawning object " + prefab.name);
        });
        new ConsoleCommand("s", "[text] - shouts a message that everyone hears", args =>
            Chat.instance?.SendText(Chat.Shout, args.FullLine.Substring(args.Args[0].Length).Trim()));
        new ConsoleCommand("tame", "tames all creatures nearby", args =>
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            foreach (Character character in Character.GetAllCharacters().ToList())
            {
                if (Vector3.Distance(character.transform.position, Player.m_localPlayer.transform.position) <= 5f)
                {
                    character.GetComponent<Tameable>()?.Tame();
                }
            }
        });
    }

    public virtual void AddString(string text)
    {
        foreach (string line in text.Split('\n'))
        {
            Engine.Print(OutputPrefix + line);
        }
    }

    public void TryRunCommand(string text)
    {
        string[] parts = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return;
        }

        if (!commands.TryGetValue(parts[0].ToLower(), out ConsoleCommand command))
        {
            AddString("Unknown command " + parts[0]);
            return;
        }

        command.RunAction(new ConsoleEventArgs { Args = parts, FullLine = text, Context = this });
    }
}

public class Chat : Terminal
{
    public const int Normal = 1;
    public const int Shout = 2;

    public static Chat instance;

    private GuiInputField m_input = new();

    protected override string OutputPrefix => "[Chat] ";

    protected override void Awake()
    {
        instance = this;
        base.Awake();
        ZRoutedRpc.instance?.Register<string, int, string>("ChatMessage", RPC_ChatMessage);
    }

    public void SendText(int type, string text) =>
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", Player.m_localPlayer?.GetPlayerName() ?? "", type, text);

    private void RPC_ChatMessage(long sender, string name, int type, string text) =>
        Engine.Print(type == Shout ? $"[Shout] {name}: {text}" : $"[Chat] {name}: {text}");

    public void InputText()
    {
        string text = m_input.text;
        m_input.text = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (text.StartsWith("/"))
        {
            TryRunCommand(text.Substring(1));
            return;
        }

        SendText(Normal, text);
    }
}
