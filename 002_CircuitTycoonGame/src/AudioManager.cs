using System;
using System.Collections.Generic;
using CircuitTycoon.Sim;
using CircuitTycoon.Sim.Economy;
using CircuitTycoon.Sim.Machines;
using UnityEngine;

namespace CircuitTycoon.Game
{
    /// <summary>
    /// Event and ambience audio: a pool of one-shot voices for game events, an
    /// interruptible narration channel, two looping ambience beds, and
    /// selectable background music.
    ///
    /// Assets: Resources/Audio/&lt;name&gt; for any event below, one clip per music
    /// track, machine_loop / belt_loop for ambience. A missing clip stays silent.
    /// </summary>
    public sealed class AudioManager : MonoBehaviour
    {
        // Canonical event-audio ids.
        public static class Sfx
        {
            public const string Click = "ui_click";
            public const string Place = "place_building";
            public const string PlaceBelt = "place_belt";
            public const string Remove = "remove";
            public const string Rotate = "rotate";
            public const string Error = "error";
            public const string Cash = "cash";
            public const string Research = "research_complete";
            public const string Delivery = "delivery";
            public const string Solder = "solder";
            public const string PartSnap = "part_snap";
            public const string CraftDone = "craft_done";
            public const string DayEnd = "day_end";
            public const string Bankrupt = "bankrupt";
        }

        /// <summary>
        /// Size of the one-shot voice pool. Voices are handed out in turn, so the ninth rapid call
        /// lands on the first voice again and layers on top of it.
        /// </summary>
        private const int OneShotVoices = 8;

        private static AudioManager _instance;

        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        private readonly Dictionary<string, float> _lastPlayed = new Dictionary<string, float>();
        private readonly List<AudioSource> _voices = new List<AudioSource>();
        private AudioSource _music;
        private AudioSource _machineHum, _beltRumble;
        private GameState _game;
        private int _nextVoice;
        private float _ambienceTimer;
        private float _machineTarget, _beltTarget;

        // Music is selectable: a named track, or Shuffle. The player's choice is
        // remembered, the music auto-advances to a fresh track each time one ends
        // while shuffling, and a chosen track loops.
        private const string PrefsMusic = "CircuitTycoon.MusicOn";
        private const string PrefsVolume = "CircuitTycoon.Volume";       // whole game
        private const string PrefsTrack = "CircuitTycoon.MusicTrack";
        private const string PrefsMusicVolume = "CircuitTycoon.MusicVolume"; // BGM only
        private const string PrefsSfxVolume = "CircuitTycoon.SfxVolume";      // one-shots + ambience
        public static bool MusicOn
        {
            get { return PlayerPrefs.GetInt(PrefsMusic, 1) == 1; }
            set
            {
                PlayerPrefs.SetInt(PrefsMusic, value ? 1 : 0);
                if (_instance != null) _instance.UpdateMusic();
            }
        }

        // Master volume for the whole game.
        public static float Volume
        {
            get { return PlayerPrefs.GetFloat(PrefsVolume, 0.8f); }
            set
            {
                PlayerPrefs.SetFloat(PrefsVolume, Mathf.Clamp01(value));
                // Applied to the listener at once, and Awake applies the saved value again at
                // startup, so every source is scaled by it.
                AudioListener.volume = Mathf.Clamp01(value);
            }
        }

        // Base level of the BGM — multiplied by Volume.
        public static float MusicVolume
        {
            get { return PlayerPrefs.GetFloat(PrefsMusicVolume, 0.8f); }
            set
            {
                PlayerPrefs.SetFloat(PrefsMusicVolume, Mathf.Clamp01(value));
                // Music volume is the fixed base times the slider. For example, a slider of 0.8
                // gives 0.35 × 0.8 = 0.28, before the master Volume on the listener.
                if (_instance != null && _instance._music != null)
                    _instance._music.volume = MusicLevel * Mathf.Clamp01(value);
            }
        }

