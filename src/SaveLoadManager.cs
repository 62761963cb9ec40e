/*
 * Saves the current game to timestamped JSON text files in a folder under the persistent data
 * path, and restores a chosen file through a load panel that lists those files. Awake must run
 * first: it sets the folder path that every other method uses, creates the folder, locates the
 * StoneManager and wires the close button. StoneManager both produces the GameSaveData on save and
 * consumes it on load. OpenLoadPanel rebuilds the list, each list button calls LoadGame with its
 * own path, and a successful load closes the panel. Results are reported through a status text
 * that clears itself after three seconds.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// ゲームの状態をファイルに保存・読込（セーブ＆ロード）を管理するクラスです。
/// </summary>
public class SaveLoadManager : MonoBehaviour
{
    [Header("Manager References")]
    public StoneManager stoneManager;

    [Header("UI References")]
    [Tooltip("ロード画面のパネル")]
    public GameObject LoadGamePanel;

    [Tooltip("ファイル一覧を表示するScrollViewのContent")]
    public Transform FileListContent;

    [Tooltip("ファイル一覧用のボタンプレハブ")]
    public GameObject FileListItemPrefab;

    [Tooltip("セーブ完了などのメッセージを表示するテキスト")]
    public TextMeshProUGUI StatusText;

    [Tooltip("ロード画面を閉じるボタン")]
    public Button CloseLoadPanelButton;

    /// <summary>
    /// Set once in Awake; SaveGame, RefreshFileList and the file names shown in the list all depend
    /// on it.
    /// </summary>
    private string saveFolderPath;

    /// <summary>
    /// 保存されるゲームデータの構造定義
    /// </summary>
    [Serializable]
    public class GameSaveData
    {
        /// <summary>
        /// Filled in by SaveGame after StoneManager returns the rest of the data, so it records
        /// local time at the moment of saving.
        /// </summary>
        public string saveDate;
        public int currentEnd;
        public int redTotalScore;
        public int yellowTotalScore;
        public int redStonesThrown;
        public int yellowStonesThrown;
        public bool isRedTurn;
        public bool nextEndIsRedFirst;

        public bool isAIOpponent;
        public int aiTeamInt;

        /// <summary>
        /// Initialised so that a freshly built instance, including one with no stones, serialises
        /// an empty list rather than a missing field.
        /// </summary>
        public List<StoneSaveData> stones = new List<StoneSaveData>();
    }

    /// <summary>
    /// ストーン単体の個別データ
    /// </summary>
    [Serializable]
    public class StoneSaveData
    {
        public string name;
        public int teamInt;
        public Vector3 position;
        public Quaternion rotation;
    }

    private void Awake()
    {
        // The folder is created here so that later File.WriteAllText calls do not fail on a
        // missing directory.
        saveFolderPath = Path.Combine(Application.persistentDataPath, "SaveData");
        if (!Directory.Exists(saveFolderPath))
        {
            Directory.CreateDirectory(saveFolderPath);
        }

        if (stoneManager == null)
        {
            stoneManager = FindFirstObjectByType<StoneManager>();
        }

        // 初期状態ではロードパネルを閉じておく
        if (LoadGamePanel != null)
        {
            LoadGamePanel.SetActive(false);
        }

        // 閉じるボタンにリスナー登録
        if (CloseLoadPanelButton != null)
        {
            CloseLoadPanelButton.onClick.AddListener(CloseLoadPanel);
        }

        Debug.Log("[SaveLoadManager] Save Folder Path: " + saveFolderPath);
    }

    /// <summary>
    /// Saveボタンから呼ばれるクイックセーブ機能
    /// </summary>
    public void SaveGame()
    {
        if (stoneManager == null) return;

        GameSaveData data = stoneManager.CollectSaveData();
        data.saveDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

        // Pretty-printed JSON; the file keeps a .txt extension, which is the pattern
        // RefreshFileList searches for.
        string jsonString = JsonUtility.ToJson(data, true);

        // yyyyMMdd_HHmmss形式のファイル名
        string fileName = "Save_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
        string fullPath = Path.Combine(saveFolderPath, fileName);

        try
        {
            // Write errors are caught below, so a failed save only logs and shows a message.
            File.WriteAllText(fullPath, jsonString);
            ShowStatus("Saved: " + fileName);
            Debug.Log($"[SaveLoadManager] Game Saved to: {fullPath}");
        }
        catch (Exception e)
        {
            Debug.LogError("[SaveLoadManager] Save Failed: " + e.Message);
            ShowStatus("Save Failed!");
        }
    }

    /// <summary>
    /// ロード画面を開き、ファイル一覧を生成します。
    /// </summary>
    public void OpenLoadPanel()
    {
        if (LoadGamePanel == null) return;

        LoadGamePanel.SetActive(true);
        // The list is rebuilt on every open, so saves made since the last open appear.
        RefreshFileList();
    }

    /// <summary>
    /// ロード画面を閉じます。
    /// </summary>
    public void CloseLoadPanel()
    {
        if (LoadGamePanel != null)
        {
            LoadGamePanel.SetActive(false);
        }
    }

    /// <summary>
    /// 保存フォルダ内の*.txtファイルを走査し、UIのリストに生成。
    /// </summary>
    private void RefreshFileList()
    {
        if (FileListContent == null || FileListItemPrefab == null) return;

        // 既存のリストオブジェクトを全破壊
        foreach (Transform child in FileListContent)
        {
            // Destroy is deferred to the end of the frame, so old items linger briefly but are
            // gone before the next frame is drawn.
            Destroy(child.gameObject);
        }

        if (!Directory.Exists(saveFolderPath)) return;

        string[] files = Directory.GetFiles(saveFolderPath, "*.txt");

        // 更新日時の新しい順に並べる
        Array.Sort(files, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));

        foreach (string file in files)
        {
            string fileName = Path.GetFileName(file);
            GameObject item = Instantiate(FileListItemPrefab, FileListContent);

            // ボタン内のテキストに名前を設定
            TextMeshProUGUI itemText = item.GetComponentInChildren<TextMeshProUGUI>();
            if (itemText != null)
            {
                itemText.text = fileName;
            }

            // ボタンのOnClickアクションにロード処理を登録（ローカル変数をコピーしてキャプチャ）
            Button itemButton = item.GetComponent<Button>();
            if (itemButton != null)
            {
                string currentFile = file;
                // Each button is bound to the full path of the file it was created for, not to the
                // displayed name.
                itemButton.onClick.AddListener(() => LoadGame(currentFile));
            }
        }
    }

    /// <summary>
    /// ファイルを読み込み、ゲーム状態を復元します。
    /// </summary>
    public void LoadGame(string filePath)
    {
        if (!File.Exists(filePath))
        {
            ShowStatus("File not found!");
            return;
        }

        try
        {
            string jsonString = File.ReadAllText(filePath);
            GameSaveData data = JsonUtility.FromJson<GameSaveData>(jsonString);

            // When parsing gives null or no StoneManager is set, nothing is restored, no status is
            // shown and the panel stays open.
            if (data != null && stoneManager != null)
            {
                stoneManager.RestoreGame(data); // StoneManager側で復元処理

                CloseLoadPanel(); // ロード完了後は閉じる
                ShowStatus("Game Loaded!");
                Debug.Log($"[SaveLoadManager] Game Loaded from: {filePath}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError("[SaveLoadManager] Load Failed: " + e.Message);
            ShowStatus("Load Failed!");
        }
    }

    /// <summary>
    /// UIのステータステキストを数秒間表示するヘルパー
    /// </summary>
    private void ShowStatus(string msg)
    {
        if (StatusText != null)
        {
            StatusText.text = msg;
            // Cancelling the pending clear keeps each new message visible for a full three
            // seconds: a message at 0 s followed by one at 2 s clears at 5 s, not at 3 s.
            CancelInvoke(nameof(ClearStatus));
            Invoke(nameof(ClearStatus), 3.0f);
        }
    }

    private void ClearStatus()
    {
        if (StatusText != null)
        {
            StatusText.text = "";
        }
    }
}
