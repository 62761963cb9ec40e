using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;

    [Header("BGMクリップ")]
    public AudioClip openingBGM;
    public AudioClip playBGM1;
    public AudioClip playBGM2;
    public AudioClip transitionBGM;
    public AudioClip victoryBGM;

    [Header("v9.11.0 音量設定")]
    [Range(0f, 1f)] public float bgmVolume = 0.5f;
    [Range(0f, 1f)] public float seVolume = 0.5f;

    private AudioSource audioSource;

    private void Awake()
    {
        // A second instance destroys its own object. It still runs to the end of Awake, though.
        if (Instance == null) { Instance = this; }
        else { Destroy(gameObject); }
        
        audioSource = GetComponent<AudioSource>();
        audioSource.volume = bgmVolume;
    }

    /// <summary>
    /// 指定したBGMを再生する
    /// </summary>
    public void PlayBGM(AudioClip clip, bool loop = true)
    {
        // Requesting the clip already playing is a no-op, so it neither restarts it nor changes its
        // loop setting; a stopped clip is played again.
        if (clip == null || (audioSource.clip == clip && audioSource.isPlaying)) return; // 同じ曲なら変更しない

        audioSource.Stop();
        audioSource.clip = clip;
        audioSource.loop = loop;
        audioSource.volume = bgmVolume;
        audioSource.Play();
    }

    public void StopBGM() => audioSource.Stop();

    public void SetBGMVolume(float volume) { bgmVolume = volume; if (audioSource != null) audioSource.volume = bgmVolume; }
    /// <summary>
    /// Only stores the value. This class does not play any sound effects.
    /// </summary>
    public void SetSEVolume(float volume) { seVolume = volume; }
}
