/*
 * Plays embedded WAV cues for the settings panel through one CRI Atom player, which is created on
 * the first Play together with a voice pool sharing its identifier. Each cue is read once from the
 * assembly, pinned and cached by name, and the player is given the pinned buffer's address and
 * length. Every Play stops the current sound first, so only one preview sounds at a time. Any
 * exception in Play marks the object failed, logs it and disposes the player, pool and buffers;
 * later Play calls then return false at once.
 */
using System.Runtime.InteropServices;
using CriWare;

namespace BelbeMex.ModInterface;

/// <summary>
/// One cue the panel can preview: its embedded resource, the pitch shift in octaves, the preference
/// kind that gates it and the volume its own player starts from.
/// </summary>
internal sealed record PreviewSample(string Resource, int Octaves, string Label, string Description, string Kind, float BaseGain);

/// <summary>
/// Plays the mod's cues on request from the settings panel, through the same mixer path and
/// preferences as the cue players themselves. Samples[0] is the panel's own cursor cue.
/// </summary>
internal sealed class PreviewSound : IDisposable
{
    /// <summary>
    /// The pool and the player both take this identifier, so the player draws its voices from the
    /// pool made in Prepare.
    /// </summary>
    private const uint PoolIdentifier = 0x50524556;
    internal static readonly IReadOnlyList<PreviewSample> Samples =
    [
        new("Cursor", 0, "光标移动提示音", "菜单和列表中光标移到新项目时播放。", "cursor", 0.5f),
        new("MiniGameUI", 0, "小游戏与特殊界面移动提示音", "小游戏和特殊界面中移动选择时播放。", "minigameui", 0.5f),
        new("Choice", 0, "出现选项提示音", "剧情出现选项时播放。", "choice", 0.5f),
        new("BookInk", 0, "书脊墨迹线索音", "整理书籍时，音高和左右位置表示墨迹线索。", "bookink", 0.5f),
        new("BookInkComplete", 0, "书籍整理完成音", "书籍全部排好时播放。", "bookink", 0.5f),
        new("InteractionEnter", 0, "进入交互范围", "地图上走进可交互范围时播放。", "range", 0.5f),
        new("InteractionExit", 0, "离开交互范围", "离开可交互范围时播放。", "range", 0.5f),
        new("MapReady", 0, "可以自由行动", "地图恢复自由行动时播放。", "range", 0.5f),
        new("StealthDangerOn", 0, "潜行警戒开始", "潜行时进入危险时播放。", "range", 0.5f),
        new("StealthDangerOff", 0, "潜行警戒解除", "潜行时脱离危险时播放。", "range", 0.5f),
        new("Running.stagger", 0, "跑步失衡预警", "跑步前方有绊倒障碍时播放。", "spatial", 0.5f),
        new("Running.trap", 0, "跑步陷阱预警", "跑步前方有陷阱时播放。", "spatial", 0.5f),
        new("Running.up", 0, "跑步上方障碍预警", "需要下蹲躲避时播放。", "spatial", 0.5f),
        new("Running.down", 0, "跑步下方障碍预警", "需要跳起躲避时播放。", "spatial", 0.5f),
        new("Prompt", 0, "探索定位音", "浏览地图目标时，从目标方向播放。", "spatial", 0.5f),
    ];
    private readonly Action<string> _log;
    /// <summary>
    /// Pinned cue buffers keyed by resource name; each stays pinned until Dispose frees it.
    /// </summary>
    private readonly Dictionary<string, GCHandle> _data = new(StringComparer.Ordinal);
    private CriAtomExWaveVoicePool? _pool;
    private CriAtomExPlayer? _player;
    /// <summary>
    /// Set by a failure in Play or Stop, and nothing in this class clears it, so previews stay off
    /// afterwards.
    /// </summary>
    private bool _failed;

    internal PreviewSound(Action<string> log) => _log = log;

    /// <summary>
    /// Replaces whatever preview is sounding. Returns false once the player has failed.
    /// </summary>
    internal bool Play(PreviewSample sample)
    {
        if (_failed) return false;
        try
        {
            var data = Prepare(sample.Resource);
            var player = _player!;
            // The previous preview is cut off at once before its buffer is replaced.
            player.StopWithoutReleaseTime();
            player.SetData(data.AddrOfPinnedObject(), ((byte[])data.Target!).Length);
            // Pitch is given in cents, 1200 per octave: Octaves 1 gives 1200, -1 gives -1200, and
            // every listed sample uses 0.
            player.SetPitch(sample.Octaves * 1200f);
            // With kind "range" and base 0.5, the preference resolver sets the level; with no
            // resolver it stays 0.5.
            player.SetVolume(ModAudio.Level(sample.Kind, sample.BaseGain));
            var playback = player.Start();
            // An invalid playback id or an error status means the native side refused the cue;
            // throwing routes it to the catch that disables previews.
            if (playback.id == uint.MaxValue || player.GetStatus() == CriAtomExPlayer.Status.Error)
                throw new InvalidOperationException("CRI rejected preview cue " + sample.Resource);
            return true;
        }
        catch (Exception e)
        {
            _failed = true;
            _log("PREVIEW_AUDIO_FAILED " + e);
            Dispose();
            return false;
        }
    }

    private GCHandle Prepare(string resource)
    {
        if (_player is null)
        {
            // A one-voice pool of up to two channels at up to 96000 Hz covers the stereo 44100 Hz
            // format set on the player below.
            _pool = new CriAtomExWaveVoicePool(1, 2, 96000, false, PoolIdentifier);
            _player = new CriAtomExPlayer(256, 1);
            if (!_player.isAvailable) throw new InvalidOperationException("CRI preview player has no native handle");
            _player.SetFormat(CriAtomEx.Format.WAVE);
            _player.SetNumChannels(2);
            _player.SetSamplingRate(44100);
            _player.SetVoicePoolIdentifier(PoolIdentifier);
            _player.SetCategory(0);
            _player.SetBusSendLevel("MasterOut", 1f);
            // Channel 0 goes to the front left speaker and channel 1 to the front right, at full
            // level.
            _player.SetSendLevel(0, CriAtomEx.Speaker.FrontLeft, 1f);
            _player.SetSendLevel(1, CriAtomEx.Speaker.FrontRight, 1f);
        }
        if (_data.TryGetValue(resource, out var handle)) return handle;
        using var stream = typeof(PreviewSound).Assembly.GetManifestResourceStream("BelbeMex." + resource + ".wav")
            ?? throw new InvalidDataException("Missing embedded cue " + resource);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // An empty resource throws before it is cached, so it is never pinned and fails the same
        // way on every attempt.
        if (memory.Length == 0) throw new InvalidDataException("Empty embedded cue " + resource);
        // Pinned because the player reads the buffer by address after SetData.
        return _data[resource] = GCHandle.Alloc(memory.ToArray(), GCHandleType.Pinned);
    }

    internal void Stop()
    {
        try { _player?.StopWithoutReleaseTime(); }
        catch (Exception e) { _failed = true; _log("PREVIEW_AUDIO_STOP_FAILED " + e); }
    }

    public void Dispose()
    {
        Stop();
        _player?.Dispose();
        _player = null;
        // The buffers are freed only after the player has been stopped and disposed, so it no
        // longer reads their addresses.
        foreach (var handle in _data.Values) handle.Free();
        _data.Clear();
        _pool?.Dispose();
        _pool = null;
    }
}
