/*
 * Lists the vote thresholds with fixed numeric values.
 */
namespace SpellBrigadeCoopPause.Core;

public enum VoteRule
{
    Majority = 0,
    Half = 1,
    All = 2
}
