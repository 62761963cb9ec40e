// The game's scene, built in code: every object, prefab, asset and inspector reference that the
// scripts expect, with the real classes. No engine scene file is written; each object is named after
// the field that holds it, so typed commands find it.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Builds every object the game scripts expect and fills their inspector fields in code; Objects
/// and Actions let typed commands reach objects and input actions by name.
/// </summary>
public class Scene
{
    /// <summary>
    /// Keyed by object name; Make overwrites on a repeated name, so the last object made under a
    /// name is the one found.
    /// </summary>
    public readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
    /// <summary>
    /// One InputAction per name, reused by Action, so StoneManager and GameUIManager share the
    /// single confirmAction and "input confirmAction" drives both.
    /// </summary>
    public readonly Dictionary<string, InputAction> Actions = new Dictionary<string, InputAction>();

    public StoneManager StoneManager;
    public AIManager AIManager;
    public GameUIManager UI;
    public EvolutionManager Evolution;
    public SaveLoadManager SaveLoad;
    public ScoreboardManager Scoreboard;
    public AudioManager Audio;
    public TrajectoryPredictor Predictor;

    /// <summary>Starts the engine clean, builds the scene and loads it.</summary>
    public static Scene Load()
    {
        // Build runs between Engine.Reset and Engine.LoadScene, so every object and reference
        // exists before the scene is loaded.
        Engine.Reset();
        var scene = new Scene();
        scene.Build();
        Engine.LoadScene();
        return scene;
    }

    private GameObject Make(string name, GameObject parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        Objects[name] = go;
        return go;
    }

