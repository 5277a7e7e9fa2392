// The example host: does the loader's and the game's part for ClockDaddy, and no more. It loads the
// plug-in and Configuration Manager as the loader does, sets up a world, runs frames through the
// engine stand-in's frame runner, and takes a player's input as typed commands (see README). What the
// plug-in plays, shows, sends and logs is printed as it happens; `look` prints what the last frame drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using ClockDaddy;
using UnityEngine;

/// <summary>
/// Each Host rebuilds one world in shared static state: engine behaviours, the plug-in registry,
/// the player list and the UI flags. Making a new Host therefore throws away the previous world.
/// Most commands change that state and then run one frame, so the plug-in reacts before the next
/// command.
/// </summary>
public sealed class Host
{
    private readonly TextWriter _out;
    /// <summary>
    /// These are the players added by the last others command. They are kept so the next call can
    /// take them out of ZNet, ZDOMan and Player.s_players again.
    /// </summary>
    private readonly List<Player> _others = new List<Player>();
    /// <summary>
    /// This is the last ZDOID number handed out. AddPlayer increments it first, so ids start at 1
    /// and are not reused after players are removed.
    /// </summary>
    private long _lastId;

    public EnvMan Env { get; }
    public ClockDaddyPlugin Plugin { get; }
    public ConfigurationManager.ConfigurationManager ConfigManager { get; }

    /// <summary>A new world; mode is null (hosting), "--server" (dedicated) or "--client" (a server without ClockDaddy).</summary>
    public Host(TextWriter output, string mode = null)
    {
        _out = output;
        bool server = mode == "--server";
        // Statics outlive an earlier Host, so behaviours, registered plug-ins and players are
        // cleared before anything new is added.
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        Player.s_players.Clear();
        Application.isBatchMode = server;
        Screen.width = server ? 0 : 1920;
        Screen.height = server ? 0 : 1080;
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        GUIUtility.keyboardControl = 0;
        Console.s_visible = TextInput.s_visible = Minimap.s_open = Hud.s_userHidden = false;
        InventoryGui.s_visible = Menu.s_visible = StoreGui.s_visible = false;
        EnvMan.s_canSleep = true;

        Env = new GameObject().AddComponent<EnvMan>();
        // The start time is one whole day length plus 600 seconds, so the clock begins past the
        // first day rather than at zero.
        Env.m_totalSeconds = Env.m_dayLengthSec + 8 * 75;
        SetEnvironments("Clear*4 Misty LightRain Rain ThunderStorm");
        // This is set before the plug-ins load, so log lines written from their Awake already
        // carry the game-time stamp.
        HostLog.Write = line => _out.WriteLine(Stamp() + line);
        // Only --client gives a non-server ZNet; hosting and --server both make this world the
        // server.
        ZNet.instance = new ZNet { m_isServer = mode != "--client" };
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        Game.instance = new Game();
        MessageHud.instance = server ? null : new MessageHud();
        Chat.instance = server ? null : new Chat();
        // A dedicated server has no local player, so the commands that need one (player, pos) are
        // refused there.
        Player.m_localPlayer = server ? null : AddPlayer(true);
        // The font is constructed only for its side effect: it is added to Font.Loaded, where
        // Resources.FindObjectsOfTypeAll finds it.
        new Font("AveriaSerifLibre-Bold");

        _out.WriteLine("ClockDaddy.dll is in " + Path.GetDirectoryName(typeof(ClockDaddyPlugin).Assembly.Location)
            + " (icons/ and sounds/ go there)");
        // Loading runs Awake at once. The single frame after both loads gives the first Update and
        // OnGUI, so look has a drawing straight away.
        Plugin = Chainloader.Load<ClockDaddyPlugin>();
        ConfigManager = Chainloader.Load<ConfigurationManager.ConfigurationManager>();
        Engine.RunFrame();
    }

