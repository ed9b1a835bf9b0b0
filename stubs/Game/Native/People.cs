// Stands in for the game's saved people: the small data file stubs/Game/people.json read into plain
// records, shared by the native layout (GameImage) and the stand-in screens.
//
// people.json: "date" (game date, yyyy-MM-dd), "human" (uid of the human manager), "clubs" [{key, name,
// index, uid}], "people" [{kind "player"|"staff"|"manager", uid, index (person index), first, last,
// common, dob, club (a club key; none = free agent), role (text for screens), contract {wage (weekly),
// job, start, end, joined}, players only: ca, pa, rep_current, rep_world, height (cm), morale (0..20),
// fitness, sharpness (raw), positions {GK..WBR: grade 1..20, default 1}, attributes {name: 1..20,
// default 10}; personality {name: 1..20, default 10}; relations [{to (uid), kind (6 = manager), level
// (0..100)}]}], "contract_queue" [{person (uid), date, code}]. Names of positions, attributes and
// personality follow the plugin's lists (GameData.Positions/Attrs/Personality).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StandIn.Native;

public sealed class PeopleFile
{
    public string Date { get; set; } = "";
    public uint Human { get; set; }
    public List<ClubData> Clubs { get; set; } = new();
    public List<PersonData> People { get; set; } = new();
    [JsonPropertyName("contract_queue")] public List<QueueData> ContractQueue { get; set; } = new();

    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static PeopleFile Read(string path) =>
        JsonSerializer.Deserialize<PeopleFile>(File.ReadAllText(path), Options) ?? throw new InvalidDataException("empty people file: " + path);

    public PersonData Person(uint uid) => People.FirstOrDefault(p => p.Uid == uid);
    public ClubData Club(string key) => Clubs.FirstOrDefault(c => c.Key == key);
}

public sealed class ClubData
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Index { get; set; }
    public uint Uid { get; set; }
}

public sealed class PersonData
{
    public string Kind { get; set; } = "player";
    public uint Uid { get; set; }
    public int Index { get; set; }
    public string First { get; set; } = "";
    public string Last { get; set; } = "";
    public string Common { get; set; } = "";
    public string Dob { get; set; } = "";
    public string Club { get; set; } = "";
    public string Role { get; set; } = "";
    public ContractData Contract { get; set; }
    public int Ca { get; set; }
    public int Pa { get; set; }
    [JsonPropertyName("rep_current")] public int RepCurrent { get; set; }
    [JsonPropertyName("rep_world")] public int RepWorld { get; set; }
    public int Height { get; set; }
    public int Morale { get; set; }
    public int Fitness { get; set; }
    public int Sharpness { get; set; }
    public Dictionary<string, int> Positions { get; set; } = new();
    public Dictionary<string, int> Attributes { get; set; } = new();
    public Dictionary<string, int> Personality { get; set; } = new();
    public List<RelationData> Relations { get; set; } = new();

    public bool IsPlayer => Kind == "player";
    /// The name the game shows: the common name when there is one, else first and last.
    public string Name => Common.Length > 0 ? Common : (First + " " + Last).Trim();
}

public sealed class ContractData
{
    public int Wage { get; set; }
    public int Job { get; set; }
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public string Joined { get; set; } = "";
}

public sealed class RelationData
{
    public uint To { get; set; }
    public int Kind { get; set; }
    public int Level { get; set; }
}

public sealed class QueueData
{
    public uint Person { get; set; }
    public string Date { get; set; } = "";
    public int Code { get; set; }
}
