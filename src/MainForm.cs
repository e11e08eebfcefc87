/*
 * Main window of a tray break reminder. It builds a scrollable settings page and a tray menu, and
 * it drives a ReminderEngine from a 500 ms timer whose real elapsed time comes from a Stopwatch.
 * Most actions first call HasAccess, which refreshes the license and can hide the reminder and
 * widget. Any code that changes the engine directly also resets lastTick, so the next Tick does
 * not count that time again. The runtime is marked ready either on Shown or, for a hidden start,
 * in SetVisibleCore. The widget appears only after that point.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Rise {
internal sealed class MainForm : Form {
 /// <summary>
 /// Unscaled page width; LayoutSettings multiplies it by viewScale.
 /// </summary>
 const int PageWidth=480;
 readonly LicenseManager licensing;
 /// <summary>
 /// Records that the last license check failed, so the first successful check afterwards
 /// reconfigures the engine once.
 /// </summary>
 bool accessBlocked;
 Button activationEntry;
 PurchaseForm purchase;
 Panel scroll;
 Panel page;
 Panel advancedSettings;
 ComboBox languagePicker;
 DisclosureButton moreSettings;
 SoftButton saveButton;
 Label idleExplanation;
 readonly ToolTip hints=new ToolTip{AutoPopDelay=10000};
 /// <summary>
 /// Maps each control to its hint key so ApplyLanguage can translate tooltips and accessible
 /// descriptions again.
 /// </summary>
 readonly Dictionary<Control,string> hintKeys=new Dictionary<Control,string>();
 /// <summary>
 /// Set while ApplyLanguage changes the picker in code, so the picker's change handler does not
 /// call ChangeLanguage and save again.
 /// </summary>
 bool applyingLanguage;
 /// <summary>
 /// Ratio of screen DPI to 96, set in OnLoad; at 144 DPI it is 1.5.
 /// </summary>
 float viewScale=1;
 string WindowTitle{get{return L10n.T("window");}}
 /// <summary>
 /// Reuses the purchase window unless it was closed and disposed, and passes PaintState as its
 /// callback.
 /// </summary>
 void OpenPurchase(){
  if(purchase==null||purchase.IsDisposed)
   purchase=new PurchaseForm(licensing,delegate{PaintState();});
  purchase.RefreshLanguage();
  purchase.Show(this);
  purchase.BringToFront();
  purchase.Activate();
 }
 /// <summary>
 /// Refreshes the license on every call. On denial it clears the reminder and hides the widget.
 /// When access returns after a denial, it reapplies the saved durations, restarts unless in a
 /// meeting, and resets lastTick so the blocked period is not counted as work.
 /// </summary>
 bool HasAccess(){
  bool allowed=licensing.Refresh().Allowed;
  if(!allowed){
   accessBlocked=true;
   ClearReminder();
   if(widget!=null)widget.Hide();
  }else if(accessBlocked){
   accessBlocked=false;
   // The engine works in seconds, so each minute setting is multiplied by 60.
   engine.Configure(settings.WorkMinutes*60,settings.BreakMinutes*60,
    settings.IdleMinutes*60,settings.ResetAfterMeeting);
   if(engine.Mode!=Mode.Meeting)engine.Restart();
   lastTick=watch.Elapsed.TotalSeconds;
   ClearReminder();
  }
  return allowed;
 }
 readonly Settings settings;
 readonly ReminderEngine engine;
 readonly NotifyIcon tray;
 readonly Icon trayIcon;
 /// <summary>
 /// Ticks on the UI thread every 500 ms. Tick measures real time from watch, so a late tick still
 /// advances the full gap.
 /// </summary>
 readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
 readonly Stopwatch watch=Stopwatch.StartNew();
 /// <summary>
 /// nextDiagnostic is the watch time in seconds at which the next heartbeat log is due.
 /// </summary>
 double lastTick,nextDiagnostic;
 /// <summary>
 /// locked follows session lock events. quitting lets the Exit command close instead of hiding.
 /// background means the app was started hidden.
 /// </summary>
 bool locked,quitting,background;
 bool previewingReminder;
 /// <summary>
 /// Set once the runtime is initialized. The widget stays hidden until then.
 /// </summary>
 bool ready;
 Label state,countdown,description,saveStatus;
 MinuteInput work,rest,idle;
 CheckBox reset,sound,startup,widgetEnabled,autoAway;
 FloatingTimerForm widget;
 ToolStripMenuItem widgetMenu;
 ContextMenuStrip meetingMenu;
 Button meetingButton,breakButton;
 ReminderForm reminder;

 /// <summary>
 /// The label takes its parent's background. A null key leaves the text to be filled in by code
 /// instead of L10n.
 /// </summary>
 Label AddText(Control parent,string key,Rectangle bounds,float size,Color color,
  FontStyle weight=FontStyle.Regular){
  Label text=new Label{Bounds=bounds,ForeColor=color,UseMnemonic=false,
   Font=new Font("Microsoft YaHei UI",size,weight),
   TextAlign=ContentAlignment.MiddleLeft,BackColor=parent.BackColor};
  if(key!=null)L10n.Bind(text,key);
  parent.Controls.Add(text);return text;
 }
 /// <summary>
 /// Primary buttons are green with white text; secondary ones are mint with green text.
 /// </summary>
 SoftButton AddAction(Control parent,string key,Rectangle bounds,Action action,bool primary){
  SoftButton button=new SoftButton{Bounds=bounds,
   Font=new Font("Microsoft YaHei UI",9F,FontStyle.Bold),
   BackColor=primary?ReminderStyle.Green:ReminderStyle.Mint,
   ForeColor=primary?Color.White:ReminderStyle.Green};
  L10n.Bind(button,key);
  button.Click+=delegate{action();};parent.Controls.Add(button);return button;
 }
 void AddDivider(Control parent,int y){
  parent.Controls.Add(new Panel{Bounds=new Rectangle(24,y,432,1),
   BackColor=Color.FromArgb(224,233,227)});
 }
 /// <summary>
 /// Places controls at fixed unscaled coordinates on a 480-wide page inside an auto-scrolling
 /// panel. LayoutSettings later moves Save and the status label and resizes the window.
 /// </summary>
 void BuildUI(){
  scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Color.White};
  Controls.Add(scroll);
  page=new Panel{Size=new Size(PageWidth,496),BackColor=Color.White};
  scroll.Controls.Add(page);

  state=AddText(page,null,new Rectangle(24,16,432,24),10F,ReminderStyle.Muted);
  state.TextAlign=ContentAlignment.MiddleCenter;
  countdown=AddText(page,null,new Rectangle(24,40,432,70),42F,ReminderStyle.Ink);
  countdown.Font=new Font("Segoe UI",42F);countdown.TextAlign=ContentAlignment.MiddleCenter;
  description=AddText(page,null,new Rectangle(24,106,432,24),8F,ReminderStyle.Muted);
  description.TextAlign=ContentAlignment.MiddleCenter;
  breakButton=AddAction(page,"breakNow",new Rectangle(24,134,210,40),BeginBreak,true);
  // The same button ends a running meeting or otherwise opens the duration menu.
  meetingButton=AddAction(page,"meeting",new Rectangle(246,134,210,40),delegate{
   if(engine.Mode==Mode.Meeting)EndMeeting();else ShowMeetingMenu(meetingButton);
  },false);
  AddDivider(page,194);
  // Work (max 180) sits at x 24 and break (max 60) at x 252 on the same row.
  work=AddDuration(page,"work",settings.WorkMinutes,180,24);
  rest=AddDuration(page,"rest",settings.BreakMinutes,60,252);
  widgetEnabled=AddPreference(page,"widget","widgetHint",settings.WidgetEnabled,284);
  startup=AddPreference(page,"startup","startupHint",Startup.Enabled,322);
  AddDivider(page,364);
  moreSettings=new DisclosureButton{Bounds=new Rectangle(24,374,432,30),
   Font=new Font("Microsoft YaHei UI",9F),ForeColor=ReminderStyle.Ink};
  L10n.Bind(moreSettings,"moreSettings");
  moreSettings.Click+=delegate{ShowAdvancedSettings(!moreSettings.Expanded);};
  page.Controls.Add(moreSettings);
  // The panel is 280 tall so the activation button (244 + 32 = 276) fits inside it.
  advancedSettings=new Panel{Bounds=new Rectangle(24,414,432,280),
   BackColor=Color.White,Visible=false};
  page.Controls.Add(advancedSettings);
  AddText(advancedSettings,"language",new Rectangle(0,0,244,28),
   9F,ReminderStyle.Ink);
  languagePicker=new LanguagePicker{Location=new Point(264,0),Size=new Size(168,28)};
  languagePicker.Items.AddRange(new object[]{"中文","English"});
  // Index 1 selects English; any other index selects Chinese.
  languagePicker.SelectedIndexChanged+=delegate{
   if(!applyingLanguage)ChangeLanguage(languagePicker.SelectedIndex==1?"en":"zh");
  };
  advancedSettings.Controls.Add(languagePicker);
  sound=AddPreference(advancedSettings,"sound","soundHint",settings.Sound,36);
  reset=AddPreference(advancedSettings,"reset","resetHint",settings.ResetAfterMeeting,72);
  autoAway=AddPreference(advancedSettings,"autoAway","autoAwayHint",
   settings.AutoDetectAway,108);
  AddText(advancedSettings,"idle",new Rectangle(0,148,228,40),
   9F,ReminderStyle.Ink);
  idle=new MinuteInput(settings.IdleMinutes,60,"idle"){Location=new Point(240,148)};
  advancedSettings.Controls.Add(idle);
  AddText(advancedSettings,"minutes",new Rectangle(390,148,42,40),
   8F,ReminderStyle.Muted);
  idleExplanation=AddText(advancedSettings,null,new Rectangle(0,194,432,44),
   8F,ReminderStyle.Muted);
  idle.ValueChanged+=delegate{RefreshIdleExplanation();};
  activationEntry=AddAction(advancedSettings,"trialActivation",
   new Rectangle(0,244,432,32),OpenPurchase,false);
  activationEntry.UseMnemonic=false;
  // The idle minutes input can only be edited while auto-away is on.
  autoAway.CheckedChanged+=delegate{idle.Enabled=autoAway.Checked;};
  idle.Enabled=autoAway.Checked;
  // Save starts at 414, the same top as the hidden advanced panel, and moves down when that panel
  // expands.
  saveButton=AddAction(page,"save",new Rectangle(152,414,176,36),Save,true);
  saveStatus=AddText(page,null,new Rectangle(24,456,432,32),8F,ReminderStyle.Green);
  saveStatus.TextAlign=ContentAlignment.MiddleCenter;
  // Runs last because it touches work, rest, idle and the picker, which must already exist.
  ApplyLanguage(settings.Language);
 }
 /// <summary>
 /// The x parameter sets the column. The label is at y 208, the input at 236, and the unit label
 /// 150 px right of the input. A maximum of 180 selects the work range hint.
 /// </summary>
 MinuteInput AddDuration(Control parent,string key,int value,int maximum,int x){
  AddText(parent,key,new Rectangle(x,208,204,22),
   9F,ReminderStyle.Ink);
  MinuteInput input=new MinuteInput(value,maximum,key){Location=new Point(x,236)};
  parent.Controls.Add(input);
  AddText(parent,"minutes",new Rectangle(x+150,236,54,40),
   8F,ReminderStyle.Muted);
  hints.SetToolTip(input,L10n.T(maximum==180?"workRange":"range"));
  // Dictionary.Add throws on a duplicate key; each input is added once.
  hintKeys.Add(input,maximum==180?"workRange":"range");
  return input;
 }
 CheckBox AddPreference(Control parent,string key,string hint,bool value,int y){
  // Inside the advanced panel x is 0 because the panel itself is already offset by 24.
  int x=parent==page?24:0;
  Label labelControl=AddText(parent,key,new Rectangle(x,y,376,28),9F,
   ReminderStyle.Ink);
  ToggleSwitch toggle=new ToggleSwitch{Location=new Point(x+388,y+1),Checked=value};
  L10n.Bind(toggle,key);
  parent.Controls.Add(toggle);
  // The label and the toggle share one hint, and clicking the label flips the toggle.
  hintKeys.Add(labelControl,hint);hintKeys.Add(toggle,hint);
  labelControl.Cursor=Cursors.Hand;
  labelControl.Click+=delegate{toggle.Checked=!toggle.Checked;};
  return toggle;
 }
 void ShowAdvancedSettings(bool expanded){
  // Moves focus out before hiding the panel so it does not stay on a control that is no longer
  // visible.
  if(!expanded&&advancedSettings.ContainsFocus)moreSettings.Focus();
  moreSettings.Expanded=expanded;
  advancedSettings.Visible=expanded;
  LayoutSettings();
 }
 void LayoutSettings(){
  // Scales the page, places Save and the status label, then fits the window inside the screen's
  // working area. A scroll bar width is added when the page is taller than the available space.
  SuspendLayout();scroll.SuspendLayout();
  bool expanded=moreSettings.Expanded;
  // Collapsing scrolls back to the top so the shortened page is not left scrolled past its end.
  if(!expanded)scroll.AutoScrollPosition=Point.Empty;
  // Collapsed, Save sits at 414 and the page is 496 tall, the same as BuildUI's layout. Expanded,
  // the panel ends at 414 + 280 = 694, and 706 puts Save 12 px below it.
  int baseHeight=expanded?706:414;
  // For example, collapsed at scale 1.5: page 720×744, Save at 621, status at 684.
  page.Size=new Size((int)Math.Round(PageWidth*viewScale),
   (int)Math.Round((baseHeight+82)*viewScale));
  saveButton.Top=(int)Math.Round(baseHeight*viewScale);
  saveStatus.Top=(int)Math.Round((baseHeight+42)*viewScale);
  Rectangle workArea=Screen.FromControl(this).WorkingArea;
  // Difference between window and client size, i.e. the border and title bar.
  Size chrome=new Size(Width-ClientSize.Width,Height-ClientSize.Height);
  // Kept at least 1 so the client height stays positive on a tiny work area.
  int availableClientHeight=Math.Max(1,workArea.Height-chrome.Height);
  int verticalScroll=page.Height>availableClientHeight
   ?SystemInformation.VerticalScrollBarWidth:0;
  ClientSize=new Size(
   Math.Min(page.Width+verticalScroll,workArea.Width-chrome.Width),
   Math.Min(page.Height,availableClientHeight));
  // Clamps the window into the work area; if its right edge would pass workArea.Right, Left
  // becomes Right minus Width.
  Location=new Point(
   Math.Max(workArea.Left,Math.Min(Left,workArea.Right-Width)),
   Math.Max(workArea.Top,Math.Min(Top,workArea.Bottom-Height)));
  moreSettings.AccessibleDescription=L10n.T(expanded?"collapseSettings":"expandSettings");
  scroll.ResumeLayout(true);ResumeLayout(true);
 }
 protected override bool ProcessCmdKey(ref Message msg,Keys keyData){
  // Escape collapses the expanded advanced section and is consumed; otherwise normal key handling
  // applies.
  if(keyData==Keys.Escape&&moreSettings.Expanded){
   ShowAdvancedSettings(false);return true;
  }
  return base.ProcessCmdKey(ref msg,keyData);
 }
 void RefreshIdleExplanation(){
  int value;
  // An unparsable idle value shows the "invalid" text instead of the explanation.
  idleExplanation.Text=idle.TryGetValue(out value)
   ?L10n.F("idleExplanation",value)
   :L10n.T("invalid");
 }
 /// <summary>
 /// Writes the whole settings object at once. Unsaved edits in the inputs are not included, because
 /// only Save copies them into settings.
 /// </summary>
 void ChangeLanguage(string language){
  ApplyLanguage(language);
  try{settings.Save();}
  catch(Exception exception){
   SetSaveStatus(L10n.T("prefError")+" "+exception.Message,true);
  }
 }
 void SetSaveStatus(string message,bool error){
  saveStatus.ForeColor=error?Color.Firebrick:ReminderStyle.Green;
  saveStatus.Text=message;
  hints.SetToolTip(saveStatus,message);
 }
 /// <summary>
 /// Normalizes and stores the language, then translates every bound control, hint and open window.
 /// The null checks are needed because BuildUI calls this before the tray, widget and menus exist.
 /// </summary>
 void ApplyLanguage(string language){
  settings.Language=L10n.Normalize(language);
  L10n.Language=settings.Language;
  Text=WindowTitle;L10n.Apply(this);
  applyingLanguage=true;
  languagePicker.SelectedIndex=L10n.Language=="en"?1:0;
  applyingLanguage=false;
  languagePicker.AccessibleName=L10n.T("language");
  moreSettings.AccessibleDescription=L10n.T(
   moreSettings.Expanded?"collapseSettings":"expandSettings");
  foreach(KeyValuePair<Control,string> item in hintKeys){
   hints.SetToolTip(item.Key,L10n.T(item.Value));
   item.Key.AccessibleDescription=L10n.T(item.Value);
  }
  work.RefreshLanguage();rest.RefreshLanguage();idle.RefreshLanguage();
  RefreshIdleExplanation();
  if(tray!=null)L10n.ApplyMenu(tray.ContextMenuStrip.Items);
  if(meetingMenu!=null)L10n.ApplyMenu(meetingMenu.Items);
  if(widget!=null)widget.RefreshLanguage();
  if(reminder!=null&&!reminder.IsDisposed)reminder.RefreshLanguage();
  if(state!=null)PaintState();
  // Clears any old save message, which would otherwise stay in the previous language.
  if(saveStatus!=null)SetSaveStatus("",false);
  if(purchase!=null&&!purchase.IsDisposed)purchase.RefreshLanguage();
 }
 /// <summary>
 /// The public constructor uses the default license manager; the internal one accepts another.
 /// </summary>
 public MainForm(bool startHidden):this(startHidden,LicenseManager.CreateDefault()){}
 internal MainForm(bool startHidden,LicenseManager licenseManager){
  licensing=licenseManager;
  background=startHidden;
  // Sets the language before BuildUI so the first texts are translated.
  settings=Settings.Load();L10n.Language=L10n.Normalize(settings.Language);
  Diagnostics.Write(startHidden?"startup-background":"startup-explicit");
  engine=new ReminderEngine(settings.WorkMinutes*60,settings.BreakMinutes*60,
   settings.IdleMinutes*60,settings.ResetAfterMeeting);
  Text=WindowTitle;Font=new Font("Microsoft YaHei UI",9F);
  // Automatic scaling is off because OnLoad scales through Native.ScaleWindow and viewScale.
  AutoScaleMode=AutoScaleMode.None;
  ClientSize=new Size(PageWidth,496);FormBorderStyle=FormBorderStyle.FixedSingle;
  MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
  BackColor=Color.White;Icon=Native.LoadAppIcon(new Size(32,32));
  BuildUI();
  RiseMenu menu=new RiseMenu();
  menu.Items.Add(L10n.Item("open",delegate{Diagnostics.Write("tray-open");Reveal();}));
  menu.Items.Add(L10n.Item("moreSettings",delegate{
   Diagnostics.Write("tray-more-settings");Reveal();ShowAdvancedSettings(true);}));
  menu.Items.Add(L10n.Item("breakNow",delegate{BeginBreak();}));
  menu.Items.Add(L10n.Item("preview",delegate{PreviewReminder();}));
  ToolStripMenuItem meetingMenuItem=L10n.Item("meeting",null);
  meetingMenuItem.DropDownItems.Add(L10n.Item("pause30",delegate{Meeting(30);}));
  meetingMenuItem.DropDownItems.Add(L10n.Item("pause60",delegate{Meeting(60);}));
  meetingMenuItem.DropDownItems.Add(L10n.Item("pauseManual",delegate{Meeting(0);}));
  menu.Items.Add(meetingMenuItem);
  menu.Items.Add(L10n.Item("endMeeting",delegate{EndMeeting();}));
  widgetMenu=L10n.Item("showWidget",null);
  widgetMenu.Click+=delegate{SetWidgetEnabled(!settings.WidgetEnabled);};
  menu.Items.Add(widgetMenu);
  menu.Items.Add(new ToolStripSeparator());
  // Sets quitting first so FormClosing lets the window really close.
  menu.Items.Add(L10n.Item("exit",delegate{quitting=true;Close();}));
  trayIcon=Native.LoadAppIcon(SystemInformation.SmallIconSize);
  tray=new NotifyIcon{Icon=trayIcon,Text=L10n.T("app"),Visible=true,ContextMenuStrip=menu};
  // Widget callbacks: open the window, take a break, start a manual meeting, hide the widget, and
  // store its new position.
  widget=new FloatingTimerForm(delegate{
   Diagnostics.Write("widget-open");Reveal();
  },new Action(BeginBreak),delegate{Meeting(0);},
  delegate{SetWidgetEnabled(false);},delegate(Point point){
   settings.WidgetX=point.X;settings.WidgetY=point.Y;SaveWidgetPreferences();
  },settings.WidgetX,settings.WidgetY);
  tray.DoubleClick+=delegate{Diagnostics.Write("tray-double-click");Reveal();};
  timer.Interval=500;timer.Tick+=Tick;timer.Start();
  SystemEvents.SessionSwitch+=SessionChanged;
  SystemEvents.PowerModeChanged+=PowerChanged;
  // Closing by the user only hides the window to the tray; other close reasons, or Exit, proceed.
  FormClosing+=delegate(object sender,FormClosingEventArgs e){
   if(!quitting&&e.CloseReason==CloseReason.UserClosing){
    e.Cancel=true;Hide();LogState("main-hidden");
   }
  };
  // A visible start initializes on Shown; a hidden start does it in SetVisibleCore.
  Shown+=delegate{InitializeRuntime();};
  PaintState();
 }
 /// <summary>
 /// Guarded by ready so it runs once, and shows any settings load warning once.
 /// </summary>
 void InitializeRuntime(){
  if(ready)return;
  ready=true;PaintState();LogState("runtime-ready");
  if(Settings.LoadWarning!=null)MessageBox.Show(Settings.LoadWarning,Text);
 }
 protected override void SetVisibleCore(bool value){
  // While started hidden and not yet ready, a show request creates the handle (needed for
  // BeginInvoke and external messages), keeps the window hidden and initializes. Later shows pass
  // through.
  if(value&&background&&!ready){
   if(!IsHandleCreated)CreateHandle();
   base.SetVisibleCore(false);InitializeRuntime();return;
  }
  base.SetVisibleCore(value);
 }
 protected override void OnLoad(EventArgs e){
  Native.ScaleWindow(this);
  // DpiX is read before LayoutSettings, which depends on viewScale.
  using(Graphics graphics=CreateGraphics())viewScale=graphics.DpiX/96F;
  LayoutSettings();
  base.OnLoad(e);
 }
 protected override void WndProc(ref Message m){
  // Another process can send Native.ShowMessage to bring this window forward.
  if(m.Msg==Native.ShowMessage){Diagnostics.Write("external-open-message");Reveal();}
  base.WndProc(ref m);
 }
 /// <summary>
 /// Restores the window with advanced settings collapsed. Turning TopMost on and off raises it
 /// above other windows without leaving it topmost.
 /// </summary>
 void Reveal(){
  Show();WindowState=FormWindowState.Normal;ShowAdvancedSettings(false);
  Native.ShowWindowAsync(Handle,9);
  TopMost=true;TopMost=false;
  BringToFront();Activate();Native.SetForegroundWindow(Handle);
  LogState("main-opened");
 }
 /// <summary>
 /// Validates work, break and idle in that order, stopping at the first invalid one with focus and
 /// an error. A bad idle value blocks saving only when auto-away is on; otherwise the saved value
 /// is put back. The proposed settings are written to disk before the live ones change, so a failed
 /// write leaves them untouched.
 /// </summary>
 void Save(){
  bool canChange=HasAccess();
  try{
   int workMinutes,breakMinutes,idleMinutes;
  if(!work.TryGetValue(out workMinutes)){
   SetSaveStatus(work.FocusInvalidValue(),true);return;
  }
  if(!rest.TryGetValue(out breakMinutes)){
   SetSaveStatus(rest.FocusInvalidValue(),true);return;
  }
  if(!idle.TryGetValue(out idleMinutes)){
   if(autoAway.Checked){ShowAdvancedSettings(true);
    SetSaveStatus(idle.FocusInvalidValue(),true);return;}
   idleMinutes=settings.IdleMinutes;
   idle.Value=idleMinutes;
  }
  Settings proposed=new Settings{
   WorkMinutes=workMinutes,BreakMinutes=breakMinutes,IdleMinutes=idleMinutes,
   ResetAfterMeeting=reset.Checked,Sound=sound.Checked,
   WidgetEnabled=widgetEnabled.Checked,AutoDetectAway=autoAway.Checked,
   WidgetX=settings.WidgetX,WidgetY=settings.WidgetY,
   Language=settings.Language};
  proposed.Save();
  Startup.Set(startup.Checked,Application.ExecutablePath);
  settings.WorkMinutes=proposed.WorkMinutes;settings.BreakMinutes=proposed.BreakMinutes;
  settings.IdleMinutes=proposed.IdleMinutes;
  settings.ResetAfterMeeting=proposed.ResetAfterMeeting;
  settings.Sound=proposed.Sound;
  settings.WidgetEnabled=proposed.WidgetEnabled;
  settings.AutoDetectAway=proposed.AutoDetectAway;
  // Without a license only the settings change; HasAccess applies them to the engine when access
  // returns.
  if(canChange){
   engine.Configure(proposed.WorkMinutes*60,proposed.BreakMinutes*60,
    proposed.IdleMinutes*60,proposed.ResetAfterMeeting);
  }
  LogState("settings-saved");
  // A due reminder stays open; any other reminder or preview is closed.
  if(engine.Mode!=Mode.Due)ClearReminder();
  lastTick=watch.Elapsed.TotalSeconds;
  // Status message: no access gives savedPaused, Due gives savedDue, a meeting or break gives
  // savedActive, and otherwise saved.
  SetSaveStatus(L10n.T(!canChange?"savedPaused":engine.Mode==Mode.Due?"savedDue":
   engine.Mode==Mode.Meeting||engine.Mode==Mode.Break?"savedActive":"saved"),false);
  PaintState();
  }catch(Exception exception){
   SetSaveStatus(L10n.T("saveError")+" "+exception.Message,true);
  }
 }
 /// <summary>
 /// Saves the whole settings object; used for widget position and visibility.
 /// </summary>
 void SaveWidgetPreferences(){
  try{settings.Save();}
  catch(Exception exception){
   SetSaveStatus(L10n.T("prefError")+" "+exception.Message,true);
  }
 }
 /// <summary>
 /// Keeps the settings flag, the page toggle and, through PaintState, the tray menu check mark in
 /// step.
 /// </summary>
 void SetWidgetEnabled(bool enabled){
  settings.WidgetEnabled=enabled;widgetEnabled.Checked=enabled;
  Diagnostics.Write("widget-preference="+enabled);SaveWidgetPreferences();PaintState();
 }
 void ShowMeetingMenu(Control control){
  if(!HasAccess()){PaintState();return;}
  // The menu is built once, translated again before each show, and opened just below the control.
  if(meetingMenu==null){
   meetingMenu=new RiseMenu();
   meetingMenu.Items.Add(L10n.Item("pause30",delegate{Meeting(30);}));
   meetingMenu.Items.Add(L10n.Item("pause60",delegate{Meeting(60);}));
   meetingMenu.Items.Add(L10n.Item("pauseManual",delegate{Meeting(0);}));
  }
  L10n.ApplyMenu(meetingMenu.Items);
  meetingMenu.Show(control,new Point(0,control.Height));
 }
 /// <summary>
 /// Meeting(0) passes zero seconds; PaintState shows a meeting with Remaining 0 as a manual pause.
 /// </summary>
 void Meeting(int minutes){
  if(!HasAccess()){PaintState();return;}
  engine.StartMeeting(minutes*60);lastTick=watch.Elapsed.TotalSeconds;
  ClearReminder();PaintState();LogState("meeting-started");
 }
 void EndMeeting(){
  if(!HasAccess()){PaintState();return;}
  if(engine.Mode==Mode.Meeting){
   engine.EndMeeting();lastTick=watch.Elapsed.TotalSeconds;
   PaintState();LogState("meeting-ended");
  }
 }
 void BeginBreak(){
  if(!HasAccess()){PaintState();return;}
  engine.StartBreak();lastTick=watch.Elapsed.TotalSeconds;
  ClearReminder();PaintState();
 }
 void Snooze(){
  if(!HasAccess()){PaintState();return;}
  engine.Snooze();lastTick=watch.Elapsed.TotalSeconds;ClearReminder();PaintState();
 }
 /// <summary>
 /// While blocked, lastTick keeps moving so no time piles up. Otherwise the real gap is used; a
 /// tick arriving 7.3 s late logs 7.3 and advances the engine by 7.3.
 /// </summary>
 void Tick(object sender,EventArgs args){
  if(!HasAccess()){lastTick=watch.Elapsed.TotalSeconds;PaintState();return;}
  double now=watch.Elapsed.TotalSeconds,elapsed=now-lastTick;
  lastTick=now;
  if(elapsed>5)Diagnostics.Write("timer-delay-seconds="+
   Math.Round(elapsed,1).ToString(CultureInfo.InvariantCulture));
  AdvanceTime(elapsed,Native.IdleSeconds());
  // Writes a heartbeat log at most once per 60 s.
  if(now>=nextDiagnostic){nextDiagnostic=now+60;LogState("heartbeat");}
 }
 void AdvanceTime(double elapsed,double inactiveSeconds){
  Mode before=engine.Mode;
  // Idle time reaches the engine only when auto-away is enabled; otherwise it always sees 0.
  engine.Tick(elapsed,settings.AutoDetectAway?inactiveSeconds:0,locked);
  if(engine.Mode==Mode.Due){
   // Called on every due tick; ShowReminder returns early while a reminder is open.
   ShowReminder();
   // The sound plays only on entry into Due, and not while locked.
   if(before!=Mode.Due&&!locked&&settings.Sound)System.Media.SystemSounds.Asterisk.Play();
  }
  // Leaving Due closes the reminder, unless it is a preview.
  if(engine.Mode!=Mode.Due&&!previewingReminder)ClearReminder();
  PaintState();
  if(before!=engine.Mode)LogState("mode-changed");
 }
 void LogState(string reason){
  Diagnostics.Write(reason+" mode="+engine.Mode+
   " remaining="+(int)Math.Ceiling(engine.Remaining)+
   " locked="+locked+" main="+Visible+
   " widget="+(widget!=null&&!widget.IsDisposed&&widget.Visible)+
   " reminder="+(reminder!=null&&!reminder.IsDisposed&&reminder.Visible));
 }
 /// <summary>
 /// Rounds up, so 61.2 gives 62 and "01:02", and 0.4 gives "00:01". Minutes above 99 print with
 /// more digits.
 /// </summary>
 static string TimeText(double seconds){
  int rounded=(int)Math.Ceiling(seconds);
  int minutes=rounded/60;
  return minutes.ToString("00")+":"+(rounded%60).ToString("00");
 }
 void PaintState(){
  // This check can itself clear the reminder and hide the widget when the license is denied.
  bool canUse=HasAccess();
  string title=L10n.T("focusing"),note="";
  switch(engine.Mode){
   case Mode.Break:title=L10n.T("resting");note=L10n.T("restNote");break;
   case Mode.Meeting:title=L10n.T("meetingState");
    note=L10n.T(engine.Remaining==0?"meetingManualNote":"meetingTimedNote");break;
   case Mode.Away:title=L10n.T("away");note=L10n.T("awayNote");break;
   case Mode.Due:title=L10n.T("due");
    note=settings.AutoDetectAway?L10n.F("dueNoteAway",settings.IdleMinutes):
     L10n.T("dueNote");break;
  }
  state.Text=title;
  countdown.Text=engine.Mode==Mode.Meeting&&engine.Remaining==0
   ?L10n.T("paused"):TimeText(engine.Remaining);
  description.Text=note;meetingButton.Text=L10n.T(engine.Mode==Mode.Meeting
   ?"endMeeting":"meeting");
  breakButton.Enabled=canUse;meetingButton.Enabled=canUse;
  // Without access the license status replaces the mode title and the countdown.
  if(!canUse){
   title=PurchaseCopy.StatusTitle(licensing.Current.Status);
   state.Text=title;countdown.Text="—";description.Text=L10n.T("activationHint");
  }
  if(tray!=null){string tip=L10n.T("app")+" · "+title+" "+countdown.Text;
   // The tray tooltip is cut to at most 63 characters.
   tray.Text=tip.Length>63?tip.Substring(0,63):tip;}
  if(widgetMenu!=null)widgetMenu.Checked=settings.WidgetEnabled;
  if(widget!=null){
   widget.UpdateState(engine.Mode,engine.Remaining,settings.IdleMinutes);
   // The widget is hidden while locked, in a meeting, due, previewing, before ready, without
   // access, or when disabled.
   bool shown=canUse&&ready&&settings.WidgetEnabled&&!locked&&
    engine.Mode!=Mode.Meeting&&engine.Mode!=Mode.Due&&!previewingReminder;
   if(shown){if(!widget.Visible)widget.Show();}else widget.Hide();
  }
 }
 /// <summary>
 /// A real reminder replaces an open preview, but an existing real reminder is kept.
 /// </summary>
 void ShowReminder(){
  if(!HasAccess())return;
  if(locked||engine.Mode!=Mode.Due)return;
  if(previewingReminder)ClearReminder();
  if(reminder!=null&&!reminder.IsDisposed)return;
  reminder=new ReminderForm(new Action(BeginBreak),new Action(Snooze),
   delegate{Meeting(30);},settings.BreakMinutes);reminder.Show();
  LogState("reminder-shown");
 }
 /// <summary>
 /// Every button of the preview only closes it. previewingReminder stops AdvanceTime from closing
 /// it and hides the widget.
 /// </summary>
 void PreviewReminder(){
  if(!HasAccess())return;
  if(locked||engine.Mode==Mode.Meeting)return;
  if(reminder!=null&&!reminder.IsDisposed)return;
  reminder=new ReminderForm(new Action(ClearReminder),new Action(ClearReminder),
   new Action(ClearReminder),settings.BreakMinutes);
  previewingReminder=true;reminder.Show();
 }
 void ClearReminder(){
  previewingReminder=false;
  // The field is cleared before Dismiss so any reentrant call sees no reminder.
  if(reminder!=null){ReminderForm old=reminder;reminder=null;old.Dismiss();}
 }
 /// <summary>
 /// SystemEvents can raise this on another thread. BeginInvoke moves the work to the UI thread and
 /// needs a window handle, so without one the event is ignored.
 /// </summary>
 void SessionChanged(object sender,SessionSwitchEventArgs args){
  if(IsDisposed||!IsHandleCreated)return;
  BeginInvoke(new Action(delegate{
   if(args.Reason==SessionSwitchReason.SessionLock){
    locked=true;ClearReminder();
   }
   if(args.Reason==SessionSwitchReason.SessionUnlock){
    // After unlocking, a reminder that came due while locked is shown.
    locked=false;if(HasAccess()&&engine.Mode==Mode.Due)ShowReminder();
   }
   PaintState();LogState("session-"+args.Reason);
  }));
 }
 void PowerChanged(object sender,PowerModeChangedEventArgs args){
  // On resume, a Work or Away countdown restarts from full, a due reminder is shown again, and
  // breaks and meetings keep going.
  if(args.Mode!=PowerModes.Resume||IsDisposed||!IsHandleCreated)return;
  BeginInvoke(new Action(delegate{
   if(!HasAccess()){lastTick=watch.Elapsed.TotalSeconds;PaintState();return;}
    if(engine.Mode==Mode.Work||engine.Mode==Mode.Away){
     engine.Restart();lastTick=watch.Elapsed.TotalSeconds;ClearReminder();
    }
    if(engine.Mode==Mode.Due)ShowReminder();
    PaintState();LogState("power-resume");
  }));
 }
 protected override void Dispose(bool disposing){
  if(disposing&&purchase!=null)purchase.Dispose();
  if(disposing){
   ready=false;
   timer.Stop();timer.Dispose();
   hints.Dispose();
   // SystemEvents is static and would keep this form alive unless the handlers are removed.
   SystemEvents.SessionSwitch-=SessionChanged;
   SystemEvents.PowerModeChanged-=PowerChanged;
   ClearReminder();
   if(meetingMenu!=null)meetingMenu.Dispose();
   if(widget!=null)widget.Dispose();
   // The tray icon is hidden before disposal so it does not stay in the notification area.
   tray.Visible=false;tray.ContextMenuStrip.Dispose();tray.Dispose();trayIcon.Dispose();
  }
  base.Dispose(disposing);
 }
}
}
