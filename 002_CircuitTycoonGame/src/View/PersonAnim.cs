namespace CircuitTycoon.Game.View;


using UnityEngine;

/// One stock-character body animated through either an Animator or Legacy
/// Animation, so walkers and scene actors call Play/Rate/WalkRate instead of
/// caring which.
public sealed class PersonAnim
{
    public string Clip { get; private set; }

    /// Picks whatever the body already carries. Null when there's nothing to
    /// play — the body just glides.
    public static PersonAnim Of(GameObject human)
    {
        if (human == null)
            return null;
        var animator = human.GetComponentInChildren<Animator>();
        // An Animator without a controller can't play states, so Legacy Animation is tried
        // instead.
        if (animator != null && animator.runtimeAnimatorController != null)
            return new PersonAnim(animator);
        var legacy = human.GetComponentInChildren<Animation>();
        return legacy != null ? new PersonAnim(legacy) : null;
    }

    private readonly Animation _legacy;
    private readonly Animator _animator;
    private float _walkRate = 1f;
    private float _rate = 1f;
    private float _global = 1f;
    private bool _female,
        _idleB,
        _clap;

    private PersonAnim(Animator animator)
    {
        _animator = animator;
        // Root motion is off because Pedestrians sets position itself.
        _animator.applyRootMotion = false;
        _animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        // Each body rolls its idle and cheer variants once, from Unity's global Random, so results
        // don't follow the pedestrians' seed.
        _idleB = Random.value < 0.5f;
        _clap = Random.value < 0.4f;
    }

    /// Informs which of the person set this body is. Called on spawn.
    public void SetPerson(string personId)
    {
        _female = ModelLibrary.PersonIsFemale(personId);
    }

    // Variant states (IdleB, Clap, WalkF) are opt-in: the controller may
    // lack them, so every target falls back to its base state.
    private string State(string clip)
    {
        if (_animator == null)
            return clip; // legacy bodies play by their own clip names
        var state = clip;
        if (clip == "Walk" && _female)
            state = "WalkF";
        else if (clip == "Idle" && _idleB)
            state = "IdleB";
        else if (clip == "Cheer" && _clap)
            state = "Clap";
        // Falls back to the base name when the variant is missing; Play still checks that the base
        // exists.
        return _animator.HasState(0, Animator.StringToHash(state)) ? state : clip;
    }

    private PersonAnim(Animation legacy)
    {
        _legacy = legacy;
        _legacy.playAutomatically = false;
    }

    public bool IsLegacy => _legacy != null;

    /// Switches clips. `fade` is a blend duration in seconds (0 = cut): the
    /// Animator path crossfades its states, the legacy path its clips.
    public void Play(string clip, float fade)
    {
        Clip = clip;
        if (_legacy != null)
        {
            var state = _legacy[clip];
            if (state == null)
                return;
            // Any state can be crossfaded from its current time, so a cheer is rewound to start
            // over.
            if (clip == "Cheer")
                state.time = 0; // cheer from the top
            if (fade > 0)
                _legacy.CrossFade(clip, fade);
            else
                _legacy.Play(clip);
            return;
        }
        var target = State(clip);
        if (!_animator.HasState(0, Animator.StringToHash(target)))
            return;
        if (fade > 0)
            _animator.CrossFadeInFixedTime(target, fade, 0, 0f);
        else
            // From normalized time 0, not Play's implicit "continue".
            _animator.Play(target, 0, 0f);
    }

    private static readonly int WalkRateParam = Animator.StringToHash("WalkRate");
    private static readonly int RateParam = Animator.StringToHash("Rate");

    /// Drop each walker at a random frame of the current clip, so they don't
    /// march in phase.
    public void Randomize(string clip)
    {
        if (_legacy != null)
        {
            var state = _legacy[clip];
            if (state != null)
                state.time = Random.value * state.length;
            return;
        }
        var target = State(clip);
        // A random normalized start time, 0..1 of the clip.
        if (_animator.HasState(0, Animator.StringToHash(target)))
            _animator.Play(target, 0, Random.value);
        Clip = clip;
    }

    /// Walk playback rate = how fast the body actually moves over the ground.
    public void WalkRate(float rate)
    {
        _walkRate = rate;
        Apply();
    }

    /// Every other clip's rate — idle breathing, device work, windows cleaning.
    public void Rate(float rate)
    {
        _rate = rate;
        Apply();
    }

    /// The world clock (GameRoot.Speed) — step cadence and limb swing must
    /// scale with the sim, not just the ground covered.
    public void GameSpeed(float speed)
    {
        _global = speed;
        Apply();
    }

    private void Apply()
    {
        if (_legacy != null)
        {
            foreach (AnimationState state in _legacy)
                state.speed = _global * (state.name == "Walk" ? _walkRate : _rate);
            return;
        }
        // The Animator runs at 1 and takes its rates through the WalkRate/Rate parameters, so the
        // controller states have to read those parameters for playback speed to change.
        _animator.speed = 1f;
        _animator.SetFloat(WalkRateParam, _global * _walkRate);
        _animator.SetFloat(RateParam, _global * _rate);
    }

    /// The walk clip's measured stride in m/s — how fast the body actually
    /// covers ground when it plays at rate 1. Falls back to the person's
    /// listed walk speed.
    public float WalkStride(string personId)
    {
        if (_animator != null)
        {
            // Sets the gender flag, which picks the clip name here and also the WalkF state for
            // later Play calls.
            SetPerson(personId);
            var want = _female ? "FemaleWalk" : "Walking";
            AnimationClip fallback = null;
            foreach (var clip in _animator.runtimeAnimatorController.animationClips)
            {
                if (clip == null)
                    continue;
                // Tiny average speeds are skipped because a clip with no root motion reports close
                // to 0, which would freeze the walker.
                if (clip.name == want && clip.averageSpeed.magnitude > 0.05f)
                    return clip.averageSpeed.magnitude;
                if (
                    fallback == null
                    && clip.name.ToLowerInvariant().Contains("walk")
                    && clip.averageSpeed.magnitude > 0.05f
                )
                    fallback = clip;
            }
            if (fallback != null)
                return fallback.averageSpeed.magnitude;
        }
        return ModelLibrary.PersonWalkSpeed(personId);
    }
}
