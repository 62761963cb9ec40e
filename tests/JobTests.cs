/*
 * Each test starts a new Game, which points CURLING_DATA_PATH at a fresh temporary folder and
 * creates a new Host. The test then drives the scene only through host command strings such as
 * click, set, drag, key, input and wait. Game.Do asserts that every command returns null from
 * Host.Run, so a command the host cannot carry out fails the test at that step. Most tests reach a
 * match through Game.Match, which clicks Start, applies the slider settings and clicks OK. They
 * throw with Game.Throw: Set, a wait of 2, the weight and direction sliders, a handle, Shot, then
 * a wait of 40 before the checks read the manager, UI and stones.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using State = StoneManager.GameState;
using Team = StoneController.Team;

/// <summary>One test for each job of the game, driven as the player drives it through the host.</summary>
public class JobTests
{
    [Fact]
    public void Title_settings_and_OK_start_the_match()
    {
        // Start alone only opens the settings panel, so the sliders can still be changed until OK
        // begins the match.
        var game = new Game("click Start");
        Assert.True(game.UI.SettingsPanel.activeSelf);
        // The asserts that follow fix what each slider value means here: OpponentTypeSlider 1
        // makes IsAIOpponent false, and AITeamSlider 1 picks Yellow as the AI team.
        game.Do("set StoneCountSlider 3", "set EndCountSlider 2", "set DifficultySlider 1", "set OpponentTypeSlider 1",
            "set AITeamSlider 1", "set AILevelSlider 1", "click OK");

        Assert.Equal(3, game.Manager.MaxStonesPerTeam);
        Assert.Equal(2, game.Manager.MaxEnds);
        Assert.True(game.Manager.IsEasyMode);
        Assert.False(game.Manager.IsAIOpponent);
        Assert.Equal(Team.Yellow, game.Manager.AITeam);
        Assert.Equal(1, game.Scene.AIManager.AILevel);
        Assert.False(game.UI.IsAnyPanelActive());
        Assert.Equal(game.Manager.InitialPrepareMessage, game.UI.MessageText.text);
        // The scoreboard holds one row per end and one icon per stone of a team, so 2 ends and 3
        // stones give 2 and 3 children.
        Assert.Equal(2, game.Scene.Scoreboard.ScoreContainer.childCount);
        Assert.Equal(3, game.Scene.Scoreboard.RedStonesContainer.childCount);
        Assert.True(game.UI.PrepareButton.interactable);
    }

    [Fact]
    public void A_human_throw_curls_into_the_house_the_turn_passes_and_the_camera_follows_and_returns()
    {
        // With opponent type 1 there is no computer side, so the first throw is the player's own.
        var game = Game.Match("OpponentTypeSlider 1");
        var camera = game.Scene.Objects["MainCamera"].transform;
        game.Do("click Set", "wait 2");
        Assert.Equal(State.ReadyToLaunch, game.Manager.CurrentGameState);
        // These asserts pin how a drag of 40 across and -20 down maps onto the launch direction
        // (0.1) and force (11.76).
        game.Do("drag 40 -20");
        Assert.Equal(0.1f, game.Manager.currentLaunchDirectionX, 4);
        Assert.Equal(11.76f, game.Manager.currentLaunchForce, 4);
        // The sliders are set back after the drag, so the shot is the straight 11.86 throw that
        // Game.Throw uses by default.
        game.Do("set directionSlider 0", "set LaunchForceSlider 11.86", "click Shot", "wait 2");
        // Two units into the wait, the camera must already have moved up the sheet from its
        // starting z of -40.5.
        Assert.True(camera.position.z > -30f);
        game.Do("wait 38");

        // The aim was straight along x = 0, so a resting x above 0.3 inside the house can only
        // come from curl.
        var stone = Assert.Single(game.Stones(Team.Red));
        Assert.True(Game.InHouse(stone));
        Assert.True(stone.transform.position.x > 0.3f);
        Assert.Equal(1, game.Manager.RedStonesThrown);
        Assert.False(game.Manager.IsRedTurn);
        Assert.Equal(State.ReadyToPrepare, game.Manager.CurrentGameState);
        // Pressing Set for the next throw must return the camera to -40.5 within the wait.
        game.Do("click Set", "wait 3");
        Assert.Equal(-40.5f, camera.position.z, 2);
    }

    [Fact]
    public void Sweeping_a_moving_stone_carries_it_further()
    {
        // Each call runs its own match with the same 10.7 throw, so the sweep pressed one unit
        // after release is the only difference between the two results.
        float RestingZ(bool sweep)
        {
            var game = Game.Match("OpponentTypeSlider 1");
            game.Do("click Set", "wait 2", "set LaunchForceSlider 10.7", "click Shot", "wait 1");
            if (sweep) game.Do("press SweepButton");
            game.Do("wait 40");
            return Assert.Single(game.Stones(Team.Red)).transform.position.z;
        }
        // The sweep must gain more than one unit along z, so a tiny difference alone does not
        // pass.
        Assert.True(RestingZ(true) > RestingZ(false) + 1f);
    }

    [Fact]
    public void Difficulty_0_shows_the_arrow_1_the_predicted_path_and_2_the_struck_stones_path_too()
    {
        // At difficulty 0 an arrow clone is spawned and its visual scales with the weight, while
        // the predictor's line stays empty.
        var game = Game.Match("OpponentTypeSlider 1", "DifficultySlider 0");
        game.Do("click Set", "wait 2");
        var arrow = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "ArrowPrefab(Clone)");
        float length = arrow.Find("ArrowVisual").localScale.y;
        game.Do("set LaunchForceSlider 12.5");
        Assert.True(arrow.Find("ArrowVisual").localScale.y > length);
        Assert.Equal(0, game.Scene.Predictor.GetComponent<LineRenderer>().positionCount);

        // At difficulty 1 no arrow is spawned; instead the predictor draws more than 100 points,
        // and the last one lies past z -10.
        game = Game.Match("OpponentTypeSlider 1", "DifficultySlider 1");
        game.Do("click Set", "wait 2");
        var line = game.Scene.Predictor.GetComponent<LineRenderer>();
        Assert.True(line.positionCount > 100);
        Assert.True(line.GetPosition(line.positionCount - 1).z > -10f);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "ArrowPrefab(Clone)");

        game = Game.Match("OpponentTypeSlider 1", "DifficultySlider 2");
        // Red's short 10.7 throw aimed at -0.5 leaves a stone that yellow can strike.
        game.Throw(10.7f, -0.5f);
        game.Do("click Set", "wait 2");
        // At difficulty 2 the struck stone's path stays empty while the aimed weight does not
        // reach a stone. At 13.8 the shot reaches the guard, so that path is drawn.
        Assert.Equal(0, game.Scene.Predictor.targetLineRenderer.positionCount);
        game.Do("set LaunchForceSlider 13.8");
        Assert.True(game.Scene.Predictor.targetLineRenderer.positionCount > 1);
    }

    [Fact]
    public void The_computer_throws_the_shot_it_searched_on_hard_and_a_shot_on_easy()
    {
        // With the default settings the computer throws first, so Set alone starts its throw.
        var game = Game.Match();
        Assert.True(game.Manager.IsAITurn());
        game.Do("click Set", "wait 40");
        var stone = Assert.Single(game.Stones(Team.Red));
        // The search's predicted board names the shooter. The real stone resting within 0.3 of
        // that point shows the throw followed the searched shot.
        var predicted = game.Scene.AIManager.LastBestOutcome.Single(s => s.name == "Shooter").position;
        Assert.True(Vector3.Distance(predicted, stone.transform.position) < 0.3f);
        Assert.False(game.Manager.IsRedTurn);

        // At AI level 1 the test only requires that a shot is thrown and the turn passes, not that
        // the shot matches a prediction.
        game = Game.Match("AILevelSlider 1");
        game.Do("click Set", "wait 40");
        Assert.Equal(1, game.Manager.RedStonesThrown);
        Assert.Equal(State.ReadyToPrepare, game.Manager.CurrentGameState);
        Assert.False(game.Manager.IsRedTurn);
    }

    [Fact]
    public void AI_vs_AI_plays_both_sides_to_the_end_without_the_player()
    {
        // One stone a side means the end closes after two throws, and the AIVsAIButton has the
        // computer play both of them.
        var game = Game.Match("StoneCountSlider 1");
        game.Do("click AIVsAIButton", "wait 70");
        Assert.Equal(State.EndState, game.Manager.CurrentGameState);
        Assert.Equal(1, game.Manager.RedStonesThrown);
        Assert.Equal(1, game.Manager.YellowStonesThrown);
    }

    [Fact]
    public void An_end_is_scored_the_next_end_starts_the_last_end_ends_the_game_and_rematch_resets()
    {
        // One stone a side and two ends keep the whole match to four throws.
        var game = Game.Match("OpponentTypeSlider 1", "StoneCountSlider 1", "EndCountSlider 2");
        game.Throw();
        // Yellow's full 13.8 weight leaves red's drawn stone as the only counting stone, ranked 1
        // when the end closes.
        game.Throw(13.8f);
        Assert.Equal(State.EndState, game.Manager.CurrentGameState);
        Assert.Equal("1", game.Label(Assert.Single(game.Stones(Team.Red))));
        // Confirming the end gives red 1 point. Red, as the scorer, throws first in end 2, and the
        // hammer icon goes to yellow.
        game.Do("click NextEndOKButton");

        var board = game.Scene.Scoreboard;
        Assert.Equal(2, game.Manager.CurrentEnd);
        Assert.Equal("1", board.ScoreContainer.GetChild(0).Find("RedScoreText").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal("1", board.RedTotalText.text);
        Assert.True(game.Manager.IsRedTurn);
        Assert.True(board.YellowHammerIcon.activeSelf);
        Assert.Equal("playBGM2", game.Scene.Audio.GetComponent<AudioSource>().clip.name);

        // Both 13.8 throws of end 2 leave no counting stone, so red's 1–0 lead decides the match.
        game.Throw(13.8f);
        game.Throw(13.8f);
        game.Do("click NextEndOKButton");
        Assert.Equal(State.GameFinished, game.Manager.CurrentGameState);
        // The winner text is Japanese; 赤 stands for red.
        Assert.StartsWith("赤 の勝利！", game.UI.WinnerText.text);
        Assert.Equal("victoryBGM", game.Scene.Audio.GetComponent<AudioSource>().clip.name);

        // Rematch returns to the settings and clears the totals, the end number and the throw
        // count.
        game.Do("click RematchButton");
        Assert.True(game.UI.SettingsPanel.activeSelf);
        Assert.False(game.UI.VictoryPanel.activeSelf);
        Assert.Equal(0, game.Manager.RedTotalScore);
        Assert.Equal(1, game.Manager.CurrentEnd);
        Assert.Equal(0, game.Manager.TotalStonesThrown);
    }

    [Fact]
    public void Free_guard_zone_violations_offer_penalty_undo_and_for_no_tick_continue()
    {
        // Red's short 10.7 throw aimed at -0.5 leaves a guard, and yellow's throw then disturbs it
        // while it is still protected.
        Game Violation(float weight, float direction)
        {
            var game = Game.Match("OpponentTypeSlider 1");
            game.Throw(10.7f, -0.5f);
            game.Throw(weight, direction);
            return game;
        }

        var penalty = Violation(13.8f, 0f);
        Assert.Equal(State.FGZViolation, penalty.Manager.CurrentGameState);
        // Accepting the penalty puts the guard back near z -3.17 and removes yellow's stone, while
        // the throw still counts for yellow.
        penalty.Do("click FGZOkButton");
        Assert.Equal(-3.17f, Assert.Single(penalty.Stones(Team.Red)).transform.position.z, 1);
        Assert.Empty(penalty.Stones(Team.Yellow));
        Assert.Equal(1, penalty.Manager.YellowStonesThrown);
        Assert.Equal(State.ReadyToPrepare, penalty.Manager.CurrentGameState);

        var undo = Violation(13.8f, 0f);
        // Undo takes yellow's throw back entirely: the counter returns to 0 and yellow throws
        // again.
        undo.Do("click FGZUndoButton");
        Assert.Single(undo.Stones(Team.Red));
        Assert.Equal(0, undo.Manager.YellowStonesThrown);
        Assert.False(undo.Manager.IsRedTurn);

        // A lighter 11.0 throw at -0.4 only moves the guard aside instead of removing it, which
        // raises the no-tick violation.
        var noTick = Violation(11.0f, -0.4f);
        Assert.Equal(State.NoTickViolation, noTick.Manager.CurrentGameState);
        Assert.True(noTick.UI.NoTickPanel.activeSelf);
        // Continuing leaves the guard more than 0.155 off the centre line, removes yellow's stone
        // and counts the throw.
        noTick.Do("click NoTickContinueButton");
        Assert.True(Mathf.Abs(Assert.Single(noTick.Stones(Team.Red)).transform.position.x) > 0.155f);
        Assert.Empty(noTick.Stones(Team.Yellow));
        Assert.Equal(1, noTick.Manager.YellowStonesThrown);
    }

    [Fact]
    public void Undo_puts_back_the_last_throw()
    {
        var game = Game.Match("OpponentTypeSlider 1");
        game.Throw();
        // Relocate followed by UndoOK takes back the last throw; the short wait lets the scene
        // remove the stone before the checks.
        game.Do("click MenuOpenButton", "click RelocateButton", "click UndoOKButton", "wait 0.2");
        Assert.Empty(game.Stones(Team.Red));
        Assert.Equal(0, game.Manager.RedStonesThrown);
        Assert.True(game.Manager.IsRedTurn);
        // The repeated throw brings the counter to 1, not 2, so the undo really took the first
        // throw back.
        game.Throw();
        Assert.Equal(1, game.Manager.RedStonesThrown);
        Assert.Single(game.Stones(Team.Red));
    }

    [Fact]
    public void Concede_ends_the_match_as_a_draw_at_level_scores()
    {
        var game = Game.Match("OpponentTypeSlider 1");
        // Conceding before any throw leaves both totals at 0, so the result is a draw (引き分け).
        game.Do("click MenuOpenButton", "click ConcedeButton", "click ConcedeOKButton");
        Assert.True(game.UI.VictoryPanel.activeSelf);
        Assert.StartsWith("引き分け", game.UI.WinnerText.text);
        Assert.Equal(-20.38f, game.Scene.Objects["MainCamera"].transform.position.z, 2);
        // Opening and closing the volume panel must leave the finished match and its victory panel
        // as they were.
        game.Do("click VolumeOpenButton", "click VolumeCloseButton");
        Assert.Equal(State.GameFinished, game.Manager.CurrentGameState);
        Assert.True(game.UI.VictoryPanel.activeSelf);
    }

    [Fact]
    public void Centre_check_marks_centre_guards_and_rank_numbers_the_house()
    {
        var game = Game.Match("OpponentTypeSlider 1");
        game.Throw();
        // Red draws into the house with the default throw, then yellow leaves a guard with 10.7 at
        // -0.5.
        game.Throw(10.7f, -0.5f);
        var red = Assert.Single(game.Stones(Team.Red));
        var yellow = Assert.Single(game.Stones(Team.Yellow));

        // The centre check marks the yellow guard with C and leaves red's house stone unlabelled.
        game.Do("click CenterCheckButton");
        Assert.Equal("C", game.Label(yellow));
        Assert.Null(game.Label(red));
        // Rank numbers only house stones by closeness, so red becomes 1 and the guard loses its
        // label.
        game.Do("click RankButton");
        Assert.Equal("1", game.Label(red));
        Assert.Null(game.Label(yellow));
    }

    [Fact]
    public void A_saved_match_loads_back_its_stones_and_counters()
    {
        var game = Game.Match("OpponentTypeSlider 1");
        game.Throw();
        Vector3 saved = Assert.Single(game.Stones(Team.Red)).transform.position;
        game.Do("click MenuOpenButton", "click SaveButton");
        // Yellow throws after the save, so the board differs from the saved one until the load.
        game.Throw(10.7f, -0.5f);
        // The temporary data folder holds exactly one save, and its file name doubles as the
        // button to click in the load list.
        string file = Path.GetFileName(Directory.GetFiles(Path.Combine(game.DataPath, "SaveData")).Single());
        game.Do("click LoadButton", "click " + file, "wait 0.5");

        // The load puts red's stone back within 0.001 of where it was saved, removes yellow's
        // later stone and restores the counters and turn.
        Assert.True(Vector3.Distance(saved, Assert.Single(game.Stones(Team.Red)).transform.position) < 0.001f);
        Assert.Empty(game.Stones(Team.Yellow));
        Assert.Equal(1, game.Manager.RedStonesThrown);
        Assert.Equal(0, game.Manager.YellowStonesThrown);
        Assert.False(game.Manager.IsRedTurn);
        Assert.Equal("Game Loaded!", game.Scene.SaveLoad.StatusText.text);

        game.Do("click LoadButton");
        // The second load is done by keyboard: four downward moves, each released back to 0, then
        // Enter.
        for (int i = 0; i < 4; i++) game.Do("input moveAction 0 -1", "input moveAction 0 0");
        game.Do("key enter");
        Assert.Equal("Game Loaded!", game.Scene.SaveLoad.StatusText.text);
    }

    [Fact]
    public void Volume_sliders_set_the_sound_and_each_phase_has_its_music()
    {
        // A Game without commands stays on the title, where the opening music plays.
        var game = new Game();
        var bgm = game.Scene.Audio.GetComponent<AudioSource>();
        Assert.Equal("openingBGM", bgm.clip.name);
        game.Do("click Start", "click OK");
        Assert.Equal("playBGM1", bgm.clip.name);
        Assert.True(bgm.isPlaying);

        // The BGM slider sets the AudioSource volume, while the SE slider sets the audio script's
        // seVolume.
        game.Do("click VolumeOpenButton", "set BGMVolumeSlider 0.2", "set SEVolumeSlider 0.3", "click VolumeCloseButton");
        Assert.Equal(0.2f, bgm.volume, 3);
        Assert.Equal(0.3f, game.Scene.Audio.seVolume, 3);
        Assert.False(game.UI.VolumeSettingsPanel.activeSelf);

        game.Scene.Audio.StopBGM();
        // Replaying the same clip after StopBGM must start it again.
        game.Scene.Audio.PlayBGM(bgm.clip);
        Assert.True(bgm.isPlaying);
    }

    [Fact]
    public void Keys_and_the_move_action_work_the_title_settings_menu_and_quit()
    {
        // Enter on the title opens the settings just as clicking Start does.
        var game = new Game("key enter");
        Assert.True(game.UI.SettingsPanel.activeSelf);
        // Six downward steps reach OK, and Enter then starts the match with no panel open.
        for (int i = 0; i < 6; i++) game.Do("input moveAction 0 -1", "input moveAction 0 0");
        game.Do("key enter");
        Assert.False(game.UI.IsAnyPanelActive());

        game.Do("key escape");
        Assert.True(game.UI.MenuPanel.activeSelf);
        // Escape opens the menu. Three downward steps and Enter open the quit confirmation.
        for (int i = 0; i < 3; i++) game.Do("input moveAction 0 -1", "input moveAction 0 0");
        game.Do("key enter");
        Assert.True(game.UI.QuitConfirmPanel.activeSelf);
        // One step right and Enter confirm, which returns to the title instead of quitting.
        game.Do("input moveAction 1 0", "input moveAction 0 0", "key enter");
        Assert.True(game.UI.StartPanel.activeInHierarchy);
        Assert.False(game.UI.MenuPanel.activeSelf);

        // On the title, one step down and Enter set Host.Quit.
        game.Do("input moveAction 0 -1", "input moveAction 0 0", "key enter");
        Assert.True(game.Host.Quit);
    }

    [Fact]
    public void Evolution_plays_the_populations_and_writes_a_csv_per_generation_up_to_the_maximum()
    {
        // Two stones a side, populations of 2 and at most 2 generations keep the evolution run
        // short.
        var game = new Game("click Start", "set StoneCountSlider 2");
        game.Scene.Evolution.populationSize = 2;
        game.Scene.Evolution.maxGenerations = 2;
        game.Do("click EvolutionButton", "wait 5");

        Assert.False(game.Scene.Evolution.isEvolutionActive);
        // After the run every stone is enabled and drawn again.
        Assert.All(UnityEngine.Object.FindObjectsByType<StoneController>(FindObjectsSortMode.None), s => Assert.True(s.enabled && s.GetComponent<MeshRenderer>().enabled));
        var stock = UnityEngine.Object.FindObjectsByType<StoneController>(FindObjectsSortMode.None).Where(s => s.name.Contains("Stock_"));
        Assert.Equal(4, stock.Count());
        // None of the four Stock_ stones is left at the spawn position's z.
        Assert.All(stock, s => Assert.NotEqual(game.Manager.StoneSpawnPosition.z, s.transform.position.z));
        // One CSV is written per generation for each of the Lead and Hammer runs, so two
        // generations give four files.
        var files = Directory.GetFiles(game.DataPath, "*.csv").Select(Path.GetFileName).OrderBy(f => f);
        Assert.Equal(new[] { "Hammer_Gen1_Results.csv", "Hammer_Gen2_Results.csv", "Lead_Gen1_Results.csv", "Lead_Gen2_Results.csv" }, files);
        // The header of the second Lead generation has three comma-separated fields, and one of
        // them is L02_001.
        string header = File.ReadLines(Path.Combine(game.DataPath, "Lead_Gen2_Results.csv")).First();
        Assert.Equal(3, header.Split(',').Length);
        Assert.Contains("L02_001", header);
    }
}
