/*
 * Searches AI scoring parameters by generations of AI-vs-AI ends with visuals switched off.
 * StartEvolution builds a lead and a hammer population from the AI manager's base settings,
 * keeping index 0 unmutated and mutating the rest. It then plays one end per index, pairing lead i
 * with hammer i. Each finished end must be reported through NotifyEndFinished, which adds the
 * scores and chains the next match. After populationSize matches, CreateNextGeneration writes a
 * CSV per side and seeds the next generation from each side's top scorer, or it stops and restores
 * visuals. A stop request takes effect only at that generation boundary.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// AI学習・進化進行管理システム
/// 演出スキップによる高速化を実装
/// </summary>
public class EvolutionManager : MonoBehaviour
{
    [Header("学習設定")]
    public int populationSize = 32;
    /// <summary>
    /// Each mutation multiplies a value by a random factor in [1 - range, 1 + range]; at 0.2 a
    /// value of 10 becomes 8 to 12.
    /// </summary>
    public float mutationRange = 0.2f;
    public bool autoStartNextGeneration = true;

    [Header("停止設定")]
    [Tooltip("0の場合は無制限（停止ボタンを押すまで続きます）")]
    public int maxGenerations = 10;

    [Header("進行状況 (参照用)")]
    public int currentGeneration = 1;
    public int currentRound = 1;

    private List<AIScoringSettings> leadPopulation = new List<AIScoringSettings>();
    private List<AIScoringSettings> hammerPopulation = new List<AIScoringSettings>();

    [HideInInspector]
    public List<int> survivors = new List<int>();

    [Header("実行制御")]
    [HideInInspector] public bool isEvolutionActive = false;
    /// <summary>
    /// Serves as the match counter and as the index into both populations.
    /// </summary>
    public int currentMatchInRound = 0;
    public int playerAIdx = 0;
    public int playerBIdx = 0;

    [Header("外部マネージャー参照")]
    public StoneManager stoneManager;
    public AIManager aiManager;
    public GameUIManager uiManager;

    /// <summary>停止ボタンを押した際にインスペクターで接続可能にする</summary>
    public Button stopEvolutionButton;
    /// <summary>
    /// Read only in CreateNextGeneration, so it never interrupts a running generation.
    /// </summary>
    private bool isStopRequested = false;

    // 演出スキップ用
    [Header("v13.7.1 演出スキップ管理")]
    private List<MonoBehaviour> visualComponents = new List<MonoBehaviour>();
    
    /// <summary>
    /// Timestamped path under persistentDataPath, fixed once in Awake.
    /// </summary>
    private string logFilePath;

    void Awake()
    {
        // シーン内のマネージャーを取得
        stoneManager = FindFirstObjectByType<StoneManager>();
        aiManager = FindFirstObjectByType<AIManager>();
        uiManager = FindFirstObjectByType<GameUIManager>();

        // Runs after the manager lookups because it reads stoneManager's children.
        RegisterVisualComponents();
        isEvolutionActive = false;
        logFilePath = Path.Combine(Application.persistentDataPath, $"Evolution_Log_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

        // 停止ボタンのリスナー登録と初期状態（非表示・非インタラクティブ）
        if (stopEvolutionButton != null)
        {
            // Clearing first keeps RequestStopEvolution registered once even if Awake logic
            // repeats.
            stopEvolutionButton.onClick.RemoveAllListeners();
            stopEvolutionButton.onClick.AddListener(RequestStopEvolution);
            stopEvolutionButton.gameObject.SetActive(false);
        }
    }

    private void RegisterVisualComponents()
    {
        // Cleared so repeated registration does not add duplicates.
        visualComponents.Clear();
        
        // StoneManager 配下の可視化要素
        if (stoneManager != null)
        {
            if (stoneManager.predictor != null) visualComponents.Add(stoneManager.predictor);
            if (stoneManager.scoreboardManager != null) visualComponents.Add(stoneManager.scoreboardManager);
        }

        // メインカメラ
        var cam = FindFirstObjectByType<CameraController>();
        if (cam != null) visualComponents.Add(cam);

        // BGM制御
        var bgm = FindFirstObjectByType<AudioManager>();
        if (bgm != null) visualComponents.Add(bgm);
    }

    private void SetVisualState(bool isEnabled)
    {
        foreach (var comp in visualComponents)
        {
            if (comp != null) comp.enabled = isEnabled;
        }
        
        // stoneManager is not null-checked here, unlike in RegisterVisualComponents.
        if (stoneManager.predictor != null)
        {
            stoneManager.predictor.gameObject.SetActive(isEnabled);
        }
        // 全ストーンのコントローラーとMeshRendererを切り替える
        foreach (var s in FindObjectsByType<StoneController>(FindObjectsSortMode.None))
        {
            s.enabled = isEnabled;
            // Only the first MeshRenderer found under the stone is toggled.
            var ren = s.GetComponentInChildren<MeshRenderer>();
            if (ren != null) ren.enabled = isEnabled;
        }
    }

    public void StartEvolution()
    {
        // 入力中の設定パネルを必ず閉じる
        if (uiManager != null && uiManager.SettingsPanel != null && uiManager.SettingsPanel.activeSelf)
        {
            uiManager.SettingsPanel.SetActive(false);
            if (uiManager.TitlePanel != null) uiManager.TitlePanel.SetActive(false);
        }

        isEvolutionActive = true;
        isStopRequested = false;
        stoneManager.currentMode = StoneManager.GameMode.AIVsAI;

        // BGM 即停止
        if (AudioManager.Instance != null) AudioManager.Instance.StopBGM();

        SetVisualState(false);

        // 停止ボタンを表示し、学習開始時に interactable = true に設定
        if (stopEvolutionButton != null)
        {
            stopEvolutionButton.gameObject.SetActive(true);
            stopEvolutionButton.interactable = true;
        }

        currentGeneration = 1;
        currentRound = 1;
        // Sized populationSize * 2 and zero-filled, for example 64 zeros at the default size.
        survivors = new List<int>(new int[populationSize * 2]);

        CreatePopulations(aiManager.scoringSettings);
        currentMatchInRound = 0;
        StartNextMatch();
    }

    private void CreatePopulations(AIScoringSettings baseSettings)
    {
        leadPopulation.Clear();
        hammerPopulation.Clear();
        for (int i = 0; i < populationSize; i++)
        {
            AIScoringSettings ls = Instantiate(baseSettings);
            // The ID is side letter, two-digit generation and three-digit index, for example
            // L01_005 for generation 1, index 5.
            ls.individualID = $"L{currentGeneration:D2}_{i:D3}";
            ls.totalScore = 0;
            // Index 0 keeps the base parameters unchanged, so a generation's best carries into the
            // next one unmutated. A lead individual mutates only leadParams and a hammer
            // individual only hammerParams.
            if (i > 0) MutateScoringSet(ls.leadParams);
            leadPopulation.Add(ls);

            AIScoringSettings hs = Instantiate(baseSettings);
            hs.individualID = $"H{currentGeneration:D2}_{i:D3}";
            hs.totalScore = 0;
            if (i > 0) MutateScoringSet(hs.hammerParams);
            hammerPopulation.Add(hs);
        }
    }

    private void MutateScoringSet(ScoringSet set)
    {
        // Walks the public fields of ScoringSet and changes only TrainingParameter fields with
        // isTraining set, storing the scaled value back through SetValue. Factors compound across
        // generations.
        foreach (var field in typeof(ScoringSet).GetFields())
        {
            if (field.FieldType == typeof(TrainingParameter))
            {
                var tp = (TrainingParameter)field.GetValue(set);
                if (tp.isTraining)
                {
                    tp.value *= UnityEngine.Random.Range(1.0f - mutationRange, 1.0f + mutationRange);
                    field.SetValue(set, tp);
                }
            }
        }
    }

    private void StartNextMatch()
    {
        // Reaching populationSize means every index has played, so the generation closes instead.
        if (currentMatchInRound >= populationSize)
        {
            CreateNextGeneration();
            return;
        }
        // Both indices are equal, so lead i always plays hammer i.
        playerAIdx = currentMatchInRound;
        playerBIdx = currentMatchInRound;
        SetupEnd();
    }

    private void SetupEnd()
    {
        // The game is reset, then the two sides' settings are assigned, and only then is the end
        // reset.
        stoneManager.InitializeGame();
        aiManager.redSettings = leadPopulation[playerAIdx];
        aiManager.yellowSettings = hammerPopulation[playerBIdx];
        stoneManager.ResetEnd();
        
        // 確実に止めてから開始
        StopAllCoroutines(); 
        StartCoroutine(ForceStartSequence());
    }

    private IEnumerator ForceStartSequence()
    {
        float timer = 0f;
        // Waits at most 3 seconds of frame time for ReadyToPrepare, then presses set regardless.
        while (stoneManager.CurrentGameState != StoneManager.GameState.ReadyToPrepare && timer < 3f)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        stoneManager.ProcessSetButton();

        // 演出スキップ有効
        if (isEvolutionActive)
        {
            yield return null;
        }
        else
        {
            yield return new WaitForSeconds(0.2f);
        }

        // AITurnRoutine is started by name on stoneManager only if the state is still
        // ReadyToPrepare; otherwise this sequence starts no turn.
        if (stoneManager.CurrentGameState == StoneManager.GameState.ReadyToPrepare)
        {
            stoneManager.StartCoroutine("AITurnRoutine");
        }
    }

    public void NotifyEndFinished(int r, int y)
    {
        if (!isEvolutionActive) return;
        // r is credited to the lead side (red) and y to the hammer side (yellow), matching the
        // assignment in SetupEnd.
        leadPopulation[playerAIdx].totalScore += r;
        hammerPopulation[playerBIdx].totalScore += y;

        // Chains straight into the next match, so matches run back to back without waiting for a
        // frame.
        currentMatchInRound++;
        StartNextMatch();
    }

    private void CreateNextGeneration()
    {
        // Lead と Hammer それぞれ別ファイルに保存
        SavePopulationParametersCsv(leadPopulation, "Lead");
        SavePopulationParametersCsv(hammerPopulation, "Hammer");

        // OrderByDescending is stable, so on tied scores the lowest index wins, which is the
        // unmutated index 0.
        var bestLead   = leadPopulation.OrderByDescending(x => x.totalScore).First();
        var bestHammer = hammerPopulation.OrderByDescending(x => x.totalScore).First();
        Debug.Log($"<color=gold>[Evolution] " +
            $"Gen {currentGeneration} Finished. " +
            $"Best Lead: {bestLead.individualID}, Best Hammer: {bestHammer.individualID}" +
            $"</color>");

        // With maxGenerations 10, the run stops after generation 10 completes; with 0 this is
        // never true.
        bool isMaxGenerationsReached = maxGenerations > 0 && currentGeneration >= maxGenerations;

        if (autoStartNextGeneration && !isMaxGenerationsReached && !isStopRequested)
        {
            currentGeneration++;
            currentMatchInRound = 0;

            // Copies the manager's current base settings, then replaces only the lead parameters
            // with the best lead's and the hammer parameters with the best hammer's.
            AIScoringSettings nextBase = Instantiate(aiManager.scoringSettings);
            nextBase.leadParams   = bestLead.leadParams;
            nextBase.hammerParams = bestHammer.hammerParams;

            CreatePopulations(nextBase);
            StartNextMatch();
        }
        else
        {
            // Reaching the generation limit takes precedence over a user stop; "Finished" covers
            // autoStartNextGeneration being off.
            string reason = isMaxGenerationsReached ? "Max Generations Reached"
                          : isStopRequested         ? "Stopped by User"
                          : "Finished";
            Debug.Log($"<color=red>[Evolution] Learning Stopped: {reason}</color>");
            isEvolutionActive = false;
            SetVisualState(true);

            // 完了または停止後に停止ボタンを非表示
            if (stopEvolutionButton != null)
                stopEvolutionButton.gameObject.SetActive(false);

            if (stoneManager != null)
            {
                stoneManager.StartPlayBGM(); // BGMの復旧
            }
        }
    }

    /// <summary>
    /// 指定した陣営の全候補パラメーターを列=個体(得点順), 行=パラメータ のCSVに保存する。
    /// 例: {persistentDataPath}/Lead_Gen1_Results.csv
    ///     {persistentDataPath}/Hammer_Gen1_Results.csv
    /// </summary>
    /// <param name="population">保存対象の集団（leadPopulation または hammerPopulation）</param>
    /// <param name="sidePrefix">"Lead" または "Hammer"</param>
    private void SavePopulationParametersCsv(List<AIScoringSettings> population, string sidePrefix)
    {
        // Columns follow score order, best first, matching the choice made in
        // CreateNextGeneration.
        var rankedPopulation = population.OrderByDescending(x => x.totalScore).ToList();

        // 1行目：ヘッダー（列=各個体ID+得点）
        var sb = new StringBuilder();
        string header = "Parameter," + string.Join(",",
            rankedPopulation.Select(x => $"{x.individualID}({x.totalScore}pt)"));
        sb.AppendLine(header);

        // 2行目以降：列=各個体、行=パラメーター
        foreach (FieldInfo field in typeof(ScoringSet).GetFields())
        {
            var row = new List<string> { field.Name };
            foreach (var settings in rankedPopulation)
            {
                // Any prefix other than "Lead" reads hammerParams.
                ScoringSet set = (sidePrefix == "Lead") ? settings.leadParams : settings.hammerParams;
                // Fields that are not TrainingParameter still produce a row, holding only the
                // field name.
                if (field.FieldType == typeof(TrainingParameter))
                {
                    var tp = (TrainingParameter)field.GetValue(set);
                    row.Add(tp.value.ToString("F4"));
                }
            }
            sb.AppendLine(string.Join(",", row));
        }

        // 保存先は persistentDataPath（書き込み可能・シーンが変わってもアクセス可能）
        string fileName = $"{sidePrefix}_Gen{currentGeneration}_Results.csv";
        string path = Path.Combine(Application.persistentDataPath, fileName);
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        Debug.Log($"<color=gold>[v13.9.1] {sidePrefix} CSV Saved: {path}</color>");
    }

    /// <summary>停止ボタンのリスナーから呼ぶ。現在の世代が終了した時に停止フラグを立てる。</summary>
    public void RequestStopEvolution()
    {
        // Has no effect outside a run. Disabling the button blocks repeated requests until the run
        // ends and hides it.
        if (isEvolutionActive)
        {
            isStopRequested = true;
            if (stopEvolutionButton != null) stopEvolutionButton.interactable = false;
            Debug.Log("<color=orange>[Evolution]</color> Stop requested. Finishing current generation...");
        }
    }
}
