// Part of the phone stand-in (not the phone's own code): the lines and accounts it plays.
namespace PhoneStandIn;

public sealed record Account(string SipId, string Name, bool Registered);

/// <summary>What a request gets back: the body of a success, or the text of an error.</summary>
public sealed record Reply(bool Ok, object Body);

/// <summary>
/// The phone's lines, using the state words the client knows: idle, calling, connected, hold and
/// ringing. An outgoing call is connected shortly after it is made.
/// </summary>
public sealed class Phone(int lineCount, IEnumerable<Account> accounts)
{
    public static readonly TimeSpan ConnectAfter = TimeSpan.FromMilliseconds(500);

    private sealed class Line(int number)
    {
        public int Number { get; } = number;
        public string State { get; set; } = "idle";
        public string RemoteName { get; set; } = "";
        public string RemoteNumber { get; set; } = "";
        public DateTimeOffset ConnectAt { get; set; }
    }

    private readonly Account[] _accounts = accounts.ToArray();
    private readonly Line[] _lines = Enumerable.Range(1, lineCount).Select(n => new Line(n)).ToArray();
    private readonly Lock _gate = new();
    // A transfer in progress: the line and the digits dialled so far.
    private Line? _transferring;
    private string _transferTarget = "";

    /// <summary>Requests served, numbered in the log.</summary>
    public int Requests;

    public Reply Status()
    {
        using (_gate.EnterScope())
        {
            Settle();
            return new Reply(true, _lines.All(l => l.State == "idle") ? "free" : "busy");
        }
    }

    public Reply AccountList() => new(true, _accounts.Select((a, i) => new
    {
        id = i,
        name = a.Name,
        sip_id = a.SipId,
        sip_server = "pbx.standin",
        reg = a.Registered ? 1 : 0,
    }).ToArray());

    public Reply LineList()
    {
        using (_gate.EnterScope())
        {
            Settle();
            return new Reply(true, _lines.Select(l => new
            {
                line = l.Number,
                state = l.State,
                acct = 0,
                active = l.State is "idle" or "hold" ? 0 : 1,
                conf = 0,
                remotename = l.RemoteName,
                remotenumber = l.RemoteNumber,
            }).ToArray());
        }
    }

    public Reply MakeCall(string number)
    {
        if (number.Length == 0 || !number.All(c => char.IsAsciiDigit(c) || c is '*' or '#' or '+'))
            return new Reply(false, "invalid number");
        return Take("idle", line =>
        {
            Console.WriteLine($"Line {line.Number}: calling {number}");
            Set(line, "calling", "", number);
            line.ConnectAt = DateTimeOffset.Now + ConnectAfter;
        });
    }

    /// <summary>Makes a call come in on a free line.</summary>
    public Reply Ring(string number, string name) => Take("idle", line => Set(line, "ringing", name, number));

    public Reply Operation(string cmd) => cmd switch
    {
        // A held call is ended when no call is live.
        "endcall" => Take("connected", line => Set(line, "idle")) is { Ok: true } ended ? ended : Take("hold", line => Set(line, "idle")),
        "cancel" => Take("calling", line => Set(line, "idle")),
        "holdcall" => Take("connected", line => line.State = "hold"),
        "acceptcall" => Take("ringing", line => line.State = "connected"),
        "rejectcall" => Take("ringing", line => Set(line, "idle")),
        _ => new Reply(false, "unknown command"),
    };

    public Reply SendKeys(IEnumerable<string> keys)
    {
        using (_gate.EnterScope())
        {
            Settle();
            foreach (var key in keys)
            {
                var live = _lines.FirstOrDefault(l => l.State == "connected");
                if (key.StartsWith("LINE") && int.TryParse(key[4..], out var n))
                {
                    var held = _lines.FirstOrDefault(l => l.Number == n && l.State == "hold");
                    if (held is null) return new Reply(false, $"line {n} isn't on hold");
                    held.State = "connected";
                }
                else if (live is null)
                {
                    return new Reply(false, "no call");
                }
                else if (key == "XFER")
                {
                    (_transferring, _transferTarget) = (live, "");
                }
                else if (key == "SEND" && _transferring == live)
                {
                    Console.WriteLine($"Line {live.Number}: transferred to {_transferTarget}");
                    Set(live, "idle");
                    _transferring = null;
                }
                else if (key is "STAR" or "SHARP" || key.Length == 1 && char.IsAsciiDigit(key[0]))
                {
                    var digit = key switch { "STAR" => "*", "SHARP" => "#", _ => key };
                    if (_transferring == live) _transferTarget += digit;
                    else Console.WriteLine($"Line {live.Number}: tone {digit}");
                }
                else
                {
                    return new Reply(false, $"unknown key {key}");
                }
            }
            return new Reply(true, "");
        }
    }

    /// <summary>Acts on the first line in the given state, or answers with an error when there is none.</summary>
    private Reply Take(string state, Action<Line> act)
    {
        using (_gate.EnterScope())
        {
            Settle();
            var line = _lines.FirstOrDefault(l => l.State == state);
            if (line is null)
                return new Reply(false, state == "idle" ? "no free line" : $"no line is {state}");
            act(line);
            return new Reply(true, "");
        }
    }

    private void Settle()
    {
        foreach (var line in _lines.Where(l => l.State == "calling" && DateTimeOffset.Now >= l.ConnectAt))
            line.State = "connected";
    }

    private static void Set(Line line, string state, string name = "", string number = "")
        => (line.State, line.RemoteName, line.RemoteNumber) = (state, name, number);
}
