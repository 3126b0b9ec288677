/*
 * UI tests that open the real MainForm on a case saved in advance, then click its controls and
 * read the autosave back with Game.Load. The constructor points the save folder at a new temporary
 * location before any form exists. StartWithSavedCase must run before the helpers, because it
 * writes current.mcf, which the form then restores at startup. Controls are found by searching the
 * control tree, and Application.DoEvents after each action lets the form's handlers finish before
 * the assertions run.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MidnightCaseFiles;
using Xunit;

// Drives the real main window under Xvfb. Each test points the save folder at a fresh
// temporary XDG_DATA_HOME, so the player's own saves are never touched.
public class MainFormTests : IDisposable
{
    readonly string root;
    MainForm form;

    public MainFormTests()
    {
        string data = Path.Combine(Path.GetTempPath(), "mcf-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, and the assertion stops the
        // test if the save folder did not move into the temporary folder.
        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidnightCaseFiles");
        Assert.StartsWith(data, root);
    }

    /// <summary>
    /// The notebook test closes the form itself and sets it to null, so there is nothing left to
    /// close here.
    /// </summary>
    public void Dispose() { if (form != null) { form.Close(); form.Dispose(); } }

    string Current { get { return Path.Combine(root, "current.mcf"); } }

    Case StartWithSavedCase()
    {
        var c = Game.New("Ada", 1, null);
        Game.Save(c, Current);
        // DoEvents lets the form's startup handlers run, including the one that restores the saved
        // case.
        form = new MainForm(); form.Show(); Application.DoEvents();
        return c;
    }

    /// <summary>
    /// Searches depth-first in Controls order and returns the first match at any depth, or null if
    /// there is none.
    /// </summary>
    static T Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control c in parent.Controls)
        {
            var hit = c as T;
            if (hit != null && match(hit)) return hit;
            hit = Find(c, match);
            if (hit != null) return hit;
        }
        return null;
    }
    /// <summary>
    /// Text must match exactly, and because the toggle button changes its label, the same button is
    /// found as "Case files" and later as "Back to study".
    /// </summary>
    Button Click(string text) { var b = Find<Button>(form, x => x.Text == text); b.PerformClick(); Application.DoEvents(); return b; }
    TextBox Area(Func<TextBox, bool> match) { return Find(form, match); }

    [Fact]
    public void StartRestoresTheAutosavedCaseOnTheStudyView()
    {
        var c = StartWithSavedCase();
        Assert.NotNull(Find<Label>(form, l => l.Text == "Previous case restored."));
        Assert.True(Find<StudyBoard>(form, s => true).Visible);
        Assert.Contains("CASE " + c.Id, Find<Label>(form, l => l.Text.StartsWith("CASE ")).Text);
    }

    [Fact]
    public void DeskDrawAndRollInvestigateAndAutosaveWithBackup()
    {
        var c = StartWithSavedCase();
        Click("Case files");
        Click("1. Draw a number card");
        // Each desk action autosaves, so loading the file shows the drawn card as the pending
        // lead.
        var drawn = Game.Load(Current);
        Assert.Equal(c.Deck[0], drawn.Pending);
        Assert.True(File.Exists(Current + ".bak"));
        Click("2. Roll 2d6 and investigate");
        var rolled = Game.Load(Current);
        Assert.Equal(-1, rolled.Pending);
        Assert.Single(rolled.Clues);
        Assert.InRange(rolled.Time, 21, 23);
        // The backup holds the save from just before the roll, when the lead was still pending.
        Assert.Equal(drawn.Pending, Game.Load(Current + ".bak").Pending);
        Assert.Contains(rolled.Clues[0].Text, Area(t => t.Text.StartsWith("1. ")).Text);
    }

    [Fact]
    public void CaseFilesShowEvidenceAndJournalAndBackToStudyReturns()
    {
        var c = StartWithSavedCase();
        var toggle = Click("Case files");
        var tabs = Find<TabControl>(form, t => true);
        Assert.True(tabs.Visible);
        Assert.Equal("Back to study", toggle.Text);
        Assert.Contains("No evidence collected yet.", Area(t => t.Text.StartsWith("No evidence")).Text);
        Assert.NotNull(Area(t => t.Text.StartsWith(c.Log[0])));
        Click("Back to study");
        Assert.False(tabs.Visible);
        Assert.True(Find<StudyBoard>(form, s => true).Visible);
        Assert.Equal("Case files", toggle.Text);
    }

    [Fact]
    public void SuspectsListShowsEachDossier()
    {
        var c = StartWithSavedCase();
        Click("Suspects");
        var list = Find<ListBox>(form, l => true);
        Assert.Equal(12, list.Items.Count);
        list.SelectedIndex = 5; Application.DoEvents();
        // A dossier starts with the suspect's name in upper case, a CRLF line break, and then the
        // suspect's card.
        Assert.NotNull(Area(t => t.Text.StartsWith(c.Suspects[5].Name.ToUpperInvariant() + "\r\n" + c.Suspects[5].Card)));
    }

    [Fact]
    public void NotebookTextIsSavedWithTheCaseOnClosing()
    {
        StartWithSavedCase();
        Click("Notebook");
        Area(t => !t.ReadOnly).Text = "Check the staff passes.";
        // The notes are expected to reach the file only because the form is closed, and clearing
        // the field keeps Dispose from closing the form a second time.
        form.Close(); form.Dispose(); form = null;
        Assert.Equal("Check the staff passes.", Game.Load(Current).Notes);
    }

    [Fact]
    public void HintPanelShowsTheNextStepAndDismissOrAutoHintsOffHideIt()
    {
        var c = StartWithSavedCase();
        Click("Hint (F1)");
        var hint = Area(t => t.AccessibleName == "Next step hint");
        Assert.True(hint.Parent.Visible);
        Assert.Equal("NEXT STEP — " + Guidance.NextStep(c), hint.Text);
        Click("Dismiss");
        Assert.False(hint.Parent.Visible);
        Click("Hint (F1)");
        // Turning auto hints off should hide an open hint panel at once, with no other action.
        Find<CheckBox>(form, b => b.Text == "Auto hints (45 sec)").Checked = false;
        Assert.False(hint.Parent.Visible);
    }
}
