/*
 * Holds one curling stone's motion state and drives its visuals, sounds, camera hand-off, out
 * animation and rank label. It also provides static functions with no side effects for a single
 * physics step and a two-stone collision. Velocities computed elsewhere come in through
 * UpdatePhysicalState or OnCollision. This class only integrates LogicalPosition and keeps the
 * previous position, so Update can draw the transform between fixed steps. Sweep strength changes
 * the friction and curl returned by GetFriction and GetCurlFactor, and it sets the sweep loop's
 * volume. SetOut is one-way: it notifies the manager, stops the camera and audio, lifts the stone
 * and destroys the GameObject.
 */
using UnityEngine;
using System.Collections;
using TMPro;

/// <summary>
/// 石のロジック
/// - 見た目は Update で Interpolate して滑らかに
/// - 純粋ロジックは Manager から直接呼ばれる
/// </summary>
public class StoneController : MonoBehaviour
{
    public enum Team
    {
        Red,
        Yellow
    }

    [Header("チーム設定")]
    public Team MyTeam = Team.Red;

    [Header("物理定数（StoneManagerが参照用）")]
    [Range(0.99f, 1.0f)]
    public float FrictionFactor = 0.99586f; // 基本摩擦
    [Range(0.001f, 0.05f)]
    public float QuadraticDragCoefficient = 0.01f; // 二次効果の抵抗係数
    public float LowSpeedThreshold = 0.2f; // 低速時のブレーキ開始閾値
    public float LowSpeedBrakeScale = 0.2f; // 低速時のブレーキ倍率
    [Range(0.01f, 0.1f)]
    public float RotationDampingFactor = 0.02f; // 回転の減衰係数
    [Range(0.01f, 0.1f)]
    public float CurlFactor = 0.03f; // 回転によるカーブ係数
    /// <summary>
    /// With the default CurlDampingScale of 1, a launch speed of 11 or less gets full curl, 13 gets
    /// about half, and 15 or more drops to the 0.1 floor.
    /// </summary>
    public float V0MinForDamping = 11.0f; // 抑制開始速度
    public float V0MaxForDamping = 15.0f; // 最大抑制速度
    [Range(0f, 1f)]
    public float CurlDampingScale = 1.0f; // 速度による抑制度合い [0.0 ~ 1.0]

    [Range(0f, 1f)]
    public float RestitutionCoefficient = 0.98f; // 反発係数
    [Header("★見た目調整★")]
    public float YOffset;
    [Header("スイープ設定")]
    [Range(0.99f, 1.00f)]
    public float SweepFrictionFactor = 0.9965f;
    [Range(0f, 0.1f)]
    public float SweepCurlFactor = 0.01f;
    /// <summary>
    /// Sweeping changes friction and curl only once LogicalPosition.z is greater than this value.
    /// </summary>
    public float DeliveryHogLineZ = -28.0f;
    [Range(0f, 1f)]
    public float SweepVolume = 1.0f;
    public AudioClip SweepClip;
    private bool isSweeping = false;

    [Header("アニメーション設定")]
    public float LiftHeight = 0.5f;
    public float LiftSpeed = 1f;
    public float DisappearDelay = 1f;
    public float MinSpeedThresholdForStop = 0.01f; // ほぼ停止とみなす速度閾値

    [Header("アウト判定用座標（Managerが参照用）")]
    public float HogLineZ = -6.231f;
    public float BackLineZ = 1.984f;

    [Header("オーディオ設定")]
    public AudioSource StoneAudioSource;
    private AudioSource collisionAudioSource;
    private AudioSource sweepAudioSource;
    public AudioClip SlidingClip;
    public AudioClip CollisionClip;

    [Header("音量調整設定")]
    public float SlidingVolumeMax = 1.0f;
    public float VolumeSensitivity = 0.2f;
    public float VolumeAttenuationCurve = 0.5f;
    public float CollisionVolumeSensitivity = 0.5f;

    [Header("UI表示設定")]
    public TextMeshProUGUI RankDisplayComponent;
    private TextMeshPro RankDisplayComponent3D;

    /// <summary>
    /// Set at launch. On a collision it is overwritten only while still below 0.1, so a stone
    /// struck from rest records its post-impact speed.
    /// </summary>
    public float initialVelocityMagnitude = 0.0f;
    private float currentSweepStrength = 0f;

