/*
 * Drives the in-game interface of a stone-throwing game: Start wires every panel button and slider
 * to StoneManager, AudioManager and SaveLoadManager, and Update sends keyboard, gamepad, mouse and
 * touch input to whichever screen has focus. Focus follows a fixed priority: the title Start/Exit
 * choice, then the volume panel, then the initial settings panel or the menu and its dialogs, then
 * free play, where stick, drag and shoulder buttons set force, direction and rotation. RefreshUI
 * runs on every StoneManager state change and after most panel toggles. It shows or hides the
 * state-driven popups and recomputes which controls are interactable. Pointer-hover handlers write
 * the same selection indices and flags that the stick moves, so a hover and a stick move change
 * the same selection.
 */
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;

/// <summary>
/// Fields are scene references set in the Inspector and may be left empty; the scene searches in
/// Start fill in only stoneManager, predictor and saveLoadManager when they are unassigned.
/// </summary>
public class GameUIManager : MonoBehaviour
{
    [Header("投擲パラメータUI")]
    public Slider LaunchForceSlider;
    /// <summary>
    /// Mirrors StoneManager.currentLaunchDirectionX. Horizontal stick and horizontal drags write
    /// its value, and its listener forwards the value to SetLaunchDirectionX.
    /// </summary>
    public Slider directionSlider;
    public Button LeftRotationButton;
    public Button RightRotationButton;

    /// <summary>
    /// Used by all the highlight methods here; most of them also scale the focused item to 1.1
    /// while every other item stays at scale 1.
    /// </summary>
    public Color SelectedColor = Color.yellow;
    public Color UnselectedColor = Color.white;

    [Header("v11.0.2 コントローラー設定")]
    public InputActionReference moveAction;
    /// <summary>
    /// Scales how fast a held left stick moves the force slider per second; the squared stick
    /// response in Update is applied before this factor.
    /// </summary>
    [Range(0.1f, 10f)] public float weightSensitivity = 1.0f;
    [Range(0.1f, 10f)] public float directionSensitivity = 1.0f;

    [Header("v11.1.1 回転切り替え設定")]
    public InputActionReference rotateLeftAction;
    public InputActionReference rotateRightAction;

    [Header("v11.4.0 音量調節入力設定")]
    public InputActionReference volumeToggleAction;
    public InputActionReference volumeControlAction;
    [SerializeField] private bool isBgmSliderFocused = true;
    /// <summary>
    /// Stick deflection needed for one step in the title list and the volume list; the step lock is
    /// released once that axis drops below 0.1.
    /// </summary>
    private float stickSelectionThreshold = 0.5f;
    /// <summary>
    /// Latch for vertical moves in the volume panel. It is cleared after one step and set again
    /// only when the stick returns near centre, so a held stick moves the focus once.
    /// </summary>
    private bool canChangeSelection = true;

    [Header("v11.5.0 初期設定操作設定")]
    public InputActionReference navigateAction;
    /// <summary>
    /// One of several confirm sources; IsConfirmPressed also accepts the gamepad south button,
    /// Enter and Space.
    /// </summary>
    public InputActionReference confirmAction;

    private int currentNoTickIndex = 2; // 0: Ok, 1: 続行, 2: Undo
    [Header("v11.6.0 選択演出設定")]
    public float selectedScale = 1.2f;
    private bool canChangeSettingsFocus = true;
    /// <summary>
    /// Deflection needed for one step in the settings panel, the menu list and the dialog choices.
    /// </summary>
    private float settingsInputThreshold = 0.5f;

    [Header("v11.8.0 確認パネル操作フラグ")]
    private bool isQuitConfirmOkSelected = false;
    private bool isConcedeOkSelected = false;
    private bool isUndoOkSelected = false;
    private bool isFGZOkSelected = false;
    private bool isVictoryRematchSelected = false;

    [Header("v11.6.0 メニュー・終了確認パネル設定")]
    public GameObject QuitConfirmPanel;
    public Button QuitConfirmOKButton;
    public Button QuitConfirmCancelButton;

    [Header("v11.6.0 メニューパネル拡張設定")]
    public GameObject MenuPanel;
    public Button MenuOpenButton;
    public Button MenuCloseButton;
    public InputActionReference menuToggleAction;

    [Header("v11.6.0 メニュー内ボタンリスト")]
    public Button[] menuButtons;
    /// <summary>
    /// Reset to 0 each time the menu opens; pointer hover also writes it.
    /// </summary>
    [SerializeField] private int currentMenuIndex = 0;

    /// <summary>
    /// Looked up once in Start, only to switch the scoreboard on.
    /// </summary>
    private ScoreboardManager _cachedScoreboardManager;

    /// <summary>
    /// Shared by two panels. In the settings panel, 0 to 5 select a slider and 6 selects the OK
    /// button. In the volume panel, 0 is SE, 1 is BGM and 2 is the close button. Opening the volume
    /// panel resets it to 0.
    /// </summary>
    [SerializeField] private int currentSettingsIndex = 0;
    /// <summary>
    /// Built lazily on first use. Its order defines the settings indices, so reordering it changes
    /// which slider each index and each hover handler refers to.
    /// </summary>
    private Slider[] settingsSliders;

    [Header("v7.19 勝利メッセージ設定")]
    public string redTeamName = "赤";
    public string yellowTeamName = "黄";
    public string victorySuffix = "の勝利！";
    /// <summary>
    /// Placed between the red and yellow totals in WinnerText; for example, totals 5 and 3 print 5,
    /// then this separator, then 3.
    /// </summary>
    public string scoreSeparator = "ー";
    public Color redTeamColor = Color.red;
    public Color yellowTeamColor = Color.yellow;
    /// <summary>
    /// Second colour of the victory particles' start-colour range, paired with the winning team's
    /// colour.
    /// </summary>
    public Color mixColor = Color.white;

    [Header("v13.13.7 画面ドラッグ操作設定")]
    [Tooltip("マウスドラッグ時の横感度(方向)")]
    [Range(0.1f, 5f)] public float MouseDragSensitivityX = 0.5f;
    [Tooltip("マウスドラッグ時の縦感度(ウェイト)")]
    [Range(0.1f, 5f)] public float MouseDragSensitivityY = 0.5f;
    [Tooltip("タッチスワイプ時の横感度(方向)")]
    [Range(0.1f, 5f)] public float TouchSwipeSensitivityX = 0.2f;
    [Tooltip("タッチスワイプ時の縦感度(ウェイト)")]
    [Range(0.1f, 5f)] public float TouchSwipeSensitivityY = 0.2f;

    [Header("初期設定UI")]
    public GameObject SettingsPanel;
    public Slider StoneCountSlider;
    public Slider EndCountSlider;
    public Slider DifficultySlider;

    /// <summary>
    /// One latch per axis for the settings panel: each push gives one step, and the latch re-arms
    /// once that axis falls below 0.1.
    /// </summary>
    private bool canChangeSettingsVertical = true;
    private bool canChangeSettingsHorizontal = true;

    // 数値表示テキスト
    public TextMeshProUGUI StoneCountText;
    public TextMeshProUGUI EndCountText;
    public Button SettingsOKButton;

    [Header("v8.3 AI設定用UI")]
    public Slider OpponentTypeSlider;
    public Slider AITeamSlider;
    public Slider AILevelSlider;

    /// <summary>
    /// Shared by the title Start/Exit list and the menu list (vertical), and by every dialog choice
    /// (horizontal). Only one of these lists is handled in a given frame.
    /// </summary>
    private bool canChangeMenuVertical = true;
    private bool canChangeMenuHorizontal = true;

    [Header("v9.11.0 音量設定UI")]
    public GameObject VolumeSettingsPanel;
    public Slider BGMVolumeSlider;
    public Slider SEVolumeSlider;
    public Button VolumeOpenButton;
    public Button VolumeCloseButton;

    [Header("v7.15.2 次エンドポップアップ")]
    public GameObject NextEndPanel;
    public Button NextEndOKButton;

    [Header("v7.15.9 試合終了ポップアップ")]
    public GameObject VictoryPanel;
    public TextMeshProUGUI WinnerText;
    public Button RematchButton;
    public Button ExitButton;

    [Header("v7.20.1 勝利パーティクル設定")]
    public ParticleSystem victoryParticle;

    [Header("v7.22 コンシード設定")]
    public Button ConcedeButton;
    public GameObject ConcedePanel;
    public Button ConcedeOKButton;
    public Button ConcedeCancelButton;
    // === Undo確認用変数 ===
    [Header("v7.23 Undo確認設定")]
    public GameObject UndoConfirmPanel;
    public Button UndoOKButton;
    public Button UndoCancelButton;

    [Header("FGZ・No-TickルールUI")]
    public GameObject FGZPanel;
    public Button FGZOkButton;
    public Button FGZUndoButton;
    public GameObject NoTickPanel;
    public TextMeshProUGUI NoTickMessageText;
    public Button NoTickOkButton;
    public Button NoTickContinueButton;
    public Button NoTickUndoButton;

    [Header("FGZ表示設定")]
    public GameObject FGZIndicatorPanel;

    [Header("操作ボタン")]
    public Button CenterCheckButton;
    public Button QuitButton;
    public Button SweepButton;
    public Button RelocateButton;
    public Button PrepareButton;
    public Button ShotButton;
    public Button ScoreButton;
    public Button RankButton;

    [Header("v10.3.0 セーブ・ロードボタン")]
    public Button SaveButton;
    public Button LoadButton;

    [Header("UIコンポーネント")]
    public TextMeshProUGUI MessageText;
    public GameObject MessagePanel;

    [Header("マネージャー連携")]
    public StoneManager stoneManager;
    public TrajectoryPredictor predictor;
    public SaveLoadManager saveLoadManager;

    [Header("v11.13.0 オープニング設定")]
    public GameObject TitlePanel;
    /// <summary>
    /// Added at runtime when TitlePanel has none. Its alpha hides the title without deactivating
    /// the panel.
    /// </summary>
    private CanvasGroup titleCanvasGroup;
    /// <summary>
    /// Used only to move the camera to the concede view.
    /// </summary>
    private CameraController mainCameraController;

