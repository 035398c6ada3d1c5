/*
 * Turns launch arguments into an optional process id and birth file time, and throws a
 * FormatException for anything that does not fit that shape.
 */
using System.Globalization;

namespace NeoSteamBot.Core;

public sealed record BotLaunchRequest(int ProcessId, long BirthFileTime)
{
    // No arguments mean no request; otherwise exactly "--pid N --birth T" in either order, each
    // once, both positive.
    public static BotLaunchRequest? Parse(string[] args)
    {
        if (args.Length == 0) return null;
        int? processId = null;
        long? birth = null;
        // Arguments are read in flag and value pairs, so an odd count fails on the last flag
        // because it has no value.
        for (int i = 0; i < args.Length; i += 2)
        {
            // NumberStyles.None accepts digits only, so signs, spaces and separators fail, and a
            // value of 0 is refused as well.
            if (i + 1 >= args.Length || !long.TryParse(args[i + 1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out long value) || value <= 0)
                throw Malformed();
            // A pid above int.MaxValue, such as 99999999999, reaches the final else and throws.
            if (args[i] == "--pid" && processId is null && value <= int.MaxValue)
                processId = (int)value;
            else if (args[i] == "--birth" && birth is null) birth = value;
            else throw Malformed();
        }
        // Both flags must be present; a request with only one of them is malformed.
        return processId is int id && birth is long time ? new(id, time) : throw Malformed();
    }

    static FormatException Malformed() => new("Expected --pid N --birth T.");
}
