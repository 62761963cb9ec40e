using UnityEngine;
using Xunit;

// The engine's world is one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The rules a throw rests on, through the game's own static physics in StoneController.</summary>
public class PhysicsTests
{
    private static StoneController.PhysicsStepResult Step(Vector3 velocity, float spin) =>
        StoneController.UpdateStonePhysics(velocity, spin, 0.02f, 0.99586f, 0.01f, 0.02f, 0.03f, 12f, 11f, 15f, 1f, 1f, 0.2f, 0.2f);

    [Fact]
    public void A_step_slows_the_stone_and_curls_it_to_the_side_of_its_spin()
    {
        var start = new Vector3(0f, 0f, 12f);
        var right = Step(start, 1f);
        var left = Step(start, -1f);

        Assert.True(right.velocity.z < start.z);
        Assert.True(right.velocity.x > 0f);
        Assert.True(left.velocity.x < 0f);
        Assert.True(right.angularVelocityY < 1f);
    }

    [Fact]
    public void A_slow_stone_is_braked_to_a_stop_without_turning_back()
    {
        var result = Step(new Vector3(0f, 0f, 0.003f), 0f);
        Assert.Equal(0f, result.velocity.z);
    }

    [Fact]
    public void A_head_on_hit_of_equal_stones_hands_the_speed_over_by_the_restitution()
    {
        var result = StoneController.CalculateCollision(new Vector3(0f, 0f, 2f), Vector3.zero, new Vector3(0f, 0f, -1f), 0.98f);

        Assert.Equal(0.02f, result.v1After.z, 4);
        Assert.Equal(1.98f, result.v2After.z, 4);
    }
}
