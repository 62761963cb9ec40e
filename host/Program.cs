// The start: loads the scene, then reads one typed command a line from standard input; after each it
// runs a frame and prints the screen, read from what the game shows.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Holds the built scene and drives it: Main passes each input line to Run, which turns it into
/// pointer, key or input-action events plus frames, and Screen reads the resulting state back as
/// text.
/// </summary>
public class Host
{
    public readonly Scene Scene;
    public bool Quit { get; private set; }

    public Host()
    {
        // Subscribed before the scene is built, so a quit raised while loading or in the first
        // frame still stops the read loop.
        Application.quitting += () => Quit = true;
        Scene = Scene.Load();
        Engine.RunFrame();
    }

    public static void Main()
    {
        var host = new Host();
        Console.WriteLine(host.Screen());
        string line;
        while (!host.Quit && (line = Console.ReadLine()) != null)
        {
            // Run reads words[0] without a check, and an all-blank line would split into no words,
            // so blank lines are dropped here with no echo and no frame.
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line);
            string error = host.Run(line);
            Console.WriteLine(error ?? host.Screen());
        }
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same under any locale; empty or malformed text
    /// throws FormatException, which Run reports, so "wait" with no number gives "Not a number in:
    /// wait".
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Runs one command and the frames it takes; returns a line saying what was not understood, else null.</summary>
    public string Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string arg = words.Length > 1 ? words[1] : "";
        try
        {
            switch (words[0])
            {
                case "click":
                    // Names and labels may hold spaces, so every word after the command is
                    // rejoined with single spaces: "click AI vs AI" matches no object name and
                    // then finds the button whose label reads "AI vs AI".
                    var button = FindButton(string.Join(" ", words.Skip(1)));
                    if (button == null) return "No button named " + string.Join(" ", words.Skip(1));
                    // The pointer sequence of a full mouse click, all sent to the button's object
                    // before the frame at the end of Run.
                    Pointer(button.gameObject, EventTriggerType.PointerEnter, EventTriggerType.PointerDown, EventTriggerType.PointerUp, EventTriggerType.PointerClick, EventTriggerType.PointerExit);
                    break;
                case "set":
                    var slider = Find(arg)?.GetComponent<Slider>();
                    if (slider == null || words.Length < 3) return "No slider named " + arg;
                    // A hidden or locked slider is not an error: the command is accepted, the
                    // value stays and the closing frame still runs.
                    if (!slider.gameObject.activeInHierarchy || !slider.interactable) break;
                    Pointer(slider.gameObject, EventTriggerType.PointerEnter);
                    slider.value = Number(words[2]);
                    Pointer(slider.gameObject, EventTriggerType.PointerExit);
                    break;
                case "press":
                case "release":
                    var target = Find(arg);
                    if (target == null) return "No object named " + arg;
                    if (!target.activeInHierarchy) break;
                    // Split in two so a hold can span time: "press X", "wait 1", "release X" keeps
                    // the pointer down for about a second.
                    if (words[0] == "press") Pointer(target, EventTriggerType.PointerEnter, EventTriggerType.PointerDown);
                    else Pointer(target, EventTriggerType.PointerUp, EventTriggerType.PointerExit);
                    break;
                case "key":
                    var keyboard = UnityEngine.InputSystem.Keyboard.current;
                    var key = arg == "enter" ? keyboard.enterKey : arg == "space" ? keyboard.spaceKey : arg == "escape" ? keyboard.escapeKey : null;
                    if (key == null) return "No key " + arg;
                    key.Press();
                    // One frame with the key held so scripts can see it down; it is released
                    // before the frame at the end of Run, so a key command costs two frames.
                    Engine.RunFrame();
                    key.Release();
                    break;
                case "input":
                    // Names are the field names Scene gave each input action, such as moveAction;
                    // the second number is optional, so "input moveAction 1" sets (1, 0).
                    if (!Scene.Actions.TryGetValue(arg, out var action) || words.Length < 3) return "No input action " + arg;
                    action.SetValue(Number(words[2]), words.Length > 3 ? Number(words[3]) : 0f);
                    break;
                case "drag":
                    if (words.Length < 3) return "drag takes DX DY";
                    var mouse = UnityEngine.InputSystem.Mouse.current;
                    // The drag always starts at screen point (400, 300): "drag 50 -20" ends at
                    // (450, 280). Press, frame, move, frame, release and the closing frame make
                    // three frames.
                    var start = new Vector2(400f, 300f);
                    mouse.position.SetValue(start);
                    mouse.leftButton.Press();
                    Engine.RunFrame();
                    mouse.position.SetValue(start + new Vector2(Number(arg), Number(words[2])));
                    Engine.RunFrame();
                    mouse.leftButton.Release();
                    break;
                case "wait":
                    // Seconds become frames at 60 a second, rounded: "wait 0.5" gives 30. The loop
                    // runs one fewer because the frame after the switch is the last, so zero or a
                    // negative time still runs one frame; it stops early once Quit is set.
                    int frames = (int)Math.Round(Number(arg) * 60f);
                    for (int i = 1; i < frames && !Quit; i++) Engine.RunFrame();
                    break;
                default:
                    return "Unknown command " + words[0];
            }
        }
        catch (FormatException) { return "Not a number in: " + line; }
        // Every accepted command ends with one frame, so the events just sent have taken effect
        // before Screen reads the state.
        Engine.RunFrame();
        return null;
    }

    private void Pointer(GameObject target, params EventTriggerType[] events)
    {
        foreach (var type in events) EventSystem.current.Pointer(target, type);
    }

    /// <summary>An object by name: one the scene built, else an active one made later.</summary>
    private GameObject Find(string name) =>
        Scene.Objects.TryGetValue(name, out var go) && go ? go
        : UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;

    /// <summary>A button by object name, else an active button by its label (a save file in the list).</summary>
    private Button FindButton(string name) =>
        Find(name)?.GetComponent<Button>()
        ?? UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>()?.text == name);

    /// <summary>
    /// Blank for a destroyed, hidden or disabled label, so text left in a hidden label is not
    /// printed.
    /// </summary>
    private static string Shown(TMP_Text text) => text && text.gameObject.activeInHierarchy && text.enabled ? text.text : "";

    public string Screen()
    {
        var s = new StringBuilder();
        var sm = Scene.StoneManager;
        var ui = Scene.UI;
        s.AppendLine($"State: {sm.CurrentGameState}  End {sm.CurrentEnd}  Thrown R{sm.RedStonesThrown} Y{sm.YellowStonesThrown}  Next: {(sm.IsRedTurn ? "Red" : "Yellow")}");
        s.AppendLine($"Message: {Shown(ui.MessageText)}");
        var panels = new[] { ui.TitlePanel, ui.StartPanel, ui.SettingsPanel, ui.MenuPanel, ui.QuitConfirmPanel, ui.ConcedePanel, ui.UndoConfirmPanel,
            ui.FGZPanel, ui.NoTickPanel, ui.NextEndPanel, ui.VictoryPanel, ui.VolumeSettingsPanel, Scene.SaveLoad.LoadGamePanel, ui.FGZIndicatorPanel, Scene.StoneManager.AIStatusDisplay };
        s.AppendLine("Panels: " + string.Join(", ", panels.Where(p => p.activeInHierarchy).Select(p => p.name)));
        // For the two-way sliders, 0 prints AI, Red or hard and any other value the other choice.
        if (ui.SettingsPanel.activeInHierarchy)
            s.AppendLine($"Settings: stones {ui.StoneCountSlider.value} ends {ui.EndCountSlider.value} difficulty {ui.DifficultySlider.value} opponent {(ui.OpponentTypeSlider.value == 0 ? "AI" : "human")} AI team {(ui.AITeamSlider.value == 0 ? "Red" : "Yellow")} AI level {(ui.AILevelSlider.value == 0 ? "hard" : "easy")}");
        s.AppendLine($"Aim: weight {ui.LaunchForceSlider.value:F2} direction {ui.directionSlider.value:F2} rotation {(sm.currentRotationSpeed > 0 ? "right" : "left")}");
        var arrow = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "ArrowPrefab(Clone)");
        if (arrow != null)
        {
            Vector3 f = arrow.forward;
            // Atan2(x, z) gives the heading from +z towards +x: forward (0, 0, 1) prints 0.0, (1,
            // 0, 0) prints 90.0.
            s.AppendLine($"Arrow: yaw {Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg:F1} length {arrow.Find("ArrowVisual").localScale.y:F2}");
        }
        foreach (var line in new[] { Scene.Predictor.GetComponent<LineRenderer>(), Scene.Predictor.targetLineRenderer })
            if (line.positionCount > 0)
                s.AppendLine($"{(line == Scene.Predictor.targetLineRenderer ? "Struck stone's path" : "Predicted path")} ends at {line.GetPosition(line.positionCount - 1)}");
        // Keeps stones not out that are past z = -36.5 or within 1 of x = 0: a stone at (3, -38)
        // is left out, one at (0.5, -38) is listed.
        foreach (var stone in UnityEngine.Object.FindObjectsByType<StoneController>(FindObjectsSortMode.None).Where(st => !st.IsOut && (st.transform.position.z > -36.5f || Mathf.Abs(st.transform.position.x) < 1f)))
        {
            // Inactive children are searched too, so the label is found while hidden; its text is
            // printed only when it is active.
            var label = stone.GetComponentInChildren<TMP_Text>(true);
            s.AppendLine($"Stone {stone.MyTeam} {stone.name} at ({stone.transform.position.x:F2}, {stone.transform.position.z:F2}){(stone.IsMovingPhysically ? " moving" : "")}{(label.gameObject.activeSelf ? " label " + label.text : "")}");
        }
        var board = Scene.Scoreboard;
        // Each child of ScoreContainer is one end's column, printed as end:red-yellow, such as
        // "1:2-0".
        var ends = board.ScoreContainer.Cast<Transform>().Select(c => $"{c.Find("EndNumberText").GetComponent<TMP_Text>().text}:{c.Find("RedScoreText").GetComponent<TMP_Text>().text}-{c.Find("YellowScoreText").GetComponent<TMP_Text>().text}");
        // The hammer reads Yellow only when the yellow icon is active, otherwise Red.
        s.AppendLine($"Scoreboard{(board.BoardVisuals.activeSelf ? "" : " (hidden)")}: {string.Join(" ", ends)} EE {board.RedEEScoreText.text}-{board.YellowEEScoreText.text} total {board.RedTotalText.text}-{board.YellowTotalText.text} hammer {(board.YellowHammerIcon.activeSelf ? "Yellow" : "Red")}");
        // Counts icons whose Image colour has a red channel of exactly 1; any other tint is not
        // counted.
        int Left(Transform icons) => icons.Cast<Transform>().Count(i => i.GetComponent<Image>().color.r == 1f);
        s.AppendLine($"Stones left: Red {Left(board.RedStonesContainer)} Yellow {Left(board.YellowStonesContainer)}");
        if (ui.VictoryPanel.activeInHierarchy) s.AppendLine("Winner: " + ui.WinnerText.text.Replace("\n", " / "));
        if (Shown(Scene.SaveLoad.StatusText) != "") s.AppendLine("Status: " + Scene.SaveLoad.StatusText.text);
        if (Scene.SaveLoad.LoadGamePanel.activeInHierarchy)
            s.AppendLine("Files: " + string.Join(", ", Scene.SaveLoad.FileListContent.Cast<Transform>().Select(t => t.GetComponentInChildren<TMP_Text>().text)));
        var bgm = Scene.Audio.GetComponent<AudioSource>();
        s.Append($"BGM: {(bgm.isPlaying ? bgm.clip.name : "none")} volume {bgm.volume:F2}");
        return s.ToString();
    }
}