    private TextMeshProUGUI Text(string name, GameObject parent, string text = "")
    {
        var label = Make(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// The label is a child named "Label" made outside Make, so the many button labels do not
    /// overwrite each other in Objects, while FindButton can still match a button by this text.
    /// </summary>
    private Button Button(string name, GameObject parent, string label)
    {
        var go = Make(name, parent);
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.AddComponent<Image>();
        var text = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(go.transform);
        text.text = label;
        return button;
    }

    /// <summary>
    /// Only the range and the whole-number flag are set; the value is not set here.
    /// </summary>
    private Slider Slider(string name, GameObject parent, float min, float max, bool wholeNumbers = false)
    {
        var go = Make(name, parent);
        var slider = go.AddComponent<Slider>();
        slider.targetGraphic = go.AddComponent<Image>();
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = wholeNumbers;
        return slider;
    }

    /// <summary>
    /// Each call wraps the one shared action in a new reference.
    /// </summary>
    private InputActionReference Action(string name)
    {
        if (!Actions.TryGetValue(name, out var action)) Actions[name] = action = new InputAction(name);
        return InputActionReference.Create(action);
    }

    /// <summary>
    /// The clip name is what Screen prints on its BGM line.
    /// </summary>
    private static AudioClip Clip(string name) => new AudioClip { name = name };

    /// <summary>
    /// A stone prefab of one team with audio, rigidbody, renderer, sound clips and an unregistered
    /// "RankLabel" child, whose text Screen prints while that child is active.
    /// </summary>
    private GameObject StonePrefab(string name, StoneController.Team team)
    {
        var go = Make(name);
        var stone = go.AddComponent<StoneController>();
        stone.MyTeam = team;
        stone.StoneAudioSource = go.AddComponent<AudioSource>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<MeshRenderer>();
        var label = new GameObject("RankLabel").AddComponent<TextMeshProUGUI>();
        label.transform.SetParent(go.transform);
        stone.SlidingClip = Clip("SlidingClip");
        stone.CollisionClip = Clip("CollisionClip");
        stone.SweepClip = Clip("SweepClip");
        Engine.MakePrefab(go);
        return go;
    }

    /// <summary>
    /// A fresh settings asset per call; with training on, every field of leadParams and
    /// hammerParams gets isTraining set.
    /// </summary>
    private static AIScoringSettings Settings(string name, bool training)
    {
        var settings = ScriptableObject.CreateInstance<AIScoringSettings>();
        settings.name = name;
        if (training)
        {
            // The base that evolution copies trains every weight; the other assets are played as they are.
            foreach (var set in new[] { settings.leadParams, settings.hammerParams })
                foreach (var field in typeof(ScoringSet).GetFields())
                {
                    // Assumes every public field of ScoringSet is a TrainingParameter, since any
                    // other type makes this cast throw; writing it back with SetValue keeps the
                    // change if TrainingParameter is a value type, because GetValue then returns a
                    // boxed copy.
                    var parameter = (TrainingParameter)field.GetValue(set);
                    parameter.isTraining = true;
                    field.SetValue(set, parameter);
                }
        }
        return settings;
    }

    /// <summary>
    /// Order matters where a later field takes an earlier object: prefabs, audio and the predictor
    /// are made before the managers that hold them.
    /// </summary>
    private void Build()
    {
        // Host.Pointer sends every pointer event through EventSystem.current, so the scene carries
        // one EventSystem.
        Make("EventSystem").AddComponent<EventSystem>();

        // Prefabs (assets).
        var redStone = StonePrefab("RedStonePrefab", StoneController.Team.Red);
        var yellowStone = StonePrefab("YellowStonePrefab", StoneController.Team.Yellow);
        var arrow = Make("ArrowPrefab");
        // Screen reads this child's local y scale as the arrow length.
        Make("ArrowVisual", arrow).AddComponent<MeshRenderer>();
        Engine.MakePrefab(arrow);
        var fileItem = Make("FileListItemPrefab");
        // A save file entry: FindButton matches its button through the FileName text, and Screen
        // lists that text while the load panel is open.
        fileItem.AddComponent<Button>().targetGraphic = fileItem.AddComponent<Image>();
        Text("FileName", fileItem);
        Engine.MakePrefab(fileItem);
        var column = Make("ScoreColumnPrefab");
        // Screen finds these three texts by name in every column, so renaming them breaks the
        // scoreboard line.
        Text("EndNumberText", column);
        Text("RedScoreText", column);
        Text("YellowScoreText", column);
        Engine.MakePrefab(column);
        var redIcon = Make("RedStoneIconPrefab");
        // Screen counts the stones left from these icons' colour.
        redIcon.AddComponent<Image>();
        Engine.MakePrefab(redIcon);
        var yellowIcon = Make("YellowStoneIconPrefab");
        yellowIcon.AddComponent<Image>();
        Engine.MakePrefab(yellowIcon);

        // Sound.
        Audio = Make("AudioManager").AddComponent<AudioManager>();
        Audio.openingBGM = Clip("openingBGM");
        Audio.playBGM1 = Clip("playBGM1");
        Audio.playBGM2 = Clip("playBGM2");
        Audio.transitionBGM = Clip("transitionBGM");
        Audio.victoryBGM = Clip("victoryBGM");

        // Cameras.
        var mainCamera = Make("MainCamera");
        // The main camera stands at (0, 3, -40.5), pitched 11 degrees about x.
        mainCamera.transform.position = new Vector3(0f, 3f, -40.5f);
        mainCamera.transform.rotation = Quaternion.Euler(11f, 0f, 0f);
        mainCamera.AddComponent<Camera>();
        mainCamera.AddComponent<CameraController>();
        var topCamera = Make("TopDownCamera");
        topCamera.AddComponent<Camera>();
        topCamera.AddComponent<TopDownCameraController>();

        // Aim preview.
        var predictorObject = Make("TrajectoryPredictor");
        Predictor = predictorObject.AddComponent<TrajectoryPredictor>();
        // The target line is a child of the predictor; Screen prints its last point as the struck
        // stone's path.
        Predictor.targetLineRenderer = Make("targetLineRenderer", predictorObject).AddComponent<LineRenderer>();
        Predictor.stoneSettings = redStone.GetComponent<StoneController>();

        // Scoreboard.
        Scoreboard = Make("ScoreboardManager").AddComponent<ScoreboardManager>();
        // Every scoreboard part is a child of BoardVisuals, so hiding it hides them all, which
        // Screen marks "(hidden)".
        var board = Make("BoardVisuals");
        Scoreboard.BoardVisuals = board;
        Scoreboard.ScoreColumnPrefab = column;
        Scoreboard.ScoreContainer = Make("ScoreContainer", board).transform;
        Scoreboard.RedTotalText = Text("RedTotalText", board);
        Scoreboard.YellowTotalText = Text("YellowTotalText", board);
        Scoreboard.RedHammerIcon = Make("RedHammerIcon", board);
        Scoreboard.YellowHammerIcon = Make("YellowHammerIcon", board);
        Scoreboard.RedEEScoreText = Text("RedEEScoreText", board);
        Scoreboard.YellowEEScoreText = Text("YellowEEScoreText", board);
        Scoreboard.RedStoneIconPrefab = redIcon;
        Scoreboard.YellowStoneIconPrefab = yellowIcon;
        Scoreboard.RedStonesContainer = Make("RedStonesContainer", board).transform;
        Scoreboard.YellowStonesContainer = Make("YellowStonesContainer", board).transform;

        // The game manager: rules and the computer opponent on one object.
        var manager = Make("GameManager");
        // Rules and opponent share one object and reach each other through the stoneManager field
        // set below.
        StoneManager = manager.AddComponent<StoneManager>();
        AIManager = manager.AddComponent<AIManager>();
        // Each call makes its own asset, so the three settings share no state.
        AIManager.scoringSettings = Settings("scoringSettings", true);
        AIManager.redSettings = Settings("redSettings", false);
        AIManager.yellowSettings = Settings("yellowSettings", false);
        AIManager.stoneManager = StoneManager;
        var sm = StoneManager;
        sm.RedStonePrefab = redStone;
        sm.YellowStonePrefab = yellowStone;
        sm.ArrowPrefab = arrow;
        sm.predictor = Predictor;
        sm.ManagerAudioSource = manager.AddComponent<AudioSource>();
        sm.StoneReadyClip = Clip("StoneReadyClip");
        sm.StoneLaunchClip = Clip("StoneLaunchClip");
        sm.prepareAction = Action("prepareAction");
        sm.launchAction = Action("launchAction");
        sm.confirmAction = Action("confirmAction");
        sm.sweepAction = Action("sweepAction");
        sm.rankAction = Action("rankAction");

        // The screen.
        var canvas = Make("Canvas");
        var ui = UI = canvas.AddComponent<GameUIManager>();
        ui.stoneManager = sm;
        ui.predictor = Predictor;
        ui.moveAction = Action("moveAction");
        ui.rotateLeftAction = Action("rotateLeftAction");
        ui.rotateRightAction = Action("rotateRightAction");
        ui.volumeToggleAction = Action("volumeToggleAction");
        ui.volumeControlAction = Action("volumeControlAction");
        ui.navigateAction = Action("navigateAction");
        ui.confirmAction = Action("confirmAction");
        ui.menuToggleAction = Action("menuToggleAction");
        ui.titleExitAction = Action("titleExitAction");

        // One slider serves both UI and StoneManager, so "set LaunchForceSlider 1.2" reaches both;
        // its range comes from MinLaunchForce and MaxLaunchForce as they stand at build time.
        ui.LaunchForceSlider = sm.weightSlider = Slider("LaunchForceSlider", canvas, sm.MinLaunchForce, sm.MaxLaunchForce);
        // Symmetric range: with a maximum of m the slider runs from -m to m.
        ui.directionSlider = sm.directionSlider = Slider("directionSlider", canvas, -sm.MaxLaunchDirectionX, sm.MaxLaunchDirectionX);
        ui.LeftRotationButton = Button("LeftRotationButton", canvas, "Left");
        ui.RightRotationButton = Button("RightRotationButton", canvas, "Right");
        sm.cwIndicator = Make("cwIndicator", canvas).AddComponent<Image>();
        sm.ccwIndicator = Make("ccwIndicator", canvas).AddComponent<Image>();
        ui.PrepareButton = Button("PrepareButton", canvas, "Set");
        ui.ShotButton = Button("ShotButton", canvas, "Shot");
        // The sweep button is likewise one object held by both managers.
        ui.SweepButton = sm.SweepButton = Button("SweepButton", canvas, "Sweep");
        ui.CenterCheckButton = Button("CenterCheckButton", canvas, "Center");
        ui.RankButton = Button("RankButton", canvas, "Rank");
        ui.ScoreButton = Button("ScoreButton", canvas, "Score");
        ui.LoadButton = Button("LoadButton", canvas, "Load");
        ui.MenuOpenButton = Button("MenuOpenButton", canvas, "Menu");
        ui.VolumeOpenButton = Button("VolumeOpenButton", canvas, "Volume");
        ui.MessagePanel = Make("MessagePanel", canvas);
        // The text sits inside MessagePanel, so hiding the panel blanks Screen's message line.
        ui.MessageText = Text("MessageText", ui.MessagePanel);
        ui.FGZIndicatorPanel = Make("FGZIndicatorPanel", canvas);
        sm.AIStatusDisplay = Make("AIStatusDisplay", canvas);
        // Held by no script field; its click is wired at the end of Build.
        var aiVsAi = Button("AIVsAIButton", canvas, "AI vs AI");

        ui.MenuPanel = Make("MenuPanel", canvas);
        ui.MenuCloseButton = Button("MenuCloseButton", ui.MenuPanel, "Close");
        ui.RelocateButton = Button("RelocateButton", ui.MenuPanel, "Undo");
        ui.ConcedeButton = Button("ConcedeButton", ui.MenuPanel, "Concede");
        ui.QuitButton = Button("QuitButton", ui.MenuPanel, "Quit");
        ui.SaveButton = Button("SaveButton", ui.MenuPanel, "Save");
        ui.menuButtons = new[] { ui.MenuCloseButton, ui.RelocateButton, ui.ConcedeButton, ui.QuitButton, ui.SaveButton };

        ui.QuitConfirmPanel = Make("QuitConfirmPanel", canvas);
        ui.QuitConfirmOKButton = Button("QuitConfirmOKButton", ui.QuitConfirmPanel, "OK");
        ui.QuitConfirmCancelButton = Button("QuitConfirmCancelButton", ui.QuitConfirmPanel, "Cancel");
        ui.ConcedePanel = Make("ConcedePanel", canvas);
        ui.ConcedeOKButton = Button("ConcedeOKButton", ui.ConcedePanel, "OK");
        ui.ConcedeCancelButton = Button("ConcedeCancelButton", ui.ConcedePanel, "Cancel");
        ui.UndoConfirmPanel = Make("UndoConfirmPanel", canvas);
        ui.UndoOKButton = Button("UndoOKButton", ui.UndoConfirmPanel, "OK");
        ui.UndoCancelButton = Button("UndoCancelButton", ui.UndoConfirmPanel, "Cancel");
        ui.FGZPanel = Make("FGZPanel", canvas);
        ui.FGZOkButton = Button("FGZOkButton", ui.FGZPanel, "Penalty");
        ui.FGZUndoButton = Button("FGZUndoButton", ui.FGZPanel, "Undo");
        ui.NoTickPanel = Make("NoTickPanel", canvas);
        ui.NoTickMessageText = Text("NoTickMessageText", ui.NoTickPanel);
        ui.NoTickOkButton = Button("NoTickOkButton", ui.NoTickPanel, "Penalty");
        ui.NoTickContinueButton = Button("NoTickContinueButton", ui.NoTickPanel, "Continue");
        ui.NoTickUndoButton = Button("NoTickUndoButton", ui.NoTickPanel, "Undo");
        ui.NextEndPanel = Make("NextEndPanel", canvas);
        ui.NextEndOKButton = Button("NextEndOKButton", ui.NextEndPanel, "Next End");
        ui.VictoryPanel = Make("VictoryPanel", canvas);
        ui.WinnerText = Text("WinnerText", ui.VictoryPanel);
        ui.RematchButton = Button("RematchButton", ui.VictoryPanel, "Rematch");
        ui.ExitButton = Button("ExitButton", ui.VictoryPanel, "Exit");
        // Made with no parent, outside the canvas.
        ui.victoryParticle = Make("victoryParticle").AddComponent<ParticleSystem>();

        ui.VolumeSettingsPanel = Make("VolumeSettingsPanel", canvas);
        ui.BGMVolumeSlider = Slider("BGMVolumeSlider", ui.VolumeSettingsPanel, 0f, 1f);
        ui.SEVolumeSlider = Slider("SEVolumeSlider", ui.VolumeSettingsPanel, 0f, 1f);
        ui.VolumeCloseButton = Button("VolumeCloseButton", ui.VolumeSettingsPanel, "Close");

        ui.SettingsPanel = Make("SettingsPanel", canvas);
        // Whole-number ranges: 1 to 8 stones, 1 to 10 ends, difficulty 0 to 2; the last three are
        // two-way sliders that Screen reads as 0 or not 0.
        ui.StoneCountSlider = Slider("StoneCountSlider", ui.SettingsPanel, 1f, 8f, true);
        // The count texts start from StoneManager's MaxStonesPerTeam and MaxEnds, not from the
        // sliders.
        ui.StoneCountText = Text("StoneCountText", ui.SettingsPanel, sm.MaxStonesPerTeam.ToString());
        ui.EndCountSlider = Slider("EndCountSlider", ui.SettingsPanel, 1f, 10f, true);
        ui.EndCountText = Text("EndCountText", ui.SettingsPanel, sm.MaxEnds.ToString());
        ui.DifficultySlider = Slider("DifficultySlider", ui.SettingsPanel, 0f, 2f, true);
        ui.OpponentTypeSlider = Slider("OpponentTypeSlider", ui.SettingsPanel, 0f, 1f, true);
        ui.AITeamSlider = Slider("AITeamSlider", ui.SettingsPanel, 0f, 1f, true);
        ui.AILevelSlider = Slider("AILevelSlider", ui.SettingsPanel, 0f, 1f, true);
        ui.SettingsOKButton = Button("SettingsOKButton", ui.SettingsPanel, "OK");
        var evolutionButton = Button("EvolutionButton", ui.SettingsPanel, "Evolution");

        ui.TitlePanel = Make("TitlePanel", canvas);
        ui.TitlePromptText = Text("TitlePromptText", ui.TitlePanel, "Press Enter");
        // Nested in TitlePanel, so the start buttons show only while the title panel does.
        ui.StartPanel = Make("StartPanel", ui.TitlePanel);
        ui.TitleStartButton = Button("TitleStartButton", ui.StartPanel, "Start");
        ui.TitleExitButton = Button("TitleExitButton", ui.StartPanel, "Exit");

        // Save and load.
        SaveLoad = Make("SaveLoadManager").AddComponent<SaveLoadManager>();
        SaveLoad.stoneManager = sm;
        ui.saveLoadManager = SaveLoad;
        SaveLoad.LoadGamePanel = Make("LoadGamePanel", canvas);
        // Each child of this container is one file entry, listed by Screen.
        SaveLoad.FileListContent = Make("FileListContent", SaveLoad.LoadGamePanel).transform;
        SaveLoad.FileListItemPrefab = fileItem;
        SaveLoad.CloseLoadPanelButton = Button("CloseLoadPanelButton", SaveLoad.LoadGamePanel, "Close");
        // On the canvas, not in the load panel, so the status stays visible when that panel
        // closes.
        SaveLoad.StatusText = Text("StatusText", canvas);

        // Training.
        Evolution = Make("EvolutionManager").AddComponent<EvolutionManager>();
        Evolution.stopEvolutionButton = Button("stopEvolutionButton", canvas, "Stop");
        sm.evolutionManager = Evolution;

        // The scene's own button wiring, which no script adds.
        ui.ScoreButton.onClick.AddListener(Scoreboard.ToggleScoreboard);
        aiVsAi.onClick.AddListener(sm.StartAIVsAIMode);
        evolutionButton.onClick.AddListener(Evolution.StartEvolution);
    }
}