    // ドラッグ操作量補正用の記憶変数
    private Vector2 lastPointerPosition;
    /// <summary>
    /// True only while a press that began off the UI is held. It is forced to false in any frame
    /// where dragging is not allowed.
    /// </summary>
    private bool isDragging = false;

    [Header("v13.13.14 タイトル入力設定")]
    public TextMeshProUGUI TitlePromptText;
    public InputActionReference titleExitAction;
    /// <summary>
    /// While true, Update handles only the title Start/Exit choice and then returns. OpeningRoutine
    /// and BackToTitle set it, and the Start button clears it.
    /// </summary>
    private bool isTitleWaiting = false;

    [Header("v13.13.27 タイトル画面スタートパネル設定")]
    public GameObject StartPanel;
    public Button TitleStartButton;
    public Button TitleExitButton;
    /// <summary>
    /// 0 is the Start button and 1 is the Exit button.
    /// </summary>
    [SerializeField] private int currentTitleMenuIndex = 0;

    /// <summary>
    /// True on the frame any confirm source goes down: the bound action, the gamepad south button,
    /// Enter or Space. It reads this-frame presses, so a single press registers only in the frame
    /// it happens.
    /// </summary>
    private bool IsConfirmPressed()
    {
        if (confirmAction != null && confirmAction.action.WasPressedThisFrame()) return true;
        if (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame) return true;
        if (Keyboard.current != null && (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.spaceKey.wasPressedThisFrame)) return true;
        return false;
    }

