namespace SpellBrigadeCoopPause.Core;

// Time.timeScale is one global that the game — not us — owns most of
// the time. While frozen we hold it at 0 and remember what the game
// wanted; once the freeze ends that value is given back.
//
// Update returns the value to set, or null to leave it as it is.
public sealed class TimeScaleKeeper
{
    private float? _gameWants;

    public bool Holding => _gameWants.HasValue;

    public float? Update(bool frozen, float current)
    {
        if (frozen)
        {
            // Keep the game's last non-zero wish; a 0 is only remembered
            // when nothing was remembered yet.
            if (!_gameWants.HasValue || current != 0f)
                _gameWants = current;
            if (current == 0f) return null;
            return 0f;
        }

        if (!_gameWants.HasValue) return null;

        float wanted = _gameWants.Value;
        _gameWants = null;
        // Give back the remembered value once, and skip the write if it already matches.
        if (wanted == current) return null;
        return wanted;
    }
}