        // Base level of one-shots + ambience beds — multiplied by Volume.
        public static float SfxVolume
        {
            get { return PlayerPrefs.GetFloat(PrefsSfxVolume, 1f); }
            // This touches no source directly. One-shots read it when they play, and the ambience
            // beds re-read it every frame in Update.
            set { PlayerPrefs.SetFloat(PrefsSfxVolume, Mathf.Clamp01(value)); }
        }
        public static string SelectedTrack
        {
            // Until the player picks one, the first listed track is the choice.
            get { return PlayerPrefs.GetString(PrefsTrack, Tracks[0].Id); }
            set
            {
                PlayerPrefs.SetString(PrefsTrack, value);
                // Choosing Shuffle starts a random track right away with nothing to avoid, so it
                // may pick the track already playing.
                if (_instance != null) _instance.StartTrack(value == Shuffle ? _instance.RandomTrack(null) : value);
            }
        }
        /// <summary>Title of what's playing right now, null when silent or when the
        /// playing clip is not a listed track.</summary>
        public static string NowPlaying
        {
            get
            {
                if (_instance == null || _instance._music == null || !_instance._music.isPlaying) return null;
                foreach (MusicTrack t in Tracks)
                    if (t.Id == _instance._playingId) return t.Title;
                return null;
            }
        }
        /// <summary>
        /// Loads and caches the clip on first ask, so a missing asset is looked up only once.
        /// </summary>
        public static bool HasTrack(string id) { return _instance != null && _instance.Clip(id) != null; }

        public const string Shuffle = "shuffle";
        public sealed class MusicTrack { public string Id, Title, Style; }
        public static readonly MusicTrack[] Tracks =
        {
            new MusicTrack { Id = "music_main",       Title = "Lo-fi Factory",       Style = "Mellow Rhodes chords and soft synths" },
            new MusicTrack { Id = "music_groove",     Title = "Assembly Line Groove", Style = "Upbeat funk: slap bass and clavinet" },
            new MusicTrack { Id = "music_nightshift", Title = "Night Shift",         Style = "Slow, dreamy ambient synthwave" },
            new MusicTrack { Id = "music_morning",    Title = "Morning Shift",       Style = "Bright guitar and glockenspiel" },
            new MusicTrack { Id = "music_chiptune",   Title = "Chiptune Workshop",   Style = "Cheerful 8-bit retro" },
            new MusicTrack { Id = "music_industrial", Title = "Industrial Pulse",    Style = "Steady minimal techno" },
        };

        public static AudioManager Create()
        {
            var go = new GameObject("Audio");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AudioManager>();
            return _instance;
        }

        /// <summary>
        /// minInterval drops repeats of the same clip name inside that many unscaled seconds, and
        /// pitchJitter varies the pitch by up to ± that amount.
        /// </summary>
        public static void Play(string clip, float volume = 1f, float minInterval = 0.05f, float pitchJitter = 0.06f)
        {
            if (_instance != null) _instance.PlayInternal(clip, volume, minInterval, pitchJitter);
        }

        /// <summary>
        /// Play an interruptible narration clip (objective briefings). Stops any
        /// previous narration first so a new call-out cleanly starts over rather
        /// than overlapping the last one.
        /// </summary>
        public static void PlayNarration(string clip)
        {
            if (_instance == null) return;
            var c = _instance.Clip(clip);
            var src = _instance._narration;
            // Stopping comes before the null check, so asking for a missing clip still silences
            // the previous briefing.
            src.Stop();
            if (c == null) return;
            src.clip = c;
            // The volume is read once, at start. Moving the SFX slider during a briefing leaves
            // that briefing's level unchanged.
            src.volume = SfxVolume; // narration is spoken too — not immune to the SFX slider
            src.Play();
        }

        public static void StopNarration()
        {
            if (_instance != null) _instance._narration.Stop();
        }

        private void Awake()
        {
            for (var i = 0; i < 8; i++) _voices.Add(NewSource(false));
            _narration = NewSource(false);
            _music = NewSource(false); _music.volume = MusicLevel * MusicVolume;
            _machineHum = NewSource(true);
            _beltRumble = NewSource(true);
            // Ambience clips are trimmed once, at startup, and the trimmed copy is what loops
            // afterwards.
            _machineHum.clip = TrimForLoop(Clip("machine_loop"));
            _beltRumble.clip = TrimForLoop(Clip("belt_loop"));
            AudioListener.volume = Volume;
            UpdateMusic();
        }

        private AudioSource NewSource(bool loop)
        {
            var src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            src.spatialBlend = 0f;
            return src;
        }

