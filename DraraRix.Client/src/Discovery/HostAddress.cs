using System.Net;

namespace DraraRix.Client.Discovery;

/// <summary>
/// Reads what a parent typed under "Find the school" — a computer's name or an IP address,
/// with a port optionally added — into the pieces the client needs.
/// Pure, so the client UI and the tests share one definition of what is accepted.
/// </summary>
public static class HostAddress
{
    /// <summary>
    /// Splits what was typed into <paramref name="host"/> and <paramref name="port"/>, 8100 when no
    /// port was written. On a type we cannot use, states the problem (so the window can say it) and
    /// returns false. Never invents a name the parent did not give.
    /// </summary>
    public static bool TryParse(string? typed, out string host, out int port, out string? problem)
    {
        host = "";
        port = 8100;
        problem = null;

        var s = (typed ?? "").Trim();
        if (s.Length == 0)
        {
            problem = "Type the main computer’s name or IP address, for example OFFICE-PC or 192.168.1.10.";
            return false;
        }

        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) s = s[7..];
        else if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = s[8..];

        // anything after the computer's address is the page the parent was copying from, not part of it
        var slash = s.IndexOf('/', StringComparison.Ordinal);
        if (slash >= 0) s = s[..slash];

        foreach (var ch in s)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.') continue;
            if (ch == ':' || ch == '[' || ch == ']' || ch == '_') continue;

            problem = ch == ' '
                ? "A computer name has no spaces. Type the main computer’s name or IP address, for example OFFICE-PC or 192.168.1.10."
                : "A computer name cannot contain that character. Type the main computer’s name or IP address, for example OFFICE-PC or 192.168.1.10.";
            return false;
        }

        string portText;
        if (s.StartsWith('['))
        {
            var close = s.IndexOf(']', StringComparison.Ordinal);
            if (close < 0)
            {
                problem = "An IPv6 address needs its closing \"]\", for example [fd00::10]:8100.";
                return false;
            }
            host = s[1..close];
            portText = s[(close + 1)..];
            if (portText.Length > 0 && portText[0] != ':')
            {
                problem = "After \"]\" only a port can follow, for example [fd00::10]:8100.";
                return false;
            }
            portText = portText.Length > 0 ? portText[1..] : "";
            if (s.Length > close + 1 && portText.Length == 0)
            {
                problem = "Type the port after \":\", or leave both out (DraraRix uses 8100).";
                return false;
            }
        }
        else
        {
            var colon = s.IndexOf(':', StringComparison.Ordinal);
            if (colon >= 0 && s.IndexOf(':', colon + 1) >= 0)
            {
                problem = "Put an IPv6 address in brackets, for example [fd00::10].";
                return false;
            }
            host = colon >= 0 ? s[..colon] : s;
            portText = colon >= 0 ? s[(colon + 1)..] : "";
            if (colon >= 0 && portText.Length == 0)
            {
                problem = "Type the port after \":\", or leave both out (DraraRix uses 8100).";
                return false;
            }
        }

        if (host.Length == 0)
        {
            problem = "Type the main computer’s name or IP address, for example OFFICE-PC or 192.168.1.10.";
            return false;
        }

        if (portText.Length > 0 && (!int.TryParse(portText, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535))
        {
            port = 8100;
            problem = "The port after \":\" must be a number from 1 to 65535 (DraraRix uses 8100).";
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when the host names this computer: a loopback name or address, this computer's name
    /// (or the start of a longer name), or one of the addresses this computer has.
    /// </summary>
    public static bool IsThisComputer(string host, string machineName, IEnumerable<IPAddress> ownAddresses)
    {
        var h = host.Trim().TrimEnd('.');
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h.StartsWith("127.", StringComparison.Ordinal) || h == "::1")
            return true;
        if (h.Equals(machineName, StringComparison.OrdinalIgnoreCase)
            || (h.Split('.')[0].Equals(machineName, StringComparison.OrdinalIgnoreCase)
                && !IPAddress.TryParse(h, out _)))
            return true; // a computer's name, or the start of one
        return IPAddress.TryParse(h, out var ip) && ownAddresses.Any(o => o.Equals(ip));
    }

    /// <summary>The computer's address as a browser opens it, with brackets around an IPv6 host.</summary>
    public static string Server(string host, int port)
        => $"http://{(host.Contains(':', StringComparison.Ordinal) ? "[" + host + "]" : host)}:{port}/";
}
