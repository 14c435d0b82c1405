// Stand-in for Valheim's console and GUIs (assembly_valheim): the console's command table and the
// running of a typed line, and each GUI as a plain visible or focused state that Player.TakeInput reads.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>The lines the terminal shows.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    protected bool m_focused;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            _action = action;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => _action(args);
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

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        AddString(text);
        if (commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console? instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The chat's text box.</summary>
public class GuiInputField
{
    public bool isFocused { get; private set; }
    public void ActivateInputField() => isFocused = true;
    /// <summary>
    /// clearSelection is ignored here. TextMesh Pro's input field, which the game's field builds
    /// on, also clears the selection when it is true.
    /// </summary>
    public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
}

public class Chat : Terminal
{
    public static Chat? instance;
    protected GuiInputField m_input = new GuiInputField();

    public bool HasFocus() => m_input.isFocused;

    // Return opens the chat: its text box takes the keyboard.
    private void Update()
    {
        if (Input.GetKey(KeyCode.Return)) m_input.ActivateInputField();
    }
}

public class Menu : MonoBehaviour
{
    public static Menu? instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput? instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap? instance;
    public bool m_largeMapOpen;

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui? instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Container : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;
    public bool m_visible;
    public int m_activeGroup;
    public Container? m_currentContainer;
    public bool m_skillsOpen;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container? container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        m_activeGroup = activeGroup;
    }

    public void OnOpenSkills() => m_skillsOpen = true;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera? instance;
    public float m_fov = 65f;
    public bool m_freeFly;

    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}
