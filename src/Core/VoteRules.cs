namespace SpellBrigadeCoopPause.Core;

/// <summary>
/// How many of the modded players have to vote to go on for the run to resume, the host's own vote among
/// them. A player who does not have the mod votes for nothing, and the game has no way to ask it to.
/// </summary>
public static class VoteRules
{
    /// How many of <paramref name="voters"/> are needed. Always at least one, so a lone modded host keeps
    /// the one-button pause.
    public static int Needed(int voters, VoteRule rule)
    {
        // Zero or one voter needs one vote.
        if (voters <= 1)
        {
            return 1;
        }
        // With 4 voters: Half 2, Majority 3, All 4. With 5: Half 3, Majority 3, All 5.
        return rule switch
        {
            VoteRule.Half => (voters + 1) / 2,
            VoteRule.All => voters,
            _ => voters / 2 + 1, // Majority
        };
    }
}
