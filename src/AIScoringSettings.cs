/*
 * Holds the weights AIManager uses to score simulated end positions: one ScoringSet for the side
 * throwing first (lead) and one for the side with the hammer, each a set of TrainingParameter
 * values that AIManager copies into its simulation job.
 */
using UnityEngine;

[System.Serializable]
public struct TrainingParameter
{
    public bool isTraining;
    public float value;

    public TrainingParameter(float v, bool t = false)
    {
        value = v;
        isTraining = t;
    }
}

[System.Serializable]
public class ScoringSet
{
    /// <summary>
    /// Earned for the own stone nearest the tee and charged when an opponent holds it.
    /// </summary>
    public TrainingParameter houseNo1 = new TrainingParameter(100000f, false);
    public TrainingParameter houseSuccessive = new TrainingParameter(20000f, false);
    public TrainingParameter frontBonus = new TrainingParameter(30000f, false);
    public TrainingParameter centerGuard = new TrainingParameter(80000f, false);
    public TrainingParameter coverRateWeight = new TrainingParameter(70000f, false);
    public TrainingParameter teeLineOver = new TrainingParameter(-150000f, false);
    public TrainingParameter opponentPressureBase = new TrainingParameter(50000f, false);
    public TrainingParameter opponentPressureDistanceWeight = new TrainingParameter(50000f, false);
    /// <summary>
    /// Phase 1 covers up to 2 stones thrown, phase 2 up to 6; Guard multipliers scale guard-zone
    /// bonuses and House multipliers house scores and penalties.
    /// </summary>
    public TrainingParameter phase1GuardMul = new TrainingParameter(1.2f, false);
    public TrainingParameter phase1HouseMul = new TrainingParameter(0.5f, false);
    public TrainingParameter phase2GuardMul = new TrainingParameter(1.0f, false);
    public TrainingParameter phase2HouseMul = new TrainingParameter(1.0f, false);
    public TrainingParameter phase3GuardMul = new TrainingParameter(0.5f, false);
    public TrainingParameter phase3HouseMul = new TrainingParameter(1.5f, false);
    /// <summary>
    /// Multiplier for own house stones past the tee line; the default 0 makes them score nothing.
    /// </summary>
    public TrainingParameter spare = new TrainingParameter(0f, false);
}

[CreateAssetMenu(fileName = "AIScoringSettings", menuName = "Curling/AI Scoring Settings")]
public class AIScoringSettings : ScriptableObject
{
    [Header("個体識別用")]
    public string individualID;
    public int totalScore; // 対局での累積スコア
    [Header("先攻 (Lead) 戦略設定")]
    public ScoringSet leadParams = new ScoringSet();
    [Header("後攻 (Hammer) 戦略設定")]
    public ScoringSet hammerParams = new ScoringSet();
}
