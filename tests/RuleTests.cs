/*
 * These tests check the rules behind the jobs at a lower level than the player tests. Some still
 * throw through the host. Others place a board with Restore, which goes through RestoreGame as a
 * loaded save does, and then call the manager directly. Simulate runs the shot search's
 * StoneSimulationJob for one candidate with fixed physics constants, so its score and the final
 * stone positions can be read without a match. The stop test drives evolution through the host and
 * lists the CSV files in the temporary data path.
 */
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Xunit;
using State = StoneManager.GameState;
using Team = StoneController.Team;

/// <summary>The rules the jobs rest on: throw order, removal, end scoring, guards and the shot search.</summary>
public class RuleTests
{
    /// <summary>Puts a board in play the way loading a saved match does.</summary>
    private static void Restore(Game game, int end, int redThrown, int yellowThrown, bool redTurn, bool redFirst, params (Team team, float x, float z)[] stones)
    {
        // aiTeamInt 1 matches the Yellow AI team that AITeamSlider 1 gives; the wait after
        // RestoreGame lets the restored board settle before the checks.
        var data = new SaveLoadManager.GameSaveData
        {
            currentEnd = end, redStonesThrown = redThrown, yellowStonesThrown = yellowThrown,
            isRedTurn = redTurn, nextEndIsRedFirst = redFirst, aiTeamInt = 1
        };
        // The stones are named Board_0, Board_1 and so on, so a test can tell whether a given
        // board stone survived a throw.
        for (int i = 0; i < stones.Length; i++)
            data.stones.Add(new SaveLoadManager.StoneSaveData { name = "Board_" + i, teamInt = (int)stones[i].team, position = new Vector3(stones[i].x, 0f, stones[i].z), rotation = Quaternion.identity });
        game.Manager.RestoreGame(data);
        game.Do("wait 0.5");
    }

    /// <summary>
    /// An icon counts as left while its red channel is exactly 1; the tests expect one fewer for a
    /// team after each of its throws.
    /// </summary>
    private static int IconsLeft(Transform icons) => icons.Cast<Transform>().Count(i => i.GetComponent<UnityEngine.UI.Image>().color.r == 1f);

    [Fact]
    public void Turns_alternate_the_counters_and_icons_follow_and_the_end_closes_after_the_last_stone()
    {
        var game = Game.Match("OpponentTypeSlider 1", "StoneCountSlider 2");
        var board = game.Scene.Scoreboard;
        game.Throw(13.8f);
        Assert.Equal((1, 0, false), (game.Manager.RedStonesThrown, game.Manager.YellowStonesThrown, game.Manager.IsRedTurn));
        // After red's first throw, red has 1 of its 2 icons left and yellow still has 2.
        Assert.Equal((1, 2), (IconsLeft(board.RedStonesContainer), IconsLeft(board.YellowStonesContainer)));
        game.Throw(13.8f);
        game.Throw(13.8f);
        // After three throws red has thrown both stones and yellow one, so it is yellow's turn and
        // the end is still open.
        Assert.Equal((2, 1, false), (game.Manager.RedStonesThrown, game.Manager.YellowStonesThrown, game.Manager.IsRedTurn));
        Assert.Equal(State.ReadyToPrepare, game.Manager.CurrentGameState);
        game.Throw(13.8f);
        Assert.Equal(State.EndState, game.Manager.CurrentGameState);
        Assert.Equal((0, 0), (IconsLeft(board.RedStonesContainer), IconsLeft(board.YellowStonesContainer)));
    }

    [Fact]
    public void Stones_past_the_back_line_or_resting_short_of_the_hog_line_are_taken_out()
    {
        var game = Game.Match("OpponentTypeSlider 1");
        // The red stone at z -7 rests short of the hog line. Once the 13.8 throw ends, no red
        // stone is left: the board stone and the shooter that ran on are both removed.
        Restore(game, 1, 0, 0, true, true, (Team.Red, -1.5f, -7f));
        Assert.Single(game.Stones(Team.Red));
        game.Throw(13.8f);
        Assert.Empty(game.Stones(Team.Red));
        Assert.Equal(State.ReadyToPrepare, game.Manager.CurrentGameState);
    }