    // 状態
    private bool isLaunched = false;
    private bool isOut = false;

    private StoneManager stoneManager;
    private CameraController mainCameraController;
    private bool cameraStopTriggered = false;
    private bool cameraFollowStarted = false;

    // ===== Snooker-style logical position and velocity =====
    public Vector3 LogicalPosition { get; private set; }
    public Vector3 PrevLogicalPosition { get; private set; }
    public Vector3 CurrentVelocity { get; private set; }
    public float CurrentAngularVelocityY { get; private set; } // 回転速度 (rad/sec)

    /// <summary>
    /// Compares squared values, so with the 0.01 default any speed above 0.01 counts as moving.
    /// </summary>
    public bool IsMovingPhysically => CurrentVelocity.sqrMagnitude > MinSpeedThresholdForStop * MinSpeedThresholdForStop;
    public bool IsOut => isOut;
    public bool IsAnimatingOut { get; private set; } = false;

    private void OnEnable()
    {
        // Awake runs before the first OnEnable, so stoneManager is available here. In evolution
        // mode the stone disables itself, hides its first child mesh renderer and silences its
        // loops.
        if (stoneManager != null && stoneManager.evolutionManager != null && stoneManager.evolutionManager.isEvolutionActive)
        {
            this.enabled = false;
            MeshRenderer mr = GetComponentInChildren<MeshRenderer>();
            if (mr != null) mr.enabled = false;
            StopAudioManual();
        }
    }

    public void SetSweepStrength(float strength)
    {
        // Clamped to 0..1 so it can serve directly as the Lerp weight in GetFriction and
        // GetCurlFactor and as a volume factor.
        currentSweepStrength = Mathf.Clamp01(strength);
        isSweeping = currentSweepStrength > 0f;
        
        if (sweepAudioSource != null && SweepClip != null)
        {
            // The sweep loop plays only while the stone moves and is not out. Otherwise it is
            // stopped, even if strength is above zero.
            if (isSweeping && IsMovingPhysically && !isOut)
            {
                if (!sweepAudioSource.isPlaying)
                {
                    sweepAudioSource.clip = SweepClip;
                    sweepAudioSource.Play();
                }
                float seVol = AudioManager.Instance != null ? AudioManager.Instance.seVolume : 1f;
                sweepAudioSource.volume = currentSweepStrength * SweepVolume * seVol;
            }
            else
            {
                sweepAudioSource.Stop();
            }
        }
    }

    private void Awake()
    {
        mainCameraController = FindFirstObjectByType<CameraController>();
        stoneManager = FindFirstObjectByType<StoneManager>();

        // A kinematic, gravity-free body means the only motion is the position written in Update
        // and by the out animation.
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
        }

        // Snapping to YOffset and making both logical positions equal means the first interpolated
        // frame shows no jump.
        Vector3 pos = transform.position;
        pos.y = YOffset;
        transform.position = pos;
        LogicalPosition = pos;
        PrevLogicalPosition = pos;

        // These sources are added only when StoneAudioSource is assigned. Without it, both fields
        // stay null and collision and sweep sounds are skipped. A separate one-shot source keeps
        // impacts from cutting the sliding loop.
        if (StoneAudioSource != null)
        {
            collisionAudioSource = gameObject.AddComponent<AudioSource>();
            collisionAudioSource.playOnAwake = false;
            collisionAudioSource.spatialBlend = StoneAudioSource.spatialBlend;

            sweepAudioSource = gameObject.AddComponent<AudioSource>();
            sweepAudioSource.playOnAwake = false;
            sweepAudioSource.loop = true;
            sweepAudioSource.volume = SweepVolume;
        }

