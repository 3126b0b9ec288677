/*
 * Runs a card-and-dice detective game in which twelve suspects each get a unique mix of four
 * traits and one hidden suspect is the culprit. Game.New rolls the case and builds a 40-card deck.
 * Draw, then Resolve, turns each card into a clue that states one of the culprit's real traits and
 * costs time. Candidates narrows the suspects to those matching every clue, and Accuse closes the
 * case. Cases pass through Validate before each Save and after each Load, and Guidance reads the
 * same Case state to suggest the next action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MidnightCaseFiles {

/// <summary>
/// One of the twelve dossiers; Traits holds one value per attribute, in the same order as
/// Game.Attributes and Game.Values.
/// </summary>
[DataContract]
public class Suspect
{
    [DataMember] public string Card;
    [DataMember] public string Name;
    [DataMember] public string Job;
    [DataMember] public string Personality;
    [DataMember] public string[] Traits;
    public override string ToString() { return Card + " — " + Name; }
}

/// <summary>
/// A verified clue: Card is 0 to 39, Attribute is its suit (Card / 10) and Value is the culprit's
/// trait for that attribute, so every clue is true.
/// </summary>
[DataContract]
public class Evidence
{
    [DataMember] public int Card;
    [DataMember] public int Attribute;
    [DataMember] public string Value;
    [DataMember] public string Text;
}

/// <summary>
/// The whole saved game state, serialized as JSON; Validate enforces the ranges noted below.
/// </summary>
[DataContract]
public class Case
{
    [DataMember] public int Format = 1;
    [DataMember] public string Id;
    [DataMember] public List<Suspect> Suspects;
    /// <summary>
    /// Index into Suspects, 0 to 11.
    /// </summary>
    [DataMember] public int Culprit;
    /// <summary>
    /// Dice results kept as rolled (1 to 6) and converted to array indexes only where used.
    /// </summary>
    [DataMember] public int LocationRoll;
    [DataMember] public int IncidentA;
    [DataMember] public int IncidentB;
    [DataMember] public string Detective;
    [DataMember] public int Specialty;
    /// <summary>
    /// Cards still to draw, taken from index 0; Deck, Clues and Pending together always hold each
    /// of the 40 cards exactly once.
    /// </summary>
    [DataMember] public List<int> Deck;
    [DataMember] public List<Evidence> Clues = new List<Evidence>();
    [DataMember] public List<string> Log = new List<string>();
    [DataMember] public string Notes = "";
    /// <summary>
    /// Investigation hours left; each resolved lead spends 1 to 3, and the value never drops below
    /// zero.
    /// </summary>
    [DataMember] public int Time = 24;
    /// <summary>
    /// The drawn card awaiting a roll, or -1 when no lead is open; Draw and Resolve require
    /// opposite states.
    /// </summary>
    [DataMember] public int Pending = -1;
    [DataMember] public int Status; // 0 active, 1 solved, 2 failed
    [DataMember] public int Accused = -1;
    [DataMember] public string LastCard = "DECK READY";
    [DataMember] public string LastRoll = "Draw a lead to begin.";
}

public static class Game
{
    private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
    public static readonly string[] Suits = {"Hearts", "Diamonds", "Clubs", "Spades"};
    public static readonly string[] Locations = {"Blackthorn Manor","the Midnight Express","the Monarch Theatre","the Ashford Hotel","the Bellweather Museum","Radio Station WNXR"};
    public static readonly string[] Incidents = {"a vanished heirloom","a stolen payroll","a missing witness","a sabotaged performance","a blackmail letter","a stolen confidential ledger","a tampered broadcast recording","a forged will","a missing benefactor","a poisoned guest","a locked-room murder"};
    public static readonly string[] Attributes = {"Motive","Access","Trace","Opportunity"};
    public static readonly string[][] Values = {new[]{"financial desperation","revenge","protecting a secret"}, new[]{"a staff pass","a guest invitation","a service key"}, new[]{"blue wool","red silk","black leather"}, new[]{"before the blackout","during the blackout","after the blackout"}};
    public static readonly string[] Skills = {"Observation","Insight","Nerve"};
    private static readonly string[] Names = {"Adrian Vale","Clara Finch","Edwin Cross","Nora Black","Felix Reed","Vera Ash","Miles Hart","Iris Bell","Oscar Pike","Lena Frost","Hugo Gray","Alice Wren"};
    private static readonly string[] Jobs = {"Accountant","Journalist","Entertainer","Secretary","Collector","Caretaker","Doctor","Photographer","Courier","Lawyer","Engineer","Archivist"};
    private static readonly string[] Personalities = {"Guarded","Charming","Impatient","Methodical","Proud","Anxious","Blunt","Observant","Skeptical","Soft-spoken","Restless","Composed"};

    // Unbiased rejection sampling over the OS cryptographic RNG.
    public static int Random(int maximum)
    {
        if (maximum <= 0) throw new ArgumentOutOfRangeException("maximum");
        var b = new byte[4]; uint v;
        // The largest multiple of maximum that fits in 32 bits; rejecting values at or above it
        // keeps the modulo uniform. For maximum 6, limit is 715827882 × 6 = 4294967292, so only
        // the top four values are redrawn.
        ulong limit = 4294967296UL / (uint)maximum * (uint)maximum;
        do { Rng.GetBytes(b); v = BitConverter.ToUInt32(b,0); } while (v >= limit);
        return (int)(v % (uint)maximum);
    }
    public static int Die() { return Random(6) + 1; }
    public static void Shuffle<T>(IList<T> items)
    {
        // Fisher–Yates shuffle: each position swaps with a random index at or below it, which
        // gives every ordering the same chance.
        for (int i = items.Count - 1; i > 0; i--)
        { int j = Random(i + 1); T t = items[i]; items[i] = items[j]; items[j] = t; }
    }
    /// <summary>
    /// Card c has suit c / 10 and rank c % 10, with rank 0 shown as Ace. For example, 23 becomes "4
    /// of Clubs".
    /// </summary>
    public static string CardName(int c) { return ((c % 10 == 0) ? "Ace" : ((c % 10) + 1).ToString()) + " of " + Suits[c / 10]; }
    /// <summary>
    /// Two dice sum to 2 to 12, and subtracting 2 gives 0 to 10, which covers all eleven incidents.
    /// </summary>
    public static string Incident(Case c) { return Incidents[c.IncidentA + c.IncidentB - 2]; }
    public static string Brief(Case c) { return "You have been called to " + Locations[c.LocationRoll - 1] + " to investigate " + Incident(c) + ". A brief power failure obscured events. Twelve people were present. Establish who acted, using verified evidence and their dossiers."; }

    public static Case New(string name, int skill, Case previous)
    {
        var c = new Case();
        c.Id = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        c.Detective = string.IsNullOrWhiteSpace(name) ? "Detective" : name.Trim();
        c.Specialty = skill;
        c.LocationRoll = Die(); c.IncidentA = Die(); c.IncidentB = Die(); c.Culprit = Random(12);
        // Adding an offset of 1 to 11 modulo 12 can never land back on the previous culprit, so
        // the same culprit never appears in two cases in a row.
        if (previous != null && c.Culprit == previous.Culprit) c.Culprit = (c.Culprit + 1 + Random(11)) % 12;
        var jobsPool = Jobs.ToList(); var personPool = Personalities.ToList();
        Shuffle(jobsPool); Shuffle(personPool);
        // 81 is 3^4, the number of possible trait combinations. Taking the first twelve of a
        // shuffled list gives every suspect a distinct profile, which Validate later requires.
        var assigned = Enumerable.Range(0,81).ToList(); Shuffle(assigned);
        c.Suspects = new List<Suspect>();
        for (int i = 0; i < 12; i++)
        {
            int v = assigned[i]; var traits = new string[4];
            // Reads v as four base-3 digits, one trait per attribute. For example, v = 47 gives
            // digits 2, 0, 2, 1: protecting a secret, a staff pass, black leather, during the
            // blackout.
            for (int a = 0; a < 4; a++) { traits[a] = Values[a][v % 3]; v /= 3; }
            // Face cards run Jack, Queen, King within a suit, with the suit changing every three
            // suspects; i = 4 gives Queen of Diamonds.
            c.Suspects.Add(new Suspect { Card = new[]{"Jack","Queen","King"}[i % 3] + " of " + Suits[i / 3], Name = Names[i], Job = jobsPool[i], Personality = personPool[i], Traits = traits });
        }
        c.Deck = new List<int>();
        var cols = new List<int>[4];
        // Each suit's ten ranks are shuffled separately, then dealt round by round below. Every
        // block of four draws therefore has one card of each suit, and so one clue per attribute.
        for (int s = 0; s < 4; s++) { cols[s] = Enumerable.Range(s * 10, 10).ToList(); Shuffle(cols[s]); }
        for (int value = 0; value < 10; value++)
        {
            var deal = Enumerable.Range(0, 4).ToList(); Shuffle(deal);
            foreach (int suit in deal) c.Deck.Add(cols[suit][value]);
        }
        c.Log.Add("CASE " + c.Id + " opened. Setting 1d6: " + c.LocationRoll + ". Incident 2d6: " + c.IncidentA + " + " + c.IncidentB + " = " + (c.IncidentA + c.IncidentB) + ".");
        c.Log.Add(Brief(c));
        return c;
    }

    public static Evidence MakeEvidence(Case c, int card)
    {
        // The suit picks the attribute and the rank picks the source wording, while the fact
        // always comes from the culprit's own traits.
        int attribute = card / 10, rank = card % 10; string value = c.Suspects[c.Culprit].Traits[attribute];
        string[][] sources = {
          new[]{"A private letter","A bank inquiry","An intercepted note","A diary entry","A solicitor's memo","A recorded conversation","A torn telegram","A signed agreement","An appointment book","A sealed statement"},
          new[]{"The entry register","A door attendant","An access audit","A recovered envelope","The porter","A reception record","A security report","An inventory sheet","The caretaker's log","A checkpoint record"},
          new[]{"A snag on a latch","A mark on a chair","A fragment beneath a table","A thread on the window","A scrap in the corridor","A trace on a handle","A fragment in a drawer","A sample from a railing","A fiber on a seal","A scrap beside the evidence"},
          new[]{"A stopped clock and witness","A switchboard record","A delivery receipt","A guard's log","A time-stamped photograph","A telephone record","A maintenance report","Two independent witnesses","A dated recording","A verified timeline"}};
        string[] links = {" establishes the responsible person's motive as "," confirms the responsible person used "," links the responsible person's clothing to "," places the responsible person's action "};
        return new Evidence { Card = card, Attribute = attribute, Value = value, Text = sources[attribute][rank] + links[attribute] + value + "." };
    }

    public static void Draw(Case c)
    {
        // Drawing needs an open case, time left, no unresolved lead and cards remaining; otherwise
        // it throws and leaves the state unchanged.
        if (c.Status != 0 || c.Time <= 0 || c.Pending != -1 || c.Deck.Count == 0) throw new InvalidOperationException("Resolve your current lead or finish this case first.");
        c.Pending = c.Deck[0]; c.Deck.RemoveAt(0);
        c.LastCard = CardName(c.Pending);
        c.LastRoll = "Lead found: " + Attributes[c.Pending / 10] + ". Target " + Target(c.Pending) + ". Choose an approach and roll 2d6.";
        c.Log.Add("Drew " + c.LastCard + " (target " + Target(c.Pending) + ").");
    }

    /// <summary>
    /// Ranks 1–3 need 7, ranks 4–7 need 8 and ranks 8–10 need 9; card 23 has rank 4, so its target
    /// is 8.
    /// </summary>
    public static int Target(int card) { int r = card % 10 + 1; return r <= 3 ? 7 : r <= 7 ? 8 : 9; }

    public static string Resolve(Case c, int approach)
    {
        if (c.Status != 0 || c.Pending < 0 || c.Time <= 0) throw new InvalidOperationException("Draw a lead first.");
        // A roll can never lose the clue; the margin only decides how much time it costs. For
        // example, with approach equal to the specialty, 3 + 4 + 2 = 9 against target 8 gives
        // margin 1 and uses 1 hour.
        int d1 = Die(), d2 = Die(), bonus = approach == c.Specialty ? 2 : 0, total = d1 + d2 + bonus;
        int margin = total - Target(c.Pending);
        // A margin of 0 or more costs 1 hour, -1 or -2 costs 2, and anything lower costs 3.
        int spent = margin >= 0 ? 1 : margin >= -2 ? 2 : 3;
        // Clearing Pending here lets Draw run again, and Math.Max keeps the remaining time from
        // going negative.
        var ev = MakeEvidence(c, c.Pending); c.Clues.Add(ev); c.Pending = -1; c.Time = Math.Max(0, c.Time - spent);
        c.LastRoll = "2d6: " + d1 + " + " + d2 + " + " + bonus + " = " + total + ". " +
          (margin >= 0 ? "Clean success" : margin >= -2 ? "Success with a delay" : "Setback; the clue is recovered after extra work") + ". Time used: " + spent + ".";
        string[] narration = {"You examine the scene","You question the witnesses","You pursue a risky lead"};
        c.Log.Add(narration[approach] + ". " + c.LastRoll);
        c.Log.Add(CardName(ev.Card) + ": " + ev.Text);
        if (c.Time == 0) c.Log.Add("The investigation deadline has arrived. Review the evidence and make your accusation.");
        return ev.Text;
    }

    public static List<int> Candidates(Case c)
    {
        // Keeps each suspect whose trait matches every clue. With no clues, All is true and all
        // twelve remain; once all four attributes are known, unique profiles leave only the
        // culprit.
        return Enumerable.Range(0, 12).Where(i => c.Clues.All(e => c.Suspects[i].Traits[e.Attribute] == e.Value)).ToList();
    }

    public static void Accuse(Case c, int who)
    {
        if (c.Status != 0 || who < 0 || who >= 12) throw new InvalidOperationException("Choose a suspect in an open case.");
        // Status 1 means correct and 2 means wrong; either way the case is closed and later calls
        // to Draw, Resolve or Accuse throw.
        c.Accused = who; c.Status = who == c.Culprit ? 1 : 2;
        c.Log.Add((c.Status == 1 ? "CASE SOLVED. " : "INCORRECT ACCUSATION. ") + Solution(c));
    }

    public static string Solution(Case c)
    {
        var s = c.Suspects[c.Culprit];
        return s.Name + " (" + s.Card + ") was responsible for " + Incident(c) + " at " + Locations[c.LocationRoll - 1] + ". Motive: " + s.Traits[0] + ". Access: " + s.Traits[1] + ". Clothing trace: " + s.Traits[2] + ". Opportunity: " + s.Traits[3] + ".";
    }

    public static void Validate(Case c)
    {
        // Checks field ranges first, so the index lookups later in this method stay within the
        // arrays.
        if (c == null || c.Format != 1 || c.Suspects == null || c.Suspects.Count != 12 || c.Culprit < 0 || c.Culprit >= 12 || c.Specialty < 0 || c.Specialty > 2 ||
            c.LocationRoll < 1 || c.LocationRoll > 6 || c.IncidentA < 1 || c.IncidentA > 6 || c.IncidentB < 1 || c.IncidentB > 6 || c.Time < 0 || c.Time > 24 ||
            c.Status < 0 || c.Status > 2 || c.Pending < -1 || c.Pending > 39 || c.Deck == null || c.Clues == null || c.Log == null || c.Notes == null || c.Detective == null || c.Id == null)
            throw new InvalidDataException("This is not a supported Midnight Case Files save.");
        foreach (var s in c.Suspects) if (s == null || s.Traits == null || s.Traits.Length != 4 || s.Name == null || s.Card == null || s.Job == null || s.Personality == null) throw new InvalidDataException("Incomplete suspect data.");
        for (int a = 0; a < 4; a++) if (c.Suspects.Any(s => !Values[a].Contains(s.Traits[a]))) throw new InvalidDataException("Unknown suspect attribute.");
        // Joining the four traits as a key catches two suspects with the same profile, which would
        // let Candidates end with more than one name.
        if (c.Suspects.Select(s => string.Join("|", s.Traits)).Distinct().Count() != 12) throw new InvalidDataException("Duplicate suspect profiles.");
        var all = c.Deck.ToList();
        foreach (var e in c.Clues)
        {
            // Rebuilds each clue from its card and compares the text, so a saved clue must match
            // exactly what the game would generate for this culprit.
            if (e == null || e.Card < 0 || e.Card > 39 || e.Attribute != e.Card / 10 || e.Value != c.Suspects[c.Culprit].Traits[e.Attribute] || e.Text != MakeEvidence(c, e.Card).Text) throw new InvalidDataException("Inconsistent evidence data.");
            all.Add(e.Card);
        }
        if (c.Pending >= 0) all.Add(c.Pending);
        // The remaining deck, the clues and the pending card must together be a permutation of 0
        // to 39.
        if (all.Count != 40 || all.Any(x => x < 0 || x >= 40) || all.Distinct().Count() != 40) throw new InvalidDataException("The card deck is incomplete.");
        // A closed case must name a suspect, and its status must agree with whether that suspect
        // is the culprit.
        if (c.Status != 0 && (c.Accused < 0 || c.Accused > 11 || (c.Status == 1) != (c.Accused == c.Culprit))) throw new InvalidDataException("Inconsistent case outcome.");
    }

    public static void Save(Case c, string path)
    {
        // Validating before writing means a case that fails these checks is never written to disk.
        Validate(c);
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        string temp = path + ".tmp";
        var ser = new DataContractJsonSerializer(typeof(Case));
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { ser.WriteObject(stream, c); stream.Flush(true); }
        // The data is written to a temporary file and flushed through to disk before it takes the
        // save's place. An existing save is swapped out through File.Replace, which keeps the old
        // copy as .bak.
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
    }

    public static Case Load(string path)
    {
        // The size is checked before any parsing, so files larger than 4,000,000 bytes are
        // rejected without being read.
        if (new FileInfo(path).Length > 4000000) throw new InvalidDataException("Save file is too large.");
        using (var stream = File.OpenRead(path))
        {
            var c = (Case)new DataContractJsonSerializer(typeof(Case)).ReadObject(stream);
            // Deserialized data is only returned after it passes the same checks used when saving.
            Validate(c);
            return c;
        }
    }
}

/// <summary>
/// Detects when the player has gone quiet so the helper can offer a nudge
/// without interrupting deliberate thought. The current time is supplied by the
/// caller.
/// </summary>
public sealed class IdleHintClock
{
    public const long DelayMilliseconds = 45000;
    /// <summary>
    /// Time of the last Reset, in the caller's own units, which DelayMilliseconds treats as
    /// milliseconds.
    /// </summary>
    private long lastActivity;
    private bool shown;

    public void Reset(long now) { lastActivity = now; shown = false; }
    public void MarkShown() { shown = true; }

    /// <summary>True exactly once per idle period, while the game is eligible.</summary>
    public bool ShouldShow(long now, bool eligible)
    {
        if (!eligible) { Reset(now); return false; }
        // If Reset is called at 1000, a check at 46000 gives exactly 45000 elapsed, which is not
        // below the delay, so it shows. The shown flag then blocks further hints until the next
        // Reset.
        if (shown || now - lastActivity < DelayMilliseconds) return false;
        shown = true;
        return true;
    }
}

/// <summary>Plain-language guidance, deliberately vague about answers.</summary>
public static class Guidance
{
    /// <summary>
    /// The checks run in priority order, so only the first matching game state produces advice. The
    /// final message is reached only when the clues cover all four attributes.
    /// </summary>
    public static string NextStep(Case c)
    {
        if (c == null) return "Select New case, enter your detective's name, choose a specialty, and select Roll new case. The game will roll the setting and incident for you.";
        if (c.Status != 0) return "This case is closed. Open Case files and read the Case journal for the revealed solution, or select New case for another mystery. Your current case will be archived.";
        if (c.Time <= 0) return
            "Your investigation time has run out. Compare your verified evidence with the dossiers by selecting Suspects on the desk (Suspects & accusation). Select your suspect, then choose Make final accusation. Confirm only when you are ready to end the case.";
        if (c.Pending >= 0) return "You have drawn " + Game.CardName(c.Pending) + ". On the desk, select Roll Dice, choose an approach, then select Roll 2d6. Your " + Game.Skills[c.Specialty] + " specialty adds +2. Resolving this lead reveals its clue.";
        if (c.Clues.Count == 0) return "On the desk, select Draw Card, then Roll Dice. Choose an approach and select Roll 2d6. Your first clue will appear on the desk note and under Verified evidence in Case files.";
        var known = c.Clues.Select(e => e.Attribute).Distinct().ToList();
        // Lists the attributes not yet covered by any clue, in the order of Game.Attributes.
        if (known.Count < 4) return "Select Case files and read your latest clue under Verified evidence, then compare that fact with each dossier on Suspects & accusation. Use Detective's notebook to record mismatches. You still lack evidence about " + string.Join(", ", Enumerable.Range(0,4).Where(a => !known.Contains(a)).Select(a => Game.Attributes[a].ToLowerInvariant())) + ". Select Back to study and Draw Card when ready.";
        return "You have evidence about motive, access, clothing trace, and opportunity. Select Suspects on the desk; on Suspects & accusation, find the dossier that matches all four facts, not just one. Select that suspect and choose Make final accusation when ready. The Hint button will not name the culprit for you.";
    }
}

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Unhandled exceptions on the UI thread show a message box and keep the application
        // running.
        Application.ThreadException += (s,e) => MessageBox.Show("The action could not be completed. Your last saved case is still available.\n\n" + e.Exception.Message, "Midnight Case Files", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Application.Run(new MainForm());
    }
}
}