    [Fact]
    public void An_end_scores_the_stones_nearer_than_the_opponents_best_and_the_scorer_throws_first_next()
    {
        var game = Game.Match("OpponentTypeSlider 1", "StoneCountSlider 3");
        // Worked example: red stones lie 0.2, 0.5 and 1.2 from the centre, and yellow's best lies
        // 0.8 away. Red's 0.2 and 0.5 are nearer than 0.8 and 1.2 is not, so red scores 2.
        Restore(game, 1, 3, 3, true, false,
            (Team.Red, 0f, 0.2f), (Team.Red, 0.5f, 0f), (Team.Yellow, 0f, 0.8f), (Team.Red, 0f, -1.2f), (Team.Yellow, 0f, -5f));
        game.Manager.ConfirmEndScoreAndNext();
        game.Do("wait 0.1");

        Assert.Equal((2, 0), (game.Manager.RedTotalScore, game.Manager.YellowTotalScore));
        Assert.Equal(2, game.Manager.CurrentEnd);
        // Red scored, so red throws first in end 2.
        Assert.True(game.Manager.IsRedFirst);
        Assert.True(game.Manager.IsRedTurn);
        Assert.Equal("2", game.Scene.Scoreboard.RedTotalText.text);
    }

    [Fact]
    public void A_blank_end_keeps_the_hammer_and_a_tie_after_the_last_end_brings_an_extra_end()
    {
        var game = Game.Match("OpponentTypeSlider 1", "StoneCountSlider 1", "EndCountSlider 1");
        // No stones means a blank end. IsRedFirst stays false, so yellow still throws first, and
        // the level 0–0 score after the only end brings an extra end 2.
        Restore(game, 1, 1, 1, true, false);
        game.Manager.ConfirmEndScoreAndNext();
        game.Do("wait 0.1");
        Assert.False(game.Manager.IsRedFirst);
        Assert.Equal(2, game.Manager.CurrentEnd);
        Assert.Equal(State.ReadyToPrepare, game.Manager.CurrentGameState);

        // In the extra end a lone yellow stone 0.3 from the centre scores 1, which ends the match
        // and is shown in the extra-end score.
        Restore(game, 2, 1, 1, true, false, (Team.Yellow, 0.3f, 0f));
        game.Manager.ConfirmEndScoreAndNext();
        Assert.Equal(State.GameFinished, game.Manager.CurrentGameState);
        Assert.Equal("1", game.Scene.Scoreboard.YellowEEScoreText.text);
    }

    [Fact]
    public void Only_the_opponents_guards_within_the_first_five_stones_are_protected()
    {
        var own = Game.Match("OpponentTypeSlider 1");
        // It is yellow's turn and the guard is yellow's own, so removing it is no violation and
        // play continues.
        Restore(own, 1, 1, 1, false, false, (Team.Yellow, 0.01f, -3.17f));
        own.Throw(13.8f);
        Assert.Equal(State.ReadyToPrepare, own.Manager.CurrentGameState);
        Assert.DoesNotContain(own.Stones(Team.Yellow), s => s.name == "Board_0");

        var late = Game.Match("OpponentTypeSlider 1", "StoneCountSlider 4");
        // With 4 stones a side, 3 red and 2 yellow throws make 5 already thrown. Yellow's throw is
        // the sixth, so removing the red guard is allowed.
        Restore(late, 1, 3, 2, false, true, (Team.Red, 0.01f, -3.17f));
        late.Throw(13.8f);
        Assert.Equal(State.ReadyToPrepare, late.Manager.CurrentGameState);
        Assert.DoesNotContain(late.Stones(Team.Red), s => s.name == "Board_0");
    }

