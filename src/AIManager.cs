/*
 * Picks the launch force, sideways angle and spin for the computer's next stone by simulating many
 * candidate shots and keeping the best-scoring one. CalculateOptimalLaunchParameters builds a
 * coarse grid of candidates and RunSearch copies the stones in play into native arrays, runs
 * StoneSimulationJob once per candidate in parallel and keeps the highest score. A finer grid
 * around that winner is then searched the same way. Each job run steps a simplified friction, curl
 * and collision model, rejects risky shots and scores the end position with weights chosen by
 * whether the side has the hammer.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Jobs;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Burst;

/// <summary>
/// Predicted end state of one stone for lastBestOutcome; RunSearch fills name, position, isOut and
/// team, and CalculateOptimalLaunchParameters later overwrites the shooter's v0Mag.
/// </summary>
[System.Serializable]
public class SimulatedStone
{
    public string name;
    public Vector3 position;
    public Vector3 initialPosition;
    public Vector3 velocity;
    public float angularVelocityY;
    public bool isMoving;
    public float v0Mag;
    public bool isOut;
    public StoneController.Team team;
}

/// <summary>
/// Simulates one candidate per index on a private stack copy of the board, writing the score to
/// results[index] and end states to stoneResults[index*17 ...]. Stone 0 is the thrown stone and the
/// rest come from initialStones, so numStones must stay at or below 17.
/// </summary>
[BurstCompile]
public struct StoneSimulationJob : IJobParallelFor
{
    [ReadOnly] public NativeArray<ShotJobData> candidates;
    [ReadOnly] public NativeArray<StonePhysicsData> initialStones;
    /// <summary>
    /// Board stones plus the shooter, matching the length of initialStones.
    /// </summary>
    public int numStones;
    public float dt;
    
    // 物理パラメータ
    public float friction;
    public float qDrag;
    public float rotDamping;
    public float curlBase;
    public float v0Min;
    public float v0Max;
    public float curlDampingScale;
    public float lowSpeedThreshold;
    public float lowSpeedBrake;
    public float backLineZ;
    public float houseRadiusSq;
    public float maxLaunchForce;
    /// <summary>
    /// Minimum |cosine| between the relative velocity and the contact normal; a hit more glancing
    /// than this flags the shot unstable, e.g. 0.25 rejects angles beyond about 75.5 degrees.
    /// </summary>
    public float unstableThreshold;
    /// <summary>
    /// Square of (0.3 contact distance + RouteSafetyMargin), set in RunSearch.
    /// </summary>
    public float safetyMarginSq;
    public StoneController.Team myTeam;
    public bool isHammer;
    /// <summary>
    /// Selects the phase multipliers and enables the blocker-guard rejection below 5.
    /// </summary>
    public int totalStonesThrown;

    // 戦略パラメータ
    public float L_h1, L_hSucc, L_cGuard, L_tOver, L_p1G, L_p1H, L_p2G, L_p2H, L_p3G, L_p3H, L_fBonus, L_cover, L_pOppBase, L_pOppDist, L_spare;
    /// <summary>
    /// H_ weights apply when isHammer is true, the L_ set on the line above otherwise.
    /// </summary>
    public float H_h1, H_hSucc, H_cGuard, H_tOver, H_p1G, H_p1H, H_p2G, H_p2H, H_p3G, H_p3H, H_fBonus, H_cover, H_pOppBase, H_pOppDist, H_spare;

    public NativeArray<ShotJobData> results;
    /// <summary>
    /// Each index writes 17 slots outside its own index, so the parallel-for restriction is lifted;
    /// index*17 offsets keep the slices apart.
    /// </summary>
    [NativeDisableParallelForRestriction] public NativeArray<StoneResultData> stoneResults;

    public unsafe void Execute(int index)
    {
        var cand = candidates[index];
        
        // 配列データをポインタ経由の構造体配列として確保（ネイティブメモリ利用の安全なStackalloc）
        StonePhysicsData* stonesPtr = stackalloc StonePhysicsData[17];
        // Copying into a stack buffer lets each candidate run without touching the shared input.
        for (int i = 0; i < numStones; i++) stonesPtr[i] = initialStones[i];

        // Closest squared distance seen for each pair i<j, stored at i*17+j; 17*17 = 289 covers
        // every pair, and 1000 means the pair was never measured.
        float* minDists = stackalloc float[289];
        for (int i = 0; i < 289; i++) minDists[i] = 1000f;

        // The shooter start is fixed here, replacing initialStones[0].position; sideways speed
        // scales with force, so with maxLaunchForce 20, angle 0.3 and force 12 give x speed 0.18.
        stonesPtr[0].position = new Vector3(0, 0.055f, -38f);
        stonesPtr[0].velocity = new Vector3(cand.angle * (cand.force / maxLaunchForce), 0, cand.force);
        stonesPtr[0].v0Mag = cand.force;
        // Candidate spins of ±50 become ±1.
        stonesPtr[0].angularVelocityY = cand.rotation * 0.02f;
        stonesPtr[0].isMoving = true;

        bool isUnstable = false, hasAccidentalOut = false;
        // Capped at 3500 steps; ends early once no stone moves or the shot is flagged.
        for (int step = 0; step < 3500; step++)
        {
            bool anyMoving = false;
            for (int i = 0; i < numStones; i++)
            {
                if (stonesPtr[i].isOut || !stonesPtr[i].isMoving) continue;
                anyMoving = true;
                float speed = math.sqrt(stonesPtr[i].velocity.x * stonesPtr[i].velocity.x + stonesPtr[i].velocity.z * stonesPtr[i].velocity.z);
                // Friction is defined per 1/60 s, so the power keeps decay rate independent of dt:
                // at dt 1/30 the factor is friction squared.
                float fric = math.pow(friction, dt * 60f);
                stonesPtr[i].velocity *= fric * (1f - speed * qDrag * dt);
                stonesPtr[i].angularVelocityY *= (1f - rotDamping * dt);
                if (speed > 0.001f && stonesPtr[i].angularVelocityY != 0f)
                {
                    // Curl depends on the launch speed v0Mag, not the current speed; board stones
                    // keep whatever v0Mag initialStones held, which clamps up to v0Min and gives
                    // full curl.
                    float v0Cl = math.clamp(stonesPtr[i].v0Mag, v0Min, v0Max);
                    // Scale is about 1 at v0Min and 1 - curlDampingScale at v0Max, floored at 0.1.
                    float curlScale = math.clamp(1f - ((v0Cl - v0Min) / (v0Max - v0Min + 0.001f)) * curlDampingScale, 0.1f, 1f);
                    // Unit vector 90 degrees from the travel direction in the xz plane; for
                    // velocity (0,0,1) it is (1,0,0), so positive spin pushes toward +x.
                    Vector3 perp = new Vector3(stonesPtr[i].velocity.z, 0, -stonesPtr[i].velocity.x) / (speed + 0.0001f);
                    stonesPtr[i].velocity += perp * math.sign(stonesPtr[i].angularVelocityY) * curlBase * curlScale * dt;
                }
                if (speed < lowSpeedThreshold && speed > 0.001f)
                {
                    // A linear brake below the threshold makes stones stop in finite time, e.g.
                    // speed 0.2, brake 0.5, dt 0.02 gives 0.19.
                    float nS = math.max(0f, speed - lowSpeedBrake * dt);
                    stonesPtr[i].velocity = (stonesPtr[i].velocity / speed) * nS;
                }
                stonesPtr[i].position += stonesPtr[i].velocity * dt;
                if (stonesPtr[i].position.z > backLineZ + 0.1f || math.abs(stonesPtr[i].position.x) > 2.2f) stonesPtr[i].isOut = true;
                // Stops a stone once its speed drops below 0.01.
                if (stonesPtr[i].velocity.sqrMagnitude < 0.0001f) stonesPtr[i].isMoving = false;
            }
            // Collision pass runs after all stones have moved; out stones are skipped.
            for (int i = 0; i < numStones; i++)
            {
                if (stonesPtr[i].isOut) continue;
                for (int j = i + 1; j < numStones; j++)
                {
                    if (stonesPtr[j].isOut) continue;
                    float dx = stonesPtr[i].position.x - stonesPtr[j].position.x;
                    float dz = stonesPtr[i].position.z - stonesPtr[j].position.z;
                    float dSq = dx * dx + dz * dz;
                    int pairIndex = i * 17 + j;
                    if (dSq < minDists[pairIndex]) minDists[pairIndex] = dSq;
                    // 0.09 is 0.3 squared, the contact distance between stone centres.
                    if (dSq < 0.09f)
                    {
                        Vector3 n = (stonesPtr[i].position - stonesPtr[j].position).normalized;
                        Vector3 relV = stonesPtr[i].velocity - stonesPtr[j].velocity;
                        float vAlong = Vector3.Dot(relV, n);
                        // Only pairs closing on each other are resolved, so touching stones that
                        // separate are left alone.
                        if (vAlong < 0)
                        {
                            float mag = math.length((float3)relV);
                            if (mag > 0.01f && (math.abs(vAlong / mag) < unstableThreshold)) isUnstable = true;
                            // Equal masses with restitution 0.98 share (1+e)/2 of the closing
                            // speed; head-on with vAlong -2 gives an impulse of 1.98 along n.
                            Vector3 impulse = n * (-(1.0f + 0.98f) * vAlong * 0.5f);
                            stonesPtr[i].velocity += impulse;
                            stonesPtr[j].velocity -= impulse;
                            // Both stones are re-woken, so a resting stone that is struck moves.
                            stonesPtr[i].isMoving = true;
                            stonesPtr[j].isMoving = true;
                        }
                    }
                }
            }
            if (hasAccidentalOut || isUnstable || !anyMoving) break;
        }

        // Near-miss check runs only when the margin exceeds contact (0.091 sits just above 0.09),
        // so RouteSafetyMargin 0 disables it.
        if (!isUnstable && safetyMarginSq > 0.091f)
        {
            float hr = math.sqrt(houseRadiusSq);
            for (int i = 1; i < numStones; i++)
            {
                // Only stones that started in front of the house are checked, against the
                // shooter's pair slot.
                if (initialStones[i].position.z >= -hr) continue;
                // The pair index is 0 * 17 + i, the shooter against stone i.
                float minD = minDists[i];
                // Passing within the margin without touching rejects the route.
                if (minD > 0.09f && minD < safetyMarginSq) { isUnstable = true; break; }
            }
        }

        // While fewer than 5 stones have been thrown, removing an opponent stone from the -10 < z
        // < -2 zone, pushing it to the edge or back line, or moving a centreline one off centre
        // rejects the shot.
        bool blockerGuard = false;
        if (totalStonesThrown < 5)
        {
            for (int i = 1; i < numStones; i++)
            {
                if (initialStones[i].team == myTeam) continue;
                float oz = initialStones[i].position.z;
                if (!initialStones[i].isOut && oz > -10f && oz < -2.0f)
                {
                    if (stonesPtr[i].isOut || math.abs(stonesPtr[i].position.x) > 2.0f || stonesPtr[i].position.z > backLineZ - 0.2f) { blockerGuard = true; break; }
                    if (math.abs(initialStones[i].position.x) <= 0.155f && math.abs(stonesPtr[i].position.x) > 0.155f) { blockerGuard = true; break; }
                }
            }
        }

        // Rejected shots score -1000000; RunSearch still picks one if every candidate is rejected.
        float f = (hasAccidentalOut || blockerGuard || isUnstable) ? -1000000f : 0f;
        float dbBase = 0f, dbAtt = 0f, dbPen = 0f;

        if (!hasAccidentalOut && !blockerGuard && !isUnstable)
        {
            // Phase by stones thrown: 0-2 phase 1, 3-6 phase 2, 7 and more phase 3.
            float phH = (totalStonesThrown <= 2) ? (isHammer ? H_p1H : L_p1H) : (totalStonesThrown <= 6 ? (isHammer ? H_p2H : L_p2H) : (isHammer ? H_p3H : L_p3H));
            float phG = (totalStonesThrown <= 2) ? (isHammer ? H_p1G : L_p1G) : (totalStonesThrown <= 6 ? (isHammer ? H_p2G : L_p2G) : (isHammer ? H_p3G : L_p3G));
            float h1 = isHammer ? H_h1 : L_h1, hS = isHammer ? H_hSucc : L_hSucc, cG = isHammer ? H_cGuard : L_cGuard, fB = isHammer ? H_fBonus : L_fBonus, cW = isHammer ? H_cover : L_cover, pB = isHammer ? H_pOppBase : L_pOppBase, pW = isHammer ? H_pOppDist : L_pOppDist, sR = isHammer ? H_spare : L_spare;
            // bS is the stone nearest the tee at the origin inside the house, -1 if none; strict <
            // gives ties to the lower index.
            int bS = -1; float bDH = 100f;
            for (int i = 0; i < numStones; i++)
            {
                if (stonesPtr[i].isOut) continue;
                float dH = stonesPtr[i].position.x * stonesPtr[i].position.x + stonesPtr[i].position.z * stonesPtr[i].position.z;
                if (dH <= houseRadiusSq && dH < bDH) { bDH = dH; bS = i; }
            }
            float hr = math.sqrt(houseRadiusSq);
            for (int i = 0; i < numStones; i++)
            {
                if (!stonesPtr[i].isOut && stonesPtr[i].team == myTeam)
                {
                    float px = stonesPtr[i].position.x, pz = stonesPtr[i].position.z;
                    float dCSq = px * px + pz * pz;
                    if (dCSq <= houseRadiusSq)
                    {
                        // Own shot stone earns h1, other own house stones hS.
                        float bV = (i == bS) ? h1 : hS;
                        float d = math.sqrt(dCSq);
                        // Distance factor runs from 1 at the tee to 0.5 at the rim; halfway out
                        // gives 0.75.
                        float dMul = 0.5f + 0.5f * (1f - d / hr);
                        // Stones past the tee line (z > 0) are scaled by the spare weight instead
                        // of 1.
                        float sp = (pz > 0f) ? sR : 1.0f;
                        float s = bV * dMul * sp * phH;
                        f += s; dbBase += s;
                        for (int j = 0; j < numStones; j++)
                        {
                            // Cover bonus is added at most once per house stone, for any own guard
                            // within 0.155 sideways in the guard zone.
                            if (j == i || stonesPtr[j].isOut || stonesPtr[j].team != myTeam || stonesPtr[j].position.z >= -2f || stonesPtr[j].position.z <= -10f || math.abs(px - stonesPtr[j].position.x) >= 0.155f) continue;
                            float ct = cW * phH; f += ct; dbBase += ct; break;
                        }
                    }
                    else if (pz < -2.0f && pz > -10f)
                    {
                        float gp = fB * phG;
                        float dCent = math.abs(px);
                        // Centre bonus falls linearly to zero at |x| = 1.
                        if (dCent < 1.0f) gp += cG * (1.0f - dCent) * phG;
                        f += gp; dbBase += gp;
                    }
                }
                else if (stonesPtr[i].team != myTeam)
                {
                    if (!stonesPtr[i].isOut)
                    {
                        float dH = stonesPtr[i].position.x * stonesPtr[i].position.x + stonesPtr[i].position.z * stonesPtr[i].position.z;
                        if (dH <= houseRadiusSq && stonesPtr[i].position.z < 0f)
                        {
                            // Opponent house stones in front of the tee are penalised, 1x at the
                            // tee down to 0.2x at the rim.
                            float dMul = 0.2f + 0.8f * (1f - math.sqrt(dH) / hr);
                            float p = -1f * (pB * phH * dMul); f += p; dbPen += p;
                        }
                    }
                    // Attack credit covers only opponent stones in play before the shot: removal
                    // earns pB, otherwise the distance pushed outward, e.g. 1.0 m to 1.5 m with pW
                    // 50000 and phH 1 gives +25000, negative if moved closer.
                    if (i > 0 && initialStones[i].team != myTeam && !initialStones[i].isOut)
                    {
                        if (stonesPtr[i].isOut) { float pts = pB * phH; f += pts; dbAtt += pts; }
                        else
                        {
                            float initD = initialStones[i].position.x * initialStones[i].position.x + initialStones[i].position.z * initialStones[i].position.z;
                            float finalD = stonesPtr[i].position.x * stonesPtr[i].position.x + stonesPtr[i].position.z * stonesPtr[i].position.z;
                            float pts = (math.sqrt(finalD) - math.sqrt(initD)) * pW * phH;
                            f += pts; dbAtt += pts;
                        }
                    }
                    // An opponent holding shot stone costs h1.
                    if (stonesPtr[i].position.x * stonesPtr[i].position.x + stonesPtr[i].position.z * stonesPtr[i].position.z <= houseRadiusSq && i == bS)
                    {
                        float pts = -1f * (h1 * phH); f += pts; dbPen += pts;
                    }
                }
            }
        }

        cand.score = f;
        cand.debug_BaseScore = dbBase;
        cand.debug_AttackBonus = dbAtt;
        cand.debug_Penalty = dbPen;
        cand.finalShooterPos = stonesPtr[0].position;
        cand.shooterOut = stonesPtr[0].isOut;
        results[index] = cand;

        // Same per-candidate offset that RunSearch reads back.
        int offset = index * 17;
        for (int i = 0; i < numStones; i++) stoneResults[offset + i] = new StoneResultData { finalPosition = stonesPtr[i].position, isOut = stonesPtr[i].isOut };
    }
}

public class AIManager : MonoBehaviour
{
    /// <summary>
    /// Fallback when the per-colour settings for the side to move is null.
    /// </summary>
    public AIScoringSettings scoringSettings;
    public AIScoringSettings redSettings;
    public AIScoringSettings yellowSettings;
    public StoneManager stoneManager;

    [Header("【探索設定】上級 (Hard) / 標準")]
    public float AngleRange = 0.5f;
    public float AngleStep = 0.05f;
    public float ForceMin = 10.2f;
    public float ForceMax = 13.8f;
    public float ForceStep = 0.1f;

    /// <summary>
    /// Value 1 selects easy steps and noise; any other value uses the hard settings.
    /// </summary>
    [Header("【AIレベル】")]
    [Tooltip("0:上級(Hard), 1:初級(Easy)")]
    public int AILevel = 0;

    [Header("【探索設定】初級 (Easy)")]
    public float EasyAngleStep = 0.1f;
    public float EasyForceStep = 0.2f;

    [Header("【誤差設定】初級 (Easy)")]
    [Tooltip("角度の誤差の標準偏差 (1σ)")]
    public float EasyAngleSigma = 1.0f;
    [Tooltip("パワーの誤差の標準偏差 (1σ)")]
    public float EasyForceSigma = 1.0f;

    [Header("【安全設定】")]
    [Tooltip("薄い当たり(不安定なショット)を除外するしきい値。0.0で除外なし、1.0で真正面以外除外。標準0.25")]
    [Range(0f, 1f)]
    public float UnstableShotThreshold = 0.25f;
    [Tooltip("安全マージン距離(m)。ハウス手前の石に対して、この距離(衝突判定0.3m + α)まで近づくルートを除外します。ガードのギリギリ横を通すのを防ぎます。例: 0.1")]
    [Range(0.0f, 0.5f)]
    public float RouteSafetyMargin;

    /// <summary>
    /// End state of the chosen shot, with the shooter listed first as "Shooter".
    /// </summary>
    public List<SimulatedStone> lastBestOutcome;
    public List<SimulatedStone> LastBestOutcome => lastBestOutcome;

    /// <summary>
    /// Candidate objects are reused: RunSearch writes score, debug values and outcome into the
    /// current best.
    /// </summary>
    private class ShotCandidate
    {
        public float force;
        public float angle;
        public float rotation;
        public float score = float.MinValue;
        public List<SimulatedStone> outcome;
        public float debug_BaseScore;
        public float debug_AttackBonus;
        public float debug_Penalty;
    }
    private void Awake()
    {
        if (stoneManager == null) stoneManager = GetComponent<StoneManager>();
    }

    public void ClearPredictionMarkers() { }
    public void VisualizePredictionError() { }

    /// <summary>
    /// isHammer is true when the side to move did not throw first, e.g. Red first and Yellow to
    /// move.
    /// </summary>
    public Vector2 CalculateOptimalLaunchParameters(Vector3 dummy)
    {
        AIScoringSettings s = (stoneManager.IsRedTurn ? redSettings : yellowSettings);
        if (s == null) s = scoringSettings;
        StoneController.Team myTeam = stoneManager.IsRedTurn ? StoneController.Team.Red : StoneController.Team.Yellow;
        bool isHammer = stoneManager.IsRedFirst != (myTeam == StoneController.Team.Red);

        var c1 = GenerateCoarseCandidates();
        var b1 = RunSearch(c1, myTeam, isHammer, s);
        var c2 = GenerateFineCandidates(b1);
        var b2 = RunSearch(c2, myTeam, isHammer, s);
        // Falls back to the coarse winner when the fine search returns null or scores lower.
        var best = (b2 == null || (b1 != null && b1.score > b2.score)) ? b1 : b2;

        lastBestOutcome = best.outcome;

        // --- 意図的な誤差の注入 (初級モード) ---
        float finalForce = best.force;
        float finalAngle = best.angle;

        // Easy mode perturbs force and angle after the search; spin is left as chosen.
        if (AILevel == 1)
        {
            finalForce += GetNormalDistributionRandom(0, EasyForceSigma);
            finalAngle += GetNormalDistributionRandom(0, EasyAngleSigma);
        }

        // 予測結果（UI表示）も、注入した誤差を含んだ値で更新する (整合性確保)
        if (lastBestOutcome != null)
        {
            // The shooter's predicted v0Mag is set to the force actually used.
            foreach (var stone in lastBestOutcome)
            {
                if (stone.name == "Shooter")
                {
                    stone.v0Mag = finalForce;
                    break;
                }
            }
        }

        // Writes the chosen shot into StoneManager as well as returning (force, angle).
        stoneManager.currentLaunchForce = finalForce;
        stoneManager.currentLaunchDirectionX = finalAngle;
        stoneManager.currentRotationSpeed = best.rotation;
        return new Vector2(finalForce, finalAngle);
    }

    /// <summary>
    /// Box-Muller: two uniform samples give one standard normal, then scaled by sigma and shifted
    /// by mean.
    /// </summary>
    private float GetNormalDistributionRandom(float mean, float sigma)
    {
        // Box-Muller Transform
        float u1 = 1.0f - UnityEngine.Random.value;
        float u2 = 1.0f - UnityEngine.Random.value;
        float randStdNormal = Mathf.Sqrt(-2.0f * Mathf.Log(u1)) * Mathf.Sin(2.0f * Mathf.PI * u2);
        return mean + sigma * randStdNormal;
    }

    /// <summary>
    /// Returns null on an empty list or missing stoneSettings; native arrays are released in
    /// finally on every path.
    /// </summary>
    private ShotCandidate RunSearch(List<ShotCandidate> candidates, StoneController.Team myTeam, bool isHammer, AIScoringSettings s)
    {
        if (candidates.Count == 0) return null;
        if (stoneManager.stoneSettings == null) { Debug.LogError("[AIManager] stoneSettings (StoneController) is missing on StoneManager!"); return null; }
        int count = candidates.Count;
        var ca = new NativeArray<ShotJobData>(count, Allocator.TempJob);
        var res = new NativeArray<ShotJobData>(count, Allocator.TempJob);
        
        // Stones beyond z -35 still in play form the board; order is unsorted, but the same list
        // maps outcome indexes back to names.
        var boardStones = UnityEngine.Object.FindObjectsByType<StoneController>(FindObjectsSortMode.None).Where(st => st != null && !st.IsOut && st.transform.position.z > -35f).ToList();
        var init = new NativeArray<StonePhysicsData>(boardStones.Count + 1, Allocator.TempJob);
        // 17 result slots per candidate, matching the job's stride.
        var sRes = new NativeArray<StoneResultData>(count * 17, Allocator.TempJob);

        try
        {
            for (int i = 0; i < count; i++)
                ca[i] = new ShotJobData { force = candidates[i].force, angle = candidates[i].angle, rotation = candidates[i].rotation };

            init[0] = new StonePhysicsData { position = stoneManager.StoneSpawnPosition, team = myTeam, isMoving = true };
            for (int i = 0; i < boardStones.Count; i++)
                init[i + 1] = new StonePhysicsData { position = boardStones[i].transform.position, team = boardStones[i].MyTeam, isMoving = false };

            var ps = stoneManager.stoneSettings;
            float currentSafetyDist = 0.3f + RouteSafetyMargin;
            var job = new StoneSimulationJob { candidates = ca, initialStones = init, numStones = boardStones.Count + 1, dt = Time.fixedDeltaTime,
                friction = ps.FrictionFactor, qDrag = ps.QuadraticDragCoefficient, rotDamping = ps.RotationDampingFactor, curlBase = ps.CurlFactor,
                v0Min = ps.V0MinForDamping, v0Max = ps.V0MaxForDamping, curlDampingScale = ps.CurlDampingScale, lowSpeedThreshold = ps.LowSpeedThreshold,
                lowSpeedBrake = ps.LowSpeedBrakeScale, backLineZ = ps.BackLineZ,
                houseRadiusSq = stoneManager.HouseRadiusSquared, maxLaunchForce = stoneManager.MaxLaunchForce, unstableThreshold = UnstableShotThreshold,
                safetyMarginSq = currentSafetyDist * currentSafetyDist,
                myTeam = myTeam, isHammer = isHammer, totalStonesThrown = stoneManager.TotalStonesThrown,
                L_h1 = s.leadParams.houseNo1.value, L_hSucc = s.leadParams.houseSuccessive.value, L_cGuard = s.leadParams.centerGuard.value, L_tOver = s.leadParams.teeLineOver.value, L_p1G = s.leadParams.phase1GuardMul.value, L_p1H = s.leadParams.phase1HouseMul.value, L_p2G = s.leadParams.phase2GuardMul.value, L_p2H = s.leadParams.phase2HouseMul.value, L_p3G = s.leadParams.phase3GuardMul.value, L_p3H = s.leadParams.phase3HouseMul.value, L_fBonus = s.leadParams.frontBonus.value, L_cover = s.leadParams.coverRateWeight.value, L_pOppBase = s.leadParams.opponentPressureBase.value, L_pOppDist = s.leadParams.opponentPressureDistanceWeight.value, L_spare = s.leadParams.spare.value,
                H_h1 = s.hammerParams.houseNo1.value, H_hSucc = s.hammerParams.houseSuccessive.value, H_cGuard = s.hammerParams.centerGuard.value, H_tOver = s.hammerParams.teeLineOver.value, H_p1G = s.hammerParams.phase1GuardMul.value, H_p1H = s.hammerParams.phase1HouseMul.value, H_p2G = s.hammerParams.phase2GuardMul.value, H_p2H = s.hammerParams.phase2HouseMul.value, H_p3G = s.hammerParams.phase3GuardMul.value, H_p3H = s.hammerParams.phase3HouseMul.value, H_fBonus = s.hammerParams.frontBonus.value, H_cover = s.hammerParams.coverRateWeight.value, H_pOppBase = s.hammerParams.opponentPressureBase.value, H_pOppDist = s.hammerParams.opponentPressureDistanceWeight.value, H_spare = s.hammerParams.spare.value,
                results = res, stoneResults = sRes };

            // Batches of 64; Complete blocks until every candidate is scored.
            job.Schedule(count, 64).Complete();

            ShotCandidate best = null;
            float maxS = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                // Strict > keeps the earliest of tied candidates.
                if (res[i].score > maxS)
                {
                    maxS = res[i].score;
                    best = candidates[i];
                    best.score = res[i].score;
                    best.debug_BaseScore = res[i].debug_BaseScore;
                    best.debug_AttackBonus = res[i].debug_AttackBonus;
                    best.debug_Penalty = res[i].debug_Penalty;
                    best.outcome = new List<SimulatedStone>();
                    int off = i * 17;
                    for (int j = 0; j < job.numStones; j++) best.outcome.Add(new SimulatedStone { name = (j == 0) ? "Shooter" : boardStones[j - 1].name, position = sRes[off + j].finalPosition, isOut = sRes[off + j].isOut, team = (j == 0) ? myTeam : boardStones[j - 1].MyTeam });
                }
            }
            return best;
        }
        finally
        {
            ca.Dispose(); res.Dispose(); init.Dispose(); sRes.Dispose();
        }
    }

    private List<ShotCandidate> GenerateCoarseCandidates()
    {
        var cs = new List<ShotCandidate>();
        // Easy level searches with coarser steps.
        float stepA = (AILevel == 1) ? EasyAngleStep : AngleStep;
        float stepF = (AILevel == 1) ? EasyForceStep : ForceStep;

        // Each grid point is added twice, once per spin of ±50; defaults give about 21 angles by
        // 37 forces, roughly 1500 candidates.
        for (float a = -AngleRange; a <= AngleRange; a += stepA)
            for (float f = ForceMin; f <= ForceMax; f += stepF)
                { cs.Add(new ShotCandidate { force = f, angle = a, rotation = 50f }); cs.Add(new ShotCandidate { force = f, angle = a, rotation = -50f }); }
        return cs;
    }

    /// <summary>
    /// Up to a 5 by 5 grid of half steps around the coarse winner with its spin, e.g. angle 0.1 and
    /// step 0.05 give 0.05, 0.075 ... 0.15.
    /// </summary>
    private List<ShotCandidate> GenerateFineCandidates(ShotCandidate b)
    {
        var cs = new List<ShotCandidate>();
        // An empty list makes RunSearch return null.
        if (b == null) return cs;
        
        float stepA = (AILevel == 1) ? EasyAngleStep : AngleStep;
        float stepF = (AILevel == 1) ? EasyForceStep : ForceStep;

        for (float a = b.angle - stepA; a <= b.angle + stepA; a += stepA * 0.5f)
            for (float f = b.force - stepF; f <= b.force + stepF; f += stepF * 0.5f)
                cs.Add(new ShotCandidate { force = f, angle = a, rotation = b.rotation });
        return cs;
    }
}