    /// <summary>
    /// Order matters here. The manager lookups come first because every listener below captures
    /// stoneManager. The title is hidden and the opening coroutine started before the gameplay
    /// wiring. Input actions are enabled and RefreshUI is run only after all listeners exist.
    /// </summary>
    void Start()
    {
        // Inspector references take precedence; the scene search only fills in a field that was
        // left empty.
        if (stoneManager == null) stoneManager = FindFirstObjectByType<StoneManager>();
        if (predictor == null) predictor = FindFirstObjectByType<TrajectoryPredictor>();
        if (saveLoadManager == null) saveLoadManager = FindFirstObjectByType<SaveLoadManager>();

        mainCameraController = FindFirstObjectByType<CameraController>();
        _cachedScoreboardManager = FindFirstObjectByType<ScoreboardManager>();
        if (_cachedScoreboardManager != null)
        {
            _cachedScoreboardManager.SetScoreboardActive(true);
        }

        // オープニング/タイトル画面の追加調整：
        // まずは「初期表示時のチラ見え」を防止するため、
        // 全体を優先的に非表示（アルファ0・オブジェクトOFF）にします。
        if (TitlePanel != null)
        {
            titleCanvasGroup = TitlePanel.GetComponent<CanvasGroup>();
            if (titleCanvasGroup == null)
            {
                titleCanvasGroup = TitlePanel.AddComponent<CanvasGroup>();
            }
            titleCanvasGroup.alpha = 0f; // 見た目上は完全に非表示
            TitlePanel.SetActive(true);  // アニメーション用にアクティブにしておく
        }

        // These popups start hidden. FGZPanel and NoTickPanel are shown or hidden by RefreshUI
        // from the game state.
        if (SettingsPanel != null) SettingsPanel.SetActive(false);
        if (NextEndPanel != null) NextEndPanel.SetActive(false);
        if (VictoryPanel != null) VictoryPanel.SetActive(false);
        if (FGZIndicatorPanel != null) FGZIndicatorPanel.SetActive(false);
        if (ConcedePanel != null) ConcedePanel.SetActive(false);
        if (UndoConfirmPanel != null) UndoConfirmPanel.SetActive(false);
        if (VolumeSettingsPanel != null) VolumeSettingsPanel.SetActive(false);
        if (QuitConfirmPanel != null) QuitConfirmPanel.SetActive(false);
        if (MenuPanel != null) MenuPanel.SetActive(false);
        if (victoryParticle != null) victoryParticle.Stop();

        if (MessageText != null) MessageText.text = "";
        // StartCoroutine runs the routine up to its first yield at once, so the title is fully
        // visible, StartPanel is shown and isTitleWaiting is set before Start continues.
        StartCoroutine(OpeningRoutine());

        // Startボタンのイベント設定
        if (TitleStartButton != null)
        {
            // RemoveAllListeners drops only listeners added from script, not Inspector-assigned
            // ones, before this handler is added.
            TitleStartButton.onClick.RemoveAllListeners();
            TitleStartButton.onClick.AddListener(() =>
            {
                // Leaving the title hands input to the settings panel. TitlePanel stays active
                // until the settings OK button is pressed, which keeps IsAnyPanelActive true and
                // gameplay input off in the meantime.
                isTitleWaiting = false;
                if (StartPanel != null) StartPanel.SetActive(false);
                if (SettingsPanel != null) SettingsPanel.SetActive(true);
            });
        }
        if (TitleExitButton != null)
        {
            TitleExitButton.onClick.RemoveAllListeners();
            TitleExitButton.onClick.AddListener(() => QuitGame());
        }

        if (stoneManager != null)
        {
            // Every game state change reported by StoneManager goes into RefreshUI through this
            // handler.
            stoneManager.OnGameStateChanged += OnGameStateChangedHandler;

            if (LaunchForceSlider != null)
            {
                // Initial values are assigned before the listeners are added, so this sync does
                // not call back into StoneManager.
                LaunchForceSlider.value = stoneManager.currentLaunchForce;
                LaunchForceSlider.onValueChanged.AddListener((float val) =>
                {
                    stoneManager.SetLaunchForce(val);
                });
            }

            if (directionSlider != null)
            {
                directionSlider.value = stoneManager.currentLaunchDirectionX;
                directionSlider.onValueChanged.AddListener((float val) =>
                {
                    stoneManager.SetLaunchDirectionX(val);
                });
            }

            if (StoneCountSlider != null)
            {
                StoneCountSlider.value = stoneManager.MaxStonesPerTeam;
                StoneCountSlider.onValueChanged.AddListener((float val) =>
                {
                    // The float is truncated by the int cast; for example, 5.9 is passed as 5.
                    stoneManager.SetMaxStones((int)val);
                    if (StoneCountText) StoneCountText.text = val.ToString("F0");
                });
            }

            if (EndCountSlider != null)
            {
                EndCountSlider.value = stoneManager.MaxEnds;
                EndCountSlider.onValueChanged.AddListener((float val) =>
                {
                    stoneManager.SetMaxEnds((int)val);
                    if (EndCountText) EndCountText.text = val.ToString("F0");
                });
            }

            if (DifficultySlider != null)
            {
                // Three whole steps, 0 to 2, but only zero versus non-zero matters here: 0 turns
                // easy mode off, and 1 and 2 turn it on. RefreshUI also clears the trajectory
                // preview whenever this slider reads 0.
                DifficultySlider.minValue = 0f;
                DifficultySlider.maxValue = 2f;
                DifficultySlider.wholeNumbers = true;

                DifficultySlider.onValueChanged.AddListener((float val) =>
                {
                    stoneManager.IsEasyMode = (val > 0f);
                    // While aiming, the current force is passed through SetLaunchForce again after
                    // the mode changes.
                    if (stoneManager.CurrentGameState == StoneManager.GameState.ReadyToLaunch)
                    {
                        stoneManager.SetLaunchForce(stoneManager.currentLaunchForce);
                    }
                });
            }

            if (OpponentTypeSlider != null)
            {
                OpponentTypeSlider.minValue = 0f; OpponentTypeSlider.maxValue = 1f; OpponentTypeSlider.wholeNumbers = true;
                // Slider 0 means an AI opponent and 1 means a human, so the boolean is inverted
                // when the slider is set.
                OpponentTypeSlider.value = stoneManager.IsAIOpponent ? 0 : 1;
                OpponentTypeSlider.onValueChanged.AddListener((float v) => { stoneManager.IsAIOpponent = (v == 0f); });
            }

            if (AITeamSlider != null)
            {
                AITeamSlider.minValue = 0f; AITeamSlider.maxValue = 1f; AITeamSlider.wholeNumbers = true;
                AITeamSlider.value = 0; // デフォルト赤
                // 0 gives the AI the red team and 1 gives it the yellow team.
                AITeamSlider.onValueChanged.AddListener((float v) => { stoneManager.AITeam = (v == 0f ? StoneController.Team.Red : StoneController.Team.Yellow); });
            }

            if (AILevelSlider != null)
            {
                AILevelSlider.minValue = 0f; AILevelSlider.maxValue = 1f; AILevelSlider.wholeNumbers = true;
                // When the scene has no AIManager, the level slider keeps its range but gets no
                // listener.
                AIManager aiManager = FindFirstObjectByType<AIManager>();
                if (aiManager != null)
                {
                    AILevelSlider.value = aiManager.AILevel;
                    AILevelSlider.onValueChanged.AddListener((float v) => { aiManager.AILevel = (int)v; });
                }
            }

            if (SettingsOKButton != null)
            {
                SettingsOKButton.onClick.RemoveAllListeners();
                SettingsOKButton.onClick.AddListener(() =>
                {
                    // Closes both the settings and title panels. After this, IsAnyPanelActive can
                    // become false and gameplay input is allowed.
                    SettingsPanel?.SetActive(false);
                    if (TitlePanel != null) TitlePanel.SetActive(false);

                    stoneManager.StartPlayBGM();

                    // 初期設定完了時：グループの物理配置を同期させます
                    if (stoneManager != null)
                    {
                        // The icon setup method is non-public on StoneManager, so it is found by
                        // reflection. If no such method exists, GetMethod returns null and the
                        // call is skipped.
                        var initMethod = stoneManager.GetType().GetMethod("InitializeStoneIconsOnStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        initMethod?.Invoke(stoneManager, null);
                    }

                    // Refreshes with the manager's InitialPrepareMessage, then lets StoneManager
                    // decide whether the AI moves first.
                    RefreshUI(stoneManager.CurrentGameState, stoneManager.InitialPrepareMessage);
                    stoneManager.CheckAndStartAITurn();
                });
            }

            if (AudioManager.Instance != null)
            {
                if (BGMVolumeSlider != null)
                {
                    BGMVolumeSlider.value = AudioManager.Instance.bgmVolume;
                    BGMVolumeSlider.onValueChanged.AddListener((float val) => { AudioManager.Instance.SetBGMVolume(val); });
                }
                if (SEVolumeSlider != null)
                {
                    SEVolumeSlider.value = AudioManager.Instance.seVolume;
                    SEVolumeSlider.onValueChanged.AddListener((float val) => { AudioManager.Instance.SetSEVolume(val); });
                }
            }

            if (VolumeOpenButton != null)
            {
                VolumeOpenButton.onClick.AddListener(() =>
                {
                    VolumeSettingsPanel?.SetActive(true);
                    // Focus starts on the SE slider. While Throwing the message is cleared;
                    // otherwise the current text is kept.
                    currentSettingsIndex = 0;
                    RefreshUI(stoneManager.CurrentGameState, stoneManager.CurrentGameState == StoneManager.GameState.Throwing ? "" : MessageText.text);
                });
            }
            if (VolumeCloseButton != null)
            {
                VolumeCloseButton.onClick.AddListener(() =>
                {
                    VolumeSettingsPanel?.SetActive(false);
                    RefreshUI(stoneManager.CurrentGameState, stoneManager.CurrentGameState == StoneManager.GameState.Throwing ? "" : MessageText.text);
                });
            }

            if (NextEndOKButton != null)
            {
                NextEndOKButton.onClick.RemoveAllListeners();
                NextEndOKButton.onClick.AddListener(() =>
                {
                    NextEndPanel?.SetActive(false);
                    // Hides the end popup and lets StoneManager advance. RefreshUI shows the popup
                    // again only if the state is still EndState.
                    stoneManager.ConfirmEndScoreAndNext();
                });
            }

            if (RematchButton != null)
            {
                RematchButton.onClick.AddListener(() =>
                {
                    // Rematch returns to the settings panel, not the title. PrepareRematch resets
                    // the match before the UI refresh with an empty message.
                    VictoryPanel?.SetActive(false);
                    SettingsPanel?.SetActive(true);
                    StopVictoryEffects();
                    stoneManager.PrepareRematch();
                    RefreshUI(stoneManager.CurrentGameState, "");
                });
            }

            if (ExitButton != null)
            {
                // Exit on the victory panel and OK in the quit confirmation both lead to
                // BackToTitle.
                ExitButton.onClick.AddListener(BackToTitle);
            }

            if (PrepareButton != null) PrepareButton.onClick.AddListener(() => stoneManager.ProcessSetButton());
            if (ShotButton != null) ShotButton.onClick.AddListener(() => stoneManager.LaunchCurrentStone());

            if (RelocateButton != null)
            {
                RelocateButton.onClick.AddListener(() =>
                {
                    // パネルを表示
                    UndoConfirmPanel?.SetActive(true);
                    // The undo dialog opens with its Cancel button highlighted.
                    isUndoOkSelected = false;
                    UpdateTwoChoiceVisuals(isUndoOkSelected, UndoOKButton, UndoCancelButton);
                });
            }

            if (UndoOKButton != null)
            {
                UndoOKButton.onClick.AddListener(() =>
                {
                    UndoConfirmPanel?.SetActive(false);
                    // Restores the stones to their previous state. The Undo choices in the FGZ and
                    // No-Tick panels call the same method.
                    stoneManager.RelocateStonesToPreviousState();
                });
            }

            if (UndoCancelButton != null)
            {
                UndoCancelButton.onClick.AddListener(() =>
                {
                    UndoConfirmPanel?.SetActive(false);
                    RefreshUI(stoneManager.CurrentGameState, MessageText.text);
                });
            }

            if (ConcedeButton != null)
            {
                ConcedeButton.onClick.AddListener(() =>
                {
                    ConcedePanel?.SetActive(true);
                    isConcedeOkSelected = false;
                    UpdateTwoChoiceVisuals(isConcedeOkSelected, ConcedeOKButton, ConcedeCancelButton);
                });
            }
            if (ConcedeOKButton != null)
            {
                ConcedeOKButton.onClick.AddListener(() =>
                {
                    ConcedePanel?.SetActive(false);

                    // コンシード決定：本ゲームカメラをコンシード専用ビューへズームアウト
                    if (mainCameraController != null)
                    {
                        mainCameraController.MoveToConcedeView();
                    }

                    // A concede with equal totals is reported as a draw, with no victory music and
                    // the particles stopped.
                    bool isDraw = (stoneManager.RedTotalScore == stoneManager.YellowTotalScore);
                    // フォールバック表現として引き分けはこの専用文字へ変換
                    string endMessage = isDraw ? "引き分けにより試合終了" : "コンシードにより試合終了";

                    if (isDraw) StopVictoryEffects();
                    else if (AudioManager.Instance != null) AudioManager.Instance.PlayBGM(AudioManager.Instance.victoryBGM, true);

                    // The game state itself is switched to GameFinished, so later refreshes keep the
                    // victory panel.
                    stoneManager.Concede(endMessage);
                });
            }
            if (ConcedeCancelButton != null)
            {
                ConcedeCancelButton.onClick.AddListener(() =>
                {
                    ConcedePanel?.SetActive(false);
                    RefreshUI(stoneManager.CurrentGameState, MessageText.text);
                });
            }

            // FGZ選択肢への修正
            if (FGZOkButton != null) FGZOkButton.onClick.AddListener(() => { stoneManager.ExecuteFGZPenalty(); if (FGZPanel != null) FGZPanel.SetActive(false); });
            // Both rule panels share their outcomes: the OK choices call ExecuteFGZPenalty and the
            // Undo choices call RelocateStonesToPreviousState. Each button hides its own panel
            // after the StoneManager call.
            if (FGZUndoButton != null) FGZUndoButton.onClick.AddListener(() => { stoneManager.RelocateStonesToPreviousState(); if (FGZPanel != null) FGZPanel.SetActive(false); });

            if (NoTickOkButton != null)
                NoTickOkButton.onClick.AddListener(() => { stoneManager.ExecuteFGZPenalty(); if (NoTickPanel != null) NoTickPanel.SetActive(false); });

            if (NoTickUndoButton != null)
                NoTickUndoButton.onClick.AddListener(() => { stoneManager.RelocateStonesToPreviousState(); if (NoTickPanel != null) NoTickPanel.SetActive(false); });

            // Continue calls AcceptNoTickViolation instead of the penalty or the undo.
            if (NoTickContinueButton != null)
                NoTickContinueButton.onClick.AddListener(() => { stoneManager.AcceptNoTickViolation(); if (NoTickPanel != null) NoTickPanel.SetActive(false); });

            if (CenterCheckButton != null) CenterCheckButton.onClick.AddListener(() => stoneManager.ToggleCenterCheck(false));
            if (RankButton != null) RankButton.onClick.AddListener(() => stoneManager.ToggleRankDisplay());

            if (LeftRotationButton != null)
            {
                LeftRotationButton.onClick.AddListener(() =>
                {
                    // false selects left rotation and true selects right. The highlight changes at
                    // once, and RefreshUI later derives it again from currentRotationSpeed.
                    stoneManager.SetRotationDirection(false);
                    UpdateRotationButtonVisuals(false);
                });
            }
            if (RightRotationButton != null)
            {
                RightRotationButton.onClick.AddListener(() =>
                {
                    stoneManager.SetRotationDirection(true);
                    UpdateRotationButtonVisuals(true);
                });
            }

            if (SaveButton != null)
            {
                SaveButton.onClick.AddListener(() =>
                {
                    if (saveLoadManager != null) saveLoadManager.SaveGame();
                });
            }
            if (LoadButton != null)
            {
                LoadButton.onClick.AddListener(() =>
                {
                    if (saveLoadManager != null)
                    {
                        saveLoadManager.OpenLoadPanel();
                        // Refreshing after the load panel opens lets it count as a modal, which
                        // disables the gameplay controls.
                        RefreshUI(stoneManager.CurrentGameState, MessageText.text);
                    }
                });
            }
        }

        // 自身のインスペクター値または遷移を介した終了確認ボタン
        if (QuitButton != null)
        {
            // Quit wiring sits outside the stoneManager block, so the quit button and its
            // confirmation dialog are wired even when no StoneManager is found.
            QuitButton.onClick.RemoveAllListeners();
            QuitButton.onClick.AddListener(() =>
            {
                QuitConfirmPanel?.SetActive(true);
                isQuitConfirmOkSelected = false;
                UpdateTwoChoiceVisuals(isQuitConfirmOkSelected, QuitConfirmOKButton, QuitConfirmCancelButton);
            });
        }
        if (QuitConfirmOKButton != null)
        {
            QuitConfirmOKButton.onClick.AddListener(BackToTitle);
        }
        if (QuitConfirmCancelButton != null)
        {
            QuitConfirmCancelButton.onClick.AddListener(() =>
            {
                QuitConfirmPanel?.SetActive(false);
                RefreshUI(stoneManager.CurrentGameState, MessageText.text);
            });
        }

        if (MenuOpenButton != null)
        {
            MenuOpenButton.onClick.AddListener(() => { OpenMenuPanel(); });
        }
        if (MenuCloseButton != null)
        {
            MenuCloseButton.onClick.AddListener(() => { CloseMenuPanel(); });
        }

        // Input actions report values and presses only while enabled, so every action read later
        // in Update is enabled here.
        if (moveAction != null) moveAction.action.Enable();
        if (volumeToggleAction != null) volumeToggleAction.action.Enable();
        if (volumeControlAction != null) volumeControlAction.action.Enable();
        if (confirmAction != null) confirmAction.action.Enable();
        if (navigateAction != null) navigateAction.action.Enable();
        if (menuToggleAction != null) menuToggleAction.action.Enable();
        if (titleExitAction != null) titleExitAction.action.Enable();

        if (stoneManager != null)
        {
            // First refresh with an empty message. With TitlePanel active it counts as a modal, so
            // every gameplay control starts disabled.
            RefreshUI(stoneManager.CurrentGameState, "");
        }

        if (menuButtons != null)
        {
            for (int i = 0; i < menuButtons.Length; i++)
            {
                // 終了ボタン(インデックス3)は確認パネルを開くため自動で閉じない
                if (i != 3 && menuButtons[i] != null) menuButtons[i].onClick.AddListener(CloseMenuPanel);
            }
        }

        // マウス・タッチ操作によるハイライト同期と各種ボタンのホバーリスナー登録
        SetupHoverEffects();
    }
    /// <summary>
    /// Gives every keyboard-navigable choice a pointer-enter handler that writes the same index or
    /// flag the stick would, then redraws the highlight. Buttons that belong to no navigable group
    /// only get the enlarge-on-hover effect.
    /// </summary>
    private void SetupHoverEffects()
    {
        // 1. オープニング画面
        AddHoverSyncEvent(TitleStartButton?.gameObject, () => { currentTitleMenuIndex = 0; UpdateTitleMenuVisuals(); });
        AddHoverSyncEvent(TitleExitButton?.gameObject, () => { currentTitleMenuIndex = 1; UpdateTitleMenuVisuals(); });

        // 2. メインメニュー内ボタン
        if (menuButtons != null)
        {
            for (int i = 0; i < menuButtons.Length; i++)
            {
                // idx copies the loop variable so each lambda keeps its own index instead of
                // sharing the final value of i.
                int idx = i;
                AddHoverSyncEvent(menuButtons[i]?.gameObject, () => { currentMenuIndex = idx; UpdateMenuVisuals(); });
            }
        }

        // 3. 確認系ダイアログ（Yes/No・やめる・わかった・戻るなど２択ペア同士で同期）
        AddHoverSyncEvent(QuitConfirmOKButton?.gameObject, () => { isQuitConfirmOkSelected = true; UpdateTwoChoiceVisuals(isQuitConfirmOkSelected, QuitConfirmOKButton, QuitConfirmCancelButton); });
        AddHoverSyncEvent(QuitConfirmCancelButton?.gameObject, () => { isQuitConfirmOkSelected = false; UpdateTwoChoiceVisuals(isQuitConfirmOkSelected, QuitConfirmOKButton, QuitConfirmCancelButton); });

        AddHoverSyncEvent(ConcedeOKButton?.gameObject, () => { isConcedeOkSelected = true; UpdateTwoChoiceVisuals(isConcedeOkSelected, ConcedeOKButton, ConcedeCancelButton); });
        AddHoverSyncEvent(ConcedeCancelButton?.gameObject, () => { isConcedeOkSelected = false; UpdateTwoChoiceVisuals(isConcedeOkSelected, ConcedeOKButton, ConcedeCancelButton); });

        AddHoverSyncEvent(UndoOKButton?.gameObject, () => { isUndoOkSelected = true; UpdateTwoChoiceVisuals(isUndoOkSelected, UndoOKButton, UndoCancelButton); });
        AddHoverSyncEvent(UndoCancelButton?.gameObject, () => { isUndoOkSelected = false; UpdateTwoChoiceVisuals(isUndoOkSelected, UndoOKButton, UndoCancelButton); });

        AddHoverSyncEvent(FGZOkButton?.gameObject, () => { isFGZOkSelected = true; UpdateTwoChoiceVisuals(isFGZOkSelected, FGZOkButton, FGZUndoButton); });
        AddHoverSyncEvent(FGZUndoButton?.gameObject, () => { isFGZOkSelected = false; UpdateTwoChoiceVisuals(isFGZOkSelected, FGZOkButton, FGZUndoButton); });

        AddHoverSyncEvent(RematchButton?.gameObject, () => { isVictoryRematchSelected = true; UpdateTwoChoiceVisuals(isVictoryRematchSelected, RematchButton, ExitButton); });
        AddHoverSyncEvent(ExitButton?.gameObject, () => { isVictoryRematchSelected = false; UpdateTwoChoiceVisuals(isVictoryRematchSelected, RematchButton, ExitButton); });

        AddHoverSyncEvent(NoTickOkButton?.gameObject, () => { currentNoTickIndex = 0; UpdateNoTickVisuals(); });
        AddHoverSyncEvent(NoTickContinueButton?.gameObject, () => { currentNoTickIndex = 1; UpdateNoTickVisuals(); });
        AddHoverSyncEvent(NoTickUndoButton?.gameObject, () => { currentNoTickIndex = 2; UpdateNoTickVisuals(); });

        // 4. 初期設定画面のスライダー ＆ OKボタン
        if (settingsSliders == null)
        {
            // Index 6 has no slider; it stands for SettingsOKButton, whose hover is wired just
            // below.
            settingsSliders = new Slider[] { StoneCountSlider, EndCountSlider, DifficultySlider, OpponentTypeSlider, AITeamSlider, AILevelSlider };
        }
        for (int i = 0; i < settingsSliders.Length; i++)
        {
            int idx = i;
            AddHoverSyncEvent(settingsSliders[i]?.gameObject, () => { currentSettingsIndex = idx; UpdateSettingsVisuals(); });
        }
        AddHoverSyncEvent(SettingsOKButton?.gameObject, () => { currentSettingsIndex = 6; UpdateSettingsVisuals(); });

        // 5. 音量調節設定画面のスライダー ＆ 閉じるボタン
        AddHoverSyncEvent(SEVolumeSlider?.gameObject, () => { currentSettingsIndex = 0; UpdateVolumeSliderVisuals(); });
        AddHoverSyncEvent(BGMVolumeSlider?.gameObject, () => { currentSettingsIndex = 1; UpdateVolumeSliderVisuals(); });
        AddHoverSyncEvent(VolumeCloseButton?.gameObject, () => { currentSettingsIndex = 2; UpdateVolumeSliderVisuals(); });

        // 6. その他すべての固定・投擲操作ボタン（個別選択不要なため、すべて共通の汎用ホバー拡大効果を付与）
        Button[] genericButtons = new Button[]
        {
        PrepareButton, ShotButton, SweepButton, LeftRotationButton, RightRotationButton,
        CenterCheckButton, RankButton, LoadButton, SaveButton, MenuOpenButton,
        VolumeOpenButton, ConcedeButton, RelocateButton, QuitButton
        };

        // Null entries are skipped inside AddGenericHoverEffect.
        foreach (var btn in genericButtons)
        {
            AddGenericHoverEffect(btn);
        }
    }

    /// <summary>
    /// EventTriggerを用いて、指定したGameObjectに任意の処理を紐付ける共通ヘルパー
    /// </summary>
    private void AddHoverSyncEvent(GameObject go, System.Action onHover)
    {
        // Each call appends a new PointerEnter entry instead of replacing one, so calling it twice
        // for one object runs both handlers. An EventTrigger already on the object is reused.
        if (go == null) return;
        EventTrigger trigger = go.GetComponent<EventTrigger>();
        if (trigger == null) trigger = go.AddComponent<EventTrigger>();

        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerEnter;
        entry.callback.AddListener((data) => { onHover?.Invoke(); });
        trigger.triggers.Add(entry);
    }

    /// <summary>
    /// 単体ボタン用のホバーエフェクト（マウスが乗ったら大きくする・離したら戻す）
    /// </summary>
    private void AddGenericHoverEffect(Button btn)
    {
        // Enlarges only interactable buttons on pointer enter, but pointer exit always restores
        // scale 1, so a button disabled while hovered still shrinks back.
        if (btn == null) return;
        EventTrigger trigger = btn.gameObject.GetComponent<EventTrigger>();
        if (trigger == null) trigger = btn.gameObject.AddComponent<EventTrigger>();

        // マウスが乗ったら 1.1倍に
        EventTrigger.Entry enterEntry = new EventTrigger.Entry();
        enterEntry.eventID = EventTriggerType.PointerEnter;
        enterEntry.callback.AddListener((data) => { if (btn.interactable) btn.transform.localScale = Vector3.one * 1.1f; });
        trigger.triggers.Add(enterEntry);

        // マウスが離れたら 1.0倍（元に戻す）
        EventTrigger.Entry exitEntry = new EventTrigger.Entry();
        exitEntry.eventID = EventTriggerType.PointerExit;
        exitEntry.callback.AddListener((data) => { btn.transform.localScale = Vector3.one; });
        trigger.triggers.Add(exitEntry);
    }

    /// <summary>
    /// Closes the victory, menu and quit popups, stops the particles and resets the match through
    /// PrepareRematch before showing the title and start panel. The final RefreshUI sees TitlePanel
    /// active and disables the gameplay controls.
    /// </summary>
    private void BackToTitle()
    {
        if (VictoryPanel != null) VictoryPanel.SetActive(false);
        if (MenuPanel != null) MenuPanel.SetActive(false);
        if (QuitConfirmPanel != null) QuitConfirmPanel.SetActive(false);

        StopVictoryEffects();

        if (stoneManager != null) stoneManager.PrepareRematch();

        // オープニング/タイトル画面の再表示設定
        if (TitlePanel != null)
        {
            TitlePanel.SetActive(true);
            if (titleCanvasGroup != null) titleCanvasGroup.alpha = 1f;
        }

        if (TitlePromptText != null) TitlePromptText.enabled = false;

        // 「戻る」終了時の状態を、初回起動時と完全に同じ状態に復元
        if (StartPanel != null) StartPanel.SetActive(true);
        currentTitleMenuIndex = 0;
        UpdateTitleMenuVisuals();
        isTitleWaiting = true;


        if (stoneManager != null)
        {
            RefreshUI(stoneManager.CurrentGameState, "");
        }
    }

    // ========================================================
    // タイトル画面スタートパネル専用の巡回表示ビジュアル更新
    // ========================================================
    private void UpdateTitleMenuVisuals()
    {
        // Title-only variant of the highlight pattern: colour and 1.1 scale for the item at
        // currentTitleMenuIndex.
        if (TitleStartButton != null)
        {
            bool isSelected = (currentTitleMenuIndex == 0);
            TitleStartButton.image.color = isSelected ? SelectedColor : UnselectedColor;
            TitleStartButton.transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
        }
        if (TitleExitButton != null)
        {
            bool isSelected = (currentTitleMenuIndex == 1);
            TitleExitButton.image.color = isSelected ? SelectedColor : UnselectedColor;
            TitleExitButton.transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
        }
    }

    /// <summary>
    /// オープニングルーチン
    /// タイトル背景を表示し、スタートパネルを表示して Start/Exit の選択待ち状態にする
    /// </summary>
    private IEnumerator OpeningRoutine()
    {
        // 背景を完全に表示する
        if (titleCanvasGroup != null)
        {
            titleCanvasGroup.alpha = 1f;
        }

        // 「Press Enter」文字は非表示にしておく
        if (TitlePromptText != null) TitlePromptText.enabled = false;

        if (StartPanel != null) StartPanel.SetActive(true);
        currentTitleMenuIndex = 0;
        UpdateTitleMenuVisuals();
        isTitleWaiting = true;
        yield return null;
    }

    /// <summary>
    /// メニューパネルを開いた直後の初期状態（常に Close ボタンを選択した状態）にするヘルパー
    /// </summary>
    public void OpenMenuPanel()
    {
        if (MenuPanel == null) return;
        MenuPanel.SetActive(true);

        // 開いた瞬間は確実に「Close」ボタン（インデックス 0）を選択状態にリセット
        currentMenuIndex = 0;
        UpdateMenuVisuals();

        // Keeps the current message. With the menu open, RefreshUI locks Prepare, Shot, the
        // sliders and the rotation buttons.
        if (stoneManager != null)
        {
            RefreshUI(stoneManager.CurrentGameState, MessageText != null ? MessageText.text : "");
        }
    }

    /// <summary>
    /// メニューパネルを閉じるヘルパー
    /// </summary>
    public void CloseMenuPanel()
    {
        // Calling it while the menu is already closed only refreshes the UI again.
        if (MenuPanel == null) return;
        MenuPanel.SetActive(false);

        if (stoneManager != null)
        {
            RefreshUI(stoneManager.CurrentGameState, MessageText != null ? MessageText.text : "");
        }
    }

    // ========================================================
    // メニューパネル開閉中の排他的操作系処理（二段階確認・パネル連鎖ガード）
    // ========================================================
    private void HandleMenuPanelInput()
    {
        // Without moveAction this handler returns at once, so no dialog or menu here reacts to
        // stick or confirm input.
        if (moveAction == null) return;
        Vector2 navInput = moveAction.action.ReadValue<Vector2>();
        // A zero action value falls back to the raw left stick, so a gamepad still navigates when
        // the action gives no input.
        if (navInput == Vector2.zero && Gamepad.current != null) navInput = Gamepad.current.leftStick.ReadValue();

        // 1. 終了確認子パネル
        if (QuitConfirmPanel != null && QuitConfirmPanel.activeSelf)
        {
            HandleTwoChoiceInput(ref isQuitConfirmOkSelected, QuitConfirmOKButton, QuitConfirmCancelButton, navInput);
            return;
        }

        // 2. コンシード確認子パネル
        if (ConcedePanel != null && ConcedePanel.activeSelf)
        {
            HandleTwoChoiceInput(ref isConcedeOkSelected, ConcedeOKButton, ConcedeCancelButton, navInput);
            return;
        }

        // 3. Undo確認子パネル
        if (UndoConfirmPanel != null && UndoConfirmPanel.activeSelf)
        {
            HandleTwoChoiceInput(ref isUndoOkSelected, UndoOKButton, UndoCancelButton, navInput);
            return;
        }

        // 4. FGZ通知親パネル
        if (FGZPanel != null && FGZPanel.activeSelf)
        {
            HandleTwoChoiceInput(ref isFGZOkSelected, FGZOkButton, FGZUndoButton, navInput);
            return;
        }

        // 5. 勝敗確定時の二者択一確認
        if (VictoryPanel != null && VictoryPanel.activeSelf)
        {
            HandleTwoChoiceInput(ref isVictoryRematchSelected, RematchButton, ExitButton, navInput);
            return;
        }

        // 6. No-Tick反則で3択ポップアップが開いている場合
        if (NoTickPanel != null && NoTickPanel.activeSelf)
        {
            // Horizontal pushes cycle through three choices with wrap-around: right adds 1 and
            // left adds 2, which is minus 1 modulo 3. For example, left from 0 gives (0+2)%3 = 2,
            // and right from 2 gives 0.
            if (Mathf.Abs(navInput.x) > settingsInputThreshold)
            {
                if (canChangeMenuHorizontal)
                {
                    currentNoTickIndex = (currentNoTickIndex + (navInput.x > 0 ? 1 : 2)) % 3;
                    canChangeMenuHorizontal = false;
                    UpdateNoTickVisuals();
                }
            }
            else if (Mathf.Abs(navInput.x) < 0.1f)
            {
                canChangeMenuHorizontal = true;
            }

            if (IsConfirmPressed())
            {
                // Array order must match currentNoTickIndex: 0 is OK, 1 is Continue and 2 is Undo.
                Button[] btns = new Button[] { NoTickOkButton, NoTickContinueButton, NoTickUndoButton };
                if (btns[currentNoTickIndex] != null) btns[currentNoTickIndex].onClick.Invoke();
            }
            return;
        }

        // 7. エンド終了スコア確認ポップアップ
        if (NextEndPanel != null && NextEndPanel.activeSelf)
        {
            // メニューパネルが閉じている（マウスで閉じるボタンを押した等）状態であれば、親パネルとして制御
            if (MenuPanel == null || !MenuPanel.activeSelf)
            {
                // 中間点から直接次のエンドを進行させる
                if (IsConfirmPressed() && NextEndOKButton != null) NextEndOKButton.onClick.Invoke();
                return;
            }
            // MenuPanel が現在開いている（メニューを開閉し直している途中）場合は、
            // NextEndPanel の入力を無視し、メニューパネル自身の巡回制御に処理を流す
        }

        // 8. 標準メニューパネル巡回（終了確認子パネルが開いていない時のみ到達する）
        if (MenuPanel == null || !MenuPanel.activeSelf) return;
        if (Mathf.Abs(navInput.y) > settingsInputThreshold)
        {
            if (canChangeMenuVertical)
            {
                int prevIndex = currentMenuIndex;
                currentMenuIndex = Mathf.Clamp(currentMenuIndex + (navInput.y < 0 ? 1 : -1), 0, 4);
                // The latch is set only when the index actually moved. Pushing past either end
                // therefore does nothing, and no re-centring is needed.
                if (prevIndex != currentMenuIndex)
                {
                    canChangeMenuVertical = false;
                    UpdateMenuVisuals();
                }
            }
        }
        else if (Mathf.Abs(navInput.y) < 0.1f)
        {
            canChangeMenuVertical = true;
        }

        // Confirm acts on the highlighted entry by invoking its onClick, exactly as a click would.
        if (IsConfirmPressed() && menuButtons != null && menuButtons[currentMenuIndex] != null)
        {
            menuButtons[currentMenuIndex].onClick.Invoke();
            if (currentMenuIndex != 3) // 終了を押した場合を除き自動でメニューを閉じる
            {
                CloseMenuPanel();
            }
        }
    }
    /// <summary>
    /// 2択ダイアログパネルの共通標準ハンドラ（Yes/No、やめる/わかった、戻る/元に戻すを左右で切り替え可能）
    /// </summary>
    private void HandleTwoChoiceInput(ref bool okSelectedFlag, Button okBtn, Button cancelBtn, Vector2 navInput)
    {
        // Any horizontal push past the threshold toggles the choice whatever its direction, so
        // left and right both swap between the two buttons. There is one toggle per push until the
        // absolute x value falls below 0.1.
        if (Mathf.Abs(navInput.x) > settingsInputThreshold)
        {
            if (canChangeMenuHorizontal)
            {
                okSelectedFlag = !okSelectedFlag;
                canChangeMenuHorizontal = false;
                UpdateTwoChoiceVisuals(okSelectedFlag, okBtn, cancelBtn);
            }
        }
        else if (Mathf.Abs(navInput.x) < 0.1f)
        {
            canChangeMenuHorizontal = true;
        }

        // Confirm fires the highlighted button's onClick, so the keyboard and gamepad path runs
        // the same listeners as a mouse click.
        if (IsConfirmPressed())
        {
            if (okSelectedFlag) okBtn.onClick.Invoke();
            else cancelBtn.onClick.Invoke();
        }
    }

    /// <summary>
    /// 2択ダイアログの選択ハイライトビジュアルを同期制御
    /// </summary>
    private void UpdateTwoChoiceVisuals(bool okSelected, Button okBtn, Button cancelBtn)
    {
        // Both buttons must exist; otherwise neither is restyled.
        if (okBtn == null || cancelBtn == null) return;
        okBtn.image.color = okSelected ? SelectedColor : UnselectedColor;
        okBtn.transform.localScale = okSelected ? Vector3.one * 1.1f : Vector3.one;

        cancelBtn.image.color = !okSelected ? SelectedColor : UnselectedColor;
        cancelBtn.transform.localScale = !okSelected ? Vector3.one * 1.1f : Vector3.one;
    }

    /// <summary>
    /// Highlights only the button at currentNoTickIndex. A missing button is skipped without
    /// shifting the indices of the others.
    /// </summary>
    private void UpdateNoTickVisuals()
    {
        Button[] btns = new Button[] { NoTickOkButton, NoTickContinueButton, NoTickUndoButton };
        for (int i = 0; i < btns.Length; i++)
        {
            if (btns[i] == null) continue;
            bool isSelected = (i == currentNoTickIndex);
            btns[i].image.color = isSelected ? SelectedColor : UnselectedColor;
            btns[i].transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
        }
    }

    private void UpdateMenuVisuals()
    {
        if (menuButtons == null) return;
        for (int i = 0; i < menuButtons.Length; i++)
        {
            if (menuButtons[i] == null) continue;
            bool isSelected = (i == currentMenuIndex);
            menuButtons[i].image.color = isSelected ? SelectedColor : UnselectedColor;
            menuButtons[i].transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
        }
    }

    /// <summary>
    /// Input is ignored entirely while StoneManager's evolution effect is active. Otherwise one
    /// focus owner is chosen per frame: the title choice, then the volume panel, then the settings
    /// panel or the menu and dialogs. The free-play controls then run only when no panel is open.
    /// </summary>
    void Update()
    {
        if (stoneManager != null && stoneManager.evolutionManager != null && stoneManager.evolutionManager.isEvolutionActive) return;
        // Title mode returns before any other handling, even while StartPanel is hidden, so no
        // menu or gameplay input is processed until the Start button clears the flag.
        if (isTitleWaiting)
        {
            if (StartPanel != null && StartPanel.activeSelf) // 盤面にいないかつStartパネルが表示中は、Start/Exit巡回選択のみ行う
            {
                Vector2 navInput = Vector2.zero;
                if (moveAction != null) navInput = moveAction.action.ReadValue<Vector2>();
                // ゲームパッド左スティックの上下認識
                if (navInput == Vector2.zero && Gamepad.current != null) navInput = Gamepad.current.leftStick.ReadValue();

                // For example, from Start a stick value of y = -0.8 moves the index to 1 (Exit),
                // and it stays there until the stick returns below 0.1.
                if (Mathf.Abs(navInput.y) > stickSelectionThreshold)
                {
                    if (canChangeMenuVertical)
                    {
                        // カーソルを 0(Start) と 1(Exit) の間で移動させる
                        currentTitleMenuIndex = Mathf.Clamp(currentTitleMenuIndex + (navInput.y < 0 ? 1 : -1), 0, 1);
                        canChangeMenuVertical = false;
                        UpdateTitleMenuVisuals();
                    }
                }
                else if (Mathf.Abs(navInput.y) < 0.1f)
                {
                    canChangeMenuVertical = true;
                }

                // Enter、スペース、またはゲームパッドのA/×ボタンで決定
                if (IsConfirmPressed())
                {
                    // Confirm runs the same click listeners set up in Start, so keyboard, gamepad
                    // and mouse share one path.
                    if (currentTitleMenuIndex == 0 && TitleStartButton != null) TitleStartButton.onClick.Invoke();
                    else if (currentTitleMenuIndex == 1 && TitleExitButton != null) TitleExitButton.onClick.Invoke();
                }
            }
            return;
        }

        // 音量調整パネル開閉
        if ((volumeToggleAction != null && volumeToggleAction.action.WasPressedThisFrame()) ||
            (Gamepad.current != null && Gamepad.current.rightStickButton.wasPressedThisFrame))
        {
            // The toggle does not check other panels, so the volume panel can open over any popup;
            // while it is open, the early return below gives it all input.
            bool isOpen = !VolumeSettingsPanel.activeSelf;
            VolumeSettingsPanel.SetActive(isOpen);
            if (isOpen) { currentSettingsIndex = 0; } // 開いた際はいったんSE(0)からスタートする
            RefreshUI(stoneManager.CurrentGameState, MessageText.text);
        }

        // 音量調整パネル開放中の排他制御
        if (VolumeSettingsPanel != null && VolumeSettingsPanel.activeSelf)
        {
            HandleVolumeControlInput();
            return;
        }

        // 初期設定パネルの操作
        if (SettingsPanel != null && SettingsPanel.activeSelf)
        {
            // While the settings panel is open, the menu toggle is not read, so Escape and the
            // Start button do nothing.
            HandleSettingsPanelInput();
        }
        else
        {
            // メニューパネルトグル
            if (IsMenuTogglePressed())
            {
                if (MenuPanel != null && MenuPanel.activeSelf)
                {
                    CloseMenuPanel();
                }
                else
                {
                    // The menu cannot be opened while a stone is moving, but an open menu can
                    // always be closed.
                    if (!(stoneManager != null && stoneManager.CurrentGameState == StoneManager.GameState.Throwing))
                    {
                        OpenMenuPanel();
                    }
                }
            }

            // Any open panel, not only the menu, sends input to the dialog handler, which picks
            // the first open dialog itself.
            if ((MenuPanel != null && MenuPanel.activeSelf) || IsAnyPanelActive())
            {
                HandleMenuPanelInput();
                // パネル開閉中はドラッグやフリック入力を遮断する
            }
        }
        // 音量操作は最優先で常にアクティブとして扱う
        HandleVolumeControlInput();

        // --- 投擲パラメータ操作 ---
        // メニュー系パネル(SettingsPanel, VictoryPanel, ConcedePanel, その他確認パネル等)が1つも開いていない、
        // かつ AI探索中でもないという条件を統合した絶対的なガードを置く。
        if (!IsAnyPanelActive() && stoneManager != null && stoneManager.CurrentGameState == StoneManager.GameState.ReadyToLaunch && !stoneManager.IsAITurn())
        {
            HandleScreenDragInput();
        }
        else
        {
            // Clearing the flag means a drag that a panel or a state change cut off must begin
            // again with a new press, not resume from a stale position.
            isDragging = false;
        }
        // --- 投擲パラメータ操作 (左スティックによるUI変化優先 / 右スティックは操作盤へ) ---
        if (!IsAnyPanelActive() && moveAction != null && moveAction.action.enabled) // 左スティック・ゲーム操作用（これまで通り）
        {
            // The left stick, through the action or directly, adjusts the sliders continuously
            // every frame rather than in steps.
            Vector2 rawLeftStick = moveAction.action.ReadValue<Vector2>();
            if (rawLeftStick == Vector2.zero && Gamepad.current != null)
            {
                rawLeftStick = Gamepad.current.leftStick.ReadValue();
            }

            // スティックが倒されている場合、左スティックを優先してUIスライダーを変化させる
            if (Mathf.Abs(rawLeftStick.y) > 0.001f)
            {
                // 上下と左右で感度を分ける
                if (LaunchForceSlider != null && LaunchForceSlider.interactable)
                {
                    // Squaring the magnitude while keeping the sign gives fine control near
                    // centre. At 60 fps with sensitivity 1, y = 0.5 adds 0.5 × 0.5 × 1 × 0.0167 ≈
                    // 0.004 per frame, and full tilt adds about 0.0167. Writing value fires
                    // onValueChanged, so the change reaches StoneManager.
                    float deltaWeight = rawLeftStick.y * Mathf.Abs(rawLeftStick.y) * weightSensitivity * Time.deltaTime;
                    LaunchForceSlider.value = Mathf.Clamp(LaunchForceSlider.value + deltaWeight, LaunchForceSlider.minValue, LaunchForceSlider.maxValue);
                }
            }

            if (Mathf.Abs(rawLeftStick.x) > 0.001f)
            {
                if (directionSlider != null && directionSlider.interactable)
                {
                    // Same squared response for direction, scaled by directionSensitivity.
                    float deltaDir = rawLeftStick.x * Mathf.Abs(rawLeftStick.x) * directionSensitivity * Time.deltaTime;
                    directionSlider.value = Mathf.Clamp(directionSlider.value + deltaDir, directionSlider.minValue, directionSlider.maxValue);
                }
            }

            // Shoulder buttons change rotation only in ReadyToLaunch on a human turn, matching the
            // interactable rule for the on-screen rotation buttons.
            if (stoneManager != null && stoneManager.CurrentGameState == StoneManager.GameState.ReadyToLaunch && !stoneManager.IsAITurn())
            {
                bool triggerLeft = (rotateLeftAction != null && rotateLeftAction.action.WasPressedThisFrame()) ||
                                   (Gamepad.current != null && Gamepad.current.leftShoulder.wasPressedThisFrame);
                bool triggerRight = (rotateRightAction != null && rotateRightAction.action.WasPressedThisFrame()) ||
                                    (Gamepad.current != null && Gamepad.current.rightShoulder.wasPressedThisFrame);

                // If both shoulders are pressed in one frame, right is applied last and wins.
                if (triggerLeft)
                {
                    stoneManager.SetRotationDirection(false);
                    UpdateRotationButtonVisuals(false);
                }
                if (triggerRight)
                {
                    stoneManager.SetRotationDirection(true);
                    UpdateRotationButtonVisuals(true);
                }
            }
        }
    }

    /// <summary>
    /// マウス左ボタンドラッグ ＆ タッチ(スワイプ)操作によるスクリーンドラッグ更新処理
    /// </summary>
    private void HandleScreenDragInput()
    {
        // 1. マウス左ボタンドラッグ絶対座標ポインターの取得
        if (Mouse.current != null)
        {
            // A drag begins only on a press that is not over a UI element, so clicking a slider or
            // a button does not also move the aim.
            if (Mouse.current.leftButton.wasPressedThisFrame)
            {
                // UI上ではなく何もない盤面エリアを左クリックした場合のみドラッグ開始
                if (!UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
                {
                    isDragging = true;
                    lastPointerPosition = Mouse.current.position.ReadValue();
                }
            }
            else if (Mouse.current.leftButton.wasReleasedThisFrame)
            {
                isDragging = false;
            }
            else if (Mouse.current.leftButton.isPressed && isDragging)
            {
                // The delta is taken against the previous frame's position, and then the stored
                // position advances, so the movement adds up frame by frame.
                Vector2 deltaMove = Mouse.current.position.ReadValue() - lastPointerPosition;
                ApplyDragDelta(deltaMove, MouseDragSensitivityX, MouseDragSensitivityY);
                lastPointerPosition = Mouse.current.position.ReadValue();
            }
        }

        // 2. タッチスクリーンスワイプの取得 (スマホ操作時)
        if (Touchscreen.current != null)
        {
            // Only the first touch is tracked.
            if (Touchscreen.current.touches.Count > 0)
            {
                var primaryTouch = Touchscreen.current.touches[0];
                bool isPressing = primaryTouch.press.isPressed;
                bool isBegan = primaryTouch.press.wasPressedThisFrame;
                bool isEnded = primaryTouch.press.wasReleasedThisFrame;

                // Begin, end and hold are checked in that order, so a touch that begins this frame
                // moves the aim only from the next frame.
                if (isBegan)
                {
                    if (!UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
                    {
                        isDragging = true;
                        lastPointerPosition = primaryTouch.position.ReadValue();
                    }
                }
                else if (isEnded)
                {
                    isDragging = false;
                }
                else if (isPressing && isDragging)
                {
                    Vector2 currentTouchPos = primaryTouch.position.ReadValue();
                    Vector2 deltaMove = currentTouchPos - lastPointerPosition;
                    ApplyDragDelta(deltaMove, TouchSwipeSensitivityX, TouchSwipeSensitivityY);
                    lastPointerPosition = currentTouchPos;
                }
            }
        }
    }

    /// <summary>
    /// 画面のピクセル移動量差分を、LaunchForce(縦) と directionSlider(横) の値に変換して補間
    /// </summary>
    private void ApplyDragDelta(Vector2 delta, float sensX, float sensY)
    {
        // 横方向ドラッグ（directionSlider 方向）
        if (Mathf.Abs(delta.x) > 0.01f && directionSlider != null && directionSlider.interactable)
        {
            float moveValue = delta.x * sensX * 0.005f; // 1ピクセルあたりの係数補正
            directionSlider.value = Mathf.Clamp(directionSlider.value + moveValue, directionSlider.minValue, directionSlider.maxValue);
        }

        // 縦方向ドラッグ（LaunchForce/waight 方向）
        if (Mathf.Abs(delta.y) > 0.01f && LaunchForceSlider != null && LaunchForceSlider.interactable)
        {
            float moveValue = delta.y * sensY * 0.01f; // 1ピクセルあたりの係数補正
            LaunchForceSlider.value = Mathf.Clamp(LaunchForceSlider.value + moveValue, LaunchForceSlider.minValue, LaunchForceSlider.maxValue);
        }
    }


    private void HandleSettingsPanelInput()
    {
        // Returns unless the panel is open and moveAction exists.
        if (SettingsPanel == null || !SettingsPanel.activeSelf || moveAction == null) return;

        if (settingsSliders == null)
        {
            settingsSliders = new Slider[] { StoneCountSlider, EndCountSlider, DifficultySlider, OpponentTypeSlider, AITeamSlider, AILevelSlider };
        }

        Vector2 navInput = moveAction.action.ReadValue<Vector2>();
        if (navInput == Vector2.zero && Gamepad.current != null) navInput = Gamepad.current.leftStick.ReadValue();

        if (Mathf.Abs(navInput.y) > settingsInputThreshold)
        {
            if (canChangeSettingsVertical)
            {
                // Indices run from 0 to 6 top to bottom; down increases the index, and there is no
                // wrap.
                currentSettingsIndex = Mathf.Clamp(currentSettingsIndex + (navInput.y < 0 ? 1 : -1), 0, 6);
                canChangeSettingsVertical = false;
            }
        }
        else if (Mathf.Abs(navInput.y) < 0.1f)
        {
            canChangeSettingsVertical = true;
        }

        // スライダーの値を Left / Right で変化
        if (currentSettingsIndex < 6 && Mathf.Abs(navInput.x) > settingsInputThreshold)
        {
            if (canChangeSettingsHorizontal)
            {
                Slider currentSlider = settingsSliders[currentSettingsIndex];
                if (currentSlider != null)
                {
                    // Whole-number sliders step by 1 and other sliders by 0.1. For example, a
                    // whole-number slider at 3 becomes 4 and a continuous one becomes 3.1, always
                    // clamped to its range. Setting the value fires the listener registered in
                    // Start.
                    float step = currentSlider.wholeNumbers ? 1.0f : 0.1f;
                    currentSlider.value = Mathf.Clamp(currentSlider.value + (navInput.x > 0 ? step : -step), currentSlider.minValue, currentSlider.maxValue);
                    canChangeSettingsHorizontal = false;
                }
            }
        }
        else if (Mathf.Abs(navInput.x) < 0.1f)
        {
            canChangeSettingsHorizontal = true;
        }

        // OKキー(リターン) で対局開始
        if (IsConfirmPressed() && currentSettingsIndex == 6)
        {
            SettingsOKButton.onClick.Invoke();
        }

        // Highlights are redrawn in every frame the panel is handled, so both stick moves and
        // hovers show at once.
        UpdateSettingsVisuals();
    }

    /// <summary>
    /// Slider rows tint their targetGraphic, while the OK button at index 6 tints its image; every
    /// item also gets the 1.1 scale when focused.
    /// </summary>
    private void UpdateSettingsVisuals()
    {
        if (settingsSliders == null) return;

        for (int i = 0; i < settingsSliders.Length; i++)
        {
            Slider currentSlider = settingsSliders[i];
            if (currentSlider != null)
            {
                bool isSelected = (currentSettingsIndex == i);

                if (currentSlider.targetGraphic != null)
                {
                    currentSlider.targetGraphic.color = isSelected ? SelectedColor : UnselectedColor;
                }

                currentSlider.transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
            }
        }

        if (SettingsOKButton != null)
        {
            bool isOkSelected = (currentSettingsIndex == 6);
            SettingsOKButton.image.color = isOkSelected ? SelectedColor : UnselectedColor;
            SettingsOKButton.transform.localScale = isOkSelected ? Vector3.one * 1.1f : Vector3.one;
        }
    }

    // ========================================================
    // 音量調節パネル：コントローラー右スティック と キーボードスペースキー の操作制御
    // ========================================================
    private void HandleVolumeControlInput()
    {
        if (VolumeSettingsPanel == null || !VolumeSettingsPanel.activeSelf) return;

        // 右スティックの操作は専用アクションから読み取る
        Vector2 navInput = Vector2.zero;
        if (volumeControlAction != null) navInput = volumeControlAction.action.ReadValue<Vector2>();
        if (navInput == Vector2.zero && Gamepad.current != null) navInput = Gamepad.current.rightStick.ReadValue();

        // At most one axis is dominant per frame; a perfect diagonal with equal magnitudes selects
        // neither, so it neither moves the focus nor changes a volume.
        bool isVerticalDominant = Mathf.Abs(navInput.y) > Mathf.Abs(navInput.x);
        bool isHorizontalDominant = Mathf.Abs(navInput.x) > Mathf.Abs(navInput.y);

        // ==========================================
        // スティック上下操作による「SEスライダー」⇔「BGMスライダー」の排他切り替えフォーカス
        // ==========================================
        if (isVerticalDominant && Mathf.Abs(navInput.y) > stickSelectionThreshold)
        {
            if (canChangeSelection)
            {
                // 0:SE上, 1:BGM下, 2:戻る の上下移動
                currentSettingsIndex = Mathf.Clamp(currentSettingsIndex + (navInput.y < 0 ? 1 : -1), 0, 2);
                canChangeSelection = false;
            }
        }
        else if (Mathf.Abs(navInput.y) < 0.1f)
        {
            canChangeSelection = true;
        }

        // ==========================================
        // スティック左右操作による「値の増減」
        // ==========================================
        if (isHorizontalDominant && Mathf.Abs(navInput.x) > 0.1f)
        {
            if (currentSettingsIndex == 0 && SEVolumeSlider != null)
            {
                SEVolumeSlider.value = Mathf.Clamp01(SEVolumeSlider.value + navInput.x * Time.deltaTime * 0.5f);
            }
            else if (currentSettingsIndex == 1 && BGMVolumeSlider != null)
            {
                BGMVolumeSlider.value = Mathf.Clamp01(BGMVolumeSlider.value + navInput.x * Time.deltaTime * 0.5f);
            }
        }

        // ==========================================
        // 「しまっち！」ボタンのコントローラー押下判定
        // ==========================================
        if (IsConfirmPressed())
        {
            if (currentSettingsIndex == 2 && VolumeCloseButton != null)
            {
                VolumeCloseButton.onClick.Invoke();
            }
            return;
        }

        UpdateVolumeSliderVisuals();
    }

    /// <summary>
    /// アクティブなスライダーハイライトの色と拡大演出を同期させるビジュアル制御
    /// </summary>
    private void UpdateVolumeSliderVisuals()
    {
        // SEスライダー
        if (SEVolumeSlider != null)
        {
            bool isSelected = (currentSettingsIndex == 0);
            SEVolumeSlider.targetGraphic.color = isSelected ? SelectedColor : UnselectedColor;
            SEVolumeSlider.transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
        }

        // BGMスライダー
        if (BGMVolumeSlider != null)
        {
            bool isSelected = (currentSettingsIndex == 1);
            BGMVolumeSlider.targetGraphic.color = isSelected ? SelectedColor : UnselectedColor;

            BGMVolumeSlider.transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
        }

        // 「しまっち！」ボタンの選択ビジュアル
        if (VolumeCloseButton != null)
        {
            bool isSelected = (currentSettingsIndex == 2);
            VolumeCloseButton.image.color = isSelected ? SelectedColor : UnselectedColor;
            VolumeCloseButton.transform.localScale = isSelected ? Vector3.one * 1.1f : Vector3.one;
        }
    }

    /// <summary>
    /// Application.Quit has no effect when running inside the editor.
    /// </summary>
    private void QuitGame()
    {
        Application.Quit();
    }

    private void StopVictoryEffects()
    {
        if (victoryParticle != null) victoryParticle.Stop();
    }

    /// <summary>
    /// cw true highlights right rotation; false highlights left.
    /// </summary>
    private void UpdateRotationButtonVisuals(bool cw)
    {
        if (LeftRotationButton) LeftRotationButton.image.color = !cw ? SelectedColor : UnselectedColor;
        if (RightRotationButton) RightRotationButton.image.color = cw ? SelectedColor : UnselectedColor;
    }

    /// <summary>
    /// いずれかのサブパネル が開いているか排他的にチェック
    /// </summary>
    public bool IsAnyPanelActive()
    {
        return (SettingsPanel && SettingsPanel.activeSelf)
            || (NextEndPanel && NextEndPanel.activeSelf)
            || (VictoryPanel && VictoryPanel.activeSelf)
            || (ConcedePanel && ConcedePanel.activeSelf)
            || (UndoConfirmPanel && UndoConfirmPanel.activeSelf)
            || (VolumeSettingsPanel && VolumeSettingsPanel.activeSelf)
            || (saveLoadManager?.LoadGamePanel && saveLoadManager.LoadGamePanel.activeSelf)
            || (QuitConfirmPanel && QuitConfirmPanel.activeSelf)
            || (MenuPanel && MenuPanel.activeSelf)
            || (FGZPanel && FGZPanel.activeSelf)
            || (NoTickPanel && NoTickPanel.activeSelf)
            || (TitlePanel && TitlePanel.activeSelf); // TitlePanel 自身がアクティブであること
    }


    private void OnGameStateChangedHandler(StoneManager.GameState newState, string message)
    {
        RefreshUI(newState, message);
    }

    /// <summary>
    /// Rebuilds the UI from the given state. Popups tied to a state are shown or hidden, the
    /// victory panel is filled once on entering GameFinished, and then every gameplay control's
    /// interactable flag is recomputed. Last, the trajectory preview is drawn or cleared. An empty
    /// message hides the message panel.
    /// </summary>
    public void RefreshUI(StoneManager.GameState newState, string message)
    {
        if (MessageText)
        {
            MessageText.text = message;
            MessagePanel?.SetActive(!string.IsNullOrEmpty(message));
        }

        // 反則・FGZプロンプト表示時の自動カーソル初期化
        if (FGZPanel)
        {
            // The state-driven popups are toggled before the indicator test below, so an open FGZ
            // or No-Tick popup already counts as an active panel there.
            FGZPanel.SetActive(newState == StoneManager.GameState.FGZViolation);
            if (FGZPanel.activeSelf)
            {
                isFGZOkSelected = false; // デフォルトFGZは「戻る」を既定選択
                UpdateTwoChoiceVisuals(isFGZOkSelected, FGZOkButton, FGZUndoButton);
            }
        }
        if (NoTickPanel)
        {
            NoTickPanel.SetActive(newState == StoneManager.GameState.NoTickViolation);
            if (NoTickPanel.activeSelf)
            {
                currentNoTickIndex = 2; // デフォルトは `戻る(Undo)`
                UpdateNoTickVisuals();
            }
        }

        if (FGZIndicatorPanel)
        {
            // The indicator shows only when no panel is open and fewer than 5 stones have been
            // thrown in total; for example, it is shown after 4 throws and hidden from the fifth
            // on.
            bool showIndicator = !IsAnyPanelActive() && stoneManager != null && stoneManager.TotalStonesThrown < 5;
            // エボリューション演出中は非アクティブ化
            if (stoneManager != null && stoneManager.evolutionManager != null && stoneManager.evolutionManager.isEvolutionActive)
            {
                showIndicator = false;
            }
            FGZIndicatorPanel.SetActive(showIndicator);
        }

        if (NextEndPanel != null)
        {
            NextEndPanel.SetActive(newState == StoneManager.GameState.EndState);
        }

        if (newState == StoneManager.GameState.GameFinished)
        {
            // Filled only when the panel is not already showing, so further refreshes in
            // GameFinished do not replay the music or particles or reset the highlighted choice.
            if (VictoryPanel != null && !VictoryPanel.activeSelf)
            {
                VictoryPanel.SetActive(true);
                isVictoryRematchSelected = false;
                UpdateTwoChoiceVisuals(isVictoryRematchSelected, RematchButton, ExitButton);

                if (WinnerText != null)
                {
                    bool isDraw = (stoneManager.RedTotalScore == stoneManager.YellowTotalScore);
                    if (isDraw)
                    {
                        // The draw text shows only the scores; for example, totals 4 and 4 give
                        // the draw word, a newline, then 4, the separator and 4.
                        WinnerText.text = $"引き分け\n{stoneManager.RedTotalScore}{scoreSeparator}{stoneManager.YellowTotalScore}";
                    }
                    else
                    {
                        // Equal totals were handled above, so here the higher total wins. For
                        // example, red 6 and yellow 3 give the red name with the suffix, then both
                        // names with their scores.
                        string victoryTeamText = (stoneManager.RedTotalScore > stoneManager.YellowTotalScore) ? redTeamName : yellowTeamName;
                        WinnerText.text = $"{victoryTeamText} {victorySuffix}\n{redTeamName} {stoneManager.RedTotalScore}{scoreSeparator}{stoneManager.YellowTotalScore} {yellowTeamName}";

                        if (AudioManager.Instance) AudioManager.Instance.PlayBGM(AudioManager.Instance.victoryBGM, true);
                        if (victoryParticle)
                        {
                            var main = victoryParticle.main;
                            // A MinMaxGradient with two colours gives each particle a start colour
                            // between the winner's team colour and mixColor.
                            main.startColor = new ParticleSystem.MinMaxGradient(stoneManager.RedTotalScore > stoneManager.YellowTotalScore ? redTeamColor : yellowTeamColor, mixColor);
                            victoryParticle.Play();
                        }
                    }
                }
            }
        }
        else
        {
            VictoryPanel?.SetActive(false);
        }

        bool isAI = (stoneManager != null && stoneManager.IsAITurn());
        // EndState counts as ready to prepare for the Prepare, Concede and Relocate rules below.
        bool isReadyToPrepare = (newState == StoneManager.GameState.ReadyToPrepare || newState == StoneManager.GameState.EndState);
        bool isReadyToLaunch = (newState == StoneManager.GameState.ReadyToLaunch);
        bool isThrowing = (newState == StoneManager.GameState.Throwing);
        bool isMenuOpen = (MenuPanel != null && MenuPanel.activeSelf);

        // 子モーダルパネル判定 (最優先ブロッカー条件)
        bool isAnySubModalOpen = (VictoryPanel && VictoryPanel.activeSelf)
                              || (ConcedePanel && ConcedePanel.activeSelf)
                              || (UndoConfirmPanel && UndoConfirmPanel.activeSelf)
                              || (VolumeSettingsPanel && VolumeSettingsPanel.activeSelf)
                              || (saveLoadManager?.LoadGamePanel && saveLoadManager.LoadGamePanel.activeSelf)
                              || (QuitConfirmPanel && QuitConfirmPanel.activeSelf)
                              || (FGZPanel && FGZPanel.activeSelf)
                              || (NoTickPanel && NoTickPanel.activeSelf)
                              || (TitlePanel && TitlePanel.activeSelf)
                              || (SettingsPanel && SettingsPanel.activeSelf);
        // 操作ブロック系の「総合的な子モーダルパネル開放状態」を1つの条件に統合
        bool isBlockedByModalOrMenu = isAnySubModalOpen || (isAI && !isMenuOpen);

        // ==========================================
        // 排他的制御ルール適用
        // ==========================================
        if (MenuOpenButton) MenuOpenButton.interactable = (!isAnySubModalOpen && !isThrowing);

        // Vの（音量調節オープン）ボタン
        if (VolumeOpenButton) VolumeOpenButton.interactable = true;

        // コンシードボタンの活性制御
        if (ConcedeButton) ConcedeButton.interactable = (!isBlockedByModalOrMenu) && (isReadyToPrepare || isReadyToLaunch);

        bool hasThrownStones = (stoneManager != null && stoneManager.TotalStonesThrown > 0);
        // Undo needs at least one thrown stone and a prepare, aim or end state.
        if (RelocateButton) RelocateButton.interactable = (!isBlockedByModalOrMenu) && hasThrownStones && (isReadyToPrepare || isReadyToLaunch || newState == StoneManager.GameState.EndState);

        // 設定終了ボタンの活性
        if (QuitButton) QuitButton.interactable = (!isBlockedByModalOrMenu) && !isThrowing;

        if (CenterCheckButton) CenterCheckButton.interactable = (!isBlockedByModalOrMenu) && !isThrowing;
        if (RankButton) RankButton.interactable = (!isBlockedByModalOrMenu) && !isThrowing;

        // メイン操作群の制約強化
        bool isUIOperationLocked = isAnySubModalOpen || isMenuOpen;
        // Direct play controls are locked by any modal or by the open menu. Shot, the sliders and
        // the rotation buttons also need ReadyToLaunch on a human turn.
        if (PrepareButton) PrepareButton.interactable = !isUIOperationLocked && isReadyToPrepare;
        if (ShotButton) ShotButton.interactable = !isUIOperationLocked && (isReadyToLaunch && !isAI);

        // 強度のスライダー操作制約
        if (LaunchForceSlider) LaunchForceSlider.interactable = !isUIOperationLocked && (isReadyToLaunch && !isAI);

        if (directionSlider) directionSlider.interactable = !isUIOperationLocked && (isReadyToLaunch && !isAI);

        if (LeftRotationButton) LeftRotationButton.interactable = !isUIOperationLocked && (isReadyToLaunch && !isAI);
        if (RightRotationButton) RightRotationButton.interactable = !isUIOperationLocked && (isReadyToLaunch && !isAI);

        if (stoneManager)
        {
            // The highlight is derived from the sign of currentRotationSpeed: a positive speed
            // highlights right, and zero or a negative speed highlights left.
            UpdateRotationButtonVisuals(stoneManager.currentRotationSpeed > 0);
        }

        if (predictor)
        {
            // Difficulty 0, or no difficulty slider at all, clears the preview and ends the
            // refresh here.
            if ((int)(DifficultySlider?.value ?? 0) == 0)
            {
                predictor.ClearTrajectory(); return;
            }
            // Otherwise the prediction is drawn only while a human is aiming with no panel up.
            // During Throwing any existing line is left as it is.
            if (isReadyToLaunch && !isUIOperationLocked && !isAI)
            {
                predictor.UpdateTrajectory(stoneManager.StoneSpawnPosition, stoneManager.currentLaunchForce, stoneManager.currentLaunchDirectionX, stoneManager.currentRotationSpeed, 1f);
            }
            else if (!isThrowing)
            {
                predictor.ClearTrajectory();
            }
        }
    }

    /// <summary>
    /// The menu toggles on the bound action, the gamepad Start button or Escape.
    /// </summary>
    private bool IsMenuTogglePressed()
    {
        if (menuToggleAction != null && menuToggleAction.action.WasPressedThisFrame()) return true;
        if (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame) return true;
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) return true;
        return false;
    }
}
