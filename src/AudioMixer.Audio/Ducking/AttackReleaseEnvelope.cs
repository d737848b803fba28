/*
 * Smooths a gain value toward a target by one step per Update call, using the attack coefficient
 * while the value falls and the release coefficient while it rises, and flags it as ducked below
 * 0.99.
 */
namespace AudioMixer.Audio.Ducking;

public class AttackReleaseEnvelope
{
    private float _currentValue;

    public bool IsDucked { get; private set; }
    public float AttackCoeff { get; set; }
    public float ReleaseCoeff { get; set; }

    public AttackReleaseEnvelope(float attackMs, float releaseMs, float sampleRateHz = 100)
    {
        UpdateTimings(attackMs, releaseMs, sampleRateHz);
        _currentValue = 1.0f;
    }

    public void UpdateTimings(float attackMs, float releaseMs, float sampleRateHz = 100)
    {
        // Each coefficient is exp(-1 / steps-per-time-constant): at 100 Hz and 50 ms that is 5
        // steps, giving exp(-0.2) ≈ 0.82 kept per step.
        AttackCoeff = MathF.Exp(-1.0f / (sampleRateHz * attackMs / 1000f));
        ReleaseCoeff = MathF.Exp(-1.0f / (sampleRateHz * releaseMs / 1000f));
    }

    public float Update(float target)
    {
        float coeff = target < _currentValue ? AttackCoeff : ReleaseCoeff;
        _currentValue = coeff * _currentValue + (1 - coeff) * target;
        IsDucked = _currentValue < 0.99f;
        return _currentValue;
    }

    public void Reset(float value = 1.0f)
    {
        _currentValue = value;
        IsDucked = false;
    }

    public float CurrentValue => _currentValue;
}
