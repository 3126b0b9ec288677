/*
 * Builds a WinForms detective-study scene from a setup dialog and a panel. The dialog collects a
 * detective name and a specialty index. The panel draws embedded artwork scaled to fit the window
 * and lays nine buttons over fixed regions of the 1672x941 picture. SetCase stores the case and
 * enables buttons from its Status, Time, Pending and Deck. Painting then overlays the incident
 * text, a card, two dice and a status line, all in artwork coordinates. Each SceneButton repaints
 * the board's scene beneath its own bounds, so it blends into the picture, and its clicks only
 * raise the board's events.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MidnightCaseFiles {
public class SetupForm:Form{
    TextBox name; ComboBox skill;
    public string DetectiveName{get{return name.Text;}}
    /// <summary>
    /// The combo box is a DropDownList whose index starts at 0, so this value is always an index
    /// into the Game.Skills order.
    /// </summary>
    public int Skill{get{return skill.SelectedIndex;}}
    public SetupForm(string previousName){
        // Setting MinimumSize to the starting Size stops the dialog from shrinking below its
        // designed layout.
        Text="Open a new case"; Size=new Size(530,370); MinimumSize=Size;
        StartPosition=FormStartPosition.CenterParent;
        Font=new Font("Segoe UI",11); AutoScaleMode=AutoScaleMode.Font;
        var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(20)};
        Controls.Add(table);
        table.Controls.Add(new Label{Text="Detective name",AutoSize=true});
        name=new TextBox{Text=previousName,MaxLength=60,Dock=DockStyle.Top}; table.Controls.Add(name);
        table.Controls.Add(new Label{Text="Specialty (+2 on that approach)",AutoSize=true});
        skill=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top};
        skill.Items.AddRange(Game.Skills); skill.SelectedIndex=0; table.Controls.Add(skill);
        table.Controls.Add(new Label{Text="Roll 1d6 for the setting and 2d6 for the incident. The app secretly draws the culprit's face card.",AutoSize=true,MaximumSize=new Size(440,0),Margin=new Padding(0,14,0,14)});
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};
        // Because the buttons carry DialogResult values, a modal ShowDialog closes with OK or
        // Cancel. AcceptButton and CancelButton below map Enter and Escape to them.
        var start=new Button{Text="Roll new case",DialogResult=DialogResult.OK,AutoSize=true};
        var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,AutoSize=true};
        buttons.Controls.Add(start); buttons.Controls.Add(cancel); table.Controls.Add(buttons);
        AcceptButton=start; CancelButton=cancel;
    }
}
public sealed class StudyBoard:Panel{
    /// <summary>
    /// PlaceControls sets imageRect and scale, and painting reads them. The positioning flag stops
    /// PlaceControls from re-entering itself.
    /// </summary>
    Image artwork; Case current; RectangleF imageRect; float scale; bool positioning;
    public event Action DrawRequested,RollRequested,SuspectsRequested,NotesRequested,HintRequested,FilesRequested;
    readonly ToolTip tips=new ToolTip();
    readonly SceneButton[] actions=new SceneButton[9];
    /// <summary>
    /// Each rectangle is in artwork pixels, and its index matches the actions array. Indexes 0 to 4
    /// form the bottom bar and 5 to 8 sit over objects in the picture.
    /// </summary>
    static readonly RectangleF[] regions={
        new RectangleF(145,827,254,62),new RectangleF(433,827,254,62),new RectangleF(721,827,253,62),
        new RectangleF(1009,827,253,62),new RectangleF(1297,827,232,62),new RectangleF(637,515,163,137),
        new RectangleF(35,478,355,242),new RectangleF(1230,594,364,163),new RectangleF(1047,347,155,65)
    };
    public StudyBoard(){
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        BackColor=Color.FromArgb(13,10,8); Dock=DockStyle.Fill; AccessibleName="Detective's study";
        // The resource name must match the embedded file exactly, otherwise the constructor throws
        // and no board is created.
        using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("MidnightCaseFiles.Study.png"))
        {
            if(s==null)throw new InvalidOperationException("The study artwork was not embedded. Run Build-and-Run.cmd from the full extracted package.");
            // The image is copied into a new Bitmap because an image from Image.FromStream needs
            // its stream kept open, and this stream is disposed when the using block ends.
            using(var loaded=Image.FromStream(s)) artwork=new Bitmap(loaded);
        }
        // Buttons 5, 6 and 7 have empty labels, so they draw no text and only show a glow over the
        // artwork on hover or focus.
        string[] labels={"Draw Card","Roll Dice","Suspects","Notebook","Hint (F1)","","","","No clues yet"};
        string[] access={"Draw a number card","Choose your approach and investigate","Open suspect dossiers and make an accusation","Open your detective's notebook","Show the next step without spoilers","Draw a number card from the deck","Read the case brief, evidence, and journal","Write your deductions","Read all verified evidence"};
        for(int i=0;i<actions.Length;i++){
            var b=new SceneButton(this){Text=labels[i],AccessibleName=access[i],TabIndex=i,
                ForeColor=i==8?Color.FromArgb(46,27,14):Color.FromArgb(245,215,158)};
            actions[i]=b; Controls.Add(b); tips.SetToolTip(b,access[i]); }
        // Several buttons share an event: 0 and 5 raise Draw, 3 and 7 raise Notes, and 6 and 8
        // raise Files. Each handler checks for null, so clicks do nothing when no one has
        // subscribed.
        actions[0].Click+=delegate{if(DrawRequested!=null)DrawRequested();};
        actions[5].Click+=delegate{if(DrawRequested!=null)DrawRequested();};
        actions[1].Click+=delegate{if(RollRequested!=null)RollRequested();};
        actions[2].Click+=delegate{if(SuspectsRequested!=null)SuspectsRequested();};
        actions[3].Click+=delegate{if(NotesRequested!=null)NotesRequested();};
        actions[7].Click+=delegate{if(NotesRequested!=null)NotesRequested();};
        actions[4].Click+=delegate{if(HintRequested!=null)HintRequested();};
        actions[6].Click+=delegate{if(FilesRequested!=null)FilesRequested();};
        actions[8].Click+=delegate{if(FilesRequested!=null)FilesRequested();};
    }
    public void SetCase(Case c){
        // Play needs a case with Status 0 and Time above 0; any other state leaves Draw and Roll
        // disabled.
        current=c; bool playing=c!=null&&c.Status==0&&c.Time>0;
        // Draw and Roll alternate. With Pending at -1 and cards left, only Draw is enabled. Once a
        // card is pending (Pending is 0 or more), only Roll is enabled.
        actions[0].Enabled=actions[5].Enabled=playing&&c.Pending<0&&c.Deck.Count>0;
        actions[1].Enabled=playing&&c.Pending>=0;
        actions[2].Enabled=actions[3].Enabled=actions[6].Enabled=actions[7].Enabled=actions[8].Enabled=c!=null;
        // The note button shows the newest clue's attribute name, taken from Game.Attributes by
        // the clue's Attribute index, with its value on a second line.
        actions[8].Text=c==null||c.Clues.Count==0?"No clues yet":Game.Attributes[c.Clues[c.Clues.Count-1].Attribute]+":\n"+c.Clues[c.Clues.Count-1].Value;
        tips.SetToolTip(actions[8],c==null||c.Clues.Count==0?"Draw and investigate a card to find evidence.":c.Clues[c.Clues.Count-1].Text+" Click to read all evidence.");
        AccessibleDescription=c==null?"Choose New case in the toolbar to begin.":"Case "+c.Id+". "+Game.Incident(c)+". "+c.Time+" time remaining. "+c.Clues.Count+" clues. Use Case files for the full accessible text view.";
        // Passing true also repaints the child buttons, since they draw parts of the scene
        // themselves.
        Invalidate(true);
    }
    protected override void OnResize(EventArgs e){base.OnResize(e);PlaceControls();}
    protected override void OnLayout(LayoutEventArgs e){base.OnLayout(e);PlaceControls();}
    void PlaceControls(){
        // Setting child Bounds can trigger layout and resize again, which would otherwise call
        // PlaceControls recursively.
        if(positioning)return;
        positioning=true;
        try{
            // Scale fits the whole picture with letterboxing. At a client size of 836x600, the
            // ratios are 0.5 and about 0.638, so scale is 0.5. The picture is then 836x470.5 and
            // sits 64.75 pixels down.
            scale=Math.Min(ClientSize.Width/1672f,ClientSize.Height/941f);
            // A zero-sized client area, such as a minimized window, exits here; the finally block
            // still clears the flag.
            if(scale<=0)return;
            imageRect=new RectangleF((ClientSize.Width-1672*scale)/2,(ClientSize.Height-941*scale)/2,1672*scale,941*scale);
            for(int i=0;i<actions.Length;i++){
                // Layout can run while the constructor is still adding buttons, so slots not yet
                // filled are skipped.
                if(actions[i]==null)continue;
                RectangleF r=regions[i];
                actions[i].Bounds=Rectangle.Round(new RectangleF(imageRect.X+r.X*scale,imageRect.Y+r.Y*scale,r.Width*scale,r.Height*scale));
                // The font size has a floor: 14 pixels for bar buttons and 12 for the clue note.
                // At scale 0.5, 26*0.5 gives 13, which rises to 14.
                actions[i].TextSize=i==8?Math.Max(12,19f*scale):Math.Max(14,26*scale);
                actions[i].Invalidate();
            }
            Invalidate(true);
        }finally{positioning=false;}
    }
    /// <summary>
    /// Left empty because PaintScene fills the background itself; this avoids a separate erase and
    /// flicker.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e){}
    protected override void OnPaint(PaintEventArgs e){PaintScene(e.Graphics);}
    /// <summary>
    /// Internal so SceneButton can call it with a shifted Graphics to paint the part of the scene
    /// under itself.
    /// </summary>
    internal void PaintScene(Graphics g){
        using(var back=new SolidBrush(BackColor))g.FillRectangle(back,ClientRectangle);
        if(artwork!=null&&imageRect.Width>0)
        {
            g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.DrawImage(artwork,imageRect);
        }
        // The artwork still shows without a case, but overlays need one.
        if(scale<=0||current==null)return;
        GraphicsState state=g.Save();
        // After this transform, all drawing coordinates below are artwork pixels, the same space
        // as the regions array.
        g.TranslateTransform(imageRect.X,imageRect.Y); g.ScaleTransform(scale,scale); g.SmoothingMode=SmoothingMode.AntiAlias;
        string incident=Game.Incident(current);
        using(var sign=new Font("Georgia",23,FontStyle.Bold,GraphicsUnit.Pixel))
        using(var ink=new SolidBrush(Color.FromArgb(58,35,19)))
            g.DrawString(incident,sign,ink,new RectangleF(70,530,270,44),new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter});
        // The card shown is the pending card if there is one, otherwise the newest clue's card,
        // otherwise none.
        int card=current.Pending>=0?current.Pending:(current.Clues.Count>0?current.Clues[current.Clues.Count-1].Card:-1);
        if(card>=0)DrawCard(g,card);
        // The dice default to the incident roll. If LastRoll starts with text like "2d6: 3 + 5",
        // the dice show 3 and 5 instead.
        int a=current.IncidentA,b=current.IncidentB; var roll=Regex.Match(current.LastRoll??"","^2d6: ([1-6]) \\+ ([1-6])");
        if(roll.Success){a=int.Parse(roll.Groups[1].Value);b=int.Parse(roll.Groups[2].Value);}
        DrawDie(g,762,688,a); DrawDie(g,866,688,b);
        using(var lamp=new Font("Segoe UI",20,FontStyle.Bold,GraphicsUnit.Pixel))
        using(var warm=new SolidBrush(Color.FromArgb(240,217,173)))
            g.DrawString(current.Pending>=0?"LEAD READY":current.Status!=0?"CASE CLOSED":"DRAW A LEAD",
                lamp,warm,new RectangleF(819,483,270,32),new StringFormat{Alignment=StringAlignment.Center});
        g.Restore(state);
    }
    static void DrawCard(Graphics g,int card){
        Rectangle r=new Rectangle(852,535,146,132);
        using(var shadow=new SolidBrush(Color.FromArgb(100,0,0,0)))g.FillRectangle(shadow,new Rectangle(r.X+5,r.Y+6,r.Width,r.Height));
        using(var cream=new SolidBrush(Color.FromArgb(248,240,220)))g.FillRectangle(cream,r);
        using(var pen=new Pen(Color.FromArgb(168,134,84),2))g.DrawRectangle(pen,r);
        // card%10 gives the rank, where 0 shows as A and any other value shows as that value plus
        // one; card/10 picks the suit. For example, 23 is suit index 2 (♣) with face "4", drawn in
        // dark ink because the index is 2 or more.
        string face=card%10==0?"A":(card%10+1).ToString();
        string[] suits={"♥","♦","♣","♠"}; string suit=suits[card/10];
        Color suitColor=card/10<2?Color.FromArgb(157,30,29):Color.FromArgb(29,28,26);
        using(var brush=new SolidBrush(suitColor))
        using(var f=new Font("Georgia",32,FontStyle.Bold,GraphicsUnit.Pixel))
        using(var s=new Font("Segoe UI Symbol",53,FontStyle.Regular,GraphicsUnit.Pixel))
        {
            g.DrawString(face,f,brush,r.X+10,r.Y+6);
            g.DrawString(suit,s,brush,new RectangleF(r.X+33,r.Y+27,91,78),new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center});
        }
    }
    static void DrawDie(Graphics g,int x,int y,int value){
        using(var ivory=new SolidBrush(Color.FromArgb(245,226,183)))g.FillRectangle(ivory,x,y,63,63);
        using(var pen=new Pen(Color.FromArgb(152,113,61),2))g.DrawRectangle(pen,x,y,63,63);
        Action<int,int> dot=delegate(int a,int b){g.FillEllipse(Brushes.Black,x+a-5,y+b-5,10,10);};
        // Pips build up by value: odd values get a center pip, 2 and up add one diagonal, 4 and up
        // add the other, and 6 adds the side middles. For example, 5 draws the center plus four
        // corners.
        if(value%2==1)dot(31,31); if(value>=2){dot(15,15);dot(48,48);} if(value>=4){dot(48,15);dot(15,48);}
        if(value==6){dot(15,31);dot(48,31);}
    }
    protected override void Dispose(bool disposing){
        // The artwork copy and the tooltip are owned here, so they are released only on explicit
        // disposal.
        if(disposing){ if(artwork!=null)artwork.Dispose(); tips.Dispose(); }
        base.Dispose(disposing);
    }
}
public sealed class SceneButton:Button{
    readonly StudyBoard board; bool hover;
    public float TextSize=20;
    public SceneButton(StudyBoard owner){
        board=owner; SetStyle(ControlStyles.SupportsTransparentBackColor,false);
        // Opaque and UserPaint make this button draw every pixel itself, with no system
        // background.
        SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        BackColor=Color.FromArgb(13,10,8); FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0;
        UseVisualStyleBackColor=false; Cursor=Cursors.Hand;
    }
    protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
    protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
    protected override void OnPaintBackground(PaintEventArgs e){}
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics; GraphicsState state=g.Save();
        try{
            // Shifting by minus Left and minus Top lines the board's scene up with this button's
            // position on the board. Clipping keeps only the part under the button.
            g.SetClip(ClientRectangle,CombineMode.Intersect); g.TranslateTransform(-Left,-Top); board.PaintScene(g);
        }finally{g.Restore(state);} 
        state=g.Save();
        try{
            g.SetClip(ClientRectangle,CombineMode.Intersect);
            // The hover or focus glow appears only on enabled buttons, so disabled ones look
            // inert.
            if((hover||Focused)&&Enabled)
            {
                using(var glow=new SolidBrush(Color.FromArgb(32,230,184,88)))g.FillRectangle(glow,ClientRectangle);
                using(var rim=new Pen(Color.FromArgb(239,205,136),1))g.DrawRectangle(rim,1,1,Math.Max(1,Width-3),Math.Max(1,Height-3));
            }
            if(!string.IsNullOrEmpty(Text))
            using(var f=new Font("Georgia",TextSize,FontStyle.Bold,GraphicsUnit.Pixel))
            using(var ink=new SolidBrush(Enabled?ForeColor:Color.FromArgb(158,142,112)))
            using(var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter})
                g.DrawString(Text,f,ink,new RectangleF(5,3,Math.Max(1,Width-10),Math.Max(1,Height-6)),format);
            // A dotted inset rectangle marks keyboard focus apart from the hover rim drawn above.
            if(Focused)using(var focus=new Pen(Color.FromArgb(255,232,177),1))
            {
                focus.DashStyle=DashStyle.Dot;
                g.DrawRectangle(focus,3,3,Math.Max(1,Width-7),Math.Max(1,Height-7));
            }
        }finally{g.Restore(state);}
    }
}
}