    /// <summary>One command line; an unknown command or a bad argument prints one line and changes nothing.</summary>
    public void Run(string line)
    {
        line = line.Trim();
        // Blank lines and lines starting with # are skipped without output, so a script of
        // commands can carry comments.
        if (line.Length == 0 || line.StartsWith("#")) return;
        int space = line.IndexOf(' ');
        string cmd = space < 0 ? line : line.Substring(0, space);
        // The argument is kept whole for commands such as envs and is also split into words. For
        // example, "others 3 1" gives cmd others, arg "3 1" and a = ["3", "1"].
        string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
        try
        {
            // Exceptions of the four kinds below, such as a missing word (IndexOutOfRange) or text
            // that is not a number, give the same one-line message as an unknown command. Other
            // exceptions still propagate.
            if (Do(cmd, arg, arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))) return;
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
        {
        }
        _out.WriteLine("unknown command or bad argument: " + line);
    }

    private bool Do(string cmd, string arg, string[] a)
    {
        var me = Player.m_localPlayer;
        switch (cmd)
        {
            case "time":
                // time H:M keeps the current day and sets the time within it. For example, time
                // 6:30 gives 390 minutes, so the clock is set 390/1440 of a day length past the
                // start of the day. Text without a colon gives a single number and is refused.
                var hm = arg.Split(':').Select(int.Parse).ToArray();
                if (hm.Length != 2 || hm[0] < 0 || hm[0] > 23 || hm[1] < 0 || hm[1] > 59) return false;
                Env.m_totalSeconds = Env.GetDay() * Env.m_dayLengthSec + (hm[0] * 60 + hm[1]) * Env.m_dayLengthSec / 1440.0;
                break;
            case "day":
                // day N moves to day N at the same time of day, because the remainder of the total
                // seconds modulo the day length is kept.
                Env.m_totalSeconds = int.Parse(arg) * Env.m_dayLengthSec + Env.m_totalSeconds % Env.m_dayLengthSec;
                break;
            case "wait":
                // Each frame is 1/60 s, so the seconds are multiplied by 60 to get frames: wait
                // 1.5 runs 90 frames, and zero or a negative value runs none. It returns without
                // the extra frame that other commands run.
                for (long i = (long)Math.Round(double.Parse(arg, CultureInfo.InvariantCulture) * 60); i > 0; i--)
                    Engine.RunFrame();
                return true;
            case "key":
                // The argument is KEY or KEY+KEY, with names matched case-insensitively. The keys
                // are held for the next frame only, because RunFrame clears Input.Held at its end.
                Input.Press(arg.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray());
                break;
            case "player":
                if (me == null || !new[] { "awake", "inbed", "sleeping", "dead" }.Contains(arg)) return false;
                // inbed sets only the bed flag, sleeping sets the bed flag and m_sleeping, and
                // dead sets only m_dead. Whichever state is chosen, the flags it does not name are
                // cleared.
                me.m_zdo.Set(ZDOVars.s_inBed, arg == "inbed" || arg == "sleeping");
                me.m_sleeping = arg == "sleeping";
                me.m_dead = arg == "dead";
                break;
            case "home":
                Game.instance.m_playerProfile.m_customSpawnPoint = OnOff(arg);
                break;
            case "beds":
                EnvMan.s_canSleep = OnOff(arg);
                break;
            case "others":
                // The form is others N [INBED [AWAY]], with a missing count taken as 0. A missing
                // N throws IndexOutOfRange, which Run reports as a bad argument.
                SetOthers(int.Parse(a[0]), a.Length > 1 ? int.Parse(a[1]) : 0, a.Length > 2 ? int.Parse(a[2]) : 0);
                break;
            case "ui":
                if (!SetUi(a[0], OnOff(a[1]))) return false;
                break;
            case "cursor":
                Cursor.visible = OnOff(arg);
                // The cursor lock follows visibility: a shown cursor is unlocked and a hidden one
                // locked, which matches the state the constructor starts with.
                Cursor.lockState = Cursor.visible ? CursorLockMode.None : CursorLockMode.Locked;
                break;
            case "screen":
                Screen.width = int.Parse(a[0]);
                Screen.height = int.Parse(a[1]);
                break;
            case "drag":
                // The mouse goes down at the first point, then drags and comes up at the second.
                // The events are only queued here and reach OnGUI in the frame run at the end of
                // Do.
                Mouse(EventType.MouseDown, 0, a[0], a[1]);
                Mouse(EventType.MouseDrag, 0, a[2], a[3]);
                Mouse(EventType.MouseUp, 0, a[2], a[3]);
                break;
            case "middle":
                Mouse(EventType.MouseDown, 2, a[0], a[1]);
                Mouse(EventType.MouseUp, 2, a[0], a[1]);
                break;
            case "biome":
                // SetEnvironments writes the list for the current biome, so a biome command issued
                // before envs decides which biome's list is replaced.
                Env.m_currentBiome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), arg, true);
                if (me != null) me.m_biome = Env.m_currentBiome;
                break;
            case "pos":
                if (me == null) return false;
                // pos X Z sets the horizontal position; y is always 0.
                me.m_position = new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), 0f, float.Parse(a[1], CultureInfo.InvariantCulture));
                break;
            case "envs":
                SetEnvironments(arg);
                break;
            case "forced":
                // forced off clears the forced environment; any other word is taken as the name of
                // one.
                Env.m_forcedEnvironment = arg == "off" ? null : new EnvSetup { m_name = arg };
                break;
            case "settings":
                // typing sets keyboardControl to 1, which reads as a focused text field. No
                // command here sets it back to 0.
                if (arg == "typing") GUIUtility.keyboardControl = 1;
                else if (arg == "open" || arg == "close") ConfigManager.DisplayingWindow = arg == "open";
                else return false;
                break;
            case "button":
                // The button is clicked by its label. The next MouseUp reaches GUILayout.Button,
                // which clears PendingClick when a button with that label takes the click. A label
                // still pending after the frame was therefore not on screen. PendingClick is then
                // cleared so a later MouseUp clicks nothing, and no second frame is run.
                GUILayout.PendingClick = arg;
                Engine.Queue(new Event { type = EventType.MouseUp });
                Engine.RunFrame();
                if (GUILayout.PendingClick != null) _out.WriteLine("no button '" + arg + "' on screen");
                GUILayout.PendingClick = null;
                return true;
            case "set":
                // The form is set SECTION/KEY=VALUE; for example, set General/Enabled=true gives
                // section General, key Enabled and value true. The command is refused if there is
                // no slash, if the = is missing or comes before the slash, or if ConfigManager.Set
                // returns false.
                int slash = arg.IndexOf('/'), eq = arg.IndexOf('=');
                if (slash < 0 || eq < slash || !ConfigManager.Set(arg.Substring(0, slash), arg.Substring(slash + 1, eq - slash - 1), arg.Substring(eq + 1)))
                    return false;
                break;
            case "look":
                // look runs no frame, so it shows what the last frame's Repaint drew.
                Look();
                return true;
            default:
                return false;
        }
        // Every other command that succeeded runs one frame here, so the plug-in's Update and
        // OnGUI see the change.
        Engine.RunFrame();
        return true;
    }

    /// <summary>
    /// Anything other than on or off throws FormatException, which Run reports as a bad argument.
    /// </summary>
    private static bool OnOff(string arg) => arg == "on" ? true : arg == "off" ? false : throw new FormatException(arg);

    private static bool SetUi(string part, bool on)
    {
        switch (part)
        {
            case "map": Minimap.s_open = on; return true;
            case "menu": Menu.s_visible = on; return true;
            case "inventory": InventoryGui.s_visible = on; return true;
            case "store": StoreGui.s_visible = on; return true;
            case "text": TextInput.s_visible = on; return true;
            case "console": Console.s_visible = on; return true;
            // hud is inverted: ui hud on clears the user-hidden flag.
            case "hud": Hud.s_userHidden = !on; return true;
            // Without a Chat, as on a dedicated server, chat falls through to the default case and
            // is refused.
            case "chat" when Chat.instance != null: Chat.instance.m_focus = on; return true;
            default: return false;
        }
    }

    private static void Mouse(EventType type, int button, string x, string y) =>
        Engine.Queue(new Event { type = type, button = button, mousePosition = new Vector2(float.Parse(x, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture)) });

    /// <summary>ENV[*WEIGHT][@ash|@north] ... for the current biome.</summary>
    private void SetEnvironments(string spec)
    {
        // The whole list is built before it is assigned, so a bad entry throws before the old list
        // is replaced.
        Env.m_environments[Env.m_currentBiome] = spec.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s =>
        {
            // For example, Rain*0.5@ash gives the name Rain, weight 0.5 and the ashlands override.
            // An entry with no weight gets 1.
            var m = Regex.Match(s, @"^([^*@]+)(?:\*([0-9.]+))?(?:@(ash|north))?$");
            if (!m.Success) throw new FormatException(s);
            return new EnvEntry
            {
                m_env = new EnvSetup { m_name = m.Groups[1].Value },
                m_weight = m.Groups[2].Success ? float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 1f,
                m_ashlandsOverride = m.Groups[3].Value == "ash",
                m_deepnorthOverride = m.Groups[3].Value == "north",
            };
        }).ToList();
    }

    /// <summary>N other players online, the first INBED in bed, the last AWAY out of reach here.</summary>
    private void SetOthers(int n, int inBed, int away)
    {
        // N must not be negative, and neither INBED nor AWAY may exceed N.
        if (n < 0 || inBed > n || away > n) throw new FormatException();
        // The previous set is removed from all three registries before a new one is made, so each
        // call replaces the other players rather than adding to them.
        foreach (var p in _others)
        {
            ZNet.instance.m_players.RemoveAll(i => i.m_characterID.m_id == p.m_zdo.m_uid.m_id);
            ZDOMan.instance.m_objects.Remove(p.m_zdo.m_uid);
            Player.s_players.Remove(p);
        }
        _others.Clear();
        for (int i = 0; i < n; i++)
        {
            // For example, others 4 1 2 puts players 0 and 1 in reach and players 2 and 3 away,
            // with player 0 in bed. When INBED exceeds N - AWAY, away players get the bed flag
            // too.
            var p = AddPlayer(i < n - away);
            p.m_zdo.Set(ZDOVars.s_inBed, i < inBed);
            _others.Add(p);
        }
    }

    /// <summary>A connected player; the server holds every player's ZDO, a client only those in reach.</summary>
    private Player AddPlayer(bool inReach)
    {
        var id = new ZDOID { m_id = ++_lastId };
        var p = new Player { m_zdo = new ZDO { m_uid = id } };
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_characterID = id });
        // Every player enters ZNet's list. The ZDO is registered when the player is in reach or
        // this world is the server, and Player.s_players holds only players in reach.
        if (inReach || ZNet.instance.IsServer()) ZDOMan.instance.m_objects[id] = p.m_zdo;
        if (inReach) Player.s_players.Add(p);
        return p;
    }

    private void Look()
    {
        // GUI.Drawn is refilled by each frame's Repaint, so this lists that frame's buttons,
        // textures and labels in the order they were drawn.
        foreach (var d in GUI.Drawn)
        {
            if (d.button) _out.WriteLine("  button [" + d.text + "]");
            else if (d.image != null) _out.WriteLine("  texture " + d.rect + " " + d.image.name + " " + d.image.width + "x" + d.image.height + " #" + d.color);
            else _out.WriteLine("  label " + d.rect + " #" + d.color + " size " + d.size + (d.bold ? " bold " : " ") + d.font + ": " + d.text.Replace("\n", "\\n"));
        }
        if (GUI.Drawn.Count == 0) _out.WriteLine("  (nothing drawn)");
    }

    private string Stamp()
    {
        // The day fraction is truncated to whole minutes. For example, a fraction of 0.5 gives 720
        // minutes, printed as 12:00.
        int minutes = (int)(Env.GetDayFraction() * 1440);
        return "day " + Env.GetDay() + " " + (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00") + "  ";
    }
}
