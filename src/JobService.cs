/*
 * Plain value structs with no behaviour of their own. One holds a candidate shot's force, angle,
 * rotation, score and where the shooter ended up. Another holds one stone's moving physics state,
 * and the last holds a stone's final position and out flag.
 */
using UnityEngine;

public struct ShotJobData
{
    public float force;
    public float angle;
    public float rotation;
    public float score;
    public Vector3 finalShooterPos;
    public bool shooterOut;

    // デバッグ用追加フィールド
    public float debug_BaseScore;
    public float debug_AttackBonus;
    public float debug_Penalty;
}

public struct StonePhysicsData
{
    public Vector3 position;
    public Vector3 initialPosition;
    public Vector3 velocity;
    public float angularVelocityY;
    public float v0Mag;
    public StoneController.Team team;
    public bool isMoving;
    public bool isOut;
}

public struct StoneResultData
{
    public Vector3 finalPosition;
    public bool isOut;
}