    /// <summary>Runs the shot search's simulation of one candidate from the hack over the given board stones.</summary>
    private static (float score, StoneResultData[] stones) Simulate(float force, float threshold, params StonePhysicsData[] board)
    {
        var candidates = new NativeArray<ShotJobData>(1, Allocator.TempJob);
        // One straight candidate with no rotation at the given force.
        candidates[0] = new ShotJobData { force = force, angle = 0f, rotation = 0f };
        var stones = new NativeArray<StonePhysicsData>(board.Length + 1, Allocator.TempJob);
        // The shooter is element 0, moving from z -38, and the board stones follow it in the order
        // given.
        stones[0] = new StonePhysicsData { position = new Vector3(0f, 0.055f, -38f), team = Team.Red, isMoving = true };
        for (int i = 0; i < board.Length; i++) stones[i + 1] = board[i];
        var results = new NativeArray<ShotJobData>(1, Allocator.TempJob);
        var stoneResults = new NativeArray<StoneResultData>(17, Allocator.TempJob);
        var job = new StoneSimulationJob
        {
            candidates = candidates, initialStones = stones, numStones = stones.Length, dt = 0.02f,
            friction = 0.99586f, qDrag = 0.01f, rotDamping = 0.02f, curlBase = 0.03f, v0Min = 11f, v0Max = 15f, curlDampingScale = 1f,
            lowSpeedThreshold = 0.2f, lowSpeedBrake = 0.2f, backLineZ = 1.984f, houseRadiusSq = 3.9f, maxLaunchForce = 13.8f,
            unstableThreshold = threshold, safetyMarginSq = 0.09f, myTeam = Team.Red, totalStonesThrown = 6,
            results = results, stoneResults = stoneResults
        };
        // The job covers one candidate index, and Complete blocks so the results can be read at
        // once.
        job.Schedule(1, 64).Complete();
        return (results[0].score, Enumerable.Range(0, stones.Length).Select(i => stoneResults[i]).ToArray());
    }

    private static StonePhysicsData Resting(Team team, float x, float z) => new StonePhysicsData { position = new Vector3(x, 0.055f, z), team = team };

    [Fact]
    public void The_shot_search_rejects_a_hit_thinner_than_the_unstable_threshold_and_moves_every_struck_stone()
    {
        // A score of -1000000 marks a rejected candidate. Hitting a stone 0.1 off the line is
        // rejected at threshold 1 but accepted at 0.25.
        Assert.Equal(-1000000f, Simulate(12f, 1f, Resting(Team.Yellow, 0.1f, -20f)).score);
        Assert.True(Simulate(12f, 0.25f, Resting(Team.Yellow, 0.1f, -20f)).score > -1000000f);

        // The shooter strikes the second board stone, which runs on into the first one, resting behind it.
        var chain = Simulate(13.8f, 0.25f, Resting(Team.Yellow, 0f, -1f), Resting(Team.Yellow, 0f, -3f));
        // Element 1 is the stone at z -1. Pushed on by the stone from -3, it must end past z -0.5.
        Assert.True(chain.stones[1].finalPosition.z > -0.5f);
    }

    [Fact]
    public void A_stop_request_ends_evolution_after_the_current_generation()
    {
        var game = new Game("click Start", "set StoneCountSlider 1");
        game.Scene.Evolution.populationSize = 2;
        game.Scene.Evolution.maxGenerations = 0;
        // Stop is pressed right after the start, yet generation 1 still finishes and writes its
        // Lead and Hammer CSVs before evolution ends and the stop button is hidden.
        game.Do("click EvolutionButton", "click stopEvolutionButton", "wait 5");

        Assert.False(game.Scene.Evolution.isEvolutionActive);
        Assert.False(game.Scene.Evolution.stopEvolutionButton.gameObject.activeSelf);
        Assert.Equal(new[] { "Hammer_Gen1_Results.csv", "Lead_Gen1_Results.csv" }, Directory.GetFiles(game.DataPath, "*.csv").Select(Path.GetFileName).OrderBy(f => f));
    }
}
