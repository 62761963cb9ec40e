using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>A player at the host: typed commands on the scene of host/Scene.cs, and what the game shows.</summary>
public class Game
{
    public readonly Host Host;
    public Scene Scene => Host.Scene;
    public StoneManager Manager => Scene.StoneManager;
    public GameUIManager UI => Scene.UI;

    /// <summary>A clean engine and scene; saves and training files go to a new temporary folder.</summary>
    public Game(params string[] commands)
    {
        string data = Path.Combine(Path.GetTempPath(), "curling-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("CURLING_DATA_PATH", data);
        Host = new Host();
        Do(commands);
    }

    public string DataPath => Application.persistentDataPath;

    public void Do(params string[] commands)
    {
        foreach (var command in commands) Assert.Null(Host.Run(command));
    }

    /// <summary>From the title to the first Set of a match with the given settings (slider name, value pairs).</summary>
    public static Game Match(params string[] settings)
    {
        var game = new Game("click Start");
        foreach (var setting in settings) game.Do("set " + setting);
        game.Do("click OK");
        return game;
    }

    /// <summary>Set, aim, Shot, and wait until the stones rest.</summary>
    public void Throw(float weight = 11.86f, float direction = 0f, bool right = true)
    {
        Do("click Set", "wait 2");
        Do($"set LaunchForceSlider {weight}", $"set directionSlider {direction}", right ? "click Right" : "click Left", "click Shot", "wait 40");
    }

    public StoneController[] Stones(StoneController.Team team) =>
        UnityEngine.Object.FindObjectsByType<StoneController>(FindObjectsSortMode.None)
            .Where(s => s.MyTeam == team && !s.IsOut && s.transform.position.z > -35f).ToArray();

    public static bool InHouse(StoneController s) =>
        s.transform.position.x * s.transform.position.x + s.transform.position.z * s.transform.position.z <= 3.9f;

    public string Label(StoneController s)
    {
        var label = s.GetComponentInChildren<TMPro.TMP_Text>(true);
        return label.gameObject.activeSelf ? label.text : null;
    }
}
