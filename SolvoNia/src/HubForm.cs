/*
 * Main window of an app hub: it loads a catalog feed, shows each app's install state in a grid,
 * and runs downloads, installers and configuration-file deployment. The constructor loads embedded
 * fonts and builds the layout. The Shown event calls Reload, which splits the hub's own catalog
 * entry from the app rows; RefreshRows computes each row's status and DrawRows renders it. Grid
 * clicks go through HandleCellClick to ApplyConfiguration, CheckUnknown or Execute. These share
 * the busy flag, the current cancellation source and the AppRow objects whose Status, Action and
 * Progress drive PaintAction. VerifyUi drives the same methods with synthetic catalogs and throws
 * on the first regression.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolvoNia {
  public sealed class HubForm : Form {
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int size);
    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr font, uint size, IntPtr reserved, ref uint count);
    /// <summary>
    /// Shared palette. Lime marks primary and runnable actions, and dark fills mark disabled ones;
    /// the grid, header and action cells all reuse these fields.
    /// </summary>
    private readonly Color Bg = Color.FromArgb(61, 61, 59), PanelColor = Color.FromArgb(47, 47, 45), HeaderColor = Color.FromArgb(32, 33, 31), Lime = Color.FromArgb(148, 193, 31), Muted = Color.FromArgb(195, 195, 190);
    private readonly Feed feed; private readonly UserState user;
    private readonly Settings bootstrap;
    private readonly HubGrid grid = new HubGrid();
    private readonly Label message = new Label(), summary = new Label();
    private readonly Button updateNow = new Button();
    private readonly Label updateText = new Label();
    private readonly TableLayoutPanel updateNotice = new TableLayoutPanel();
    private TableLayoutPanel mainLayout;
    /// <summary>
    /// VerifyUi expects refresh to carry no Text, because it is drawn as an icon button.
    /// </summary>
    private readonly Button refresh = new RefreshButton(), cancel = new Button(), self = new Button();
    private readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// rows holds one top-level AppRow per catalog app except the hub itself. visibleRows mirrors
    /// the grid row for row, child rows included, so every grid event indexes it by e.RowIndex.
    /// </summary>
    private readonly List<AppRow> rows = new List<AppRow>();
    private readonly List<AppRow> visibleRows = new List<AppRow>();
    /// <summary>
    /// Caches child rows under the key app id/variant/version/architecture, so their Expanded and
    /// Busy state survive DrawRows rebuilds. RefreshRows clears it.
    /// </summary>
    private readonly Dictionary<string, AppRow> legacyRows = new Dictionary<string, AppRow>();
    private readonly System.Drawing.Text.PrivateFontCollection fonts = new System.Drawing.Text.PrivateFontCollection();
    /// <summary>
    /// Pointers to the unmanaged copies of the embedded font data, kept so the memory stays
    /// referenced while the fonts are registered.
    /// </summary>
    private readonly List<IntPtr> fontMemory = new List<IntPtr>();
    /// <summary>
    /// hub is the hub's own catalog entry, kept out of rows. hubRelease is its recommended release,
    /// or null when that entry is disabled.
    /// </summary>
    private AppEntry hub; private Release hubRelease;
    /// <summary>
    /// busy blocks re-entrant operations. closing is set just before the self-update closes the
    /// form, so OnClosing allows the close and Execute's finally block skips resetting the UI.
    /// </summary>
    private bool busy, closing;
    /// <summary>
    /// A new source is created for each operation; the Cancel button cancels whichever is current.
    /// </summary>
    private CancellationTokenSource cancellation;

    /// <summary>
    /// Builds the window synchronously and defers the catalog load to the Shown event, so the
    /// window is already visible while the feed is checked.
    /// </summary>
    public HubForm(Settings settings, UserState state) {
      bootstrap = settings; user = state; feed = new Feed(settings, state);
      Text = "TelbeLio Hub"; BackColor = Bg; ForeColor = Color.White; MinimumSize = new Size(700, 390); Size = new Size(900, 490); StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
      // A missing or unreadable icon resource is ignored and the default icon stays.
      try { using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) Icon = new Icon(s); } catch {}
      // Each embedded font is copied into unmanaged memory and registered twice: with the
      // PrivateFontCollection for GDI+ Font objects, and with GDI through AddFontMemResourceEx so
      // TextRenderer drawing can also find the face.
      foreach(var f in new[]{"Nexa-Light.otf","Nexa-Bold.otf"}) using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(f)) {
        var b = new byte[s.Length]; s.Read(b,0,b.Length);
        IntPtr p = Marshal.AllocCoTaskMem(b.Length);
        Marshal.Copy(b,0,p,b.Length);
        fonts.AddMemoryFont(p,b.Length);
        uint c = 0; AddFontMemResourceEx(p,(uint)b.Length,IntPtr.Zero,ref c);
        fontMemory.Add(p);
      }
      // The base font is the family whose name contains "Light"; First throws if no such family
      // loaded. The header and column labels use Families[0] instead.
      Font = new Font(fonts.Families.First(x => x.Name.Contains("Light")), 10);
      Build();
      // Awaiting Reload here keeps the catalog load on the UI thread's continuation after the
      // first paint.
      Shown += async delegate { await Reload(); };
      FormClosing += OnClosing;
    }
    /// <summary>
    /// Sets a DWM attribute once the native handle exists. A failing call is swallowed, so the
    /// window still opens.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); int on = 1; try { DwmSetWindowAttribute(Handle, 20, ref on, 4); } catch {} }
    /// <summary>
    /// Button factory: primary buttons get a Lime fill and no border; secondary buttons get the
    /// panel color and a 1 px border.
    /// </summary>
    private Button Button(string text, EventHandler click, bool primary) { var b = new Button{Text=text, AutoSize=true, MinimumSize=new Size(95,30), FlatStyle=FlatStyle.Flat, BackColor=primary?Lime:PanelColor, ForeColor=primary?Color.FromArgb(24,32,3):Color.White, Padding=new Padding(8,2,8,2), Cursor=Cursors.Hand}; b.FlatAppearance.BorderColor=Color.FromArgb(80,80,76); b.FlatAppearance.BorderSize=primary?0:1; b.Click += click; return b; }
    private void Build() {
      var root = new TableLayoutPanel{Dock=DockStyle.Fill, ColumnCount=1, RowCount=9, Padding=new Padding(0), BackColor=Bg}; mainLayout = root; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); Controls.Add(root);
      // Nine rows: header, update banner, title, summary bar, grid, an unused auto row, message,
      // footer and a trailing auto row. The -1 is clamped to an absolute height of 0, so the
      // banner row takes no space until UpdateHubNotice sets it to 54. Each 0 becomes an AutoSize
      // row, and row 4 is then replaced with Percent 100 so the grid absorbs all resizing.
      foreach(var rowHeight in new[]{56,-1,49,35,0,0,36,43,0}) root.RowStyles.Add(rowHeight==0?new RowStyle(SizeType.AutoSize):new RowStyle(SizeType.Absolute,Math.Max(0,rowHeight))); root.RowStyles[4]=new RowStyle(SizeType.Percent,100);
      var header = new Panel{Dock=DockStyle.Fill,BackColor=HeaderColor,Padding=new Padding(20,10,20,10)};
      // The header wordmark is three labels at fixed pixel positions, not laid out. Changing its
      // font size or text needs new offsets.
      var audio=new Label{Text="AUDIO",Font=new Font(fonts.Families[0],16,FontStyle.Bold),AutoSize=true,Location=new Point(20,14)};
      var beast=new Label{Text="BEAST",ForeColor=Lime,Font=audio.Font,AutoSize=true,Location=new Point(95,14)};
      var hubLabel=new Label{Text="HUB",ForeColor=Muted,Font=new Font(fonts.Families[0],11),AutoSize=true,Location=new Point(185,19)};
      header.Controls.AddRange(new Control[]{audio,beast,hubLabel}); root.Controls.Add(header,0,0);
      // Banner table: the text column fills the remaining width and the button column autosizes to
      // "Jetzt aktualisieren".
      updateNotice.Dock=DockStyle.Fill; updateNotice.Margin=Padding.Empty; updateNotice.Padding=new Padding(20,6,20,6); updateNotice.BackColor=Color.FromArgb(65,76,37);
      updateNotice.ColumnCount=2; updateNotice.RowCount=1;
      updateNotice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); updateNotice.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      updateNotice.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      updateText.Dock=DockStyle.Fill; updateText.TextAlign=ContentAlignment.MiddleLeft; updateText.ForeColor=Color.White;
      updateNotice.Controls.Add(updateText,0,0);
      updateNow.Text="Jetzt aktualisieren"; updateNow.AutoSize=true; updateNow.Dock=DockStyle.Fill; updateNow.FlatStyle=FlatStyle.Flat; updateNow.FlatAppearance.BorderSize=0; updateNow.BackColor=Lime; updateNow.ForeColor=HeaderColor; updateNow.Padding=new Padding(10,2,10,2);
      // The banner button and the footer button both lead to InstallHubUpdate, which ignores the
      // click while busy.
      updateNow.Click += async (s,e)=>await InstallHubUpdate();
      updateNotice.Controls.Add(updateNow,1,0);
      root.Controls.Add(updateNotice,0,1); updateNotice.Visible=false;
      var title=new Label{Text="Deine Anwendungen.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(20,0,0,0),Font=new Font(fonts.Families[0],14)}; root.Controls.Add(title,0,2);
      var head=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,Padding=new Padding(20,0,20,4)}; head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      summary.Dock=DockStyle.Fill; summary.ForeColor=Muted; summary.TextAlign=ContentAlignment.MiddleLeft;
      // Cancel only signals the current token. Each operation notices it at its own checkpoints:
      // downloads, the ZIP installer, and the loop in ApplyConfiguration.
      cancel.Text="Abbrechen"; cancel.AutoSize=true; cancel.FlatStyle=FlatStyle.Flat; cancel.Visible=false; cancel.Click += delegate { if(cancellation!=null)cancellation.Cancel(); };
      refresh.Click += async (s,g)=>await Reload(); tips.SetToolTip(refresh,"Neu prüfen");
      head.Controls.Add(summary,0,0); head.Controls.Add(cancel,1,0);head.Controls.Add(refresh,2,0); root.Controls.Add(head,0,3);
      // Native scroll bars are off because DarkGridScroll does the scrolling; VerifyUi checks
      // this. The grid is read-only with single full-row selection, and it builds its columns by
      // hand.
      var gridHost=new Panel{Dock=DockStyle.Fill,Padding=new Padding(20,0,20,0)}; grid.Dock=DockStyle.Fill; grid.ScrollBars=ScrollBars.None; grid.BackgroundColor=Bg; grid.BorderStyle=BorderStyle.None; grid.EnableHeadersVisualStyles=false; grid.AllowUserToAddRows=false; grid.AllowUserToDeleteRows=false; grid.AllowUserToResizeRows=false; grid.ReadOnly=true; grid.RowHeadersVisible=false; grid.MultiSelect=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; grid.AutoGenerateColumns=false; grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.ColumnHeadersHeight=30; grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.RowTemplate.Height=36;
      grid.GridColor=Color.FromArgb(77,77,73);
      grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=PanelColor,ForeColor=Color.White,SelectionBackColor=Color.FromArgb(65,65,61),SelectionForeColor=Color.White,Padding=new Padding(8,0,8,0),Font=Font};
      grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(36,36,34),ForeColor=Muted,Font=new Font(fonts.Families[0],9)};
      grid.Columns.Add(new DataGridViewTextBoxColumn{Name="name",HeaderText="Anwendung",FillWeight=38,MinimumWidth=170});
      grid.Columns.Add(new DataGridViewTextBoxColumn{Name="version",HeaderText="Version",FillWeight=15,MinimumWidth=75});
      grid.Columns.Add(new DataGridViewTextBoxColumn{Name="status",HeaderText="Status",FillWeight=25,MinimumWidth=130});
      grid.Columns.Add(new DataGridViewTextBoxColumn{Name="action",HeaderText="Aktion",FillWeight=22,MinimumWidth=135});
      // The config and open columns are fixed 36 px icon cells. Their values stay empty and
      // PaintAction draws their content.
      grid.Columns.Add(new DataGridViewTextBoxColumn{Name="config",HeaderText="",Width=36,MinimumWidth=36,AutoSizeMode=DataGridViewAutoSizeColumnMode.None});
      grid.Columns.Add(new DataGridViewTextBoxColumn{Name="open",HeaderText="",Width=36,MinimumWidth=36,AutoSizeMode=DataGridViewAutoSizeColumnMode.None});
      grid.Columns["action"].HeaderCell.Style.Alignment=DataGridViewContentAlignment.MiddleCenter;
      // Sorting is disabled so grid row indices stay aligned with visibleRows. Sorting would make
      // every click and paint handler address the wrong AppRow.
      foreach (DataGridViewColumn col in grid.Columns) col.SortMode=DataGridViewColumnSortMode.NotSortable;
      grid.Columns["open"].HeaderCell.ToolTipText="App öffnen";
      grid.CellPainting += PaintAction;
      // CellClick runs actions. CellMouseClick passes the click's X offset inside the cell to
      // ExpandAt, which uses it to hit-test the expand arrow.
      grid.CellClick += async (s, e) => await HandleCellClick(e);
      grid.CellMouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ExpandAt(e.RowIndex, e.ColumnIndex, e.X); };
      // The custom scroll control is docked beside the grid, and the grid routes its row scrolling
      // through scroll.MoveRows.
      var scroll = new DarkGridScroll(grid); grid.ScrollRows = scroll.MoveRows;
      gridHost.Controls.Add(grid); gridHost.Controls.Add(scroll);
      root.Controls.Add(gridHost,0,4); message.Dock=DockStyle.Fill; message.ForeColor=Muted; message.Padding=new Padding(20,4,20,0); message.AutoEllipsis=true; root.Controls.Add(message,0,6);
      var footer = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,Padding=new Padding(20,3,20,5)}; footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      // With no newer hub release, or while busy, this only reloads; otherwise it starts the
      // self-update.
      self.Text = "Hub " + Program.Version; self.AutoSize = true; self.FlatStyle = FlatStyle.Flat; self.Click += async (s,e) => { if(hubRelease==null||Versions.Compare(hubRelease.version,Program.Version)<=0||busy) await Reload(); else await InstallHubUpdate(); }; footer.Controls.Add(self,2,0); root.Controls.Add(footer,0,7);
    }
    /// <summary>
    /// Returns at once while busy. Otherwise it clears all rows and forgets the hub release, so the
    /// banner hides during the load, then loads the feed under a fresh cancellation token. On
    /// success the message shows one of three states: offline cache, an empty feed source
    /// ("Bereit."), or the retrieval time as HH:mm.
    /// </summary>
    private async Task Reload() {
      if(busy)return; rows.Clear(); grid.Rows.Clear(); feed.Current=null;
      hub=null; hubRelease=null; UpdateHubNotice();
      SetBusy(true); message.Text="Katalog wird geprüft …";
      try {
        cancellation=new CancellationTokenSource(); var loaded=await feed.Load(cancellation.Token);
        // The hub's own entry is taken out of the list. Its release is chosen with no variant, and
        // only while the entry is enabled, so a disabled entry never shows the banner.
        foreach(var app in loaded.Catalog.apps) if(app.id=="solvonia") { hub=app; hubRelease=app.enabled?Policy.Recommended(app,null):null; } else rows.Add(new AppRow{App=app});
        RefreshRows(); message.Text=loaded.Cached?"Offline · Nur bereits heruntergeladene Installer verfügbar.":string.IsNullOrWhiteSpace(feed.Source)?"Bereit.":"Katalog geprüft · "+loaded.Retrieved.ToString("HH:mm");
        self.Text="Hub "+Program.Version; UpdateHubNotice();
      } catch(Exception e) { Error(e); } finally { SetBusy(false); }
    }
    /// <summary>
    /// Recomputes status, action and CanRun for every top-level row, then redraws. The checks run
    /// in order: not released, not installed, unreadable version, then version comparison. For
    /// example, installed 1.2.0 against release 1.3.0 gives "Update verfügbar", and installed 2.0.0
    /// against 1.3.0 gives "Neuere Version" with action "—". A pin overrides the action with
    /// "Bindung lösen", which HandleCellClick handles before it checks CanRun.
    /// </summary>
    private void RefreshRows() {
      // Child rows are rebuilt from scratch. Top-level Expanded flags live on rows and persist,
      // but expanded variant children collapse.
      legacyRows.Clear();
      foreach(var r in rows) {
        // Variant detection runs only for apps that have variants. The detected variant then
        // selects the recommended release, and without one the variant argument is null.
        var installed = Policy.Variants(r.App).Count > 0 ? VariantDetection.InstalledRelease(r.App) : null;
        r.Release = Policy.Recommended(r.App, installed == null ? null : installed.variant);
        r.Pinned=user.pins.ContainsKey(r.App.id);
        // With no recommended release, detection falls back to the first release that has
        // detection data, so installed state still shows for unreleased apps. Progress -1 means no
        // progress bar.
        var detectionRelease=r.Release??r.App.releases.FirstOrDefault(x=>x.detection!=null); r.Installed=Detector.Find(r.App,detectionRelease); r.Progress=-1; r.Busy=false; r.CanRun=false;
        if(!r.App.enabled || r.Release==null){r.Status="Nicht freigegeben";r.Action="Installieren";}
        else if(r.Installed==null){r.Status=r.Pinned?"Version gebunden":"Nicht installiert";r.Action="Installieren";r.CanRun=!r.Pinned;}
        else if(!Versions.Valid(r.Installed.Version)){r.Status="Version unbekannt";r.Action="Prüfen";r.CanRun=!r.Pinned;}
        else {int cmp=Versions.Compare(r.Installed.Version,r.Release.version);r.Status=r.Pinned?"Version gebunden":cmp<0?"Update verfügbar":cmp==0?"Aktuell":"Neuere Version";r.Action=cmp<0?"Update":"—";r.CanRun=cmp<0&&!r.Pinned;}
        if(r.Pinned) r.Action="Bindung lösen";
      }
      DrawRows();
    }
    /// <summary>
    /// Builds a JSON tuple that identifies a row independently of object identity. Top-level rows
    /// use only the app id and "app". Child rows add variant, version and architecture, the same
    /// fields as ChildRow's cache key. A null row yields null.
    /// </summary>
    private static string SelectionKey(AppRow row) {
      return row == null ? null : Data.Json.Serialize(new[]{row.App.id, row.IsLegacy ? row.IsVariant ? "variant" : "legacy" : "app", row.IsLegacy && row.Release!=null ? row.Release.variant : null, row.IsLegacy && row.Release!=null ? row.Release.version : null, row.IsLegacy && row.Release!=null ? row.Release.architecture : null});
    }
    /// <summary>
    /// Saves the selected row's key, the current column and the first visible row, flattens rows
    /// into visibleRows, refills the grid and restores the selection. An expanded app with variants
    /// lists one child per variant that has a recommended release, plus that child's legacy
    /// releases if it is expanded. An app without variants lists its legacy releases directly.
    /// </summary>
    private void DrawRows() {
      var selected = grid.CurrentRow != null && grid.CurrentRow.Index < visibleRows.Count ? visibleRows[grid.CurrentRow.Index] : null;
      string selection = SelectionKey(selected);
      int currentColumn = grid.CurrentCell == null ? 0 : grid.CurrentCell.ColumnIndex;
      int firstVisible = Math.Max(0, grid.FirstDisplayedScrollingRowIndex);
      visibleRows.Clear();
      foreach(var r in rows) { visibleRows.Add(r); if(!r.Expanded)continue; var variants=Policy.Variants(r.App); if(variants.Count>0){foreach(var v in variants){var recommended=Policy.Recommended(r.App,v);if(recommended==null)continue;var child=ChildRow(r,recommended,true);visibleRows.Add(child);if(child.Expanded)foreach(var old in Policy.Legacy(r.App,v))visibleRows.Add(ChildRow(r,old,false));} continue;}foreach(var old in Policy.Legacy(r.App,null))visibleRows.Add(ChildRow(r,old,false));}
      foreach (var r in visibleRows) {
        // Only runnable rows whose installer URL is a file: URI are checked. A missing local file
        // makes the row non-runnable; other URLs are left alone.
        if (r.CanRun && r.Release != null && Uri.TryCreate(r.Release.artifact.url, UriKind.Absolute, out Uri u) && u.IsFile && !File.Exists(u.LocalPath)) { r.CanRun = false; r.Status = "Installer fehlt"; r.Action = "—"; }
      }
      grid.SuspendLayout(); grid.Rows.Clear();
      // Name prefixes: ▾ expanded, ▸ collapsible, ↳ leaf child, and two spaces so childless names
      // line up. Variant children also have IsLegacy set, so they get the darker style and the 28
      // px indent that ExpandAt's hit test expects. The version column falls back to the first
      // release that has a version, then to "—".
      foreach(var r in visibleRows){string name=r.IsVariant?(Policy.Legacy(r.App,r.Release.variant).Count>0?(r.Expanded?"▾ ":"▸ "):"↳ ")+r.Release.variant:r.IsLegacy?"↳ Legacy-Version":(Policy.Legacy(r.App,null).Count>0||Policy.Variants(r.App).Count>0?(r.Expanded?"▾ ":"▸ "):"  ")+r.App.name+(r.Release!=null&&!string.IsNullOrEmpty(r.Release.variant)?" · "+r.Release.variant:"");int index=grid.Rows.Add(name,r.Release==null?(r.App.releases.FirstOrDefault(x=>x.version!=null)??new Release()).version??"—":r.Release.version,r.Status,r.Action,"");if(r.IsLegacy){grid.Rows[index].DefaultCellStyle.BackColor=Color.FromArgb(40,40,38);grid.Rows[index].DefaultCellStyle.ForeColor=Muted;grid.Rows[index].Cells["name"].Style.Padding=new Padding(28,0,8,0);grid.Rows[index].Height=32;}grid.Rows[index].Cells["name"].ToolTipText=r.IsLegacy?r.Release.releaseNotes:"Pfeil anklicken zum Ein-/Ausklappen der Varianten oder älteren Versionen";grid.Rows[index].Cells["config"].ToolTipText=r.IsLegacy||(r.App.configFiles??new List<ConfigFile>()).Count==0?"Keine Dateiablage hinterlegt":"Konfiguration übernehmen";grid.Rows[index].Cells["open"].ToolTipText=AppActions.CanOpen(OpenTarget(r))?"App öffnen":"Nicht installiert oder Programmpfad unbekannt";}
      int selectedIndex = selection == null ? -1 : visibleRows.FindIndex(r => SelectionKey(r) == selection);
      // If the exact row vanished, for example a legacy row collapsed away, selection falls back
      // to that app's top-level row; VerifyUi tests this.
      if (selectedIndex < 0 && selected != null) selectedIndex = visibleRows.FindIndex(r => !r.IsLegacy && r.App.id == selected.App.id);
      grid.ClearSelection();
      // The saved column is clamped into the valid column range before it becomes the current
      // cell.
      if (selectedIndex>=0) { grid.CurrentCell=grid.Rows[selectedIndex].Cells[Math.Max(0,Math.Min(currentColumn,grid.ColumnCount-1))];grid.Rows[selectedIndex].Selected=true; } else grid.CurrentCell=null;
      // Scroll position is restored only while it still falls inside the new row count.
      if(firstVisible<grid.RowCount && grid.RowCount>0) grid.FirstDisplayedScrollingRowIndex=firstVisible;
      // The count covers only top-level rows that are runnable and have a valid installed version,
      // so "Installieren" rows for apps not yet installed are not counted.
      grid.ResumeLayout(); summary.Text=rows.Count(r=>r.CanRun&&r.Installed!=null&&Versions.Valid(r.Installed.Version))+" Update(s) verfügbar"; grid.Invalidate();
    }
    private AppRow ChildRow(AppRow parent,Release release,bool variant) {
      // Reuses the cached row for the same app/variant/version/architecture, so expansion and busy
      // state carry over between redraws.
      var key=parent.App.id+"/"+release.variant+"/"+release.version+"/"+release.architecture;AppRow row;if(!legacyRows.TryGetValue(key,out row)){row=new AppRow{App=parent.App,Release=release,IsLegacy=true,IsVariant=variant};legacyRows[key]=row;}
      // Busy rows are not refreshed, so an install in progress keeps its status and progress.
      // "Installiert" needs an exact string match with the release version. Otherwise the action
      // is "Wechseln" for a switchable variant, "Update" when the detected version is lower, and
      // "Installieren" in every other case.
      if(!row.Busy){ row.Installed=Detector.Find(parent.App,release); bool same=row.Installed!=null&&row.Installed.Version==release.version;bool switchable=VariantDetection.Switch(parent.App,release); row.Status=same?"Installiert":variant?"Variante":"Legacy-Version"; row.Action=same?"—":(switchable?"Wechseln":(row.Installed!=null&&Versions.Valid(row.Installed.Version)&&Versions.Compare(row.Installed.Version,release.version)<0?"Update":"Installieren")); row.CanRun=parent.App.enabled&&!same; row.Progress=-1; }
      return row;
    }
    /// <summary>
    /// A child row can be opened only when its exact version is installed. A top-level row opens
    /// whatever installation was detected.
    /// </summary>
    private Installed OpenTarget(AppRow row) { return row.IsLegacy && (row.Installed == null || row.Installed.Version != row.Release.version) ? null : row.Installed; }
    private void PaintAction(object sender, DataGridViewCellPaintingEventArgs e) {
      // Negative indices are headers; rows beyond visibleRows can appear while the grid is being
      // refilled and are left to default painting.
      if (e.ColumnIndex < 0) return;
      string column = grid.Columns[e.ColumnIndex].Name;
      if (e.RowIndex < 0 || e.RowIndex >= visibleRows.Count) return;
      var row = visibleRows[e.RowIndex];
      // The config icon looks enabled under the same condition HandleCellClick uses to allow
      // ApplyConfiguration.
      if (column == "config") { e.PaintBackground(e.CellBounds, true); bool enabled = !row.IsLegacy && row.App.enabled && (row.App.configFiles ?? new List<ConfigFile>()).Count > 0; HubIcons.DrawFileDownload(e.Graphics, e.CellBounds, enabled ? Muted : Color.FromArgb(90, 90, 85)); e.Paint(e.CellBounds, DataGridViewPaintParts.Border); e.Handled = true; return; }
      if (column == "open") { e.PaintBackground(e.CellBounds, true); HubIcons.Draw(e.Graphics, e.CellBounds, false, AppActions.CanOpen(OpenTarget(row)) ? Muted : Color.FromArgb(90, 90, 85)); e.Paint(e.CellBounds, DataGridViewPaintParts.Border); e.Handled = true; return; }
      if (column != "action") return;
      e.Handled = true;
      // Shrinking the bounds by one pixel keeps the grid line visible around the custom fill.
      var bounds = e.CellBounds; bounds.Width -= 1; bounds.Height -= 1;
      Color fill = row.Busy ? PanelColor : row.CanRun ? Lime : Color.FromArgb(55, 55, 52);
      using (var brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, bounds);
      // Draws a 4 px bar along the bottom edge. For example, a 130 px cell at 40 % gives a 52 px
      // bar.
      if (row.Progress>=0) { int w=(int)(bounds.Width*row.Progress/100.0); using(var br=new SolidBrush(Lime))e.Graphics.FillRectangle(br,bounds.Left,bounds.Bottom-4,w,4); }
      Color text = row.CanRun && !row.Busy ? HeaderColor : row.Busy ? Color.White : Muted;
      // A busy row with known progress shows "Download · 40 %"; in every other case the action
      // text is shown.
      TextRenderer.DrawText(e.Graphics, row.Busy ? row.Progress >= 0 ? "Download · " + row.Progress + " %" : row.Action : row.Action,
        Font, bounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      e.Paint(bounds, DataGridViewPaintParts.Border);
    }
    /// <summary>
    /// Shows the banner only when the hub entry is enabled and its release version is valid and
    /// newer, for example 1.5.0 against a running 1.4.0. Row 1 switches between 54 px and 0, and
    /// the button stays disabled while busy.
    /// </summary>
    private void UpdateHubNotice() {
      bool available=hub!=null&&hub.enabled&&hubRelease!=null&&Versions.Valid(hubRelease.version)&&Versions.Compare(hubRelease.version,Program.Version)>0;
      updateNotice.Visible=available;
      mainLayout.RowStyles[1]=new RowStyle(SizeType.Absolute,available?54:0);
      updateText.Text=available?"TelbeLio Hub "+hubRelease.version+" ist verfügbar":"";
      updateNow.Enabled=available&&!busy;
    }
    private async Task InstallHubUpdate() {
      if(busy||hubRelease==null)return;
      // A synthetic row that is never in visibleRows, so UpdateRow reports its progress in the
      // message line instead of the grid.
      var row=new AppRow{App=hub,Release=hubRelease,Installed=new Installed{Version=Program.Version}};
      await Execute(row,hubRelease,false);
    }
    /// <summary>
    /// Disables refresh, the footer button and the banner button together, and shows Cancel.
    /// Execute can hide Cancel again for installer types that cannot be cancelled.
    /// </summary>
    private void SetBusy(bool value) { busy=value; refresh.Enabled=self.Enabled=updateNow.Enabled=!value; cancel.Visible=value; summary.Text=rows.Count(r=>r.CanRun&&r.Installed!=null&&Versions.Valid(r.Installed.Version))+" Update(s) verfügbar"; }
    /// <summary>
    /// Persists the user state, including pins, to settings.json under Data.Home.
    /// </summary>
    private void SaveUser() { Data.Save(Path.Combine(Data.Home, "settings.json"), user); }
    /// <summary>
    /// Logs the full exception but shows only the message; cancellation gets a fixed text instead.
    /// </summary>
    private void Error(Exception e) { Data.Log(e.ToString()); message.Text = e is OperationCanceledException ? "Vorgang abgebrochen." : e.Message; }
    /// <summary>
    /// The order matters. Config and open clicks work even on non-runnable rows, and unpinning must
    /// come before the CanRun check because pinned rows are never runnable. A top-level row with an
    /// unreadable installed version goes through a confirmation first.
    /// </summary>
    private async Task HandleCellClick(DataGridViewCellEventArgs e) {
      if (busy || e.ColumnIndex < 0 || e.RowIndex < 0) return;
      string column = grid.Columns[e.ColumnIndex].Name;
      var row = visibleRows[e.RowIndex];
      try {
        if (column=="config") { if(!row.IsLegacy&&row.App.enabled&&(row.App.configFiles??new List<ConfigFile>()).Count>0)await ApplyConfiguration(row.App); return; }
        if (column=="open") { if(AppActions.CanOpen(OpenTarget(row)))AppActions.Open(OpenTarget(row)); return; }
        if(column=="action"&&row.Pinned&&!row.IsLegacy){user.pins.Remove(row.App.id);SaveUser();RefreshRows();return;}
        if(column!="action"||!row.CanRun)return;
        if(!row.IsLegacy&&row.Installed!=null&&!Versions.Valid(row.Installed.Version))await CheckUnknown(row);else await Execute(row,row.Release,row.IsLegacy);
      } catch(Exception ex) { Error(ex); }
    }

    /// <summary>
    /// All entries are validated against the remote before anything is downloaded, so one bad entry
    /// stops the whole run. Each file is then skipped, downloaded, checked for conflicts and
    /// applied. Folders that exist are collected case-insensitively and offered for opening only
    /// when the loop completes.
    /// </summary>
    private async Task ApplyConfiguration(AppEntry app)
    {
      var files=app.configFiles ?? new List<ConfigFile>();
      if(files.Count==0)return;
      foreach(var x in files)
        ConfigStorage.Validate(x,feed.Current.Remote);
      SetBusy(true);
      cancellation=new CancellationTokenSource();
      int ok=0,skip=0;
      var folders=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      bool any=false;
      try {
        foreach(var file in files) {
          cancellation.Token.ThrowIfCancellationRequested();
          string target=ConfigStorage.Target(file),folder=ConfigStorage.TargetFolder(file);
          // The "skip" policy for existing files applies only to single files. ZIP folders always
          // go through download and ApplyFolder.
          if(file.kind!="zip-folder" && File.Exists(target) && file.existingFile=="skip") {
            skip++;
            if(Directory.Exists(folder))folders.Add(folder);
            continue;
          }
          // The percentage is bytes*100/total, or 100 when the total is unknown (0).
          string source=await feed.DownloadArtifact(file.artifact,new Progress<DownloadStatus>(p=>message.Text=app.name+" · Konfiguration laden · "+(p.total>0?p.bytes*100/p.total:100)+" %"),cancellation.Token,true);
          cancellation.Token.ThrowIfCancellationRequested();
          bool replace=false;
          // The conflict check runs on a thread-pool thread; the dialog is shown afterwards on the
          // UI thread.
          if(file.existingFile=="ask" && await Task.Run(()=>ConfigStorage.HasConflicts(file,source))) {
            var result=MessageBox.Show(this,(file.kind=="zip-folder"?"Vorhandene Dateien im Ordner mit Sicherung ersetzen? Neue Dateien werden ergänzt.\n":"Vorhandene Datei mit Sicherung ersetzen?\n")+target,"Dateikonflikt",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
            // Cancel aborts the remaining files through the OperationCanceledException path. No
            // skips only this file.
            if(result==DialogResult.Cancel)throw new OperationCanceledException();
            if(result==DialogResult.No){skip++;if(Directory.Exists(folder))folders.Add(folder);continue;}
            replace=true;
          }
          if(file.kind=="zip-folder") {
            int[] folderResult=await ConfigStorage.ApplyFolder(file,source,replace,new Progress<ArchiveProgress>(p=>message.Text=app.name+" · "+p.name+" · "+(p.total>0?p.bytes*100/p.total:100)+" %"),cancellation.Token);
            // ApplyFolder returns two counts, the applied and the skipped entries, which are added
            // to the totals.
            ok+=folderResult[0];skip+=folderResult[1];
          } else if(ConfigStorage.Apply(file,source,replace)) ok++; else skip++;
          if(Directory.Exists(folder))folders.Add(folder);
        }
        message.Text=ok+" Konfigurationsdatei(en) übernommen · "+skip+" übersprungen.";
        // On failure the message gets the count already applied. any stays false, so no folder
        // prompt appears.
        any=true;
      } catch(Exception e){Error(e);message.Text+=" · "+ok+" Datei(en) bereits übernommen.";} finally{SetBusy(false);}      if(any && folders.Count>0 && MessageBox.Show(this,"Ordner öffnen?"+(folders.Count>1?"\n\n"+string.Join("\n",folders):""),"Dateiablage abgeschlossen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
        try { foreach(var folder in folders)Process.Start(new ProcessStartInfo(folder){UseShellExecute=true}); } catch(Exception e){Error(e);}
    }
    /// <summary>
    /// Shows the version Windows reports, or "keine Angabe" when blank, and on Yes calls Execute
    /// with allowUnknown so its unknown-version guard is bypassed.
    /// </summary>
    private async Task CheckUnknown(AppRow row) {
      string installed=string.IsNullOrWhiteSpace(row.Installed.Version)?"keine Angabe":row.Installed.Version;
      if(MessageBox.Show(this,"Windows meldet für "+row.App.name+" die Version: "+installed+".\nEin Versionsvergleich ist damit nicht möglich.\n\nDen Installer für Version "+row.Release.version+" manuell starten? Dabei kann auch eine neuere Installation ersetzt werden. Bitte die Angaben im Installer prüfen.","Installierte Version prüfen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)await Execute(row,row.Release,false,true);
    }

    /// <summary>
    /// Order: release policy checks, variant-switch confirmation, detection of the current install,
    /// the unknown-version guard, downgrade rules and the downgrade or hub confirmation. All of
    /// these run before SetBusy, so declining changes nothing. Then it downloads, hands off to the
    /// self-update or runs the installer, checks the exit code, polls until the target version is
    /// detected, and updates pins.
    /// </summary>
    private async Task Execute(AppRow row, Release release, bool explicitVersion, bool allowUnknown=false) {
      if (busy) return;
      try {
        if(!row.App.enabled||!Policy.Available(release))throw new InvalidDataException("Release ist nicht freigegeben.");
        Policy.ValidateRelease(release,feed.Current.Remote);
        bool switchVariant=VariantDetection.Switch(row.App,release);
        if(switchVariant&&MessageBox.Show(this,"Zu Variante „"+release.variant+"“ wechseln?\nDie vorhandene Variante nutzt denselben Installationsplatz und kann ersetzt werden. Bitte die Hinweise im Installer beachten.","Variante wechseln",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
        var before = Detector.Find(row.App, release);
        if (before != null && !Versions.Valid(before.Version) && !allowUnknown) throw new InvalidDataException("Installierte Version ist unbekannt. Bitte Installation zuerst manuell prüfen.");
        bool downgrade = before != null && Versions.Valid(before.Version) && Versions.Compare(before.Version, release.version) > 0;
        if(downgrade){
          var policy=release.downgrade;
          // A downgrade needs the exact current version string in supportedFromVersions. For
          // example, going from 3.1.0 to 3.0.0 requires "3.1.0" in the list.
          if(policy==null||policy.supportedFromVersions==null||!policy.supportedFromVersions.Contains(before.Version))
            throw new InvalidDataException("Direkter Downgrade von "+before.Version+" ist nicht freigegeben.\n"+(release.downgrade==null?"":release.downgrade.instructions));
        }
        if(downgrade||row.App.id=="solvonia"){
          var label=downgrade?"Ältere Version "+release.version+" installieren?\n"+release.downgrade.instructions:"Hub auf "+release.version+" aktualisieren und neu starten?";
          if(MessageBox.Show(this,label,"TelbeLio Hub",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;
        }
        SetBusy(true); cancellation = new CancellationTokenSource();
        row.Busy=true;row.CanRun=false;row.Progress=0;row.Status="Wird geladen";
        // Redraws so the busy row's fill and progress text appear before the download starts.
        DrawRows();
        string file = await feed.Download(release,new Progress<DownloadStatus>(p=>{ row.Progress=(int)Math.Min(100,p.bytes*100/p.total); row.Status="Wird geladen"; UpdateRow(row); }),cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();
        row.Progress=-1; row.Status="Wird geprüft"; row.Action="Prüfen …"; UpdateRow(row);
        // The hub branch passes the file to Program.StartUpdate and sets closing before Close, so
        // OnClosing does not block and the finally block leaves the UI alone.
        if(row.App.id=="solvonia"){if(release.installation.type!="hub-exe")throw new InvalidDataException("Hub-Selbstupdate benötigt den Typ hub-exe.");Program.StartUpdate(file,release);closing=true;Close();return;}
        // Cancel stays visible only for ZIP installers; the progress callback hides it once the
        // "Installer läuft" phase is reported.
        row.Status="Installation läuft"; row.Action="Installation …"; cancel.Visible=release.installation.type=="zip-installer"; UpdateRow(row);
        message.Text="Installer für "+row.App.name+" läuft. Bitte dessen Dialog abschließen.";
        // A report named "Installer läuft" switches the row to the installer phase. Other reports
        // show extraction progress in whole MB, using integer division by 1048576.
        int code=await Installer.Run(release,file,new Progress<ArchiveProgress>(p=>{if(p.name=="Installer läuft"){row.Status="Installation läuft";row.Action="Installation …";row.Progress=-1;cancel.Visible=false;message.Text="ZIP-Installer läuft. Dessen Dialog bitte abschließen.";}else{row.Status="Wird entpackt";row.Action="Entpacken …";row.Progress=p.total>0?(int)(p.bytes*100/p.total):100;message.Text="ZIP entpacken · "+p.bytes/1048576+" / "+p.total/1048576+" MB";}UpdateRow(row);}),cancellation.Token);
        // Reboot exit codes count as success and only add a restart note to the final message.
        bool reboot=(release.installation.rebootExitCodes??new int[0]).Contains(code);
        if(!release.installation.successExitCodes.Contains(code)&&!reboot)throw new IOException("Installer beendet mit Code "+code+". Installation nicht bestätigt.");
        // Polls detection up to five times with 500 ms pauses, because the installer may report
        // success before the new version is registered.
        Installed after=null;for(int i=0;i<5;i++){after=Detector.Find(row.App,release);if(after!=null&&Versions.Valid(after.Version)&&Versions.Compare(after.Version,release.version)==0)break;await Task.Delay(500);}
        if(after==null||!Versions.Valid(after.Version)||Versions.Compare(after.Version,release.version)!=0)throw new IOException("Installer beendet; Zielversion konnte noch nicht bestätigt werden. Bitte erneut prüfen.");
        // Installing an explicit version other than the recommended one pins it. For example,
        // legacy 1.0.0 when 2.0.0 is recommended stores pins[id]="1.0.0", and RefreshRows then
        // shows "Version gebunden". An explicit recommended install or any variant switch removes
        // the pin.
        if(explicitVersion&&release.version!=(Policy.Recommended(row.App,release.variant)??new Release()).version)user.pins[row.App.id]=release.version;
        else if(explicitVersion||switchVariant)user.pins.Remove(row.App.id);
        SaveUser(); message.Text=row.App.name+" "+release.version+" installiert."+(reboot?" Windows-Neustart erforderlich.":"");
      } catch(Exception e) { Error(e); } finally { if(!closing){row.Busy=false;RefreshRows();SetBusy(false);} }
    }
    /// <summary>
    /// Only the status cell value is written; repainting the row lets PaintAction draw the action
    /// cell from the row's fields.
    /// </summary>
    private void UpdateRow(AppRow row) {
      int index=visibleRows.IndexOf(row);
      if(index>=0){grid.Rows[index].Cells["status"].Value=row.Status;grid.InvalidateRow(index);}
      else message.Text="Hub: "+row.Status+(row.Progress>=0?" "+row.Progress+" %":"");
    }
    /// <summary>
    /// The arrow hit zone is 20 px wide and starts at 8 px for top-level rows or 28 px for child
    /// rows, matching the name padding set in DrawRows. For example, X=10 on a top-level row
    /// toggles it, while X=100 is ignored.
    /// </summary>
    private void ExpandAt(int rowIndex, int column, int x) {
      if(busy||rowIndex<0||rowIndex>=visibleRows.Count||column<0||grid.Columns[column].Name!="name")return;
      var row=visibleRows[rowIndex];
      int indent=row.IsLegacy?28:8;
      if(x<indent||x>=indent+20)return;
      if(row.IsVariant){
        if(Policy.Legacy(row.App,row.Release.variant).Count==0)return;
        bool next=!row.Expanded;
        // Opening a variant collapses every other child row but leaves the parent app expanded.
        foreach(var old in legacyRows.Values)old.Expanded=false;
        row.Expanded=next;
        DrawRows();
        return;
      }
      if(!row.IsLegacy)ToggleLegacy(row);
    }
    /// <summary>
    /// Accordion toggle: the new state is taken before every top-level and child row is collapsed,
    /// so at most one app is open after a redraw. Apps with no legacy releases and no variants are
    /// ignored.
    /// </summary>
    private void ToggleLegacy(AppRow row) {
      if(Policy.Legacy(row.App,null).Count==0&&Policy.Variants(row.App).Count==0)return;
      bool next=!row.Expanded;
      foreach(var item in rows)item.Expanded=false;
      foreach(var old in legacyRows.Values)old.Expanded=false;
      row.Expanded=next;
      DrawRows();
    }
    /// <summary>
    /// Refuses to close while an operation runs, unless the self-update has set closing.
    /// </summary>
    private void OnClosing(object sender, FormClosingEventArgs e) { if(busy&&!closing){e.Cancel=true;message.Text="Bitte den laufenden Vorgang abschließen oder den Download abbrechen.";} }
    /// <summary>
    /// Self-test with synthetic catalogs. It checks row order, the column set, the custom scroll
    /// bar, accordion expansion, arrow hit testing, selection retention and variant handling, and
    /// that the update banner shows and hides. It throws on the first failure, saves three
    /// screenshots and writes a JSON result. It replaces rows, hub and hubRelease.
    /// </summary>
    internal void VerifyUi(string screenshot) {
      var artifact=new Artifact{url="https://example.invalid/test.exe"};
      var current=new Release{artifact=artifact,version="2.0.0",enabled=true,status="available",channel="stable",platform="windows",architecture="any"};
      var old=new Release{artifact=artifact,version="1.0.0",enabled=true,status="available",channel="stable",platform="windows",architecture="any"};
      rows.Clear();for(int i=0;i<25;i++)
        rows.Add(new AppRow{App=new AppEntry{id="ui-test-"+i,name=i==0?"ShowCueBeast":i==1?"Eventportal":"Testanwendung "+i,enabled=true,recommendedVersion="2.0.0",releases=new List<Release>{current,old}}});
      RefreshRows();ToggleLegacy(rows[0]);
      PerformLayout();
      Application.DoEvents();
      // 25 apps, each with a current and an older release; expanding the first gives 26 rows with
      // its legacy row at index 1.
      if(visibleRows.Count!=26||!visibleRows[1].IsLegacy||visibleRows[1].Release.version!="1.0.0"||visibleRows[2].App!=rows[1].App||visibleRows[2].IsLegacy)throw new Exception("Legacy-Version ist nicht direkt unter ihrer Anwendung eingerückt.");
      if(grid.Columns.Contains("pick")||grid.Columns.Count!=6)throw new Exception("Bulk-Auswahl wurde nicht vollständig entfernt.");
      if(grid.Columns["open"].Width!=36||!string.IsNullOrEmpty(refresh.Text))throw new Exception("Iconbuttons fehlen.");
      if(grid.ScrollBars!=ScrollBars.None)throw new Exception("Native Scrollbar aktiv.");
      var scroll=grid.Parent.Controls.OfType<DarkGridScroll>().Single();
      scroll.Sync();
      if(!scroll.Visible)throw new Exception("Dunkle Scrollbar fehlt bei Überlauf.");
      scroll.MoveRows(5);
      if(grid.FirstDisplayedScrollingRowIndex<1)throw new Exception("Scrollbar verschiebt die Liste nicht.");
      scroll.MoveRows(-5);
      ToggleLegacy(rows[0]);
      if(visibleRows.Count!=25||visibleRows.Any(r=>r.IsLegacy))throw new Exception("Legacy-Zeilen lassen sich nicht einklappen.");
      ToggleLegacy(rows[0]);
      using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));bitmap.Save(screenshot);}
      int idx=visibleRows.IndexOf(rows[5]);
      // X=100 in the name column and X=10 in the status column are both outside the arrow zone and
      // must not expand anything.
      ExpandAt(idx,grid.Columns["name"].Index,100);
      if(rows[5].Expanded)throw new IOException("Namensklick klappt Eintrag auf.");
      ExpandAt(idx,grid.Columns["status"].Index,10);
      if(rows[5].Expanded)throw new IOException("Statusklick klappt Eintrag auf.");
      ExpandAt(idx,grid.Columns["name"].Index,10);
      // X=10 in the name column hits the arrow; only that app may be expanded.
      if(!rows[5].Expanded||rows.Count(r=>r.Expanded)!=1||rows[0].Expanded)throw new IOException("Pfeil öffnet nicht exklusiv.");
      ToggleLegacy(rows[5]);
      var chosenApp=rows[5];
      grid.CurrentCell=grid.Rows[visibleRows.IndexOf(chosenApp)].Cells["name"];
      ToggleLegacy(chosenApp);
      if(!ReferenceEquals(visibleRows[grid.CurrentRow.Index],chosenApp)||grid.SelectedRows.Count!=1)throw new IOException("Auswahl springt beim Aufklappen zur ersten Zeile.");
      int legacyIndex=visibleRows.FindIndex(r=>r.IsLegacy&&ReferenceEquals(r.App,chosenApp.App));
      grid.CurrentCell=grid.Rows[legacyIndex].Cells["name"];
      ToggleLegacy(chosenApp);
      if(!ReferenceEquals(visibleRows[grid.CurrentRow.Index],chosenApp))throw new IOException("Auswahl einer ausgeblendeten Zeile fällt nicht auf die Anwendung zurück.");
      Release live=new Release{variant="Standard",artifact=artifact,version="5.4.0",enabled=true,status="available",channel="stable",platform="windows",architecture="any"},ledtek=new Release{variant="LEDTEK",artifact=artifact,version="1.0.0",enabled=true,status="available",channel="stable",platform="windows",architecture="any"};
      var variant=new AppEntry{id="nova-ui",name="NovaLCT",enabled=true,defaultVariant="Standard",recommendedVersion="5.4.0",recommendedVersions=new Dictionary<string,string>{{"Standard","5.4.0"},{"LEDTEK","1.0.0"}},releases=new List<Release>{live,ledtek}};
      rows.Clear();rows.Add(new AppRow{App=variant});RefreshRows();ToggleLegacy(rows[0]);
      // An app with two variants expands to itself plus two variant children, with no plain legacy
      // rows.
      if(visibleRows.Count!=3||visibleRows.Count(r=>r.IsVariant)!=2||visibleRows.Any(r=>r.IsLegacy&&!r.IsVariant))throw new IOException("Varianten wurden als Legacy-Versionen behandelt.");
      grid.CurrentCell=grid.Rows[2].Cells["name"];
      var chosen=visibleRows[2];
      chosen.Expanded=true;DrawRows();
      if(!ReferenceEquals(visibleRows[grid.CurrentRow.Index],chosen)||grid.SelectedRows.Count!=1)throw new IOException("Variantenauswahl geht beim Neuaufbau verloren.");
      using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));bitmap.Save(screenshot+"-variants.png");}

      // A hub release far above the running version forces the banner; setting it equal to
      // Program.Version must hide it again.
      hub=new AppEntry{id="solvonia",enabled=true};hubRelease=new Release{version="99.0.0"};
      UpdateHubNotice();PerformLayout();Application.DoEvents();
      if(!updateNotice.Visible||mainLayout.RowStyles[1].Height<50||!updateNow.Enabled)throw new IOException("Prominenter Hub-Updatehinweis fehlt.");
      SetBusy(true);if(updateNow.Enabled)throw new IOException("Hub-Update während laufender Aktion verfügbar.");SetBusy(false);
      using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));bitmap.Save(screenshot+"-update.png");}
      hubRelease.version=Program.Version;UpdateHubNotice();
      if(updateNotice.Visible||mainLayout.RowStyles[1].Height!=0)throw new IOException("Hub-Updatehinweis trotz aktueller Version sichtbar.");
      Data.Save(screenshot + ".json", new{passed=true,inlineLegacy=true,nativeScrollbars=false,darkScrollbar=scroll.Visible});
    }
  }
}
