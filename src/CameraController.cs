/*
 * Moves the camera along the Z axis behind a moving stone, holding X at zero and the height at its
 * starting Y, and can also ease it back to a fixed waiting spot. StartFollow snaps the camera to
 * the stone and turns on following. LateUpdate then lerps toward the stone each frame until the
 * stone stops moving physically, which turns following off. ReturnToWaitPosition switches to a
 * return mode, which LateUpdate checks first. MoveToConcedeView cancels both modes and jumps to a
 * fixed pose.
 */
using UnityEngine;

/// <summary>
/// カメラ制御スクリプト (Evolution Stable & Dynamic Follow)
/// </summary>
public class CameraController : MonoBehaviour
{
    [Header("追従カメラ設定")]
    [Tooltip("ストーンからの相対的な位置オフセット (X, Y, Z)")]
    public Vector3 followOffset = new Vector3(0f, 3.0f, -2.5f);

    [Tooltip("追従の滑らかさ")]
    [Range(1f, 10f)]
    public float smoothSpeed = 5f;

    private StoneController targetStoneController;
    private Quaternion initialRotation;
    private float initialFOV;
    private float initialPositionY;
    private Camera mainCamera;
    /// <summary>
    /// With the default offset Z of -2.5, the waiting position lands at Z = -38 + -2.5 = -40.5.
    /// </summary>
    private const float StoneSpawnZ = -38f;

    private Vector3 waitTargetPosition;

    public bool IsFollowing { get; private set; } = false;
    public bool IsReturningToWait { get; private set; } = false;

    void Start()
    {
        mainCamera = GetComponent<Camera>();
        if (mainCamera == null)
        {
            Debug.LogError("CameraController: Camera コンポーネントが見つかりません！");
            return;
        }

        initialRotation = transform.rotation;
        initialFOV = mainCamera.fieldOfView;
        initialPositionY = transform.position.y;
        // Computed once here, so changing followOffset later does not move the waiting spot.
        waitTargetPosition = new Vector3(0, initialPositionY, StoneSpawnZ + followOffset.z);
    }

    void LateUpdate()
    {
        if (IsReturningToWait)
        {
            // The factor smoothSpeed * deltaTime (5 at 60 fps ≈ 0.083) covers about 8% of the
            // remaining gap per frame and never quite arrives, hence the snap below 0.01.
            transform.position = Vector3.Lerp(transform.position, waitTargetPosition, smoothSpeed * Time.deltaTime);
            if (Vector3.Distance(transform.position, waitTargetPosition) < 0.01f)
            {
                transform.position = waitTargetPosition;
                IsReturningToWait = false;
            }
            return;
        }

        if (!IsFollowing || targetStoneController == null) return;

        // Once the stone stops, following ends and the camera stays put until another call.
        if (!targetStoneController.IsMovingPhysically)
        {
            IsFollowing = false;
            return;
        }

        float currentStoneZ = targetStoneController.transform.position.z;
        // Only the Z part of followOffset is used; X is pinned to 0 and Y to the starting height.
        Vector3 targetPosition = new Vector3(0, initialPositionY, currentStoneZ + followOffset.z);
        transform.position = Vector3.Lerp(transform.position, targetPosition, smoothSpeed * Time.deltaTime);

        // 演絶目的でビジュアルを切ってもカメラ角度だけは勝手に変わらないように固定化
        transform.rotation = initialRotation;
        mainCamera.fieldOfView = initialFOV;
    }

    public void StartFollow(Transform newStoneTransform)
    {
        targetStoneController = newStoneTransform.GetComponent<StoneController>();
        // Flags are set before the null check, so a target without StoneController leaves both
        // false.
        IsReturningToWait = false;
        IsFollowing = true;

        if (targetStoneController == null)
        {
            Debug.LogError("CameraController: ターゲットに StoneController が見つかりません！");
            IsFollowing = false;
            return;
        }

        Vector3 target = targetStoneController.transform.position + followOffset;

        // カメラ位置の即座更新＆回転・FOV強制固定
        transform.position = new Vector3(0, initialPositionY, target.z);
        transform.rotation = initialRotation;
        mainCamera.fieldOfView = initialFOV;
    }

    /// <summary>
    /// Keeps the target reference; only StartFollow turns following back on.
    /// </summary>
    public void StopFollow() => IsFollowing = false;

    public void ReturnToWaitPosition()
    {
        IsReturningToWait = true;
        IsFollowing = false;
        targetStoneController = null;
    }

    public void MoveToConcedeView()
    {
        IsFollowing = false;
        IsReturningToWait = false;
        targetStoneController = null;

        transform.position = new Vector3(0f, 4.0f, -20.38f);
        // This rotation persists through a later return-to-wait, which moves only position;
        // StartFollow restores initialRotation.
        transform.rotation = Quaternion.Euler(11f, 0f, 0f);
    }
}
