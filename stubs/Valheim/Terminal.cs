// Stand-in for Valheim's console: commands register themselves by name, InitTerminal builds the list,
// a typed line runs its command, and AddString shows a line (kept in m_chatBuffer).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public int TryParameterInt(int parameterIndex, int defaultValue = 1)
        {
            int value;
            return parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], out value) ? value : defaultValue;
        }
    }

    private void Awake()
    {
        InitTerminal();
    }

    public static void InitTerminal()
    {
        // Each call clears the table and registers only help. Valheim's InitTerminal registers its
        // full set of built-in commands, once.
        commands.Clear();
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " " + c.Description);
        });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        ConsoleCommand command;
        // skipAllowedCheck is ignored, so any registered command runs. Valheim refuses cheat-only
        // commands unless cheats are allowed.
        if (args.Length > 0 && commands.TryGetValue(args[0], out command)) command.RunAction(args);
        else if (args.Length > 0 && !silentFail) AddString("Unknown command: " + args[0]);
    }
}
