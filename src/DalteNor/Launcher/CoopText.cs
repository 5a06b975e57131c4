/*
 * Turns a possibly parameterised English message into the current language through Loc.T. A
 * message that translates whole is returned at once. Otherwise it is tried against each English
 * template in turn: the first pattern that matches yields the values, each value is translated
 * too, and they are formatted into the translated template. A message that matches no template
 * comes back unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace DalteNor.Launcher;

// Messages with values in them are matched against their English templates and rebuilt from the
// translated template around the translated values, so every language puts each value where it
// belongs.
internal static class CoopText
{
    private static readonly string[] Templates =
    [
        "Port {0} is already in use, so you can't host.",
        "The host declined your request. You can ask again in {0} seconds.",
        "Requires Mythic {0} cleared.",
        "Requires Mastery {0} or lower.",
        "{0} only works on a regular account. This account is a game master account.",
        "Database error: {0}",
        "Other players can't reach you on TCP port {0}. Forward that port on your router to this PC and allow the launcher through Windows Firewall, then host again. If your internet provider shares your address, hosting won't work. You can still join other games.",
        "Only players on your own network can join. To let others join, forward TCP port {0} on your router to this PC, or enter a public address when you host.",
        "Only players on your VPN can join. To let others join, forward TCP port {0} on your router to this PC.",
        "Other players can't reach {0}:{1}. Check that it forwards TCP to port {2} on this PC.",
    ];

    /// <summary>
    /// Regex.Escape turns "{0}" into "\{0}", which the inner replace swaps for a lazy group. For
    /// example, "Database error: {0}" becomes "^Database error: (.+?)$". Singleline lets a value
    /// span line breaks.
    /// </summary>
    private static readonly Regex[] Patterns = Array.ConvertAll(Templates,
        template => new Regex($"^{Regex.Replace(Regex.Escape(template), @"\\\{\d+\}", "(.+?)")}$", RegexOptions.Singleline));

    public static string Localize(string message)
    {
        if (string.IsNullOrEmpty(message))
            return message;
        // A message that translates whole needs no template.
        string whole = Loc.T(message);
        // An answer equal to the input is taken to mean there is no whole translation.
        if (whole != message)
            return whole;
        for (int i = 0; i < Templates.Length; i++)
        {
            Match match = Patterns[i].Match(message);
            if (!match.Success)
                continue;
            // Values are filled by group position, so group 1 feeds {0}; this holds because each
            // template numbers its placeholders in the order they appear.
            object[] values = new object[match.Groups.Count - 1];
            for (int g = 1; g < match.Groups.Count; g++)
                values[g - 1] = Loc.T(match.Groups[g].Value);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, Loc.T(Templates[i]), values);
        }
        return message;
    }
}
