/*
 * Predicts a curling stone's path by stepping StoneController.UpdateStonePhysics at the fixed
 * timestep, using the scene StoneController's tuning values and StoneManager.MaxLaunchForce.
 * UpdateTrajectory draws the shooter's path on this object's LineRenderer. When the difficulty
 * slider reads 2, it also tests each step against every stone in the scene; the first touch runs
 * one collision and draws the struck stone's path on targetLineRenderer. GetPredictedDistanceZ
 * repeats the same integration without collisions and returns only the forward distance.
 * ClearTrajectory empties both lines.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(LineRenderer))]
public class TrajectoryPredictor : MonoBehaviour
{
    /// <summary>
    /// Always present because of RequireComponent; draws the shooter's predicted path.
    /// </summary>
    private LineRenderer lineRenderer;
    /// <summary>
    /// Only MaxLaunchForce is read from it, to scale the sideways launch speed.
    /// </summary>
    private StoneManager stoneManager;

    /// <summary>
    /// maxSteps caps the shooter simulation; at a 0.02 s fixed step, 1500 steps cover 30 simulated
    /// seconds.
    /// </summary>
    [Header("シミュレーション設定")]
    public int maxSteps = 1500;
    public int maxTargetSteps = 1500; // 飛ばされた石の軌道予測用

    [Header("参照設定")]
    public StoneController stoneSettings;

    [Header("表示設定")]
    [Tooltip("予測線の太さ（デフォルト値）")]
    public float lineWidth = 0.3f;

    [Header("v10.10.0 衝突予測設定")]
    [Tooltip("ターゲット（当てられた石）用のLineRenderer")]
    public LineRenderer targetLineRenderer;

    /// <summary>
    /// Physics constants come from stoneSettings, so when none is assigned the first
    /// StoneController found in the scene is used.
    /// </summary>
    private void Awake()
    {
        lineRenderer = GetComponent<LineRenderer>();
        // StoneManagerは値を取得するためだけに必要
        stoneManager = FindFirstObjectByType<StoneManager>();

        if (stoneSettings == null)
        {
            stoneSettings = FindFirstObjectByType<StoneController>();
        }

        // 初期化時に幅を適用
        SetLineWidth(lineWidth);
        // Starts empty so no line shows until UpdateTrajectory runs.
        lineRenderer.positionCount = 0;
    }

    public void SetLineWidth(float width)
    {
        // Fetched here too, so this can be called before Awake has run.
        if (lineRenderer == null) lineRenderer = GetComponent<LineRenderer>();

        lineRenderer.startWidth = width;
        lineRenderer.endWidth = width;

        if (targetLineRenderer != null)
        {
            targetLineRenderer.startWidth = width;
            targetLineRenderer.endWidth = width;
        }
    }

    /// <summary>
    /// StoneControllerの物理計算を直接使用して軌道をシミュレート
    /// </summary>
    public void UpdateTrajectory(Vector3 startPos, float force, float directionX, float rotation, float curlScale)
    {
        // Returns early without clearing, so any previously drawn line stays visible.
        if (stoneSettings == null || lineRenderer == null || stoneManager == null) return;

        // 難易度を取得
        int currentLevel = 0; // デフォルトはLevel1
        // A missing UI or slider leaves the level at 0, which turns off collision prediction.
        GameUIManager uiManager = FindFirstObjectByType<GameUIManager>();
        if (uiManager != null && uiManager.DifficultySlider != null)
        {
            currentLevel = (int)uiManager.DifficultySlider.value;
        }

        float stoneY = 0.055f;
        Vector3 currentPos = new Vector3(startPos.x, stoneY, startPos.z);

        // 初速度ベクトル
        float lateralVelocity = directionX * (force / stoneManager.MaxLaunchForce);
        Vector3 currentVelocity = new Vector3(lateralVelocity, 0, force);

        float dt = Time.fixedDeltaTime;
        // The rotation input is scaled by the step length, so rotation 50 at dt 0.02 starts the
        // spin at 1.0.
        float angularVelocityY = rotation * dt;
        float v0Magnitude = currentVelocity.magnitude;

        List<Vector3> points = new List<Vector3>();
        List<Vector3> targetPoints = new List<Vector3>();

        // Squared so each step compares sqrMagnitude and avoids a square root.
        float minSpeedThresholdSqr = stoneSettings.MinSpeedThresholdForStop * stoneSettings.MinSpeedThresholdForStop;
        // The start point sits 0.01 above stone height, while later points sit 0.08 above.
        points.Add(new Vector3(currentPos.x, stoneY + 0.01f, currentPos.z));

        // ターゲット候補となる石を取得
        StoneController[] stones = FindObjectsByType<StoneController>(FindObjectsSortMode.None);
        StoneController hitTarget = null;

        for (int i = 0; i < maxSteps; i++)
        {
            // The path ends once the speed falls below MinSpeedThresholdForStop.
            if (currentVelocity.sqrMagnitude < minSpeedThresholdSqr) break;

            // StoneController.UpdateStonePhysics を呼び出す
            var result = StoneController.UpdateStonePhysics(
                currentVelocity, angularVelocityY, dt, stoneSettings.FrictionFactor,
                stoneSettings.QuadraticDragCoefficient, stoneSettings.RotationDampingFactor, stoneSettings.CurlFactor,
                v0Magnitude, stoneSettings.V0MinForDamping, stoneSettings.V0MaxForDamping, stoneSettings.CurlDampingScale,
                1.0f, stoneSettings.LowSpeedThreshold, stoneSettings.LowSpeedBrakeScale
            );

            // Any vertical velocity is dropped, keeping the simulation on the ice plane.
            currentVelocity = new Vector3(result.velocity.x, 0, result.velocity.z);
            angularVelocityY = result.angularVelocityY;
            currentPos += currentVelocity * dt;
            currentPos.y = stoneY;

            // ターゲット石との衝突を判定 (Level 3)
            if (currentLevel == 2 && hitTarget == null) // Level 3 (Index 2)
            {
                foreach (var stone in stones)
                {
                    // Skips destroyed, out and far-back (z < -35) stones.
                    if (stone == null || stone.IsOut || stone.transform.position.z < -35f) continue;

                    // 各石の現在位置を使用
                    Vector3 otherPos = new Vector3(stone.transform.position.x, stoneY, stone.transform.position.z);

                    // A hit means the centres are under 0.3 apart in XZ, with both points at the
                    // same height.
                    if (Vector3.Distance(currentPos, otherPos) < 0.3f) // 仮の距離判定
                    {
                        hitTarget = stone;

                        // 衝突応答シミュレーション
                        Vector3 normal = (currentPos - otherPos).normalized;
                        normal.y = 0; normal.Normalize();

                        // ターゲットは静止していると仮定
                        StoneController.CollisionResult collisionResult = StoneController.CalculateCollision(
                            currentVelocity, Vector3.zero, normal, stoneSettings.RestitutionCoefficient
                        );

                        // シューターの速度を更新
                        currentVelocity = new Vector3(collisionResult.v1After.x, 0, collisionResult.v1After.z);

                        // ターゲットの軌道をシミュレート
                        Vector3 targetVelocity = new Vector3(collisionResult.v2After.x, 0, collisionResult.v2After.z);
                        // Fills targetPoints once. Without a hit that list stays empty, and the
                        // target line is cleared below.
                        SimulateTargetTrajectory(otherPos, targetVelocity, targetPoints);

                        // Leaves only the stone loop; the shooter keeps moving with its
                        // post-collision velocity.
                        break; // 衝突判定は1回のみ
                    }
                }
            }

            points.Add(new Vector3(currentPos.x, stoneY + 0.08f, currentPos.z));

            // Stops one unit past the back line, so a shot that travels too far ends there.
            if (currentPos.z > stoneSettings.BackLineZ + 1.0f) break;
        }

        // シューターの軌道を描画
        lineRenderer.positionCount = points.Count;
        lineRenderer.SetPositions(points.ToArray());

        // ターゲットの軌道を描画
        if (targetLineRenderer != null)
        {
            // Set every call, so a stale target path disappears when this prediction has no hit.
            targetLineRenderer.positionCount = targetPoints.Count;
            targetLineRenderer.SetPositions(targetPoints.ToArray());
        }
    }

    /// <summary>
    /// 物理法則に基づいた最終的な予測飛距離（Z座標の変化量）を計算して返す
    /// </summary>
    public float GetPredictedDistanceZ(Vector3 startPos, float force, float directionX, float rotation)
    {
        // Missing references give 0 rather than a prediction.
        if (stoneSettings == null || stoneManager == null) return 0f;

        float stoneY = 0.055f;
        Vector3 currentPos = new Vector3(startPos.x, stoneY, startPos.z);

        // 初速度ベクトル
        float lateralVelocity = directionX * (force / stoneManager.MaxLaunchForce);
        Vector3 currentVelocity = new Vector3(lateralVelocity, 0, force);

        float dt = Time.fixedDeltaTime;
        float angularVelocityY = rotation * dt;
        float v0Magnitude = currentVelocity.magnitude;

        float minSpeedThresholdSqr = stoneSettings.MinSpeedThresholdForStop * stoneSettings.MinSpeedThresholdForStop;

        // Same integration as UpdateTrajectory but without collisions or drawing. For example, a
        // stone starting at z = 0 and stopping at z = 28 returns 28.
        for (int i = 0; i < maxSteps; i++)
        {
            if (currentVelocity.sqrMagnitude < minSpeedThresholdSqr) break;

            var result = StoneController.UpdateStonePhysics(
                currentVelocity, angularVelocityY, dt, stoneSettings.FrictionFactor,
                stoneSettings.QuadraticDragCoefficient, stoneSettings.RotationDampingFactor, stoneSettings.CurlFactor,
                v0Magnitude, stoneSettings.V0MinForDamping, stoneSettings.V0MaxForDamping, stoneSettings.CurlDampingScale,
                1.0f, stoneSettings.LowSpeedThreshold, stoneSettings.LowSpeedBrakeScale
            );

            currentVelocity = new Vector3(result.velocity.x, 0, result.velocity.z);
            angularVelocityY = result.angularVelocityY;
            currentPos += currentVelocity * dt;

            // A shot that passes the back line reports about BackLineZ + 1 minus the start z.
            if (currentPos.z > stoneSettings.BackLineZ + 1.0f) break;
        }

        // Only forward travel is returned; sideways curl is not included.
        return currentPos.z - startPos.z;
    }

    // 飛ばされた石の軌道をシミュレートし、点を追加
    private void SimulateTargetTrajectory(Vector3 startPos, Vector3 initialVelocity, List<Vector3> points)
    {
        float stoneY = 0.055f;
        Vector3 currentPos = new Vector3(startPos.x, stoneY, startPos.z);
        Vector3 currentVelocity = new Vector3(initialVelocity.x, 0, initialVelocity.z);
        float dt = Time.fixedDeltaTime;
        float minSpeedThresholdSqr = stoneSettings.MinSpeedThresholdForStop * stoneSettings.MinSpeedThresholdForStop;

        // 衝突地点を起点として追加
        points.Add(new Vector3(currentPos.x, stoneY + 0.01f, currentPos.z));

        // The struck stone gets no spin, so the rotation damping, curl and curl damping inputs are
        // passed as 0.
        for (int i = 0; i < maxTargetSteps; i++)
        {
            if (currentVelocity.sqrMagnitude < minSpeedThresholdSqr) break;

            // StoneController.UpdateStonePhysics を呼び出す (回転は0)
            var result = StoneController.UpdateStonePhysics(
                currentVelocity, 0f, dt, stoneSettings.FrictionFactor,
                stoneSettings.QuadraticDragCoefficient, 0f, 0f,
                currentVelocity.magnitude, // 減衰ロジックは無効化（回転0なので影響なし）
                stoneSettings.V0MinForDamping, stoneSettings.V0MaxForDamping, 0f, // CurlDampingScale=0
                1.0f, stoneSettings.LowSpeedThreshold, stoneSettings.LowSpeedBrakeScale
            );

            currentVelocity = new Vector3(result.velocity.x, 0, result.velocity.z);
            currentPos += currentVelocity * dt;
            currentPos.y = stoneY;

            points.Add(new Vector3(currentPos.x, stoneY + 0.08f, currentPos.z));

            // ハウス外に出たら終了
            if (currentPos.z > stoneSettings.BackLineZ + 1.0f || Mathf.Abs(currentPos.x) > 2.2f) break;
        }
    }

    /// <summary>
    /// Hides both paths by setting their point counts to zero; either renderer may be absent.
    /// </summary>
    public void ClearTrajectory()
    {
        if (lineRenderer != null)
        {
            lineRenderer.positionCount = 0;
        }
        if (targetLineRenderer != null)
        {
            targetLineRenderer.positionCount = 0;
        }
    }
}
