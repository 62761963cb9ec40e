/*
 * Pins the attached camera straight overhead once, at Start, using the inspector position, Euler
 * rotation and field of view. Changing these fields after Start has no effect.
 */
using UnityEngine;

public class TopDownCameraController : MonoBehaviour
{
    [Header("真上カメラ設定")]
    
    [Tooltip("真上からの位置 (固定)")]
    public Vector3 TopDownPosition = new Vector3(0f, 500f, 0f);
    
    [Tooltip("真上からの角度 (固定)")]
    public Vector3 TopDownRotationEuler = new Vector3(90f, 0f, 0f);
    
    /// <summary>
    /// Unity's field of view is vertical, so the default 1° at height 500 shows about
    /// 2·500·tan(0.5°) ≈ 8.7 units top to bottom.
    /// </summary>
    [Tooltip("真上からの画角 (固定)")]
    [Range(1f, 179f)]
    public float TopDownFOV = 1f;

    void Start()
    {
        var camera = GetComponent<Camera>();
        if (camera == null)
        {
            Debug.LogError("TopDownCameraController: Camera コンポーネントが見つかりません！");
            return;
        }

        // 位置、回転、FOVを真上視点に固定する
        transform.position = TopDownPosition;
        transform.rotation = Quaternion.Euler(TopDownRotationEuler);
        camera.fieldOfView = TopDownFOV;
    }
}