        private AudioClip Clip(string name)
        {
            AudioClip clip;
            if (_clips.TryGetValue(name, out clip)) return clip;
            clip = Resources.Load<AudioClip>("Audio/" + name);
            _clips[name] = clip; // caches null too, so a miss is one Resources.Load per clip, not per frame
            return clip;
        }

        // A looping bed can begin and end in near-silence, which is heard as a gap
        // at the wrap. For clips decompressed on load, cut the leading and trailing
        // near-silent samples (start aligned to a whole frame) into a new clip;
        // anything shorter than half a second after trimming is left as it was.
        private static AudioClip TrimForLoop(AudioClip clip)
        {
            // Only DecompressOnLoad clips keep raw sample data in memory for GetData. Streamed or
            // compressed clips are returned untouched.
            if (clip == null || clip.loadType != AudioClipLoadType.DecompressOnLoad) return clip;
            var channels = clip.channels;
            var data = new float[clip.samples * channels];
            if (!clip.GetData(data, 0)) return clip;
            var start = 0;
            var end = data.Length - 1;
            while (start < data.Length && Mathf.Abs(data[start]) < 0.002f) start++;
            while (end > start && Mathf.Abs(data[end]) < 0.002f) end--;
            // Rounds start down to a frame boundary so the channel interleaving stays aligned. For
            // stereo, index 7 becomes 6.
            start -= start % channels;

            // Example: stereo with start 6 and end 88205 gives 88199 / 2 + 1 = 44100 frames, which
            // is one second at 44.1 kHz.
            var trimmedFrames = (end - start) / channels + 1;
            // Half a second means 22050 frames at 44.1 kHz. An all-silent clip leaves end below
            // start, the count comes out at or below zero, and the clip is returned as is.
            if (trimmedFrames < clip.frequency / 2) return clip;
            var trimmed = new float[trimmedFrames * channels];
            Array.Copy(data, start, trimmed, 0, trimmed.Length);
            var loop = AudioClip.Create(clip.name + "_loop", trimmedFrames, channels, clip.frequency, false);
            loop.SetData(trimmed, 0);
            return loop;
        }

        private void PlayInternal(string name, float volume, float minInterval, float pitchJitter)
        {
            var clip = Clip(name);
            if (clip == null) return;
            float now = Time.unscaledTime, last;
            // The throttle is keyed by clip name and uses unscaled time, so it also works while
            // the game is paused. A dropped call does not refresh the timestamp.
            if (_lastPlayed.TryGetValue(name, out last) && now - last < minInterval) return;
            _lastPlayed[name] = now;
            var src = _voices[_nextVoice];
            _nextVoice = (_nextVoice + 1) % _voices.Count;
            src.pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
            // SfxVolume multiplies here too, not only on the ambience beds.
            src.PlayOneShot(clip, volume * SfxVolume);
        }

        // Base level of the background music; scaled further by MusicVolume.
        private const float MusicLevel = 0.35f;

        private string _playingId; // the track that's playing now, for shuffle's avoid
        private AudioSource _narration; // interruptible one-shot channel for objective briefings

        /// <summary>
        /// Starts music only when nothing is playing, so switching music on does not restart a
        /// track already running.
        /// </summary>
        private void UpdateMusic()
        {
            if (_music == null) return;
            if (!MusicOn)
            {
                if (_music.isPlaying) _music.Stop();
                return;
            }
            if (!_music.isPlaying) StartTrack(SelectedTrack == Shuffle ? RandomTrack(_playingId) : SelectedTrack);
        }

        private void StartTrack(string id)
        {
            var clip = id != null ? Clip(id) : null;
            // A null id, or an id without an asset, falls back to the first track. If that asset
            // is missing too, the music stays silent.
            if (clip == null) clip = Clip(Tracks[0].Id);
            if (clip == null) return;
            // Records the clip's name rather than the requested id.
            _playingId = clip.name;
            _music.clip = clip;
            // Loop is set anew on every start. A chosen track repeats forever, while a shuffled
            // one plays once so that Update can see it end.
            _music.loop = SelectedTrack != Shuffle; // shuffle plays one track, then the next shuffled one
            if (MusicOn) _music.Play();
        }

