/*
 * Custom-painted WinForms controls and a small always-on-top timer window, each drawing rounded
 * shapes through ReminderStyle.Round and scaling sizes by DpiX/96. Each control calls Invalidate
 * on hover, focus or value changes so its next paint shows the new state. MinuteInput builds on
 * Surface, pairing a centered text box with minus and plus buttons to edit a minute count in the
 * range 1 to maximum. FloatingTimerForm shows a mm:ss countdown, can be dragged by mouse, is kept
 * inside the screen's working area and reports each finished drag through a callback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Rise {
 /// <summary>
 /// Panel painted as a rounded card; the area outside the rounded path is filled with the parent's
 /// color so the corners blend into it.
 /// </summary>
 internal class Surface:Panel{
  public Color Fill=Color.White,Border=Color.Transparent;
  public Surface(){DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw,true);}
  /// <summary>
  /// The path is offset by half a pixel and shrunk by one so the outline stays inside the client
  /// area; the 12-pixel radius scales with DPI, so at 144 DPI it is 18. No border is drawn while
  /// Border is Transparent.
  /// </summary>
  protected override void OnPaintBackground(PaintEventArgs e){using(var p=new SolidBrush(Parent==null?Color.White:Parent.BackColor))e.Graphics.FillRectangle(p,ClientRectangle);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var path=ReminderStyle.Round(new RectangleF(.5f,.5f,Width-1,Height-1),12*e.Graphics.DpiX/96))using(var p=new SolidBrush(Fill))e.Graphics.FillPath(p,path);if(Border!=Color.Transparent){using(var path=ReminderStyle.Round(new RectangleF(.5f,.5f,Width-1,Height-1),12*e.Graphics.DpiX/96))using(var pen=new Pen(Border))e.Graphics.DrawPath(pen,path);}}
 }
 internal sealed class DisclosureButton:Button{
  bool expanded;
  /// <summary>
  /// The setter repaints at once so the arrow flips as soon as the state changes.
  /// </summary>
  public bool Expanded{get{return expanded;}set{expanded=value;Invalidate();}}
  public DisclosureButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Cursor=Cursors.Hand;UseVisualStyleBackColor=false;}
  protected override void OnMouseEnter(EventArgs e){hovered=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e){hovered=false;Invalidate();base.OnMouseLeave(e);}
  bool hovered;
  /// <summary>
  /// Text is clipped 28*s short of the right edge to leave room for the arrow centered 12*s from
  /// that edge: expanded draws a downward V, collapsed a right-pointing one. Hover tints the
  /// background instead of the parent's color.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(hovered?Color.FromArgb(245,249,246):Parent.BackColor);float s=e.Graphics.DpiX/96f;TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle(0,0,Width-(int)(28*s),Height),ForeColor,TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;float cx=Width-12*s,cy=Height/2f;using(var pen=new Pen(ReminderStyle.Muted,1.5f*s))if(expanded)e.Graphics.DrawLines(pen,new[]{new PointF(cx-4*s,cy-2*s),new PointF(cx,cy+2*s),new PointF(cx+4*s,cy-2*s)});else e.Graphics.DrawLines(pen,new[]{new PointF(cx-2*s,cy-4*s),new PointF(cx+2*s,cy),new PointF(cx-2*s,cy+4*s)});if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,ClientRectangle);}}
 /// <summary>
 /// Checkbox drawn as a pill-shaped switch whose knob sits left when unchecked and right when
 /// checked.
 /// </summary>
 internal sealed class ToggleSwitch:CheckBox{
  public ToggleSwitch(){AutoSize=false;Size=new Size(44,26);Cursor=Cursors.Hand;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
  protected override void OnCheckedChanged(EventArgs e){base.OnCheckedChanged(e);Invalidate();}
  /// <summary>
  /// The track is 20*s tall with radius 10*s, giving fully round ends; it is gray when disabled and
  /// green when checked. Example at 96 DPI and width 44: the checked knob starts at 44-16-4 = 24
  /// and ends at 40.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){using(var b=new SolidBrush(Parent.BackColor))e.Graphics.FillRectangle(b,ClientRectangle);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;float s=e.Graphics.DpiX/96f;RectangleF r=new RectangleF(1,3*s,Width-2,20*s);using(var path=ReminderStyle.Round(r,10*s))using(var b=new SolidBrush(!Enabled?Color.LightGray:Checked?ReminderStyle.Green:Color.FromArgb(166,183,174)))e.Graphics.FillPath(b,path);float knob=16*s;float x=Checked?Width-knob-4*s:4*s;using(var b=new SolidBrush(Color.White))e.Graphics.FillEllipse(b,x,5*s,knob,knob);if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,ClientRectangle);}}
 /// <summary>
 /// Drop-down list whose items are owner-drawn in OnDrawItem and whose closed field is painted over
 /// the native one from WndProc.
 /// </summary>
 internal sealed class LanguagePicker:ComboBox{
  public LanguagePicker(){DropDownStyle=ComboBoxStyle.DropDownList;FlatStyle=FlatStyle.Flat;DrawMode=DrawMode.OwnerDrawFixed;BackColor=Color.White;ForeColor=ReminderStyle.Ink;ItemHeight=22;Cursor=Cursors.Hand;}
  /// <summary>
  /// A combo box's height follows ItemHeight, so after base scaling ItemHeight is corrected by the
  /// gap to the intended height. Example: old height 28, factor 1.5, target 42; if base gives 30,
  /// ItemHeight grows by 12. It never drops below 1.
  /// </summary>
  protected override void ScaleControl(SizeF factor,BoundsSpecified specified){int old=Height;base.ScaleControl(factor,specified);ItemHeight=Math.Max(1,ItemHeight+(int)Math.Round(old*factor.Height)-Height);}
  /// <summary>
  /// Clips the control to a rounded shape whose radius is 8 at a height of 28 and grows with
  /// height; the replaced region is disposed, and zero sizes are skipped.
  /// </summary>
  protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);if(Width<1||Height<1)return;using(var path=ReminderStyle.Round(new RectangleF(0,0,Width,Height),8*Height/28f)){var old=Region;Region=new Region(path);if(old!=null)old.Dispose();}}
  /// <summary>
  /// Hover, focus and selection changes repaint the field so the arrow color, border and shown text
  /// stay current.
  /// </summary>
  protected override void OnMouseEnter(EventArgs e){hovered=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e){hovered=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
  protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
  protected override void OnSelectedIndexChanged(EventArgs e){base.OnSelectedIndexChanged(e);Invalidate();}
  bool hovered;
  /// <summary>
  /// Index -1 means no item to draw. Selected rows get the mint background, text is inset 8 pixels
  /// and NoPrefix keeps an ampersand literal.
  /// </summary>
  protected override void OnDrawItem(DrawItemEventArgs e){if(e.Index<0)return;bool selected=(e.State&DrawItemState.Selected)!=0;using(var b=new SolidBrush(selected?ReminderStyle.Mint:Color.White))e.Graphics.FillRectangle(b,e.Bounds);var r=e.Bounds;r.Inflate(-8,0);TextRenderer.DrawText(e.Graphics,GetItemText(Items[e.Index]),e.Font,r,ReminderStyle.Ink,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix);if((e.State&DrawItemState.Focus)!=0)e.DrawFocusRectangle();}
  /// <summary>
  /// Draws the closed field: parent color behind, white rounded box, a green 1.5*s border when
  /// focused or a light 1-pixel one otherwise, text from 12*s with 42*s reserved on the right, and
  /// an arrow 16*s from the edge that turns green on hover.
  /// </summary>
  private void PaintField(Graphics graphics){float s=graphics.DpiX/96f;graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var b=new SolidBrush(Parent==null?Color.White:Parent.BackColor))graphics.FillRectangle(b,ClientRectangle);using(var path=ReminderStyle.Round(new RectangleF(.5f,.5f,Width-1,Height-1),8*s))using(var b=new SolidBrush(Color.White))graphics.FillPath(b,path);using(var path=ReminderStyle.Round(new RectangleF(.5f,.5f,Width-1,Height-1),8*s))using(var pen=new Pen(Focused?ReminderStyle.Green:Color.FromArgb(210,224,216),Focused?1.5f*s:1))graphics.DrawPath(pen,path);TextRenderer.DrawText(graphics,Text,Font,new Rectangle((int)(12*s),0,Width-(int)(42*s),Height),Enabled?ForeColor:ReminderStyle.Muted,TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);float x=Width-16*s,y=Height/2f;using(var pen=new Pen(hovered?ReminderStyle.Green:ReminderStyle.Muted,1.5f*s))graphics.DrawLines(pen,new[]{new PointF(x-4*s,y-2*s),new PointF(x,y+2*s),new PointF(x+4*s,y-2*s)});
   }
  /// <summary>
  /// Runs after the native handling so the custom field covers it. WM_PRINT and WM_PRINTCLIENT
  /// carry a device context in WParam; they are painted only when it is nonzero.
  /// </summary>
  protected override void WndProc(ref Message m){base.WndProc(ref m);if(m.Msg==0xf){using(var g=Graphics.FromHwnd(Handle))PaintField(g);}else if(m.Msg==0x0317||m.Msg==0x0318){if(m.WParam!=IntPtr.Zero){using(var g=Graphics.FromHdc(m.WParam))PaintField(g);}}}
 }
 /// <summary>
 /// Minute field framed by Surface; the border turns red when a value is rejected and resets on the
 /// next edit.
 /// </summary>
 internal sealed class MinuteInput:Surface{
  readonly TextBox editor;
  readonly int maximum;
  public event EventHandler ValueChanged;
  /// <summary>
  /// Localization key used for the accessible names and the error message.
  /// </summary>
  public string LabelKey;
  /// <summary>
  /// Succeeds only for integer text from 1 to maximum; empty text or 0 fails, and MaxLength 3 caps
  /// the digits.
  /// </summary>
  public bool TryGetValue(out int value){return int.TryParse(editor.Text,out value)&&value>=1&&value<=maximum;}
  /// <summary>
  /// Marks the field red, focuses it with all text selected and returns the localized error naming
  /// the field and the maximum.
  /// </summary>
  public string FocusInvalidValue(){Border=Color.Firebrick;Invalidate();editor.Focus();editor.SelectAll();return L10n.T(LabelKey)+": "+L10n.F("invalidDuration",maximum);}
  /// <summary>
  /// The getter throws FormatException carrying the same message after marking the field; the
  /// setter writes the text, which raises ValueChanged through TextChanged.
  /// </summary>
  public int Value{get{int value;if(!TryGetValue(out value))throw new FormatException(FocusInvalidValue());return value;}set{editor.Text=value.ToString();}}
  /// <summary>
  /// Children are added as editor, minus, plus, and RefreshLanguage depends on that order. Up and
  /// Down keys step the value and their key press is suppressed; any edit resets the border and
  /// raises ValueChanged.
  /// </summary>
  public MinuteInput(int value,int max,string key){maximum=max;LabelKey=key;Size=new Size(142,40);Fill=Color.White;Border=Color.FromArgb(210,224,216);editor=new TextBox{BorderStyle=BorderStyle.None,Text=value.ToString(),TextAlign=HorizontalAlignment.Center,Location=new Point(37,9),Size=new Size(68,23),Font=new Font("Segoe UI",12,FontStyle.Bold),ForeColor=ReminderStyle.Ink,MaxLength=3};editor.TextChanged+=delegate{Border=Color.FromArgb(210,224,216);Invalidate();if(ValueChanged!=null)ValueChanged(this,EventArgs.Empty);};editor.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Up||e.KeyCode==Keys.Down){Step(e.KeyCode==Keys.Up?1:-1);e.SuppressKeyPress=true;}};Controls.Add(editor);var minus=new SoftButton{Text="−",Location=new Point(3,3),Size=new Size(31,34),BackColor=Color.White,ForeColor=ReminderStyle.Green,Font=new Font("Segoe UI",13)};var plus=new SoftButton{Text="+",Location=new Point(108,3),Size=new Size(31,34),BackColor=Color.White,ForeColor=ReminderStyle.Green,Font=new Font("Segoe UI",13)};minus.Click+=delegate{Step(-1);};plus.Click+=delegate{Step(1);};Controls.Add(minus);Controls.Add(plus);RefreshLanguage();}
  /// <summary>
  /// Unparsable text counts as 1 before clamping. Example with maximum 120: "120" plus 1 stays 120;
  /// "abc" minus 1 gives 1, plus 1 gives 2.
  /// </summary>
  void Step(int delta){int current;if(!int.TryParse(editor.Text,out current))current=1;Value=Math.Max(1,Math.Min(maximum,current+delta));}
  public void RefreshLanguage(){editor.AccessibleName=L10n.T(LabelKey);Controls[1].AccessibleName=L10n.T("decrease")+" "+L10n.T(LabelKey);Controls[2].AccessibleName=L10n.T("increase")+" "+L10n.T(LabelKey);}
 }

 /// <summary>
 /// Borderless topmost widget that is shown without taking focus and whose context menu forwards to
 /// the given callbacks.
 /// </summary>
 internal sealed class FloatingTimerForm:Form{
  readonly Label time;readonly Action<Point> savePosition;readonly int? savedX,savedY;
  readonly ContextMenuStrip menu;Point dragStart,windowStart;bool dragging,moved;
  protected override bool ShowWithoutActivation{get{return true;}}
  /// <summary>
  /// AutoScaleMode is None because OnLoad sizes the window by DPI itself.
  /// </summary>
  public FloatingTimerForm(Action open,Action rest,Action meeting,Action hide,Action<Point> position,int? x,int? y){savePosition=position;savedX=x;savedY=y;Text=L10n.T("widgetWindow");Font=new Font("Microsoft YaHei UI",9);AutoScaleMode=AutoScaleMode.None;FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;ClientSize=new Size(88,32);StartPosition=FormStartPosition.Manual;BackColor=Color.FromArgb(246,248,247);DoubleBuffered=true;
   time=new Label{Text="25:00",Location=new Point(6,3),Size=new Size(76,26),Font=new Font("Segoe UI",12,FontStyle.Bold),ForeColor=Color.FromArgb(67,78,74),TextAlign=ContentAlignment.MiddleCenter,Cursor=Cursors.SizeAll};Controls.Add(time);
   menu=new RiseMenu();menu.Items.Add(L10n.Item("open",delegate{open();}));menu.Items.Add(L10n.Item("breakNow",delegate{rest();}));menu.Items.Add(L10n.Item("pauseManual",delegate{meeting();}));menu.Items.Add(L10n.Item("hideWidget",delegate{hide();}));ContextMenuStrip=menu;time.ContextMenuStrip=menu;
   // The form and label share the drag handlers, using screen coordinates relative to the press
   // and capturing the mouse. Movement over 3 pixels (X plus Y) counts as a drag, and only then is
   // the window clamped and its position saved, so clicks and double-clicks save nothing.
   foreach(Control c in new Control[]{this,time}){c.MouseDown+=delegate(object sender,MouseEventArgs e){if(e.Button!=MouseButtons.Left)return;dragging=true;moved=false;dragStart=Cursor.Position;windowStart=Location;((Control)sender).Capture=true;};c.MouseMove+=delegate{if(!dragging)return;Point p=Cursor.Position;Point d=new Point(p.X-dragStart.X,p.Y-dragStart.Y);if(Math.Abs(d.X)+Math.Abs(d.Y)>3)moved=true;Location=new Point(windowStart.X+d.X,windowStart.Y+d.Y);};c.MouseUp+=delegate(object sender,MouseEventArgs e){if(!dragging)return;dragging=false;((Control)sender).Capture=false;if(moved){ClampToScreen();savePosition(Location);}};c.DoubleClick+=delegate{open();};}}
  public void RefreshLanguage(){Text=L10n.T("widgetWindow");L10n.ApplyMenu(menu.Items);}
  /// <summary>
  /// The 88 by 32 size scales by DPI, so at 150% the window is 132 by 48. Without a saved position
  /// it goes 24 pixels in from the right and 80 down from the top of the cursor's screen, then is
  /// clamped.
  /// </summary>
  protected override void OnLoad(EventArgs e){Native.ScaleWindow(this);using(var g=CreateGraphics()){float s=g.DpiX/96f;MinimumSize=new Size(1,1);MaximumSize=new Size((int)Math.Round(88*s),(int)Math.Round(32*s));Size=MaximumSize;}Rectangle area=Screen.FromPoint(Cursor.Position).WorkingArea;Location=savedX!=null&&savedY!=null?new Point(savedX.Value,savedY.Value):new Point(area.Right-Width-24,area.Top+80);ClampToScreen();base.OnLoad(e);}
  /// <summary>
  /// Keeps the window inside the working area of the screen it overlaps most; if it is wider than
  /// that area, the left edge is kept.
  /// </summary>
  void ClampToScreen(){Rectangle area=Screen.FromRectangle(Bounds).WorkingArea;Location=new Point(Math.Max(area.Left,Math.Min(Left,area.Right-Width)),Math.Max(area.Top,Math.Min(Top,area.Bottom-Height)));}
  /// <summary>
  /// Seconds round up, so 59.2 shows 01:00 and negative values 00:00; Away mode shows a muted pause
  /// sign instead.
  /// </summary>
  public void UpdateState(Mode mode,double remaining,int idleMinutes){int total=(int)Math.Ceiling(Math.Max(0,remaining));time.Text=mode==Mode.Away?"Ⅱ":(total/60).ToString("00")+":"+(total%60).ToString("00");time.ForeColor=mode==Mode.Away?ReminderStyle.Muted:Color.FromArgb(67,78,74);}
  /// <summary>
  /// Rounds the window with a radius of 24% of its height and disposes the replaced region.
  /// </summary>
  protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);if(Width<1||Height<1)return;using(var path=ReminderStyle.Round(new RectangleF(0,0,Width,Height),Height*.24f)){var old=Region;Region=new Region(path);if(old!=null)old.Dispose();}}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var path=ReminderStyle.Round(new RectangleF(.5f,.5f,Width-1,Height-1),Height*.24f))using(var pen=new Pen(Color.FromArgb(199,223,208)))e.Graphics.DrawPath(pen,path);}
  /// <summary>
  /// The context menu is disposed together with the form.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing){menu.Dispose();}base.Dispose(disposing);}
 }
}