        // Searches inactive children too. The 3D TextMeshPro is used only when no UI text exists,
        // and HideRank and SetRankText follow the same priority.
        RankDisplayComponent = GetComponentInChildren<TextMeshProUGUI>(true);
        if (RankDisplayComponent == null)
        {
            RankDisplayComponent3D = GetComponentInChildren<TextMeshPro>(true);
        }
        HideRank();
    }

    private void FixedUpdate()
    {
    }

    private void Update()
    {
        // In evolution mode the transform snaps to the logical position, skipping interpolation,
        // spin, audio and camera work.
        if (stoneManager != null && stoneManager.evolutionManager != null && stoneManager.evolutionManager.isEvolutionActive)
        {
            transform.position = LogicalPosition;
            return;
        }

        // Once out, HandleOutAnimation moves the transform, and interpolating here would fight the
        // lift.
        if (isOut || IsAnimatingOut)
        {
            return;
        }

        // 1. Position Interpolation
        float tween = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
        tween = Mathf.Clamp01(tween);
        transform.position = Vector3.Lerp(PrevLogicalPosition, LogicalPosition, tween);

        // 2. Visual Rotation (Spin Effect)
        if (IsMovingPhysically)
        {
            // 見た目の回転はこれまで通り（3倍はわざと）
            float rotAmount = CurrentAngularVelocityY * (Time.deltaTime / Time.fixedDeltaTime) * 3f;
            transform.Rotate(Vector3.up, rotAmount, Space.World);

            // 3. Audio State Processing
            UpdateAudioState();

            // 4. Camera Control
            if (isLaunched && !cameraStopTriggered && !cameraFollowStarted)
            {
                mainCameraController?.StartFollow(transform);
                cameraFollowStarted = true;
            }

            if (isLaunched && !cameraStopTriggered && LogicalPosition.z > HogLineZ)
            {
                mainCameraController?.StopFollow();
                cameraStopTriggered = true;
            }
        }
        else
        {
            // Below the stop threshold, both loops are stopped each frame. Collision one-shots are
            // left to finish.
            if (StoneAudioSource != null && StoneAudioSource.isPlaying) StoneAudioSource.Stop();
            if (sweepAudioSource != null && sweepAudioSource.isPlaying) sweepAudioSource.Stop();
        }
    }

    /// <summary>
    /// StoneManager の FixedUpdate から計算された結果を反映する
    /// </summary>
    public void UpdatePhysicalState(Vector3 newVelocity, float newAngularVelocityY, float dt)
    {
        // The previous position must be saved before advancing, or Update would interpolate
        // between identical points. Position uses the new velocity: (0,0,2) with dt 0.02 moves z
        // by 0.04.
        CurrentVelocity = newVelocity;
        CurrentAngularVelocityY = newAngularVelocityY;

        PrevLogicalPosition = LogicalPosition;
        LogicalPosition += CurrentVelocity * dt;
    }

    public void SetLogicalPosition(Vector3 pos)
    {
        // Forcing Prev to equal the new position makes a teleport appear instantly instead of
        // sliding across the sheet.
        pos.y = YOffset;
        LogicalPosition = pos;
        PrevLogicalPosition = pos;
    }

    // Managerから各石のパラメータを計算するために呼ばれます
    public float GetFriction(StoneController settings)
    {
        // Position and sweep strength come from this stone, while constants come from settings. At
        // strength 0.5, 0.99586 and 0.9965 blend to 0.99618. Before DeliveryHogLineZ, sweeping is
        // ignored.
        if (LogicalPosition.z > DeliveryHogLineZ)
        {
            return Mathf.Lerp(settings.FrictionFactor, settings.SweepFrictionFactor, currentSweepStrength);
        }
        return settings.FrictionFactor;
    }

    public float GetCurlFactor(StoneController settings)
    {
        if (LogicalPosition.z > DeliveryHogLineZ)
        {
            // Same blend for curl: 0.03 and 0.01 at strength 0.5 give 0.02.
            return Mathf.Lerp(settings.CurlFactor, settings.SweepCurlFactor, currentSweepStrength);
        }
        return settings.CurlFactor;
    }

    /// <summary>
    /// 石同士の衝突反応を適用した後のイベントハンドラ
    /// </summary>
    public void OnCollision(Vector3 newVelocity, StoneController other, Vector3 normal)
    {
        // Only velocity is replaced. Position and angular velocity are kept.
        CurrentVelocity = newVelocity;

        if (initialVelocityMagnitude < 0.1f)
        {
            initialVelocityMagnitude = CurrentVelocity.magnitude;
        }

        if (collisionAudioSource != null && CollisionClip != null)
        {
            // Uses the normal component of the relative velocity. A relative speed of 1.2 with
            // sensitivity 0.5 and seVol 1 plays at 0.6, and hard hits clamp to 1.
            float relativeVelocity = Mathf.Abs(Vector3.Dot(newVelocity - other.CurrentVelocity, normal));
            float seVol = AudioManager.Instance != null ? AudioManager.Instance.seVolume : 1f;
            float impactVolume = Mathf.Clamp01(relativeVelocity * CollisionVolumeSensitivity * seVol);
            collisionAudioSource.PlayOneShot(CollisionClip, impactVolume);
        }
    }

    private void UpdateAudioState()
    {
        if (StoneAudioSource != null && SlidingClip != null)
        {
            if (!StoneAudioSource.isPlaying)
            {
                StoneAudioSource.clip = SlidingClip;
                StoneAudioSource.Play();
            }

            // Speed 2 times sensitivity 0.2 gives 0.4, and 0.4 to the power 0.5 is about 0.632 of
            // SlidingVolumeMax. With these defaults, any speed of 5 or more is full volume.
            float velocity = CurrentVelocity.magnitude;

            float sensitiveFactor = velocity * VolumeSensitivity;
            float loudness = Mathf.Pow(Mathf.Clamp01(sensitiveFactor), VolumeAttenuationCurve);

            float targetVolume = loudness * SlidingVolumeMax;

            float seVol = AudioManager.Instance != null ? AudioManager.Instance.seVolume : 1f;
            StoneAudioSource.volume = Mathf.Clamp01(targetVolume * seVol);
        }
        
        // Only refreshes the volume. Starting and stopping the sweep loop happens in
        // SetSweepStrength and SetSweeping.
        if (isSweeping && sweepAudioSource != null && sweepAudioSource.isPlaying)
        {
            float seVol = AudioManager.Instance != null ? AudioManager.Instance.seVolume : 1f;
            sweepAudioSource.volume = currentSweepStrength * SweepVolume * seVol;
        }
    }

    public void LaunchStone(float force, float directionX, float rotationSpeed)
    {
        // force becomes the z speed and directionX the x speed, with y always zero. Spin is stored
        // as rotationSpeed times fixedDeltaTime.
        isLaunched = true;
        isOut = false;
        cameraStopTriggered = false;
        // Following starts directly below, so marking it started keeps Update from starting it
        // again.
        cameraFollowStarted = true;

        CurrentVelocity = new Vector3(directionX, 0, force);
        initialVelocityMagnitude = CurrentVelocity.magnitude;
        CurrentAngularVelocityY = rotationSpeed * Time.fixedDeltaTime;

        if (mainCameraController != null)
        {
            mainCameraController.StartFollow(transform);
        }
    }

    public void ResetForLaunch()
    {
        // The logical position is copied from the current transform, so the caller must place the
        // transform before calling.
        gameObject.SetActive(true);
        isLaunched = false;
        isOut = false;
        cameraStopTriggered = false;
        isSweeping = false;
        initialVelocityMagnitude = 0.0f;
        CurrentVelocity = Vector3.zero;
        CurrentAngularVelocityY = 0f;

        // ここでリセットされた後に、すぐ次の Manager フレームに向かうように初期座標を同期
        LogicalPosition = transform.position;
        PrevLogicalPosition = transform.position;

        IsAnimatingOut = false;
        HideRank();
    }

    /// <summary>
    /// Toggles the flag and loop without touching currentSweepStrength, so friction and curl are
    /// unchanged and the volume stays as last set.
    /// </summary>
    public void SetSweeping(bool active)
    {
        isSweeping = active;
        if (sweepAudioSource != null && SweepClip != null)
        {
            if (active && IsMovingPhysically && !isOut)
            {
                if (!sweepAudioSource.isPlaying)
                {
                    sweepAudioSource.clip = SweepClip;
                    sweepAudioSource.Play();
                }
            }
            else
            {
                sweepAudioSource.Stop();
            }
        }
    }

    public void CheckStoppedBoundary(float limitHogLineZ)
    {
        // Only launched stones can fail. A stone at or short of the limit is marked out, and
        // ForceStateAsOnBoard counts as launched.
        if (isOut) return;

        // ここで「停止したか」の判定は Manager 側で FixedUpdate の結果を参照して行ってもいいが、
        // 既存の Manager のフローに合わせて、Manager 側で停止判定と Out 判定を行います。
        if (isLaunched && LogicalPosition.z <= limitHogLineZ)
        {
            SetOut("Hog Line Violation");
        }
    }

    /// <summary>
    /// Marks the stone as launched and at rest, with the camera stop already set, so it can be
    /// struck and judged without camera follow.
    /// </summary>
    public void ForceStateAsOnBoard()
    {
        isLaunched = true;
        isOut = false;
        cameraStopTriggered = true;
        CurrentVelocity = Vector3.zero;
        CurrentAngularVelocityY = 0f;

        Vector3 pos = transform.position;
        pos.y = YOffset;
        transform.position = pos;
        LogicalPosition = pos;
        PrevLogicalPosition = pos;

        HideRank();
    }

    public void SetOut(string reason)
    {
        // The guard ensures a second call does nothing. reason is not used.
        if (isOut) return;
        isOut = true;
        stoneManager?.NotifyStoneOut(this.gameObject);
        mainCameraController?.StopFollow();

        if (StoneAudioSource != null) StoneAudioSource.Stop();
        if (sweepAudioSource != null) sweepAudioSource.Stop();

        StartCoroutine(HandleOutAnimation());
    }

    private IEnumerator HandleOutAnimation()
    {
        IsAnimatingOut = true;

        // Rises at LiftSpeed to LiftHeight above the current spot. With defaults that takes half a
        // second, then DisappearDelay, then the stone is destroyed.
        Vector3 target = transform.position + Vector3.up * LiftHeight;
        while (transform.position.y < target.y)
        {
            transform.position = Vector3.MoveTowards(transform.position, target, LiftSpeed * Time.deltaTime);
            yield return null;
        }

        yield return new WaitForSeconds(DisappearDelay);
        IsAnimatingOut = false;
        // IsAnimatingOut is cleared just before the object is destroyed.
        Destroy(gameObject);
    }

    public void SetCenterLabel(bool show)
    {
        // Hides the label when asked to or when out. A "C" is shown only for a stone short of z =
        // -0.005, outside the house and within 0.155 of x = 0. Every other case leaves the label
        // as it was.
        if (!show || isOut)
        {
            HideRank();
            return;
        }

        if (LogicalPosition.z >= -0.005f)
        {
            return;
        }

        // The house is measured from the origin in x and z, using 3.9 when no manager exists.
        // Example: x 0.1, z -3 gives 9.01 > 3.9 and |x| ≤ 0.155, so "C" is shown.
        float radiusSq = stoneManager != null ? stoneManager.HouseRadiusSquared : 3.9f;
        bool isOutsideHouse = (LogicalPosition.x * LogicalPosition.x + LogicalPosition.z * LogicalPosition.z) > radiusSq;
        if (!isOutsideHouse)
        {
            return;
        }

        if (Mathf.Abs(LogicalPosition.x) <= 0.155f)
        {
            SetRankText("C");
            return;
        }
    }

    public void ShowRank(int rank)
    {
        SetRankText(rank.ToString());
    }

    public void HideRank()
    {
        if (RankDisplayComponent != null)
        {
            RankDisplayComponent.gameObject.SetActive(false);
        }
        else if (RankDisplayComponent3D != null)
        {
            RankDisplayComponent3D.gameObject.SetActive(false);
        }
    }

    private void SetRankText(string t)
    {
        // Unity's object-to-bool check treats a destroyed component as missing.
        if (RankDisplayComponent)
        {
            RankDisplayComponent.text = t;
            RankDisplayComponent.gameObject.SetActive(true);
        }
        else if (RankDisplayComponent3D)
        {
            RankDisplayComponent3D.text = t;
            RankDisplayComponent3D.gameObject.SetActive(true);
        }
    }

    // ===== Snooker-style Static Physics Calculation Library =====
    // これらのメソッドは副作用を持たず、入力に対して計算結果を返します。

    public struct PhysicsStepResult
    {
        public Vector3 velocity;
        public float angularVelocityY;
    }

    public struct CollisionResult
    {
        public Vector3 v1After;
        public Vector3 v2After;
    }

    /// <summary>
    /// 1つの石の状態を dt 秒進め、速度・角速度を計算します。
    /// </summary>
    public static PhysicsStepResult UpdateStonePhysics(
        Vector3 currentVel, float currentAngularVelY, float dt,
        float fBase, float qDrag, float rotDamping, float curlBase,
        float v0Mag, float v0Min, float v0Max, float curlDampingScale, float accuracyScale,
        float lowSpeedThreshold = 0f, float lowSpeedBrake = 0f)
    {
        PhysicsStepResult res;

        // 1. 摩擦による減速（基本摩擦 + 二次抵抗）
        float linearDecay = Mathf.Pow(fBase, dt * 60f); // 60fps環境を基準とした線形摩擦
        float quadDecay = 1.0f - (currentVel.magnitude * qDrag * dt); // 速度の二乗に比例する抵抗
        res.velocity = currentVel * Mathf.Clamp01(linearDecay * quadDecay);

        // 2. 回転による減衰
        res.angularVelocityY = currentAngularVelY * (1f - rotDamping * dt);

        // 3. カーブ処理
        float magnitudeRange = v0Max - v0Min + 0.001f;
        float normalizedMag = (Mathf.Clamp(v0Mag, v0Min, v0Max) - v0Min) / magnitudeRange;
        float combinedCurlDamping = Mathf.Clamp(1.0f - (normalizedMag * curlDampingScale), 0.1f, 1.0f);

        if (res.velocity.sqrMagnitude > 0.0001f && Mathf.Abs(res.angularVelocityY) > 0.0001f)
        {
            // For velocity along +z, the cross product with up is (-1,0,0), so the side direction
            // is +x and positive spin pushes toward +x. Skipped when nearly stopped or barely
            // spinning.
            Vector3 sideDirection = -Vector3.Cross(res.velocity.normalized, Vector3.up).normalized;
            // カーブ量の調整：精度スケールを掛けて生成
            res.velocity += sideDirection * Mathf.Sign(res.angularVelocityY) * curlBase * combinedCurlDamping * accuracyScale * dt;
        }

        // 4. 低速時のブレーキ強化（後半失速・ピタっと止まる気持ち良さの向上）
        float speed = res.velocity.magnitude;
        // Subtracts lowSpeedBrake*dt from speed, not below zero. With the default zero threshold
        // nothing happens. Threshold 0.2, brake 0.2, dt 0.02 and speed 0.1 give 0.096.
        if (speed < lowSpeedThreshold && speed > 0.001f)
        {
            float additionalDecel = lowSpeedBrake * dt;
            float newSpeed = Mathf.Max(0f, speed - additionalDecel);
            res.velocity = res.velocity.normalized * newSpeed;
        }

        return res;
    }

    /// <summary>
    /// 2つの石の衝突反応を計算します。
    /// </summary>
    public static CollisionResult CalculateCollision(Vector3 v1, Vector3 v2, Vector3 normal, float e)
    {
        // Tangential parts pass through unchanged, and normal parts use the equal-mass formula.
        // The normal is used as given, not normalized. With e 0.98, v1n 2 and v2n 0, v1n becomes
        // 0.02 and v2n 1.98, and e = 1 swaps them.
        float v1n = Vector3.Dot(v1, normal);
        float v2n = Vector3.Dot(v2, normal);

        Vector3 v1t = v1 - v1n * normal;
        Vector3 v2t = v2 - v2n * normal;

        // 法線方向の速度（反発係数 e）
        float v1nAfter = (v1n * (1.0f - e) + v2n * (1.0f + e)) / 2.0f;
        float v2nAfter = (v1n * (1.0f + e) + v2n * (1.0f - e)) / 2.0f;

        return new CollisionResult
        {
            v1After = v1t + v1nAfter * normal,
            v2After = v2t + v2nAfter * normal
        };
    }

    // 外部から物理評価を受けた際に、停止状態へ移行させるための動的握り
    public void ForceStopPhysicalState()
    {
        // Afterwards IsMovingPhysically is false, so the next Update stops the sliding and sweep
        // loops. Positions are left as they are.
        CurrentVelocity = Vector3.zero;
        CurrentAngularVelocityY = 0f;
    }

    public void StopAudioManual()
    {
        // Stops only the two loops. Collision one-shots keep playing.
        if (StoneAudioSource != null) StoneAudioSource.Stop();
        if (sweepAudioSource != null) sweepAudioSource.Stop();
    }
}
