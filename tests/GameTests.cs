/*
 * Tests for the static Game rules, Guidance.NextStep and IdleHintClock, run against in-memory
 * cases and temporary save files. Each test starts its own case with Game.New and moves it through
 * the order the rules need: Draw holds one lead as Pending, Resolve rolls for it and turns it into
 * a clue, and Accuse closes the case. Save and Load are checked through files, and Validate is
 * checked by damaging a resolved case in one way at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MidnightCaseFiles;
using Xunit;

public class GameTests
{
    /// <summary>
    /// Each call returns a path inside a new GUID-named folder that is not created here, so a test
    /// that writes the file itself must create the folder first, as the oversize test does.
    /// </summary>
    static string TempFile() { return Path.Combine(Path.GetTempPath(), "mcf-" + Guid.NewGuid().ToString("N"), "case.mcf"); }

    [Fact]
    public void NewCaseRollsPremiseUniqueSuspectsAndDeckInGroupsOfFour()
    {
        var c = Game.New("  Ada  ", 2, null);
        Assert.Equal("Ada", c.Detective);
        Assert.Equal("Detective", Game.New(" ", 0, null).Detective);
        Assert.Equal(2, c.Specialty);
        // Joining each suspect's traits with "|" turns the whole trait set into one string, so 12
        // distinct strings means no two suspects share the same full set.
        Assert.Equal(12, c.Suspects.Select(s => string.Join("|", s.Traits)).Distinct().Count());
        Assert.Equal(Enumerable.Range(0, 40), c.Deck.OrderBy(x => x));
        // Dividing a card by 10 gives its group 0–3, so each block of four deck cards, such as 7,
        // 15, 23, 38, must hold one card from every group.
        for (int g = 0; g < 40; g += 4) Assert.Equal(new[] { 0, 1, 2, 3 }, c.Deck.Skip(g).Take(4).Select(x => x / 10).OrderBy(x => x));
        Assert.Contains("Incident 2d6: " + c.IncidentA + " + " + c.IncidentB + " = " + (c.IncidentA + c.IncidentB), c.Log[0]);
        Game.Validate(c);
    }

    [Fact]
    public void CulpritIsNeverThePreviousCasesCulprit()
    {
        var previous = Game.New("Ada", 0, null);
        // The new case is given the previous one, and 300 rolls make an accidental repeat of the
        // old culprit almost certain to show up.
        for (int i = 0; i < 300; i++) Assert.NotEqual(previous.Culprit, Game.New("Ada", 0, previous).Culprit);
    }

    [Fact]
    public void DrawHoldsOneLeadAtATime()
    {
        var c = Game.New("Ada", 0, null); int top = c.Deck[0];
        Game.Draw(c);
        Assert.Equal(top, c.Pending);
        Assert.Equal(39, c.Deck.Count);
        Assert.Equal(Game.CardName(top), c.LastCard);
        // A second Draw while a lead is still pending must be refused.
        Assert.Throws<InvalidOperationException>(() => Game.Draw(c));
    }

    [Fact]
    public void InvestigationCostsOneTwoOrThreeByMarginAndAlwaysRecoversTheClue()
    {
        // The roll text is two dice, a bonus of 0 or 2, their total, and a time cost of 1 to 3 at
        // the end.
        var rule = new Regex(@"^2d6: ([1-6]) \+ ([1-6]) \+ ([02]) = (\d+)\. .*Time used: ([123])\.$");
        var seen = new HashSet<int>();
        for (int i = 0; i < 400; i++)
        {
            // With specialty 1, only approach 1 is expected to add the +2 bonus.
            var c = Game.New("Ada", 1, null); int approach = i % 3;
            Game.Draw(c); int card = c.Pending;
            string text = Game.Resolve(c, approach);
            var m = rule.Match(c.LastRoll);
            Assert.True(m.Success, c.LastRoll);
            int bonus = int.Parse(m.Groups[3].Value), total = int.Parse(m.Groups[4].Value), spent = int.Parse(m.Groups[5].Value);
            Assert.Equal(approach == 1 ? 2 : 0, bonus);
            Assert.Equal(int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value) + bonus, total);
            // For card 30 the target is 7, so a total of 6 gives margin -1 and costs 2 time, and a
            // total of 4 gives margin -3 and costs 3.
            int margin = total - Game.Target(card);
            Assert.Equal(margin >= 0 ? 1 : margin >= -2 ? 2 : 3, spent);
            // A new case starts with 24 time, so one resolved lead leaves 21 to 23.
            Assert.Equal(24 - spent, c.Time);
            Assert.Equal(-1, c.Pending);
            Assert.Equal(text, Game.MakeEvidence(c, card).Text);
            // The clue's value is the culprit's trait for the card's group, so evidence always
            // points at the true culprit.
            Assert.Equal(c.Suspects[c.Culprit].Traits[card / 10], c.Clues.Single().Value);
            seen.Add(spent);
        }
        // Across 400 rolls, all three time costs are expected to appear at least once.
        Assert.Equal(3, seen.Count);
    }

    [Fact]
    public void TargetsFollowTheCardRank()
    {
        // Card 23 has rank 23 % 10 + 1 = 4 in group 2 (Clubs). Ranks 1–3 need 7, ranks 4–7 need 8,
        // and ranks 8–10 need 9.
        Assert.Equal(new[] { 7, 7, 7, 8, 8, 8, 8, 9, 9, 9 }, Enumerable.Range(30, 10).Select(Game.Target));
        Assert.Equal("4 of Clubs", Game.CardName(23));
        Assert.Equal("Ace of Hearts", Game.CardName(0));
    }

    [Fact]
    public void TimeClampsAtZeroAndThenOnlyAccusingIsLeft()
    {
        // With 1 time left, any cost of 1 to 3 would take time to zero or below, and the stored
        // value must stop at 0.
        var c = Game.New("Ada", 0, null); c.Time = 1;
        Game.Draw(c); Game.Resolve(c, 0);
        Assert.Equal(0, c.Time);
        Assert.StartsWith("The investigation deadline has arrived.", c.Log.Last());
        Assert.Throws<InvalidOperationException>(() => Game.Draw(c));
        Assert.Contains("time has run out", Guidance.NextStep(c));
        Game.Validate(c);
        // Accusing is still allowed after the deadline, and it solves the case when it names the
        // culprit.
        Game.Accuse(c, c.Culprit);
        Assert.Equal(1, c.Status);
    }

    [Fact]
    public void AccuseEndsTheCaseAsSolvedOrClosedAndIsRefusedOnAClosedCase()
    {
        var solved = Game.New("Ada", 0, null);
        Game.Accuse(solved, solved.Culprit);
        Assert.Equal(1, solved.Status);
        Assert.Equal("CASE SOLVED. " + Game.Solution(solved), solved.Log.Last());
        Assert.Throws<InvalidOperationException>(() => Game.Accuse(solved, 0));
        Assert.Throws<InvalidOperationException>(() => Game.Draw(solved));

        // Adding one modulo 12 wraps suspect 11 to 0, so this always picks someone other than the
        // culprit.
        var failed = Game.New("Ada", 0, null); int wrong = (failed.Culprit + 1) % 12;
        Game.Accuse(failed, wrong);
        Assert.Equal(2, failed.Status);
        Assert.Equal(wrong, failed.Accused);
        Assert.StartsWith("INCORRECT ACCUSATION. " + failed.Suspects[failed.Culprit].Name, failed.Log.Last());
        // There are 12 suspects, so index 12 is out of range and must be refused.
        Assert.Throws<InvalidOperationException>(() => Game.Accuse(Game.New("Ada", 0, null), 12));
    }

    [Fact]
    public void SaveKeepsABackupAndLoadRestoresTheCase()
    {
        string path = TempFile();
        // The second save should move the first file to the .bak backup, so the notes can tell the
        // two saves apart.
        var c = Game.New("Ada", 1, null); c.Notes = "first";
        Game.Save(c, path);
        Game.Draw(c); c.Notes = "second";
        Game.Save(c, path);
        var loaded = Game.Load(path);
        Assert.Equal(c.Id, loaded.Id);
        Assert.Equal(c.Pending, loaded.Pending);
        Assert.Equal("second", loaded.Notes);
        Assert.Equal(c.Suspects.Select(s => s.Name + string.Join("|", s.Traits)), loaded.Suspects.Select(s => s.Name + string.Join("|", s.Traits)));
        Assert.Equal("first", Game.Load(path + ".bak").Notes);
    }

    [Fact]
    public void LoadRefusesOversizedFilesUnread()
    {
        string path = TempFile(); Directory.CreateDirectory(Path.GetDirectoryName(path));
        // SetLength makes the file one byte over the 4,000,000 limit without writing any content,
        // and the error message shows the size check fails before anything is parsed.
        using (var f = File.Create(path)) f.SetLength(4000001);
        Assert.Equal("Save file is too large.", Assert.Throws<InvalidDataException>(() => Game.Load(path)).Message);
    }

    [Fact]
    public void ValidateRefusesTamperedSaves()
    {
        // Each change breaks one rule Validate must enforce, such as time above 24, a duplicated
        // trait set, a clue that differs from its card, a card both in the deck and among the
        // clues, or a status that does not fit the accusation.
        var tampering = new List<Action<Case>> {
            c => c.Time = 25,
            c => c.Suspects[3].Traits = (string[])c.Suspects[4].Traits.Clone(),
            c => c.Suspects[0].Traits[2] = "green velvet",
            c => c.Clues[0].Text = "A forged note names the butler.",
            c => c.Clues[0].Value = Game.Values[c.Clues[0].Attribute].First(v => v != c.Clues[0].Value),
            c => c.Deck.Add(c.Clues[0].Card),
            c => c.Deck.RemoveAt(0),
            c => { c.Status = 1; c.Accused = (c.Culprit + 1) % 12; },
            c => c.Status = 2,
        };
        string path = TempFile();
        foreach (var tamper in tampering)
        {
            // Each change gets a new case with one resolved clue, so Clues[0] exists and the
            // changes do not build on each other.
            var c = Game.New("Ada", 0, null); Game.Draw(c); Game.Resolve(c, 0);
            tamper(c);
            Assert.Throws<InvalidDataException>(() => Game.Validate(c));
            Assert.Throws<InvalidDataException>(() => Game.Save(c, path));
        }
        // Save runs validation before writing, so none of the damaged cases may leave a file
        // behind.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void GuidanceFollowsTheCaseState()
    {
        Assert.StartsWith("Select New case", Guidance.NextStep(null));
        var c = Game.New("Ada", 2, null);
        Assert.StartsWith("On the desk, select Draw Card", Guidance.NextStep(c));
        Game.Draw(c);
        Assert.Equal("You have drawn " + Game.CardName(c.Pending) + ". On the desk, select Roll Dice, choose an approach, then select Roll 2d6. Your Nerve specialty adds +2. Resolving this lead reveals its clue.", Guidance.NextStep(c));
        Game.Resolve(c, 0);
        // The missing attributes are listed in attribute order and in lower case.
        var missing = Enumerable.Range(0, 4).Where(a => a != c.Clues[0].Attribute).Select(a => Game.Attributes[a].ToLowerInvariant());
        Assert.Contains("You still lack evidence about " + string.Join(", ", missing) + ".", Guidance.NextStep(c));
        // Three more leads bring the total to four, and because the deck comes in blocks of four
        // that cover every group, the four clues cover all four attributes.
        for (int i = 0; i < 3; i++) { Game.Draw(c); Game.Resolve(c, 0); }
        Assert.StartsWith("You have evidence about motive, access, clothing trace, and opportunity.", Guidance.NextStep(c));
        Game.Accuse(c, c.Culprit);
        Assert.StartsWith("This case is closed.", Guidance.NextStep(c));
    }

    [Fact]
    public void IdleHintShowsOncePerIdlePeriodWhileEligible()
    {
        // Times are given in milliseconds as arguments, so the test controls the clock.
        var clock = new IdleHintClock(); long d = IdleHintClock.DelayMilliseconds;
        clock.Reset(1000);
        Assert.False(clock.ShouldShow(1000 + d - 1, true));
        Assert.True(clock.ShouldShow(1000 + d, true));
        // After a hint has shown once, it does not show again in the same idle period, however
        // long that lasts.
        Assert.False(clock.ShouldShow(1000 + 3 * d, true));
        clock.Reset(5000);
        // A check while hints are not allowed restarts the wait from that moment, so the next hint
        // is due at 5000 + 3d, not 5000 + d.
        Assert.False(clock.ShouldShow(5000 + 2 * d, false));
        Assert.False(clock.ShouldShow(5000 + 3 * d - 1, true));
        Assert.True(clock.ShouldShow(5000 + 3 * d, true));
        // MarkShown counts as this period's hint, so a later eligible check still returns false.
        clock.Reset(0); clock.MarkShown();
        Assert.False(clock.ShouldShow(2 * d, true));
    }
}
