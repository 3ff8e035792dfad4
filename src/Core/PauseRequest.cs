/*
 * Turns pause requests and denial replies into semicolon-separated text frames that start with
 * PauseState.Prefix, and parses them back. Encode and TryDecode handle "R" frames that carry a
 * request byte. EncodeDenied and TryDecodeDenied handle "D" frames that carry the milliseconds
 * left.
 */
using System.Globalization;

namespace SpellBrigadeCoopPause.Core;

public enum PauseRequest : byte
{
    // These values go on the wire, so they are fixed forever.
    Pause = 1,
    Resume = 2,
    Unvote = 3,
    Force = 4
}

public static class PauseRequestCodec
{
    /// <summary>
    /// A negative time is sent as 0, because the decoder parses with no sign allowed and would
    /// reject it.
    /// </summary>
    public static string EncodeDenied(int msLeft) =>
        string.Join(";", PauseState.Prefix, "D",
            (msLeft < 0 ? 0 : msLeft).ToString(CultureInfo.InvariantCulture));

    public static bool TryDecodeDenied(string? payload, out int msLeft)
    {
        msLeft = 0;
        if (payload is null) return false;
        var parts = payload.Split(';');
        return parts.Length == 3 && parts[0] == PauseState.Prefix && parts[1] == "D"
            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out msLeft);
    }

    public static string Encode(PauseRequest request) =>
        string.Join(";", PauseState.Prefix, "R",
            ((byte)request).ToString(CultureInfo.InvariantCulture));

    public static bool TryDecode(string? payload, out PauseRequest request)
    {
        request = default;
        if (payload is null) return false;
        var parts = payload.Split(';');
        if (parts.Length != 3 || parts[0] != PauseState.Prefix || parts[1] != "R") return false;

        if (!byte.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return false;
        // Values outside Pause to Force, such as 0 or 5, parse as a byte but still fail here.
        if (value < (byte)PauseRequest.Pause || value > (byte)PauseRequest.Force) return false;
        request = (PauseRequest)value;
        return true;
    }
}
