/*
 * Drives the scoreboard UI: one column per end, both teams' totals, extra-end scores, hammer icons
 * and rows of remaining-stone icons. InitializeScoreboard builds the end columns from a prefab and
 * must run before UpdateEndScore or ClearEndScore, which address columns by end number.
 * ResetStoneIcons creates a fixed set of icons per team, and UpdateRemainingStones only recolours
 * them, so it has nothing to colour until ResetStoneIcons has run. End numbers past the built
 * columns are routed to the two separate extra-end texts. BoardVisuals is the root that the show
 * and hide calls act on.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// ゲームの状態に合わせて、スコアボードの表示を更新するクラスです.
/// </summary>
public class ScoreboardManager : MonoBehaviour
{
    [Header("v6.5 表示制御")]
    public GameObject BoardVisuals;

    [Header("UI参照: 列生成")]
    public GameObject ScoreColumnPrefab;
    public Transform ScoreContainer;

    [Header("UI参照: 固定パネル")]
    public TextMeshProUGUI RedTotalText;
    public TextMeshProUGUI YellowTotalText;
    public GameObject RedHammerIcon;
    public GameObject YellowHammerIcon;

    // エンド・エリミネーション用スコアテキスト参照
    [Header("v6.4.2 追加: EEスコア参照")]
    public TextMeshProUGUI RedEEScoreText;
    public TextMeshProUGUI YellowEEScoreText;

    // 画像オブジェクト方式用
    [Header("v10.11.0 残りストーン表示設定")]
    [Tooltip("赤チームのアイコンプレハブ")]
    public GameObject RedStoneIconPrefab;
    [Tooltip("黄チームのアイコンプレハブ")]
    public GameObject YellowStoneIconPrefab;
    [Tooltip("赤アイコンを並べる親オブジェクト")]
    public Transform RedStonesContainer;
    [Tooltip("黄アイコンを並べる親オブジェクト")]
    public Transform YellowStonesContainer;

    // 生成後のアイコンを管理する
    private List<GameObject> redIconList = new List<GameObject>();
    private List<GameObject> yellowIconList = new List<GameObject>();

    /// <summary>
    /// Holds the three text components located inside one column prefab, so later updates need no
    /// further child lookups.
    /// </summary>
    private class ScoreColumnEntry
    {
        public TextMeshProUGUI EndNumber;
        public TextMeshProUGUI RedScore;
        public TextMeshProUGUI YellowScore;
    }

    /// <summary>
    /// Index i holds end i + 1, the mapping UpdateEndScore and ClearEndScore rely on.
    /// </summary>
    private List<ScoreColumnEntry> columns = new List<ScoreColumnEntry>();

    public void InitializeScoreboard(int maxEnds)
    {
        // Only a warning: the rest of the setup proceeds without BoardVisuals.
        if (BoardVisuals == null)
        {
            Debug.LogWarning("ScoreboardManager: BoardVisuals が設定されていません。");
        }

        foreach (Transform child in ScoreContainer)
        {
            Destroy(child.gameObject);
        }
        columns.Clear();

        // Numbering starts at 1 to match end numbers; a maxEnds of 0 leaves the board with no
        // columns.
        for (int i = 1; i <= maxEnds; i++)
        {
            GameObject newColumn = Instantiate(ScoreColumnPrefab, ScoreContainer);
            newColumn.name = $"Column_End_{i}";

            ScoreColumnEntry entry = new ScoreColumnEntry();
            // Each prefab instance must contain children named EndNumberText, RedScoreText and
            // YellowScoreText, each with a TextMeshProUGUI.
            entry.EndNumber = newColumn.transform.Find("EndNumberText").GetComponent<TextMeshProUGUI>();
            entry.RedScore = newColumn.transform.Find("RedScoreText").GetComponent<TextMeshProUGUI>();
            entry.YellowScore = newColumn.transform.Find("YellowScoreText").GetComponent<TextMeshProUGUI>();

            entry.EndNumber.text = i.ToString();
            entry.RedScore.text = "";
            entry.YellowScore.text = "";

            columns.Add(entry);
        }

        // EEスコアを初期化
        if (RedEEScoreText != null) RedEEScoreText.text = "";
        if (YellowEEScoreText != null) YellowEEScoreText.text = "";

        // Totals restart at zero together with the cleared columns.
        UpdateTotalScore(0, 0);
    }

    /// <summary>
    /// 試合開始時に「赤・黄」のストーンアイコンを全て生成して配置する
    /// </summary>
    public void ResetStoneIcons(int maxCount)
    {
        // 念のため古いアイコンが残っていれば破棄
        foreach (var icon in redIconList) if (icon != null) Destroy(icon);
        foreach (var icon in yellowIconList) if (icon != null) Destroy(icon);
        redIconList.Clear();
        yellowIconList.Clear();

        // 赤アイコンの生成
        for (int i = 0; i < maxCount; i++)
        {
            // Every icon is created once per match and kept; thrown stones are shown by
            // recolouring, not by removing icons.
            GameObject icon = Instantiate(RedStoneIconPrefab, RedStonesContainer);
            redIconList.Add(icon); // 生成したオブジェクトをリストに入れて管理
        }

        // 黄アイコンの生成
        for (int i = 0; i < maxCount; i++)
        {
            GameObject icon = Instantiate(YellowStoneIconPrefab, YellowStonesContainer);
            yellowIconList.Add(icon); // 生成したオブジェクトをリストに入れて管理
        }
    }

    /// <summary>
    /// 投げた本数に合わせて「アイコンの色」を変更する（消さない）
    /// </summary>
    public void UpdateRemainingStones(int redThrown, int yellowThrown, int maxCount)
    {
        Color grayColor = new Color(0.3f, 0.3f, 0.3f, 1.0f); // 暗い灰色

        // 赤アイコンの色を更新
        int redRemaining = maxCount - redThrown;
        // Loops over the icons that exist rather than maxCount, so a maxCount differing from the
        // one given to ResetStoneIcons changes only the colour split.
        for (int i = 0; i < redIconList.Count; i++)
        {
            Image img = redIconList[i].GetComponent<Image>();
            if (img != null)
            {
                // 残っている分だけ白く、投げた分はグレーにする
                img.color = (i < redRemaining) ? Color.white : grayColor;
            }
        }

        // 黄アイコンの色を更新
        int yellowRemaining = maxCount - yellowThrown;
        for (int i = 0; i < yellowIconList.Count; i++)
        {
            Image img = yellowIconList[i].GetComponent<Image>();
            if (img != null)
            {
                img.color = (i < yellowRemaining) ? Color.white : grayColor;
            }
        }
    }

    // エンド結果の表示ロジックをエリミネーション / エンド終了 の
    // 流れに合わせて整理しました.
    public void UpdateEndScore(int endNumber, int redScore, int yellowScore)
    {
        // End numbers are 1-based. With 8 columns, end 8 maps to index 7 in the main grid and end
        // 9 maps to index 8, which falls through to the extra-end texts.
        int index = endNumber - 1;

        if (index >= 0 && index < columns.Count)
        {
            // エンド完全終了時は通常のスコアボード（メインマトリックス）を使用する
            columns[index].RedScore.text = redScore.ToString();
            columns[index].YellowScore.text = yellowScore.ToString();
        }
        else if (index >= columns.Count)
        {
            // エリミネーション判定時は専用の各EEスコアボードを使用する
            if (RedEEScoreText != null) RedEEScoreText.text = redScore.ToString();
            if (YellowEEScoreText != null) YellowEEScoreText.text = yellowScore.ToString();
        }
    }

    public void ClearEndScore(int endNumber)
    {
        // Only main-grid columns are cleared; the extra-end texts keep their values until
        // InitializeScoreboard resets them.
        int index = endNumber - 1;
        if (index >= 0 && index < columns.Count)
        {
            columns[index].RedScore.text = "";
            columns[index].YellowScore.text = "";
        }
    }

    public void UpdateTotalScore(int redTotal, int yellowTotal)
    {
        if (RedTotalText != null) RedTotalText.text = redTotal.ToString();
        if (YellowTotalText != null) YellowTotalText.text = yellowTotal.ToString();
    }

    public void UpdateHammer(bool nextEndIsRedFirst)
    {
        if (RedHammerIcon == null || YellowHammerIcon == null) return;

        // The hammer is shown on the team that does not throw first: when red throws first, only
        // the yellow icon is visible.
        RedHammerIcon.SetActive(!nextEndIsRedFirst);
        YellowHammerIcon.SetActive(nextEndIsRedFirst);
    }

    public void ToggleScoreboard()
    {
        if (BoardVisuals != null)
        {
            // Flips the root's own active flag, so repeated calls alternate between shown and
            // hidden.
            BoardVisuals.SetActive(!BoardVisuals.activeSelf);
        }
    }

    public void SetScoreboardActive(bool active)
    {
        if (BoardVisuals != null)
        {
            BoardVisuals.SetActive(active);
        }
    }
}
