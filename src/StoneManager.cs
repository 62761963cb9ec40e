/*
 * Runs a curling match: each team's stones wait in stock, "Set" moves the next one to the spawn
 * point, "Shot" launches it, and FixedUpdate steps every active stone's motion, pairwise
 * collisions and bounds until all stop. FinishCurrentThrow then checks the guard rules and either
 * readies the next throw or, after both teams use MaxStonesPerTeam, ends the end so
 * ConfirmEndScoreAndNext can score the house. Each transition sets currentGameState and raises
 * OnGameStateChanged. AI throws come from AIManager, and while an EvolutionManager is active they
 * are applied from a simulated outcome instead of physics.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using System;
using UnityEngine.EventSystems;

/// <summary>
/// Needs an AIManager on the same GameObject for AI turns. CameraController, ScoreboardManager,
/// TrajectoryPredictor and GameUIManager are looked up in the scene. Every stone that has a
/// StoneController counts as a stone here, whether on the sheet or in stock.
/// </summary>
public class StoneManager : MonoBehaviour
{
    /// <summary>
    /// IsAITurn checks only AIVsAI directly. In the other modes the answer comes from IsAIOpponent
    /// and AITeam.
    /// </summary>
    public enum GameMode { PvP, PvAI, AIVsAI }

    [Header("ストーン設定")]
    public GameObject RedStonePrefab;
    public GameObject YellowStonePrefab;

    [Header("v6.6 矢arrow設定")]
    public GameObject ArrowPrefab;
    /// <summary>
    /// Exists only in difficulty mode 0 while a stone is ready. Update redraws it each frame. It is
    /// destroyed when the throw finishes, when the difficulty mode changes, or when an end resets.
    /// </summary>
    private GameObject currentArrowInstance;

    [Header("v7.14 軌道予測設定")]
    public TrajectoryPredictor predictor;

    [Header("v8.10.0-3 UI設定")]
    public GameObject AIStatusDisplay;
    public Slider weightSlider;
    public Slider directionSlider;
    /// <summary>
    /// Coloured by UpdateRotationUI: the indicator matching the sign of currentRotationSpeed gets
    /// activeColor, and the other gets inactiveColor.
    /// </summary>
    public Image cwIndicator;
    public Image ccwIndicator;
    public Color activeColor = Color.yellow;
    public Color inactiveColor = Color.white;

    [Header("v13.5.0 学習マネージャー連携")]
    public EvolutionManager evolutionManager;

    [Header("ゲーム設定")]
    public int MaxStonesPerTeam = 8;
    public int MaxEnds = 10;
    /// <summary>
    /// Compared with x*x + z*z, so the house is centred on the world origin. The default 3.9 gives
    /// a radius of about 1.975.
    /// </summary>
    public float HouseRadiusSquared = 3.9f;

    [Header("v13.3.0 対戦モード設定")]
    public GameMode currentMode = GameMode.PvAI;

    [Header("v8.3 AI対戦設定")]
    public bool IsAIOpponent = true;
    public StoneController.Team AITeam;

    [Header("難易度設定")]
    public bool IsEasyMode = true;

    [Header("投擲位置設定")]
    public Vector3 StoneSpawnPosition = new Vector3(0f, 0.055f, -38f);

    [Header("v2.6 ストック位置設定")]
    public Vector3 RedStockStartPos = new Vector3(2.0f, 0.055f, -37f);
    public Vector3 YellowStockStartPos = new Vector3(-2.0f, 0.055f, -37f);
    /// <summary>
    /// Subtracted once per stock index, so with the defaults red stock 3 (index 2) sits at z = -37
    /// - 0.56 = -37.56.
    /// </summary>
    public Vector3 StockOffset = new Vector3(0f, 0f, 0.28f);

    [Header("v2.7 投擲パラメータ設定")]
    public float MinLaunchForce = 9.65f;
    /// <summary>
    /// Also used as a divisor when the aim is scaled at launch, and as the fixed leg of the arrow's
    /// yaw angle.
    /// </summary>
    public float MaxLaunchForce = 13.8f;
    public float currentLaunchForce = 11.78f;
    public float currentRotationSpeed = 50f;
    
    /// <summary>
    /// Lateral aim. At launch it is multiplied by currentLaunchForce / MaxLaunchForce, so an aim of
    /// 0.5 at force 11.86 is sent as about 0.43.
    /// </summary>
    public float currentLaunchDirectionX = 0f;

    public float MaxLaunchDirectionX = 1.0f;
    public float MaxRotationSpeedAbs = 100f;

    [Header("v4.0 オーディオ設定")]
    public AudioSource ManagerAudioSource;
    public AudioClip StoneReadyClip;
    public AudioClip StoneLaunchClip;

    [Header("v11.1.0 コントローラーボタン設定")]
    public InputActionReference prepareAction;
    public InputActionReference launchAction;
    public InputActionReference confirmAction;

    [Header("v11.2.0 コントローラー入力拡張")]
    public InputActionReference sweepAction;
    /// <summary>
    /// Last strength pushed to the moving stone. A new value is sent only when the target differs
    /// from this one.
    /// </summary>
    private float currentSweepStrength = 0f;
    /// <summary>
    /// Set by the on-screen SweepButton through the EventTrigger added in Start. While true it
    /// forces full strength 1.0.
    /// </summary>
    private bool isMouseSweeping = false;

    [Header("v11.3.0 コントローラー入力拡張")]
    public InputActionReference rankAction;

    [Header("v11.12.0 UI操作設定")]
    public Button SweepButton;

    [Header("ここはNoneのまま")]
    public ScoreboardManager scoreboardManager;

    [Header("メッセージ設定")]
    public string InitialPrepareMessage = "Game Start. Press \"Set\" button.";
    public string NextPrepareMessage = "Throw finished. Press \"Set\" button.";
    public string ReadyToLaunchMessage = "Preparation complete. Press \"Shot\" button.";
    public string FGZViolationMessage = "FGZ Rule Violation!";
    public string NoTickViolationMessage = "No-Tick Rule Violation!";
    public string EndFinishedMessage = "End finished.";

    private int currentEnd = 1;
    /// <summary>
    /// Both counts are incremented at launch, before the stone stops. During Throwing and in
    /// FinishCurrentThrow they already include the stone in play.
    /// </summary>
    private int redStonesThrown = 0;
    private int yellowStonesThrown = 0;
    /// <summary>
    /// Flipped at launch, so during a throw it already names the team that throws next.
    /// </summary>
    private bool isRedTurn = true;
    /// <summary>
    /// Set by CalculateEndScore to the team that scored, and copied into isRedTurn when an end
    /// resets. When an end scores 0-0 it keeps its old value.
    /// </summary>
    private bool nextEndIsRedFirst = true;
    private bool isSwitchingEnd = false;
    /// <summary>
    /// Re-entry guard for FinishCurrentThrow. It is cleared again by each path that returns the
    /// game to a preparable state.
    /// </summary>
    private bool isProcessingFinish = false;

    private GameObject currentStoneInstance;
    /// <summary>
    /// Indexed by stone number. PrepareNextStoneInternal takes the slot at the team's thrown count,
    /// so slot i holds the (i+1)th stone. Slots below the thrown count can be null after a restore.
    /// </summary>
    private List<GameObject> redStoneStock = new List<GameObject>();
    private bool isStoneReady = false;

    [SerializeField]
    private int redTotalScore = 0;
    [SerializeField]
    private int yellowTotalScore = 0;
    private List<int> redEndScores = new List<int>();
    private List<int> yellowEndScores = new List<int>();
    /// <summary>
    /// Points this team added in the last scored end, passed to EvolutionManager.NotifyEndFinished.
    /// </summary>
    private int lastEndAddedRedScore = 0;
    private int lastEndAddedYellowScore = 0;
    private bool prevNextEndIsRedFirst = false;

    /// <summary>
    /// Starts far in the past so the first launch passes the one-second repeat check in
    /// LaunchCurrentStone.
    /// </summary>
    private float lastLaunchTime = -999f;

    public int RedStonesThrown => redStonesThrown;
    public int YellowStonesThrown => yellowStonesThrown;
    public int CurrentEnd => currentEnd;
    public bool IsRedTurn => isRedTurn;
    public bool IsRedFirst => nextEndIsRedFirst;
    public int RedTotalScore => redTotalScore;
    public int YellowTotalScore => yellowTotalScore;
    public int TotalStonesThrown => redStonesThrown + yellowStonesThrown;

    private CameraController followCameraController;
    [field: SerializeField]
    [field: Header("v10.6.0 物理一括制御")]
    public StoneController stoneSettings { get; private set; }

    /// <summary>
    /// Only the stones in this list are stepped and collided by FixedUpdate. Stock stones join it
    /// when they are moved to the spawn point.
    /// </summary>
    private List<StoneController> activeBoardStones = new List<StoneController>();
    private bool isCenterCheckActive = false;
    private bool isRankDisplayed = false;

    private AIManager aiManager;
    private bool lastThrowWasAI = false;

    [System.Serializable]
    public struct StoneState
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public StoneController.Team team;
        public float initialVelocity;
    }
    private List<StoneState> previousTurnBoardState = new List<StoneState>();
    /// <summary>
    /// Stones with z above this count as part of the play area for snapshots, saves and resets.
    /// That includes stock stones, which sit between about -37 and -39 with the defaults.
    /// </summary>
    private const float ValidBoardZThreshold = -43f;
    /// <summary>
    /// A stone whose |x| exceeds this is marked out in FixedUpdate.
    /// </summary>
    private const float PHYSICAL_WALL_X = 2.35f;

    private List<GameObject> yellowStoneStock = new List<GameObject>();

    /// <summary>
    /// Opponent stones lying between the house and z = -35 when the shot starts, filled by
    /// IdentifyGuardStones.
    /// </summary>
    private List<GameObject> currentGuardStones = new List<GameObject>();
    /// <summary>
    /// The subset of guards within 0.155 of the centre line. FinishCurrentThrow checks whether any
    /// of them ended up farther out.
    /// </summary>
    private List<GameObject> preShotCenterGuards = new List<GameObject>();

    /// <summary>
    /// Turn and thrown counts captured together with the board snapshot.
    /// RelocateStonesToPreviousState puts them back.
    /// </summary>
    private bool prevIsRedTurn;
    private int prevRedStonesThrown;
    private int prevYellowStonesThrown;
    private bool violationDetectedThisThrow = false;

    // プロパティ化し、変更理由を内包するイベントを定義
    public enum GameState
    {
        Initialize,
        ReadyToPrepare,
        ReadyToLaunch,
        Throwing,
        EndState,
        FGZViolation,
        NoTickViolation,
        GameFinished
    }

    private GameState currentGameState;
    public GameState CurrentGameState => currentGameState;
    
    // 変更理由を渡せるように拡張 (状態, 理由メッセージ)
    public event Action<GameState, string> OnGameStateChanged;

    /// <summary>
    /// Switches to AIVsAI and, if the game is waiting for Set, starts the first AI throw at once.
    /// After that FinishCurrentThrow keeps chaining throws.
    /// </summary>
    public void StartAIVsAIMode()
    {
        currentMode = GameMode.AIVsAI;
        IsAIOpponent = true;
        Debug.Log("<color=green>[System]</color> AI vs AI Mode Started.");
        
        if (currentGameState == GameState.ReadyToPrepare)
        {
            ProcessSetButton();
        }
    }

    /// <summary>
    /// Runs the game setup in order: references are resolved first, then scores are reset before
    /// the stock is spawned, and only then is ReadyToPrepare announced. Input actions are enabled
    /// here, and the sweep button gets press and release callbacks.
    /// </summary>
    void Start()
    {
        followCameraController = FindFirstObjectByType<CameraController>();
        if (scoreboardManager == null) scoreboardManager = FindFirstObjectByType<ScoreboardManager>();
        if (predictor == null) predictor = FindFirstObjectByType<TrajectoryPredictor>();
        aiManager = GetComponent<AIManager>();

        // If stoneSettings is still null here, the physics step in FixedUpdate has no settings
        // object to read.
        if (stoneSettings == null) stoneSettings = RedStonePrefab.GetComponent<StoneController>();
        if (AIStatusDisplay != null) AIStatusDisplay.SetActive(false);

        InitializeGame();
        SetupInitialStock();

        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayBGM(AudioManager.Instance.openingBGM, true);
        }

        currentGameState = GameState.ReadyToPrepare;
        InvokeStateChange(currentGameState, InitialPrepareMessage);
        UpdateRotationUI();

        var gameUI = FindFirstObjectByType<GameUIManager>();
        if (gameUI != null && gameUI.SettingsOKButton != null)
        {
            // The scoreboard's stone icons are refilled when the settings panel is confirmed,
            // which is when MaxStonesPerTeam may have changed.
            gameUI.SettingsOKButton.onClick.AddListener(InitializeStoneIconsOnStart);
        }
        if (sweepAction != null) sweepAction.action.Enable();
        if (rankAction != null) rankAction.action.Enable();

        if (SweepButton != null)
        {
            var trigger = SweepButton.gameObject.AddComponent<EventTrigger>();
            var entryDown = new EventTrigger.Entry();
            entryDown.eventID = EventTriggerType.PointerDown;
            entryDown.callback.AddListener((data) => { SetSweepingState(true); });
            trigger.triggers.Add(entryDown);

            var entryUp = new EventTrigger.Entry();
            entryUp.eventID = EventTriggerType.PointerUp;
            entryUp.callback.AddListener((data) => { SetSweepingState(false); });
            trigger.triggers.Add(entryUp);
        }
    }

    private void InitializeStoneIconsOnStart()
    {
        if (scoreboardManager != null) scoreboardManager.ResetStoneIcons(MaxStonesPerTeam);
    }

    /// <summary>
    /// Fixed-step simulation in three passes: integrate each moving stone, resolve overlapping
    /// pairs, then check bounds. It also runs outside Throwing while any stone is in the active
    /// list.
    /// </summary>
    void FixedUpdate()
    {
        if (currentGameState != GameState.Throwing && activeBoardStones.Count == 0) return;
        float dt = Time.fixedDeltaTime;
        bool stonesAreMoving = false;

        foreach (var stone in activeBoardStones)
        {
            if (stone == null || stone.IsOut || !stone.IsMovingPhysically) continue;

            // The stone works out its own friction and curl from the shared settings. Because of
            // this, per-stone effects such as sweeping can change the step.
            float friction = stone.GetFriction(stoneSettings);
            float curlFactor = stone.GetCurlFactor(stoneSettings);

            var result = StoneController.UpdateStonePhysics(
                stone.CurrentVelocity, stone.CurrentAngularVelocityY, dt,
                friction,
                stoneSettings.QuadraticDragCoefficient,
                stoneSettings.RotationDampingFactor,
                curlFactor,
                stone.initialVelocityMagnitude,
                stoneSettings.V0MinForDamping,
                stoneSettings.V0MaxForDamping,
                stoneSettings.CurlDampingScale,
                1f,
                stoneSettings.LowSpeedThreshold,
                stoneSettings.LowSpeedBrakeScale
            );
            // The stepped velocity and spin are written back to the stone. A stone that is no
            // longer moving gets ForceStopPhysicalState so it settles fully at rest.
            stone.UpdatePhysicalState(result.velocity, result.angularVelocityY, dt);
            if (stone.IsMovingPhysically) stonesAreMoving = true;
            else stone.ForceStopPhysicalState();
        }

        // Stones count as touching when their centres are closer than 0.30. The overlap is split
        // evenly: at a distance of 0.26 each stone is pushed 0.02 apart along the normal before
        // the velocity exchange is applied.
        for (int i = 0; i < activeBoardStones.Count; i++)
        {
            var s1 = activeBoardStones[i];
            if (s1 == null || s1.IsOut) continue;
            for (int j = i + 1; j < activeBoardStones.Count; j++)
            {
                var s2 = activeBoardStones[j];
                if (s2 == null || s2.IsOut) continue;

                float d = Vector3.Distance(s1.LogicalPosition, s2.LogicalPosition);
                if (d < 0.30f)
                {
                    Vector3 normal = (s1.LogicalPosition - s2.LogicalPosition).normalized;
                    float pen = 0.30f - d;
                    s1.SetLogicalPosition(s1.LogicalPosition + normal * pen * 0.5f);
                    s2.SetLogicalPosition(s2.LogicalPosition - normal * pen * 0.5f);

                    var col = StoneController.CalculateCollision(s1.CurrentVelocity, s2.CurrentVelocity, normal, stoneSettings.RestitutionCoefficient);
                    s1.OnCollision(col.v1After, s2, normal);
                    s2.OnCollision(col.v2After, s1, -normal);
                    // A collision keeps the throw alive for this step even if both stones had just
                    // stopped.
                    stonesAreMoving = true;
                }
            }
        }

        // Anything past BackLineZ or outside the side walls is marked out. A stone that has
        // stopped during a throw is checked against the hog line instead.
        for (int i = activeBoardStones.Count - 1; i >= 0; i--)
        {
            var stone = activeBoardStones[i];
            if (stone == null || stone.IsOut) continue;

            if (stone.LogicalPosition.z > stoneSettings.BackLineZ || Mathf.Abs(stone.LogicalPosition.x) > PHYSICAL_WALL_X)
                stone.SetOut("Out of Bounds");
            else if (!stone.IsMovingPhysically && currentGameState == GameState.Throwing)
                stone.CheckStoppedBoundary(stoneSettings.HogLineZ);
        }

        // The throw ends on the first step in which nothing moved and no pair collided.
        if (currentGameState == GameState.Throwing && !stonesAreMoving) FinishCurrentThrow();
    }

    void Update()
    {
        // While evolution runs, all player input and arrow drawing are skipped. Throws are then
        // driven by coroutines and FixedUpdate alone.
        if (evolutionManager != null && evolutionManager.isEvolutionActive) return;

        if (currentArrowInstance != null) UpdateArrowVisuals();
        if (evolutionManager != null && evolutionManager.isEvolutionActive) currentMode = GameMode.AIVsAI;

        // Each command accepts either its bound action or a fixed gamepad face button: west is
        // Set, east is Shot and north is the rank display.
        bool isConfirm = (prepareAction != null && prepareAction.action.WasPressedThisFrame()) ||
                         (Gamepad.current != null && Gamepad.current.buttonWest.wasPressedThisFrame);

        bool isLaunch = (launchAction != null && launchAction.action.WasPressedThisFrame()) ||
                        (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame);

        bool isRankKey = (rankAction != null && rankAction.action.WasPressedThisFrame()) ||
                         (Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame);

        if (isConfirm) ProcessSetButton();
        if (isLaunch) LaunchCurrentStone();
        // Rank numbers cannot be toggled while stones are moving or while a UI panel is open.
        if (isRankKey && currentGameState != GameState.Throwing && !IsPanelLocked()) ToggleRankDisplay();

        UpdateSweepStrength();
    }

    /// <summary>
    /// Searches the scene on every call, because it holds no cached GameUIManager reference.
    /// </summary>
    private bool IsPanelLocked()
    {
        var gameUI = FindFirstObjectByType<GameUIManager>();
        return gameUI != null && gameUI.IsAnyPanelActive();
    }

    /// <summary>
    /// Mouse or button sweeping wins outright. Otherwise the sweep action's value is used, and the
    /// gamepad right trigger is read only when that value is exactly 0.
    /// </summary>
    private void UpdateSweepStrength()
    {
        float targetStrength = 0f;
        if (isMouseSweeping) targetStrength = 1.0f;
        else if (sweepAction != null && sweepAction.action.enabled)
        {
            targetStrength = sweepAction.action.ReadValue<float>();
            if (targetStrength == 0 && Gamepad.current != null) targetStrength = Gamepad.current.rightTrigger.ReadValue();
        }

        if (!Mathf.Approximately(currentSweepStrength, targetStrength))
        {
            currentSweepStrength = targetStrength;
            ApplySweepStrengthToStone(currentSweepStrength);
        }
    }

    /// <summary>
    /// Strength reaches the stone only while it is in flight, and only the stone currently being
    /// thrown is affected.
    /// </summary>
    private void ApplySweepStrengthToStone(float strength)
    {
        if (currentStoneInstance != null && currentGameState == GameState.Throwing)
        {
            StoneController sc = currentStoneInstance.GetComponent<StoneController>();
            if (sc != null) sc.SetSweepStrength(strength);
        }
    }

    /// <summary>
    /// The yaw is atan2 of the aim against MaxLaunchForce, so full aim 1.0 turns the arrow about
    /// 4.1 degrees. The ArrowVisual child is stretched to the predicted distance and moved forward
    /// by half of it, so it begins at the spawn point.
    /// </summary>
    private void UpdateArrowVisuals()
    {
        if (currentArrowInstance == null) return;
        float yRotation = Mathf.Atan2(currentLaunchDirectionX, MaxLaunchForce) * Mathf.Rad2Deg;
        currentArrowInstance.transform.rotation = Quaternion.Euler(0f, yRotation, 0f);

        if (predictor != null)
        {
            float dist = predictor.GetPredictedDistanceZ(StoneSpawnPosition, currentLaunchForce, currentLaunchDirectionX, currentRotationSpeed);
            Transform arrowVisual = currentArrowInstance.transform.Find("ArrowVisual");
            if (arrowVisual != null)
            {
                arrowVisual.localScale = new Vector3(arrowVisual.localScale.x, dist, arrowVisual.localScale.z);
                arrowVisual.localPosition = new Vector3(0f, 0f, dist * 0.5f);
            }
        }
    }

    /// <summary>
    /// Reads the difficulty slider to choose the aiming aid. Mode 0 shows the arrow and no
    /// trajectory line. Mode 1 draws a 0.05-wide predicted path, and any other value draws a
    /// 0.30-wide one.
    /// </summary>
    private void UpdateDifficultyVisuals()
    {
        int mode = 0;
        var gameUI = FindFirstObjectByType<GameUIManager>();
        if (gameUI != null && gameUI.DifficultySlider != null) mode = (int)gameUI.DifficultySlider.value;

        if (mode == 0)
        {
            if (currentArrowInstance == null) CreateArrow();
            predictor?.ClearTrajectory();
        }
        else
        {
            if (currentArrowInstance != null) Destroy(currentArrowInstance);
            float width = (mode == 1) ? 0.05f : 0.30f;
            predictor?.SetLineWidth(width);
            predictor?.UpdateTrajectory(StoneSpawnPosition, currentLaunchForce, currentLaunchDirectionX, currentRotationSpeed, 1.0f);
        }
    }

    /// <summary>
    /// Entry point for Set. It acts only in ReadyToPrepare with no stone already staged. The
    /// open-panel block is skipped while evolution runs, so automated turns cannot be stalled by
    /// UI.
    /// </summary>
    public void ProcessSetButton()
    {
        bool isPanelOpen = !(evolutionManager != null && evolutionManager.isEvolutionActive) && IsPanelLocked();

        if (currentGameState != GameState.ReadyToPrepare) return;
        if (isSwitchingEnd || isStoneReady || isPanelOpen) return;

        if (IsAITurn()) StartCoroutine(AITurnRoutine());
        else PrepareForLaunch();
    }

    public void PrepareForLaunch()
    {
        if (isSwitchingEnd || isStoneReady) return;
        StartCoroutine(PrepareStoneRoutine());
    }

    /// <summary>
    /// Camera return, placing the stone and the switch to ReadyToLaunch happen in this order.
    /// AITurnRoutine waits on the state change, so it must come last. Outside evolution the routine
    /// waits for the camera to come back first.
    /// </summary>
    private IEnumerator PrepareStoneRoutine()
    {
        if (aiManager != null) aiManager.ClearPredictionMarkers();
        ResetLaunchParameters();

        if (evolutionManager == null || !evolutionManager.isEvolutionActive)
        {
            StartPlayBGM();
        }

        if (followCameraController != null)
        {
            followCameraController.ReturnToWaitPosition();
            if (evolutionManager == null || !evolutionManager.isEvolutionActive)
            {
                yield return new WaitUntil(() => !followCameraController.IsReturningToWait);
            }
        }

        PrepareNextStoneInternal();
        isStoneReady = true;

        if (evolutionManager == null || !evolutionManager.isEvolutionActive)
        {
            float vol = AudioManager.Instance != null ? AudioManager.Instance.seVolume : 1f;
            if (ManagerAudioSource != null && StoneReadyClip != null) ManagerAudioSource.PlayOneShot(StoneReadyClip, vol);
        }

        currentGameState = GameState.ReadyToLaunch;
        // AI turns get an empty message so the Shot prompt is not shown for a throw the player
        // does not make.
        InvokeStateChange(currentGameState, IsAITurn() ? "" : ReadyToLaunchMessage);
        UpdateDifficultyVisuals();
    }

    /// <summary>
    /// Picks the stock stone whose index equals the thrower's count, so red's third throw uses
    /// RedStock_3. If the index is out of range or the slot is null, currentStoneInstance is left
    /// as it was.
    /// </summary>
    private void PrepareNextStoneInternal()
    {
        List<GameObject> stock = isRedTurn ? redStoneStock : yellowStoneStock;
        int thrown = isRedTurn ? redStonesThrown : yellowStonesThrown;
        if (stock == null || thrown < 0 || thrown >= stock.Count) return;

        GameObject stoneInStock = stock[thrown];
        if (stoneInStock != null)
        {
            currentStoneInstance = stoneInStock;
            currentStoneInstance.SetActive(true);
            StoneController sc = currentStoneInstance.GetComponent<StoneController>();
            sc.ResetForLaunch();
            sc.SetLogicalPosition(StoneSpawnPosition);
            if (!activeBoardStones.Contains(sc)) activeBoardStones.Add(sc);
        }
    }

    /// <summary>
    /// Ignores presses within one second of the last launch. The guards and the board snapshot are
    /// recorded before the counts and turn change, so an undo restores the state from before this
    /// stone.
    /// </summary>
    public void LaunchCurrentStone()
    {
        if (Time.time - lastLaunchTime < 1.0f) return;
        if (currentGameState != GameState.ReadyToLaunch || currentStoneInstance == null) return;

        lastLaunchTime = Time.time;
        ToggleCenterCheck(true);
        SetRankDisplay(false);
        IdentifyGuardStones();
        SaveBoardState();
        violationDetectedThisThrow = false;

        StoneController sc = currentStoneInstance.GetComponent<StoneController>();
        if (sc != null)
        {
            currentGameState = GameState.Throwing;
            InvokeStateChange(currentGameState, "");
            isProcessingFinish = false;

            if (!activeBoardStones.Contains(sc)) activeBoardStones.Add(sc);
            // The aim is scaled by the force ratio before it is handed to the stone.
            sc.LaunchStone(currentLaunchForce, currentLaunchDirectionX * (currentLaunchForce / MaxLaunchForce), currentRotationSpeed);

            float vol = AudioManager.Instance != null ? AudioManager.Instance.seVolume : 1f;
            if (ManagerAudioSource != null && StoneLaunchClip != null) ManagerAudioSource.PlayOneShot(StoneLaunchClip, vol);

            if (isRedTurn) redStonesThrown++; else yellowStonesThrown++;
            isRedTurn = !isRedTurn;
            isStoneReady = false;
        }
    }

    /// <summary>
    /// Called when a stone goes out: it stops being simulated. The counts already include the
    /// current stone, so the check covers the first five stones of the end. Removing a listed guard
    /// in that window flags an FGZViolation.
    /// </summary>
    public void NotifyStoneOut(GameObject stoneObj)
    {
        StoneController sc = stoneObj.GetComponent<StoneController>();
        if (sc != null) activeBoardStones.Remove(sc);
        if (currentGameState == GameState.Throwing && redStonesThrown + yellowStonesThrown <= 5 && currentGuardStones.Contains(stoneObj))
            violationDetectedThisThrow = true;
    }

    /// <summary>
    /// Runs once per throw after motion stops. It refreshes the displays, then tests the guard
    /// rules; a violation halts progress until the player resolves it. Otherwise it moves on to the
    /// next throw or to EndState.
    /// </summary>
    public void FinishCurrentThrow()
    {
        if (isProcessingFinish) return;
        isProcessingFinish = true;

        // Evolution games ignore the guard-removal rule.
        if (evolutionManager != null && evolutionManager.isEvolutionActive) violationDetectedThisThrow = false;

        if (scoreboardManager != null)
        {
            if (evolutionManager == null || !evolutionManager.isEvolutionActive)
            {
                scoreboardManager.UpdateRemainingStones(redStonesThrown, yellowStonesThrown, MaxStonesPerTeam);
            }
        }

        if (aiManager != null)
        {
            if (lastThrowWasAI) aiManager.VisualizePredictionError();
            else aiManager.ClearPredictionMarkers();
        }
        lastThrowWasAI = false;

        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var stone in allStones)
        {
            if (stone != null) stone.StopAudioManual();
        }

        if (AIStatusDisplay != null) AIStatusDisplay.SetActive(false);
        if (currentArrowInstance != null) Destroy(currentArrowInstance);
        predictor?.ClearTrajectory();

        // Returns with isProcessingFinish still set and the thrown stone kept. ExecuteFGZPenalty
        // or RelocateStonesToPreviousState clear both.
        if (violationDetectedThisThrow)
        {
            currentGameState = GameState.FGZViolation;
            InvokeStateChange(currentGameState, FGZViolationMessage);
            return;
        }

        // A centre guard counts as moved when its final |x| exceeds 0.155, the same band used to
        // pick it.
        if (redStonesThrown + yellowStonesThrown <= 5)
        {
            if (evolutionManager == null || !evolutionManager.isEvolutionActive)
            {
                foreach (var preGuard in preShotCenterGuards)
                {
                    if (preGuard != null && Mathf.Abs(preGuard.transform.position.x) > 0.155f)
                    {
                        currentGameState = GameState.NoTickViolation;
                        InvokeStateChange(currentGameState, NoTickViolationMessage);
                        return;
                    }
                }
            }
        }

        currentStoneInstance = null;

        // The end is over only when both teams have thrown all their stones. During evolution the
        // score is settled and reported at once, with no EndState pause.
        if (redStonesThrown >= MaxStonesPerTeam && yellowStonesThrown >= MaxStonesPerTeam)
        {
            // 学習時のボタン操作待ちを回避し、スコア精算を先に走らせる
            if (evolutionManager != null && evolutionManager.isEvolutionActive)
            {
                CalculateEndScore();
                isProcessingFinish = false;
                evolutionManager.NotifyEndFinished(lastEndAddedRedScore, lastEndAddedYellowScore);
                return;
            }

            currentGameState = GameState.EndState;
            InvokeStateChange(currentGameState, EndFinishedMessage);
            if (scoreboardManager != null) scoreboardManager.SetScoreboardActive(true);
            SetRankDisplay(true);
        }
        else
        {
            currentGameState = GameState.ReadyToPrepare;
            InvokeStateChange(currentGameState, NextPrepareMessage);

            // The flag is cleared before calling ProcessSetButton so that a finish triggered
            // through that call is not blocked by this one.
            if ((evolutionManager != null && evolutionManager.isEvolutionActive) || currentMode == GameMode.AIVsAI)
            {
                isProcessingFinish = false;
                ProcessSetButton();
            }
            else
            {
                // In player modes the next throw is only announced, and Set has to be pressed.
                CheckAndStartAITurn();
            }
        }
        isProcessingFinish = false;
    }

    /// <summary>
    /// Scores an end: the team with the stone nearest the centre gets one point for each of its
    /// stones ranked ahead of the opponent's best. Ranked R, R, Y, R gives red 2. The scoring team
    /// throws first in the next end.
    /// </summary>
    private void CalculateEndScore()
    {
        List<GameObject> rankedStones = GetRankedStonesInHouse();
        int score = 0;
        prevNextEndIsRedFirst = nextEndIsRedFirst;
        lastEndAddedRedScore = 0;
        lastEndAddedYellowScore = 0;

        // An empty house records 0-0 and leaves the throwing order unchanged.
        if (rankedStones.Count == 0)
        {
            scoreboardManager?.UpdateEndScore(currentEnd, 0, 0);
            return;
        }

        bool closestIsRed = IsRedStone(rankedStones[0]);
        foreach (var stone in rankedStones)
        {
            if (IsRedStone(stone) != closestIsRed) break;
            score++;
        }

        if (closestIsRed)
        {
            lastEndAddedRedScore = score;
            redTotalScore += score;
            scoreboardManager?.UpdateEndScore(currentEnd, score, 0);
            nextEndIsRedFirst = true;
        }
        else
        {
            lastEndAddedYellowScore = score;
            yellowTotalScore += score;
            scoreboardManager?.UpdateEndScore(currentEnd, 0, score);
            nextEndIsRedFirst = false;
        }

        if (scoreboardManager != null)
        {
            scoreboardManager.UpdateTotalScore(redTotalScore, yellowTotalScore);
            scoreboardManager.UpdateHammer(nextEndIsRedFirst);
        }
    }

    /// <summary>
    /// Collects stones that are not out, have z &gt;= -10 and lie within the house radius of the
    /// origin. They are sorted nearest first by squared distance, using transform positions.
    /// </summary>
    private List<GameObject> GetRankedStonesInHouse()
    {
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        List<GameObject> inHouse = new List<GameObject>();
        foreach (var s in allStones)
        {
            if (s != null && !s.IsOut && s.transform.position.z >= -10f &&
                s.transform.position.x * s.transform.position.x + s.transform.position.z * s.transform.position.z <= HouseRadiusSquared)
            {
                inHouse.Add(s.gameObject);
            }
        }
        inHouse.Sort((a, b) => (a.transform.position.x * a.transform.position.x + a.transform.position.z * a.transform.position.z)
                           .CompareTo(b.transform.position.x * b.transform.position.x + b.transform.position.z * b.transform.position.z));
        return inHouse;
    }

    private bool IsRedStone(GameObject s) {
        StoneController sc = s.GetComponent<StoneController>();
        // Falls back to the object's name prefix when it has no StoneController.
        return (sc != null) ? sc.MyTeam == StoneController.Team.Red : s.name.StartsWith("Red");
    }

    /// <summary>
    /// Runs before the turn flips, so isRedTurn is still the thrower and the guards belong to the
    /// other team. A guard must be on the sheet short of the house: z between -35 and 0 and outside
    /// the house radius.
    /// </summary>
    private void IdentifyGuardStones()
    {
        currentGuardStones.Clear();
        preShotCenterGuards.Clear();
        StoneController.Team guardTeam = (isRedTurn) ? StoneController.Team.Yellow : StoneController.Team.Red;

        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var sc in allStones)
        {
            if (sc == null) continue;
            Vector3 p = sc.transform.position;
            if (sc.IsOut || p.z <= -35f || sc.MyTeam != guardTeam || p.z >= 0f || p.x * p.x + p.z * p.z <= HouseRadiusSquared) continue;
            currentGuardStones.Add(sc.gameObject);
            if (Mathf.Abs(p.x) <= 0.155f) preShotCenterGuards.Add(sc.gameObject);
        }
    }

    /// <summary>
    /// Stock stones fall inside the z threshold too, so the snapshot also records which unthrown
    /// stones still wait in stock.
    /// </summary>
    private void SaveBoardState()
    {
        previousTurnBoardState.Clear();
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var sc in allStones)
        {
            if (sc != null && !sc.IsOut && sc.transform.position.z > ValidBoardZThreshold)
            {
                previousTurnBoardState.Add(new StoneState { name = sc.name, position = sc.transform.position, rotation = sc.transform.rotation, team = sc.MyTeam, initialVelocity = sc.initialVelocityMagnitude });
            }
        }
        prevIsRedTurn = isRedTurn;
        prevRedStonesThrown = redStonesThrown;
        prevYellowStonesThrown = yellowStonesThrown;
    }

    /// <summary>
    /// Undo: rebuilds the board from the snapshot and restores the turn and counts from before the
    /// last launch.
    /// </summary>
    public void RelocateStonesToPreviousState()
    {
        SetRankDisplay(false);
        InternalRelocate(false);
        isRedTurn = prevIsRedTurn;
        redStonesThrown = prevRedStonesThrown;
        yellowStonesThrown = prevYellowStonesThrown;
        FinalizeRelocate();
    }

    /// <summary>
    /// Penalty: rebuilds the snapshot without the shooter, but keeps the current counts, so the
    /// stone still counts as thrown.
    /// </summary>
    public void ExecuteFGZPenalty()
    {
        InternalRelocate(true);
        FinalizeRelocate();
    }

    /// <summary>
    /// Removes the thrown stone but keeps the board as it lies now, and leaves the counts including
    /// the throw.
    /// </summary>
    public void AcceptNoTickViolation()
    {
        if (currentStoneInstance != null)
        {
            StoneController sc = currentStoneInstance.GetComponent<StoneController>();
            if (sc != null) activeBoardStones.Remove(sc);
            Destroy(currentStoneInstance);
            currentStoneInstance = null;
        }
        isProcessingFinish = false;
        violationDetectedThisThrow = false;
        currentGameState = GameState.ReadyToPrepare;
        InvokeStateChange(currentGameState, NextPrepareMessage);
        CheckAndStartAITurn();
    }

    /// <summary>
    /// Destroys every stone in the play area, including stock, then recreates them from
    /// previousTurnBoardState. Board stones return to the active list, and stock stones go back
    /// into fresh lists of MaxStonesPerTeam null slots.
    /// </summary>
    private void InternalRelocate(bool isPenalty)
    {
        activeBoardStones.Clear();
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var sc in allStones) {
            if (sc != null && sc.transform.position.z > ValidBoardZThreshold) Destroy(sc.gameObject); 
        }

        redStoneStock = new List<GameObject>(new GameObject[MaxStonesPerTeam]);
        yellowStoneStock = new List<GameObject>(new GameObject[MaxStonesPerTeam]);

        foreach (var data in previousTurnBoardState)
        {
            // With a penalty, the stone lying at the spawn z at snapshot time is the shooter and
            // is left out. Default stock spacing stays outside the 0.1 window; the nearest is
            // -38.12 against -38.
            if (isPenalty && Mathf.Abs(data.position.z - StoneSpawnPosition.z) < 0.1f) continue;
            GameObject newStone = Instantiate(data.team == StoneController.Team.Red ? RedStonePrefab : YellowStonePrefab, data.position, data.rotation);
            newStone.name = data.name;
            StoneController sc = newStone.GetComponent<StoneController>();
            if (sc != null)
            {
                sc.MyTeam = data.team;
                sc.ResetForLaunch();
                sc.initialVelocityMagnitude = data.initialVelocity;
                // Stones past z = -35 return to play. The rest go back to stock: the slot comes
                // from the number after the underscore, so RedStock_3 goes to slot 2. A name
                // without a parsable number leaves no slot filled.
                if (data.position.z > -35f) { sc.ForceStateAsOnBoard(); activeBoardStones.Add(sc); }
                else
                {
                    string[] parts = data.name.Split('_');
                    if (parts.Length > 1 && int.TryParse(parts[1], out int idx))
                        { if (data.team == StoneController.Team.Red) redStoneStock[idx - 1] = newStone; else yellowStoneStock[idx - 1] = newStone; }
                }
            }
        }
        isProcessingFinish = false; isStoneReady = false; currentStoneInstance = null;
    }

    private void FinalizeRelocate()
    {
        isStoneReady = false;
        isProcessingFinish = false;
        currentStoneInstance = null;
        currentGameState = GameState.ReadyToPrepare;
        InvokeStateChange(currentGameState, NextPrepareMessage);
        followCameraController?.ReturnToWaitPosition();
        if (scoreboardManager != null)
        {
            scoreboardManager.UpdateRemainingStones(redStonesThrown, yellowStonesThrown, MaxStonesPerTeam);
        }
        CheckAndStartAITurn();
    }

    public void SetLaunchForce(float f) { currentLaunchForce = f; if (currentGameState == GameState.ReadyToLaunch) UpdateDifficultyVisuals(); }
    public void SetLaunchDirectionX(float x) { currentLaunchDirectionX = x; if (currentGameState == GameState.ReadyToLaunch) UpdateDifficultyVisuals(); UpdateArrowVisuals(); }
    /// <summary>
    /// Only the sign of the spin is chosen here; the magnitude is always 50.
    /// </summary>
    public void SetRotationDirection(bool cw) { currentRotationSpeed = cw ? 50f : -50f; UpdateRotationUI(); if (currentGameState == GameState.ReadyToLaunch) UpdateDifficultyVisuals(); }

    private void ResetLaunchParameters()
    {
        // Puts force, aim and spin back to fixed defaults for each new stone and moves the sliders
        // to match.
        currentLaunchForce = 11.86f; currentLaunchDirectionX = 0f; currentRotationSpeed = 50f;
        if (weightSlider != null) weightSlider.value = currentLaunchForce;
        if (directionSlider != null) directionSlider.value = currentLaunchDirectionX;
        UpdateRotationUI(); UpdateArrowVisuals(); UpdateDifficultyVisuals();
    }

    /// <summary>
    /// Resets scores, counts, turn order and the end number, and reinitialises the scoreboard.
    /// Stones and currentGameState are left untouched.
    /// </summary>
    public void InitializeGame()
    {
        currentLaunchDirectionX = 0f; redTotalScore = 0; yellowTotalScore = 0; redStonesThrown = 0; yellowStonesThrown = 0;
        isRedTurn = true; nextEndIsRedFirst = true; redEndScores.Clear(); yellowEndScores.Clear(); currentEnd = 1;
        activeBoardStones.Clear();
        if (scoreboardManager != null) {
            scoreboardManager.InitializeScoreboard(MaxEnds);
            scoreboardManager.UpdateHammer(nextEndIsRedFirst);
        }
    }

    /// <summary>
    /// Clears the sheet for a new end. Every stone in the play area is destroyed, including stock,
    /// so SpawnStockStones must follow. The team that scored the last end throws first.
    /// </summary>
    private void ResetEndInternalOnly()
    {
        redStonesThrown = 0; yellowStonesThrown = 0; isRedTurn = nextEndIsRedFirst; activeBoardStones.Clear();
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var st in allStones) {
            if (st != null && st.transform.position.z > ValidBoardZThreshold) Destroy(st.gameObject);
        }
        currentStoneInstance = null; isStoneReady = false; if (currentArrowInstance != null) Destroy(currentArrowInstance);
        followCameraController?.ReturnToWaitPosition();
    }

    private void SetupInitialStock() { SpawnStockStones(0, 0); }

    /// <summary>
    /// Rebuilds both stocks from scratch. Slots below each thrown count stay null, so stone indices
    /// still line up with the counts. Names are one-based, which InternalRelocate relies on.
    /// </summary>
    private void SpawnStockStones(int redThrown, int yellowThrown)
    {
        foreach (var st in redStoneStock) if (st != null) Destroy(st);
        foreach (var st in yellowStoneStock) if (st != null) Destroy(st);
        redStoneStock.Clear(); yellowStoneStock.Clear();

        for (int i = 0; i < MaxStonesPerTeam; i++) {
            if (i < redThrown) redStoneStock.Add(null);
            else {
                GameObject st = Instantiate(RedStonePrefab, RedStockStartPos - (StockOffset * i), Quaternion.identity);
                st.name = "RedStock_" + (i + 1); st.GetComponent<StoneController>().MyTeam = StoneController.Team.Red; redStoneStock.Add(st);
            }
        }
        for (int i = 0; i < MaxStonesPerTeam; i++) {
            if (i < yellowThrown) yellowStoneStock.Add(null);
            else {
                GameObject st = Instantiate(YellowStonePrefab, YellowStockStartPos - (StockOffset * i), Quaternion.identity);
                st.name = "YellowStock_" + (i + 1); st.GetComponent<StoneController>().MyTeam = StoneController.Team.Yellow; yellowStoneStock.Add(st);
            }
        }
    }

    /// <summary>
    /// Removes every stone in the scene, then resets scores and stock for a new match.
    /// </summary>
    public void PrepareRematch()
    {
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var st in allStones) if (st != null) Destroy(st.gameObject);
        InitializeGame(); SetupInitialStock(); SetRankDisplay(false);
        currentGameState = GameState.ReadyToPrepare;
        if (AudioManager.Instance != null) AudioManager.Instance.PlayBGM(AudioManager.Instance.openingBGM, true);
        CheckAndStartAITurn();
    }

    public void Concede(string message) { currentGameState = GameState.GameFinished; InvokeStateChange(currentGameState, message); }

    /// <summary>
    /// The order matters: the board is cleared before the stock respawns, and the state is
    /// announced before CheckAndStartAITurn adds the AI prompt.
    /// </summary>
    public void ResetEnd() {
        ResetEndInternalOnly(); SpawnStockStones(0, 0); StartPlayBGM(); SetRankDisplay(false);
        currentGameState = GameState.ReadyToPrepare; InvokeStateChange(currentGameState, NextPrepareMessage);
        if (scoreboardManager != null) scoreboardManager.ResetStoneIcons(MaxStonesPerTeam);
        CheckAndStartAITurn();
    }

    /// <summary>
    /// Destroys the current stock, then respawns it at the new size using the zero thrown counts.
    /// </summary>
    public void SetMaxStones(int count) { 
        foreach (var st in redStoneStock) if (st != null) Destroy(st);
        foreach (var st in yellowStoneStock) if (st != null) Destroy(st);
        redStoneStock.Clear(); yellowStoneStock.Clear(); MaxStonesPerTeam = count; SetupInitialStock();
    }
    public void SetMaxEnds(int count) { MaxEnds = count; scoreboardManager?.InitializeScoreboard(MaxEnds); }

    /// <summary>
    /// With forceTurnOff the labels are always switched off; otherwise they toggle.
    /// </summary>
    public void ToggleCenterCheck(bool forceTurnOff = false)
    {
        if (forceTurnOff) isCenterCheckActive = false; else isCenterCheckActive = !isCenterCheckActive;
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var st in allStones) if (st != null) st.SetCenterLabel(isCenterCheckActive);
    }

    /// <summary>
    /// Clears every rank label first. Then, if enabled, numbers the house stones from 1 in order of
    /// distance to the centre.
    /// </summary>
    public void SetRankDisplay(bool active)
    {
        isRankDisplayed = active;
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var st in allStones) if (st != null) st.HideRank();
        if (isRankDisplayed)
        {
            List<GameObject> rankedStones = GetRankedStonesInHouse();
            for (int i = 0; i < rankedStones.Count; i++) rankedStones[i].GetComponent<StoneController>()?.ShowRank(i + 1);
        }
    }
    public void ToggleRankDisplay() { SetRankDisplay(!isRankDisplayed); }
    public void SetSweepingState(bool sweep) { isMouseSweeping = sweep; }
    
    /// <summary>
    /// Single place where state changes are announced. The message travels with the new state so
    /// listeners can show the reason.
    /// </summary>
    private void InvokeStateChange(GameState state, string message)
    {
        OnGameStateChanged?.Invoke(state, message);
    }

    /// <summary>
    /// True for both teams in AIVsAI. Otherwise true only when an AI opponent is enabled and the
    /// team to throw is AITeam.
    /// </summary>
    public bool IsAITurn() {
        if (currentMode == GameMode.AIVsAI) return true;
        return IsAIOpponent && ((isRedTurn && AITeam == StoneController.Team.Red) || (!isRedTurn && AITeam == StoneController.Team.Yellow));
    }

    public void StartPlayBGM()
    {
        if (evolutionManager != null && evolutionManager.isEvolutionActive) return;
        if (AudioManager.Instance != null) {
            // Odd ends play playBGM1 and even ends play playBGM2.
            AudioClip bgm = (currentEnd % 2 != 0) ? AudioManager.Instance.playBGM1 : AudioManager.Instance.playBGM2;
            AudioManager.Instance.PlayBGM(bgm, true);
        }
    }

    public void UpdateRotationUI() {
        if (evolutionManager != null && evolutionManager.isEvolutionActive) return;
        if (cwIndicator != null && ccwIndicator != null) {
            bool isCW = currentRotationSpeed > 0;
            cwIndicator.color = isCW ? activeColor : inactiveColor;
            ccwIndicator.color = isCW ? inactiveColor : activeColor;
        }
    }

    /// <summary>
    /// Only posts a prompt for the current state; the AI throw itself starts when Set reaches
    /// ProcessSetButton.
    /// </summary>
    public void CheckAndStartAITurn()
    {
        if (IsAITurn()) {
            string side = isRedTurn ? "赤" : "黄";
            OnGameStateChanged?.Invoke(currentGameState, side + "AIの番  セットを押してください");
        }
    }

    /// <summary>
    /// Stages a stone, waits for ReadyToLaunch, then asks AIManager for force and aim. Outside
    /// evolution it shows the aim for one second and launches. During evolution it applies the
    /// precomputed outcome instead of launching.
    /// </summary>
    private IEnumerator AITurnRoutine()
    {
        if (isStoneReady && (evolutionManager == null || !evolutionManager.isEvolutionActive)) yield break;
        if (AIStatusDisplay != null && (evolutionManager == null || !evolutionManager.isEvolutionActive)) AIStatusDisplay.SetActive(true);
        
        InvokeStateChange(currentGameState, ""); 
        PrepareForLaunch();
        yield return new WaitUntil(() => currentGameState == GameState.ReadyToLaunch);

        if (evolutionManager != null && evolutionManager.isEvolutionActive) yield return null;
        else yield return new WaitForSeconds(0.1f);

        if (aiManager != null)
        {
            Vector2 bestParams = aiManager.CalculateOptimalLaunchParameters(Vector3.zero);
            // x of the result is used as the force and y as the lateral aim. The spin stays at the
            // reset value.
            currentLaunchForce = bestParams.x; currentLaunchDirectionX = bestParams.y;

            if (evolutionManager != null && evolutionManager.isEvolutionActive) {
                ApplySimulatedOutcome(aiManager.LastBestOutcome);
                if (AIStatusDisplay != null) AIStatusDisplay.SetActive(false);
                yield break;
            }

            UpdateRotationUI(); UpdateDifficultyVisuals();
            yield return new WaitForSeconds(1.0f);
            lastThrowWasAI = true;
            LaunchCurrentStone();
        }
        if (AIStatusDisplay != null) AIStatusDisplay.SetActive(false);
    }

    private void CreateArrow()
    {
        if (ArrowPrefab != null) {
            if (currentArrowInstance != null) Destroy(currentArrowInstance);
            Vector3 pos = StoneSpawnPosition; pos.y = 0.001f;
            currentArrowInstance = Instantiate(ArrowPrefab, pos, Quaternion.identity);
        }
    }

    /// <summary>
    /// Skips out stones and stock stones not yet thrown, meaning slot index at or above the count.
    /// It saves every other stone in the play area, including thrown stones that started in stock.
    /// </summary>
    public SaveLoadManager.GameSaveData CollectSaveData()
    {
        SaveLoadManager.GameSaveData data = new SaveLoadManager.GameSaveData();
        data.currentEnd = currentEnd; data.redTotalScore = redTotalScore; data.yellowTotalScore = yellowTotalScore;
        data.redStonesThrown = redStonesThrown; data.yellowStonesThrown = yellowStonesThrown;
        data.isRedTurn = isRedTurn; data.nextEndIsRedFirst = nextEndIsRedFirst;
        data.isAIOpponent = IsAIOpponent; data.aiTeamInt = (int)AITeam;
        StoneController[] allStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var sc in allStones)
        {
            if (sc == null || sc.IsOut) continue;
            bool isReservedStock = false;
            int rIdx = redStoneStock.IndexOf(sc.gameObject);
            if (rIdx >= 0 && rIdx >= redStonesThrown) isReservedStock = true;
            int yIdx = yellowStoneStock.IndexOf(sc.gameObject);
            if (yIdx >= 0 && yIdx >= yellowStonesThrown) isReservedStock = true;
            if (isReservedStock) continue;
            if (sc.transform.position.z > ValidBoardZThreshold)
            {
                SaveLoadManager.StoneSaveData s = new SaveLoadManager.StoneSaveData();
                s.name = sc.name; s.teamInt = (int)sc.MyTeam; s.position = sc.transform.position; s.rotation = sc.transform.rotation;
                data.stones.Add(s);
            }
        }
        return data;
    }

    /// <summary>
    /// timeScale is set to 1 so the coroutine's WaitForSeconds can elapse.
    /// </summary>
    public void RestoreGame(SaveLoadManager.GameSaveData data) { Time.timeScale = 1f; StartCoroutine(RestoreGameCoroutine(data)); }

    /// <summary>
    /// Clears every stone and waits a frame so the destroyed objects are gone before rebuilding. It
    /// then restores counters, respawns the unthrown stock and recreates saved stones as board
    /// stones.
    /// </summary>
    private IEnumerator RestoreGameCoroutine(SaveLoadManager.GameSaveData data)
    {
        StoneController[] existingStones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        foreach (var stone in existingStones) if (stone != null) Destroy(stone.gameObject);
        if (currentArrowInstance != null) Destroy(currentArrowInstance);
        predictor?.ClearTrajectory(); currentStoneInstance = null; isStoneReady = false;
        yield return null;
        
        currentEnd = data.currentEnd; redTotalScore = data.redTotalScore; yellowTotalScore = data.yellowTotalScore;
        redStonesThrown = data.redStonesThrown; yellowStonesThrown = data.yellowStonesThrown;
        isRedTurn = data.isRedTurn; nextEndIsRedFirst = data.nextEndIsRedFirst;
        IsAIOpponent = data.isAIOpponent; AITeam = (StoneController.Team)data.aiTeamInt;
        
        if (scoreboardManager != null) {
            scoreboardManager.UpdateTotalScore(redTotalScore, yellowTotalScore);
            scoreboardManager.UpdateEndScore(currentEnd, 0, 0);
            scoreboardManager.UpdateHammer(nextEndIsRedFirst);
        }
        
        SpawnStockStones(redStonesThrown, yellowStonesThrown);
        
        activeBoardStones.Clear();
        foreach (var sData in data.stones)
        {
            // Team value 0 selects the red prefab; any other value selects yellow.
            GameObject newStone = Instantiate(sData.teamInt == 0 ? RedStonePrefab : YellowStonePrefab, sData.position, sData.rotation);
            newStone.name = sData.name;
            StoneController sc = newStone.GetComponent<StoneController>();
            sc.ForceStateAsOnBoard();
            activeBoardStones.Add(sc);
        }
        yield return new WaitForSeconds(0.1f);
        
        followCameraController?.ReturnToWaitPosition(); 
        isProcessingFinish = false;
        
        if (scoreboardManager != null) {
            scoreboardManager.ResetStoneIcons(MaxStonesPerTeam);
            scoreboardManager.UpdateRemainingStones(redStonesThrown, yellowStonesThrown, MaxStonesPerTeam);
        }

        currentGameState = GameState.ReadyToPrepare; 
        string msg = (IsAITurn()) ? (isRedTurn ? "赤" : "黄") + "AIの番  セットを押してください" : NextPrepareMessage;
        InvokeStateChange(currentGameState, msg);
    }

    /// <summary>
    /// Applies an AI throw without physics. The entry named Shooter takes the next stock stone, and
    /// the other entries move active stones found by name. It then counts the throw and flips the
    /// turn, as LaunchCurrentStone does, and calls FinishCurrentThrow.
    /// </summary>
    private void ApplySimulatedOutcome(List<SimulatedStone> outcome)
    {
        if (outcome == null) return;
        isProcessingFinish = false;
        bool wasRedTurn = isRedTurn;
        foreach (var sim in outcome)
        {
            if (sim.name == "Shooter")
            {
                PrepareNextStoneInternal();
                if (currentStoneInstance != null)
                {
                    StoneController sc = currentStoneInstance.GetComponent<StoneController>();
                    sc.ForceStateAsOnBoard(); sc.SetLogicalPosition(sim.position); sc.transform.position = sim.position;

                    // EvolutionManager実行中は映像を消す
                    if (evolutionManager != null && evolutionManager.isEvolutionActive)
                    {
                        MeshRenderer mr = sc.GetComponentInChildren<MeshRenderer>();
                        if (mr != null) mr.enabled = false;
                    }

                    if (sim.isOut) sc.SetOut("Simulated Out");
                    if (!activeBoardStones.Contains(sc)) activeBoardStones.Add(sc);
                    // The simulated launch speed replaces the force so the log line below shows
                    // it.
                    currentLaunchForce = sim.v0Mag;
                }
            }
            else
            {
                StoneController sc = activeBoardStones.Find(s => s.name == sim.name);
                if (sc != null) { 
                    sc.SetLogicalPosition(sim.position); sc.transform.position = sim.position; 

                    // EvolutionManager実行中は映像を消す
                    if (evolutionManager != null && evolutionManager.isEvolutionActive)
                    {
                        MeshRenderer mr = sc.GetComponentInChildren<MeshRenderer>();
                        if (mr != null) mr.enabled = false;
                    }

                    if (sim.isOut) sc.SetOut("Simulated Out"); 
                }
            }
        }
        if (wasRedTurn) redStonesThrown++; else yellowStonesThrown++;

        string sideName = wasRedTurn ? "先攻(赤)" : "後攻(黄)";
        int activeID = wasRedTurn ? evolutionManager.playerAIdx : evolutionManager.playerBIdx;
        int matchesInRound = evolutionManager.survivors.Count / 2;
        Debug.Log($"<color=white>[v13.5.1 Gen:{evolutionManager.currentGeneration} Round:{evolutionManager.currentRound} Match:{evolutionManager.currentMatchInRound + 1}/{matchesInRound}]</color> " +
                  $"{sideName} ID:{activeID} | {redStonesThrown + yellowStonesThrown}投目 | " +
                  $"W:{currentLaunchForce:F2} D:{currentLaunchDirectionX:F3}");
        isStoneReady = false; isRedTurn = !isRedTurn;
        FinishCurrentThrow();
    }

    /// <summary>
    /// Scores the finished end. The match ends only once the last scheduled end is reached and the
    /// totals differ; a tie plays another end.
    /// </summary>
    public void ConfirmEndScoreAndNext()
    {
        CalculateEndScore();
        if (currentEnd >= MaxEnds && redTotalScore != yellowTotalScore) {
            currentGameState = GameState.GameFinished;
            InvokeStateChange(currentGameState, "試合終了!");
            return;
        }
        currentEnd++; ResetEnd();
    }
}
