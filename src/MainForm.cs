/*
 * Builds the game window, which shows either a clickable StudyBoard desk or a tabbed text
 * interface, both drawn from the same Case held in game. Actions from either view go through Act:
 * it calls a static Game method, then RefreshCase rebuilds every control from the case state, then
 * the case is autosaved to current.mcf under the user's local application data folder. An
 * IdleHintClock, fed by a half-second timer and by a message filter that watches input, drives
 * automatic hints. A twenty-second timer and the closing handler keep the autosave current. New
 * case and Open archive the existing case before replacing it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MidnightCaseFiles {
/// <summary>
/// Implements IMessageFilter only to notice user input anywhere in the window; PreFilterMessage
/// never consumes a message.
/// </summary>
public class MainForm : Form, IMessageFilter {
    /// <summary>
    /// Shared palette: Ink is the window background, PanelColor fills text boxes, buttons and the
    /// hint strip, Gold marks headings and status, and White is ordinary text.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(26,19,14), PanelColor = Color.FromArgb(48,35,25), Gold = Color.FromArgb(232,186,101), White = Color.FromArgb(246,233,208);
    /// <summary>
    /// Shown verbatim in the read-only box that ShowRules opens; nothing else reads it.
    /// </summary>
    public const string Rules = @"MIDNIGHT CASE FILES • v0.2.1 PREVIEW

THE DETECTIVE'S STUDY
The desk is your playing surface. Select Draw Card or the face-down deck for a lead; Roll Dice opens the approach chooser and resolves it. The face-up card, dice, and clue note show actual case results. Before an investigation roll, the dice show the incident roll. Suspects opens dossiers and accusations; Notebook opens your notes; Hint (F1) offers help. Click the case folder or upright clue note to open all evidence. Case files in the toolbar opens the full text interface, including the Case journal. Back to study returns to the desk. WSTR 109 on the radio is visual branding; this version does not stream audio. The artwork has no tobacco imagery.

1. START A CASE
Choose a detective name and one specialty: Observation, Insight, or Nerve. That approach adds +2 to your investigation rolls; the other two add +0. Your specialty stays fixed for the case. Occupation and personality describe suspects; they do not prove guilt.

2. ROLL THE PREMISE
New case rolls 1d6 for one of six locations and 2d6 for one of eleven incidents. The actual dice appear in the journal. All twelve Jacks, Queens, and Kings become suspects. One face card is selected secretly as the culprit. The culprit cannot be the same face card as in the immediately preceding case when starting from a loaded case. Settings and individual rolls can repeat.

3. DRAW A LEAD
The investigation deck contains 40 cards: Ace through 10 of each suit. Aces count as 1; there are no jokers. Hearts reveal motive; Diamonds reveal access; Clubs reveal physical traces; Spades reveal opportunity. Number selects a clue source and difficulty. A–3 target 7, 4–7 target 8, 8–10 target 9.

For fair cases the app mixes the deck in groups of four, one card of each suit in each group. Cards never repeat within a case. This is a purpose-built clue deck, not an unrestricted shuffle.

4. INVESTIGATE
Choose an approach and roll two six-sided dice. Add your specialty bonus if applicable. Meet the target: spend 1 time. Miss by 1 or 2: spend 2 time. Miss by 3 or more: spend 3 time. Every attempt recovers its clue; complications cost time rather than blocking evidence. You begin with 24 time. At zero you must accuse, but can still review notes and evidence.

5. DEDUCE
Read every suspect's dossier and compare motive, access, clothing, and unaccounted-for period with your verified evidence. All clues are true. Each case has twelve unique attribute profiles, so evidence from all four suits always identifies exactly one suspect. Later cards in a suit corroborate the same fact from another source. Some cases can be solved with fewer categories. The solution never changes mid-case.

6. ACCUSE
Select a suspect on the Suspects tab and choose Make final accusation. Confirming ends the investigation. Correct culprit: case solved. Incorrect culprit: case lost. Either result reveals the culprit and explanation. You can accuse early if confident. Record your own deductions in the notebook for solo roleplay.

HINTS
Select Hint (F1) for guidance about the next step without revealing the culprit. Auto hints displays the same advice after 45 seconds with no mouse or keyboard activity in this app. Hints appear in a dismissible panel without taking focus, pausing play, or using investigation time. You will not receive repeated prompts while continuously idle. The countdown starts fresh after activity or returning to the app. Automatic hints pause while another window or dialog is active and stop after a case closes. Uncheck Auto hints (45 sec) to use only the Hint button; this preference lasts for the current app session.

SAVING
Actions save automatically, notebook edits save every 20 seconds, and closing saves again. Save case makes a portable .mcf file. New case archives the previous case under %LOCALAPPDATA%\MidnightCaseFiles\Cases. Open case can restore it. The automatic current.mcf has a .bak copy of its previous save. Saves contain the hidden solution; do not inspect the file if you want to avoid spoilers.

REPLAYABILITY
New cases roll locations and incidents, shuffle jobs and personalities, assign different attribute combinations, choose a culprit, and mix the clue deck. This is a procedural deduction game with authored clue templates, not unlimited AI-written stories. Repetition of individual elements is normal; no finite game can promise that every future outcome is globally unique.

This original prototype follows the card-and-dice mechanics discussed with Evnelia. It does not reproduce or claim to implement the inaccessible video's rules.";
    /// <summary>
    /// root is the per-user data folder; archives go to its Cases subfolder, and the autosave path
    /// is rebuilt from root on each access.
    /// </summary>
    readonly string root; string autoPath { get { return Path.Combine(root, "current.mcf"); } }
    /// <summary>
    /// game stays null until a case is restored, started or opened, so every handler checks for
    /// null first. binding is true while RefreshCase writes into the controls, which stops the
    /// notes TextChanged handler from copying that text back into the case.
    /// </summary>
    Case game; Label heading, card, brief, time, saveStatus; TextBox status, roll, evidence, notes, journal;
    Button draw, resolve, accuse; ComboBox approach; ListBox suspects; TextBox dossier; bool binding;
    /// <summary>
    /// studyVisible records which view is showing; RefreshCase uses it to pick the brief text, and
    /// the toolbar toggle uses it to pick the other view.
    /// </summary>
    StudyBoard study; TabControl tabs; Panel workspace; TableLayoutPanel pageLayout; Button viewToggle; bool studyVisible;
    /// <summary>
    /// activityTime is a monotonic millisecond clock that every idleHints call reads. Both timers
    /// are WinForms timers, so their Tick handlers run on the UI thread alongside the other event
    /// handlers.
    /// </summary>
    readonly Stopwatch activityTime; readonly IdleHintClock idleHints; readonly Timer saveTimer, hintTimer;
    /// <summary>
    /// hintRow is the page row holding hintPanel; showing or hiding a hint sets its height to 100
    /// or 0. lastMousePosition lets the message filter ignore pointer messages that arrive while
    /// the cursor is not moving.
    /// </summary>
    TableLayoutPanel hintPanel; RowStyle hintRow; TextBox hintText; CheckBox autoHints; Point lastMousePosition;

    /// <summary>
    /// Builds and wires every control. The saved case is loaded later, in the Shown handler.
    /// </summary>
    public MainForm() {
        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidnightCaseFiles");
        studyVisible = true; activityTime = Stopwatch.StartNew(); idleHints = new IdleHintClock();
        saveTimer = new Timer { Interval=20000 }; hintTimer = new Timer { Interval=500 };
        Text = "Midnight Case Files — v0.2.1 Preview"; MinimumSize = new Size(960,700); Size = new Size(1250,850); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Ink; ForeColor = White; Font = new Font("Segoe UI", 11); AutoScaleMode = AutoScaleMode.Font;
        // Six rows, from top to bottom: heading (56 px, collapsed in the study view), toolbar,
        // brief, workspace (fills the rest), hint strip (starts at 0) and save status line.
        TableLayoutPanel page = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=6, Padding=new Padding(18) };
        page.RowStyles.Add(new RowStyle(SizeType.Absolute,56)); page.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute,78)); page.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        hintRow = new RowStyle(SizeType.Absolute,0); page.RowStyles.Add(hintRow); page.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
        Controls.Add(page); pageLayout = page;
        heading = Label("MIDNIGHT CASE FILES",22,Gold); page.Controls.Add(heading,0,0);
        FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, AutoScroll=true };
        toolbar.Controls.Add(Button("New case",NewCase));
        // The same button switches in both directions; ShowStudy and ShowFiles rewrite its caption
        // to name the other view.
        viewToggle = Button("Case files",delegate { if (studyVisible) ShowFiles(0); else ShowStudy(); });
        toolbar.Controls.Add(viewToggle); toolbar.Controls.Add(Button("Save case…",SaveAs)); toolbar.Controls.Add(Button("Open case…",Open));
        toolbar.Controls.Add(Button("Rules",ShowRules)); toolbar.Controls.Add(Button("Hint (F1)",ShowHint));
        autoHints = new CheckBox { Text="Auto hints (45 sec)", Checked=true, AutoSize=true, ForeColor=White, Margin=new Padding(0,11,0,0) };
        // Any change to the checkbox restarts the idle countdown, and unchecking it also closes a
        // hint that is already showing.
        autoHints.CheckedChanged += delegate { idleHints.Reset(activityTime.ElapsedMilliseconds); if (!autoHints.Checked) HideHint(); };
        toolbar.Controls.Add(autoHints); page.Controls.Add(toolbar,0,1);
        brief = Label("A desk, a deck of cards, and twelve people with something to hide. Open a saved case or start a new investigation.",11,White); page.Controls.Add(brief,0,2);
        // The workspace stacks the tab control and the study board in one place. ShowStudy and
        // ShowFiles choose which one is visible and in front.
        workspace = new Panel { Dock=DockStyle.Fill }; page.Controls.Add(workspace,0,3);
        tabs = new TabControl { Dock=DockStyle.Fill }; workspace.Controls.Add(tabs);

        TabPage play = new TabPage("Investigation") { BackColor=Ink, ForeColor=White, Padding=new Padding(12) }; tabs.TabPages.Add(play);
        TableLayoutPanel grid = new TableLayoutPanel { Dock=DockStyle.Top, Height=480, ColumnCount=2, RowCount=1 };
        // The grid is docked to the top with a minimum height of 480, and the page scrolls. On a
        // short window the desk keeps its row sizes and scrolls instead of being squeezed.
        play.AutoScroll = true; play.SizeChanged += delegate { grid.Height = Math.Max(480, play.ClientSize.Height - play.Padding.Vertical); };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,43)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,57));
        play.Controls.Add(grid);
        TableLayoutPanel desk = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=7, Padding=new Padding(0,0,14,0) };
        // Fixed rows for the desk title, the card face, the roll text, the draw button, the
        // approach list and the roll button; the seventh row gives the remaining height to the
        // status box.
        foreach (int h in new[]{38,85,84,48,46,48}) desk.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
        desk.RowStyles.Add(new RowStyle(SizeType.Percent,100)); grid.Controls.Add(desk,0,0);
        time = Label("INVESTIGATION DESK",12,Gold); desk.Controls.Add(time,0,0);
        card = Label("DECK READY",24,Ink); card.BackColor = Color.FromArgb(245,239,222); card.TextAlign = ContentAlignment.MiddleCenter; desk.Controls.Add(card,0,1);
        roll = TextArea(true); desk.Controls.Add(roll,0,2);
        // Game.Draw runs through Act, so the case is refreshed and autosaved after it; Act does
        // nothing when no case is loaded.
        draw = Button("1. Draw a number card",delegate { Act(delegate { Game.Draw(game); }); }); draw.Dock = DockStyle.Fill; desk.Controls.Add(draw,0,3);
        approach = new ComboBox { Dock=DockStyle.Fill, DropDownStyle=ComboBoxStyle.DropDownList }; desk.Controls.Add(approach,0,4);
        // The approach index is passed as the skill index. This works because RefreshCase fills
        // the list in Game.Skills order.
        resolve = Button("2. Roll 2d6 and investigate",delegate { Act(delegate { Game.Resolve(game,approach.SelectedIndex); }); }); resolve.Dock = DockStyle.Fill; desk.Controls.Add(resolve,0,5);
        status = TextArea(true); status.ForeColor = Gold; desk.Controls.Add(status,0,6);
        TableLayoutPanel found = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=2, Padding=new Padding(10,0,0,0) };
        found.RowStyles.Add(new RowStyle(SizeType.Absolute,32)); found.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        found.Controls.Add(Label("VERIFIED EVIDENCE",12,Gold),0,0); evidence = TextArea(true); found.Controls.Add(evidence,0,1);
        grid.Controls.Add(found,1,0);

        TabPage suspectPage = new TabPage("Suspects & accusation") { BackColor=Ink, ForeColor=White, Padding=new Padding(12) }; tabs.TabPages.Add(suspectPage);
        TableLayoutPanel lineup = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=2 };
        lineup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38)); lineup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));
        lineup.RowStyles.Add(new RowStyle(SizeType.Percent,100)); lineup.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
        suspectPage.Controls.Add(lineup);
        suspects = new ListBox { Dock=DockStyle.Fill, BackColor=PanelColor, ForeColor=White, BorderStyle=BorderStyle.None, IntegralHeight=false, HorizontalScrollbar=true };
        suspects.SelectedIndexChanged += delegate { UpdateDossier(); }; lineup.Controls.Add(suspects,0,0);
        dossier = TextArea(true); dossier.Margin = new Padding(16,0,0,10); lineup.Controls.Add(dossier,1,0);
        accuse = Button("Make final accusation…",Accuse); accuse.Dock = DockStyle.Fill; lineup.Controls.Add(accuse,1,1);

        TabPage notebook = new TabPage("Detective's notebook") { BackColor=Ink, Padding=new Padding(12) }; tabs.TabPages.Add(notebook);
        notes = TextArea(false); notebook.Controls.Add(notes);
        // Every keystroke updates game.Notes in memory. The 20-second save timer writes it to
        // disk, not each edit.
        notes.TextChanged += delegate { if (!binding && game!=null) game.Notes = notes.Text; };
        TabPage journalPage = new TabPage("Case journal") { BackColor=Ink, Padding=new Padding(12) }; tabs.TabPages.Add(journalPage);
        journal = TextArea(true); journalPage.Controls.Add(journal);
        saveStatus = Label("v0.2.1 Preview • Offline solo investigation",10,White); page.Controls.Add(saveStatus,0,5);

        // Starts hidden; hintRow is already at height 0, so the strip takes no room until ShowHint
        // runs.
        hintPanel = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=1, BackColor=PanelColor, Padding=new Padding(8), Visible=false };
        hintPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); hintPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));
        hintText = TextArea(true); hintText.ForeColor = Gold; hintText.AccessibleName = "Next step hint"; hintPanel.Controls.Add(hintText,0,0);
        Button dismiss = Button("Dismiss",HideHint); dismiss.Dock = DockStyle.Top; hintPanel.Controls.Add(dismiss,1,0);
        page.Controls.Add(hintPanel,0,4);

        // The study board's events repeat the toolbar actions. The numbers passed to ShowFiles are
        // tab indices: 0 is Investigation, 1 is Suspects and 2 is Notebook.
        study = new StudyBoard(); workspace.Controls.Add(study);
        study.DrawRequested += delegate { Act(delegate { Game.Draw(game); }); };
        study.RollRequested += StudyRoll;
        study.SuspectsRequested += delegate { ShowFiles(1); };
        study.NotesRequested += delegate { ShowFiles(2); };
        study.FilesRequested += delegate { ShowFiles(0); };
        study.HintRequested += ShowHint;
        // Runs while game is still null, so RefreshCase fills in the welcome text and disables the
        // case buttons.
        ShowStudy();

        // The periodic save shows no message box; a failure only changes the status line.
        saveTimer.Tick += delegate { SaveCurrent(false); }; saveTimer.Start();
        hintTimer.Tick += delegate {
            // Auto hints are blocked unless the box is checked, the form is enabled, this form is
            // the active one (another application or any modal dialog stops them), the window is
            // not minimized, and there is either no case or the case is still open. idleHints then
            // decides from the elapsed time whether a hint is due.
            bool allowed = autoHints.Checked && Enabled && ActiveForm==this && WindowState!=FormWindowState.Minimized && (game==null || game.Status==0);
            if (idleHints.ShouldShow(activityTime.ElapsedMilliseconds, allowed)) ShowHint();
        };
        // Sets the starting point of the countdown and of the mouse position that the filter
        // compares against.
        idleHints.Reset(activityTime.ElapsedMilliseconds); lastMousePosition = Cursor.Position;
        Application.AddMessageFilter(this); hintTimer.Start();
        // Gaining or losing focus restarts the countdown, so returning to the app never shows a
        // hint at once.
        Activated += delegate { idleHints.Reset(activityTime.ElapsedMilliseconds); };
        Deactivate += delegate { idleHints.Reset(activityTime.ElapsedMilliseconds); };
        // The filter is removed at close because Application keeps it registered otherwise. The
        // timers are disposed so no tick arrives after the form is gone.
        FormClosed += delegate { Application.RemoveMessageFilter(this); hintTimer.Dispose(); saveTimer.Dispose(); activityTime.Stop(); };
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            // With no case, nothing is saved and closing goes ahead. If the save fails, answering
            // No cancels the close, so the case stays in memory.
            if (game!=null && !SaveCurrent(false)) e.Cancel = MessageBox.Show("Your case could not be saved. Close anyway?","Unsaved case",MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation)!=DialogResult.Yes;
        };
        Shown += delegate {
            // If loading throws, game stays null, the message says the file was kept, and
            // RefreshCase still runs to show the welcome state.
            if (File.Exists(autoPath)) {
                try { game = Game.Load(autoPath); RefreshCase(); saveStatus.Text = "Previous case restored."; }
                catch (Exception ex) { MessageBox.Show("Your previous case could not be opened. Use Open case to try the .bak backup. The original file has been kept.\n\n"+ex.Message,"Save recovery"); RefreshCase(); }
            } else RefreshCase();
        };
    }
    /// <summary>
    /// Static factory for the form's labels; within this class the name Label refers to this method
    /// when it is called.
    /// </summary>
    static Label Label(string text, float size, Color color) {
        return new Label { Text=text, Dock=DockStyle.Fill, ForeColor=color, Font=new Font("Segoe UI",size), TextAlign=ContentAlignment.MiddleLeft, AutoEllipsis=true };
    }
    /// <summary>
    /// Every button created here runs its action on Click and shares the flat dark style; AutoSize
    /// with a 110×40 minimum lets long captions grow.
    /// </summary>
    static Button Button(string text, Action action) {
        Button b = new Button { Text=text, AutoSize=true, Height=40, MinimumSize=new Size(110,40), BackColor=PanelColor, ForeColor=White, FlatStyle=FlatStyle.Flat,
                                Padding=new Padding(8,3,8,3), Margin=new Padding(0,3,10,3), UseVisualStyleBackColor=false };
        b.FlatAppearance.BorderColor = Color.FromArgb(82,93,111);
        b.Click += delegate { action(); };
        return b;
    }
    /// <summary>
    /// Shared factory for all multiline boxes, read-only or not. MaxLength caps typed input, which
    /// matters mainly for the editable notes.
    /// </summary>
    static TextBox TextArea(bool readOnly) {
        return new TextBox { Dock=DockStyle.Fill, Multiline=true, ReadOnly=readOnly, ScrollBars=ScrollBars.Vertical, BackColor=PanelColor, ForeColor=White,
                             BorderStyle=BorderStyle.FixedSingle, Font=new Font("Segoe UI",11), AcceptsReturn=true, WordWrap=true, MaxLength=200000 };
    }
    /// <summary>
    /// With no case this does nothing. If the action throws, its message is shown and both the
    /// refresh and the autosave are skipped.
    /// </summary>
    void Act(Action action) {
        if (game==null) return;
        try { action(); RefreshCase(); SaveCurrent(false); }
        catch (Exception ex) { MessageBox.Show(ex.Message,"Investigation"); }
    }
    /// <summary>
    /// Runs for every message the application dispatches, before any control sees it, and always
    /// returns false so handling continues as normal.
    /// </summary>
    public bool PreFilterMessage(ref Message m) {
        Control target = Control.FromHandle(m.HWnd);
        // Only messages aimed at this form or one of its child controls count. Separate top-level
        // dialogs fail the Contains test and are ignored.
        if (target==null || target!=this && !Contains(target)) return false;
        // Messages whose numbers fall in the two ranges count as activity straight away.
        int msg = m.Msg; bool activity = msg>=0x100 && msg<=0x109 || msg>=0x201 && msg<=0x20E;
        // Messages 0x200 and 0xA0 count only when the cursor has actually moved since the last
        // one. A pointer resting over the window therefore does not keep the countdown from
        // running out.
        if (msg==0x200 || msg==0xA0) { Point now = Cursor.Position; activity = now!=lastMousePosition; lastMousePosition = now; }
        if (activity) idleHints.Reset(activityTime.ElapsedMilliseconds);
        return false;
    }
    /// <summary>
    /// Catches F1 whichever child control has focus, and returns true so the key goes no further.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (keyData==Keys.F1) { ShowHint(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    /// <summary>
    /// Marks the hint as shown in idleHints instead of restarting the countdown. Showing a hint
    /// grows hintRow to 100 px.
    /// </summary>
    void ShowHint() { hintText.Text = "NEXT STEP — " + Guidance.NextStep(game); hintRow.Height = 100; hintPanel.Visible = true; idleHints.MarkShown(); }
    /// <summary>
    /// Collapses the hint row and restarts the countdown, so dismissing a hint gives a full idle
    /// period before the next automatic one.
    /// </summary>
    void HideHint() { hintPanel.Visible = false; hintRow.Height = 0; idleHints.Reset(activityTime.ElapsedMilliseconds); }
    /// <summary>
    /// The study view hides the heading and sets row 0 to zero height, giving the desk more room.
    /// ShowFiles restores the 56 px set in the constructor.
    /// </summary>
    void ShowStudy() {
        studyVisible = true; tabs.Visible = false; study.Visible = true; study.BringToFront(); viewToggle.Text = "Case files";
        heading.Visible = false; pageLayout.RowStyles[0].Height = 0; RefreshCase();
    }
    /// <summary>
    /// tab is a TabControl index (0 Investigation, 1 Suspects, 2 Notebook). Each switch ends with
    /// RefreshCase because the brief text depends on studyVisible.
    /// </summary>
    void ShowFiles(int tab) {
        studyVisible = false; study.Visible = false; tabs.Visible = true; tabs.BringToFront(); tabs.SelectedIndex = tab; viewToggle.Text = "Back to study";
        heading.Visible = true; pageLayout.RowStyles[0].Height = 56; RefreshCase();
    }

    /// <summary>
    /// Asks for an approach through a small modal dialog before resolving the drawn card. The guard
    /// matches the condition for resolve.Enabled: an open case, a pending card (Pending is -1 when
    /// none is drawn) and time left.
    /// </summary>
    void StudyRoll() {
        if (game == null || game.Pending < 0 || game.Status != 0 || game.Time <= 0) return;
        using (Form dialog = new Form { Text="Investigate lead — " + Game.CardName(game.Pending), Size=new Size(590,340), MinimumSize=new Size(500,310),
                                        StartPosition=FormStartPosition.CenterParent, BackColor=Ink, ForeColor=White, Font=Font,
                                        AutoScaleMode=AutoScaleMode.Font }) {
            TableLayoutPanel layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Padding=new Padding(20) };
            dialog.Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
            layout.Controls.Add(Label("Choose how to investigate this lead. Target: "+Game.Target(game.Pending)+". Your specialty adds +2. A setback costs time, but you still recover the clue.",11,White), 0, 0);
            ComboBox choice = new ComboBox { Dock=DockStyle.Top, DropDownStyle=ComboBoxStyle.DropDownList };
            // Built the same way as the desk's approach list, so an item index is a Game.Skills
            // index; the specialty is selected first.
            for (int i=0;i<Game.Skills.Length;i++) choice.Items.Add(Game.Skills[i]+(i==game.Specialty?" (+2 specialty)":" (+0)"));
            choice.SelectedIndex = game.Specialty; layout.Controls.Add(choice, 0, 1);
            FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};
            Button ok=Button("Roll 2d6",delegate{dialog.DialogResult=DialogResult.OK;}), cancel=Button("Cancel",delegate{dialog.DialogResult=DialogResult.Cancel;});
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel); layout.Controls.Add(buttons,0,2);
            dialog.AcceptButton=ok; dialog.CancelButton=cancel;
            // On OK, the choice is copied into the desk's approach list so the files view shows
            // the same approach, then it is resolved through Act. Cancel changes nothing.
            if (dialog.ShowDialog(this) == DialogResult.OK) { int skill=choice.SelectedIndex; approach.SelectedIndex=skill; Act(delegate { Game.Resolve(game,skill); }); }
        }
    }
    /// <summary>
    /// Rebuilds every control from the current case and is safe to call when game is null. It also
    /// updates an open hint's text and restarts the idle countdown.
    /// </summary>
    void RefreshCase() {
        if (study != null) study.SetCase(game);
        if (hintPanel.Visible) hintText.Text = "NEXT STEP — " + Guidance.NextStep(game);
        idleHints.Reset(activityTime.ElapsedMilliseconds);
        // Status 0 means the case is open. Draw needs time left, no pending card and cards left in
        // the deck. For example, at Time 0 both draw and resolve are disabled but accuse stays
        // enabled, which matches the deadline message below.
        bool active=game!=null && game.Status==0; draw.Enabled=active && game.Time>0 && game.Pending==-1 && game.Deck.Count>0;
        resolve.Enabled=active && game.Pending>=0 && game.Time>0; accuse.Enabled=active; notes.Enabled=game!=null; approach.Enabled=resolve.Enabled;
        // The null case returns before binding is set, so binding never stays true.
        if (game==null) { status.Text="Select New case to choose your detective's specialty and roll the setting and incident."; brief.Text="Welcome to your study. Select New case to begin. The desk cards, case folder, and notebook are clickable; Hint (F1) will help you find the next step."; return; }
        // Raised before notes.Text is reassigned below and lowered at the end, so loading the
        // notes does not fire a write back into game.Notes.
        binding=true;
        heading.Text="MIDNIGHT CASE FILES   /   "+game.Id;
        // The study view shows a one-line summary, then either the last roll (open case) or a
        // pointer to the solution (Status 1 is solved, any other nonzero value is closed). The
        // files view shows Game.Brief.
        brief.Text=studyVisible ? "CASE "+game.Id+"  |  "+Game.Incident(game)+"  |  TIME "+game.Time+"/24  |  CLUES "+game.Clues.Count+"\r\n"+
            (game.Status==0 ? game.LastRoll : (game.Status==1?"CASE SOLVED. ":"CASE CLOSED. ")+"Open Case files or Case journal to read the solution.")
            : Game.Brief(game);
        time.Text="TIME: "+game.Time+" / 24     •     LEADS LEFT: "+game.Deck.Count; card.Text=game.LastCard; roll.Text=game.LastRoll;
        // Keeps the player's approach across the rebuild. After New case or Open the index is set
        // to -1, which selects the specialty here instead.
        int previousApproach=approach.SelectedIndex; approach.Items.Clear();
        for (int i=0;i<Game.Skills.Length;i++) approach.Items.Add(Game.Skills[i]+(i==game.Specialty?" (+2 specialty)":" (+0)"));
        approach.SelectedIndex=previousApproach<0?game.Specialty:previousApproach;
        // Closed cases show the result and Game.Solution; an open case at Time 0 shows the
        // deadline; otherwise the detective's profile is shown.
        status.Text=game.Status!=0?(game.Status==1?"CASE SOLVED\r\n":"CASE CLOSED — INCORRECT ACCUSATION\r\n")+Game.Solution(game) : game.Time==0?"Deadline reached. Review your evidence, then make your final accusation on the Suspects tab." : "Detective "+game.Detective+"\r\nSpecialty: "+Game.Skills[game.Specialty]+" +2\r\n\r\nCompare the evidence with the suspect dossiers. Matching attributes are leads, not proof on their own.";
        // Uses the Select overload that passes an index, so clues are numbered from 1 in the order
        // collected.
        evidence.Text=game.Clues.Count==0 ? "No evidence collected yet.\r\n\r\nDraw a number card, choose your approach, and roll 2d6.\r\n\r\nHearts: motive\r\nDiamonds: access\r\nClubs: physical trace\r\nSpades: opportunity" : string.Join("\r\n\r\n", game.Clues.Select(delegate(Evidence e,int i){return (i+1)+". "+Game.CardName(e.Card)+"\r\n"+e.Text;}));
        // Keeps the selected suspect across the rebuild, and selects the first suspect when
        // nothing was selected. Setting SelectedIndex also runs UpdateDossier.
        int selected=suspects.SelectedIndex; suspects.Items.Clear(); foreach (Suspect s in game.Suspects) suspects.Items.Add(s); suspects.SelectedIndex=selected<0?0:selected;
        notes.Text=game.Notes; journal.Text=string.Join("\r\n\r\n",game.Log); binding=false; UpdateDossier();
    }
    /// <summary>
    /// Traits are read by position: 0 motive, 1 access, 2 clothing, 3 unaccounted-for period. This
    /// is the same order as the Hearts, Diamonds, Clubs and Spades evidence categories.
    /// </summary>
    void UpdateDossier() {
        if (game==null || suspects.SelectedIndex<0) return;
        Suspect s=game.Suspects[suspects.SelectedIndex];
        dossier.Text=s.Name.ToUpperInvariant()+"\r\n"+s.Card+"\r\n\r\nOccupation: "+s.Job+"\r\nPersonality: "+s.Personality+"\r\n\r\n"+
            "DOSSIER\r\nPossible motive: "+s.Traits[0]+"\r\nAccess held: "+s.Traits[1]+"\r\nClothing: "+s.Traits[2]+"\r\nUnaccounted-for period: "+s.Traits[3]+"\r\n\r\n"+
            "These are established background facts. Compare them with the verified evidence in your investigation. An apparent motive does not establish guilt.";
    }
    /// <summary>
    /// Returns true when there is nothing to save. On failure it returns false and updates the
    /// status line; popup adds a message box for saves the player asked for.
    /// </summary>
    bool SaveCurrent(bool popup) {
        if (game==null) return true;
        try { Game.Save(game,autoPath); saveStatus.Text="Saved on this PC at "+DateTime.Now.ToString("t")+" • v0.2.1 Preview"; return true; }
        catch (Exception ex) { saveStatus.Text="NOT SAVED — use Save case to choose another folder."; if (popup) MessageBox.Show(ex.Message,"Save failed"); return false; }
    }
    /// <summary>
    /// Writes the case to Cases under its Id, replacing an earlier archive with the same Id.
    /// Callers treat false as a reason not to replace the current case.
    /// </summary>
    bool ArchiveCurrent() {
        if (game==null) return true;
        try { Game.Save(game,Path.Combine(root,"Cases",game.Id+".mcf")); return true; }
        catch (Exception ex) { MessageBox.Show("Your current case could not be archived, so it has not been replaced.\n\n"+ex.Message,"Save failed"); return false; }
    }
    void NewCase() {
        // Asks for confirmation only while a case is still open; a solved or closed case is
        // replaced without asking.
        if (game!=null && game.Status==0 && MessageBox.Show("Start a new investigation? This case will be saved in your Cases folder so you can reopen it.","New case",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
        using (SetupForm setup=new SetupForm(game==null?"Detective":game.Detective)) {
            // The archive is written only after setup is confirmed, so cancelling leaves the
            // current case and the disk untouched. The setup name defaults to the previous
            // detective's name.
            if (setup.ShowDialog(this)!=DialogResult.OK || !ArchiveCurrent()) return;
            // The previous case, or null, is passed to Game.New. Clearing the approach makes
            // RefreshCase select the new specialty; SaveCurrent(true) writes the autosave and
            // reports any failure in a message box.
            game=Game.New(setup.DetectiveName,setup.Skill,game); approach.SelectedIndex=-1; ShowStudy(); SaveCurrent(true);
        }
    }
    /// <summary>
    /// Exports a copy to a path the player chooses; the autosave path and the current case are
    /// unchanged.
    /// </summary>
    void SaveAs() { if (game==null) return; using (SaveFileDialog d=new SaveFileDialog{Filter="Midnight case (*.mcf)|*.mcf",FileName="Midnight-"+game.Id+".mcf",DefaultExt="mcf"}) if (d.ShowDialog(this)==DialogResult.OK) try { Game.Save(game,d.FileName); saveStatus.Text="Case saved: "+Path.GetFileName(d.FileName); } catch(Exception e){MessageBox.Show(e.Message,"Save failed");} }
    void Open() {
        using (OpenFileDialog d=new OpenFileDialog{Filter="Midnight cases and backups|*.mcf;*.bak|All files|*.*",InitialDirectory=Directory.Exists(Path.Combine(root,"Cases"))?Path.Combine(root,"Cases"):root})
            if (d.ShowDialog(this)==DialogResult.OK) try { Case loaded=Game.Load(d.FileName); if(!ArchiveCurrent())return; game=loaded; approach.SelectedIndex=-1; ShowStudy(); SaveCurrent(true);} catch(Exception e){MessageBox.Show("The file could not be opened. Your current case has not been replaced.\n\n"+e.Message,"Open failed");}
    }
    void Accuse() {
        // The list index is used directly as the suspect index, which matches because RefreshCase
        // fills the list from game.Suspects in order.
        if (game==null||game.Status!=0||suspects.SelectedIndex<0) return; int who=suspects.SelectedIndex;
        // Confirming runs Game.Accuse through Act, so the result is shown and saved at once.
        if (MessageBox.Show("Accuse "+game.Suspects[who].Name+"?\n\nThis ends the case and reveals the solution. You have collected "+game.Clues.Count+" clues.","Final accusation",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes) Act(delegate{Game.Accuse(game,who);});
    }
    /// <summary>
    /// Opens a modal window showing the Rules text in a read-only box; it is disposed when closed.
    /// </summary>
    void ShowRules() { using (Form d=new Form{Text="How to play — Midnight Case Files",Size=new Size(790,720),StartPosition=FormStartPosition.CenterParent,BackColor=Ink,Padding=new Padding(18),Font=Font}) { TextBox t=TextArea(true); t.Text=Rules; d.Controls.Add(t); d.ShowDialog(this); } }
}
}