        /// <summary>A random track with an asset, preferring not to repeat what's playing.</summary>
        private string RandomTrack(string avoid)
        {
            var pool = new List<string>();
            foreach (var t in Tracks)
                if (t.Id != avoid && Clip(t.Id) != null) pool.Add(t.Id);
            // When no other track has an asset, this returns avoid, possibly null, and StartTrack
            // then falls back to the first track.
            if (pool.Count == 0) return avoid; // only one track — the loop keeps it going
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Wires the one-shot sounds and ambience to gameplay events. Call once the
        /// GameState exists; separate from Create() so the music can start first.
        /// </summary>
        public void Bind(GameState game)
        {
            _game = game;
            // Every call adds new handlers, so binding the same GameState twice plays every sound
            // twice.
            game.EntityAdded += e => Play(e.Def.IsBeltLike ? "place_belt" : "place_building",
                e.Def.IsBeltLike ? 0.6f : 0.9f, minInterval: 0.05f);
            game.EntityRemoved += _ => Play("remove", 0.7f);
            // The longer 0.6 s gap keeps a burst of sales from stacking into noise.
            game.ItemSold += (_, cents) => Play("cash", 0.45f, minInterval: 0.6f);
            game.PartsDelivered += _ => Play("delivery", 0.6f, minInterval: 0.5f);
            game.ResearchCompleted += _ => Play("research_complete", 0.9f, pitchJitter: 0f);
            // A level-up gets the fanfare; the per-order small rise is too frequent.
            game.ReputationChanged += (_, levelUp) => { if (levelUp != null) Play("research_complete", 1f, pitchJitter: 0f); };
            game.DayEnded += r => Play("day_end", 0.6f, pitchJitter: 0f);
            // Plays only when the notice coincides with the game really being over.
            game.Notice += (_, kind) => { if (kind == NoticeKind.GameOver && game.IsGameOver) Play("bankrupt", pitchJitter: 0f); };
        }

        private void Update()
        {
            // Unscaled time keeps the ambience fading and re-checking while the time scale is
            // zero.
            _ambienceTimer -= Time.unscaledDeltaTime;
            if (_ambienceTimer <= 0f)
            {
                // Entities are recounted twice a second, but the fade toward the target still runs
                // every frame.
                _ambienceTimer = 0.5f;
                _machineTarget = 0f;
                _beltTarget = 0f;
                // With no game bound, the game over, or the speed at zero, both targets stay 0 and
                // the beds fade out.
                if (_game != null && !_game.IsGameOver && GameRoot.Instance != null && GameRoot.Instance.Speed > 0)
                {
                    var crafting = 0;
                    foreach (var e in _game.Entities)
                        if (e is Machine m && m.Crafting) crafting++;
                    // This uses a log2 curve. One crafting machine gives 1/4 × 0.35 ≈ 0.09, and 15
                    // or more give the full 0.35. Belts reach their full 0.18 at 127, while a
                    // single belt gives about 0.026.
                    _machineTarget = Mathf.Clamp01(Mathf.Log(1 + crafting, 2f) / 4f) * MusicLevel;
                    _beltTarget = Mathf.Clamp01(Mathf.Log(1 + _game.Belts.BeltCount, 2f) / 7f) * 0.18f;
                }
            }
            Ambience(_machineHum, _machineTarget * SfxVolume);
            Ambience(_beltRumble, _beltTarget * SfxVolume);

            // While shuffling, a finished track hands over to a fresh random one.
            if (MusicOn && _music != null && !_music.isPlaying && SelectedTrack == Shuffle
                && Application.isFocused) StartTrack(RandomTrack(_playingId));
        }

        private static void Ambience(AudioSource source, float target)
        {
            if (source.clip == null) return; // no belt_loop etc. — stay silent
            // The fade moves 0.5 per second, so going from silence to 0.35 takes 0.7 s.
            source.volume = Mathf.MoveTowards(source.volume, target, Time.unscaledDeltaTime * 0.5f);
            // The bed starts above the threshold and stops at or below it, so a silent bed is not
            // left running.
            if (source.volume > 0.001f && !source.isPlaying) source.Play();
            if (source.volume <= 0.001f && source.isPlaying) source.Stop();
        }

    }
}
