/*
 * Shows a window that keeps a library of named text snippets in one JSON file under the local
 * application data folder, and lets the user search, filter, copy, edit, duplicate, reorder,
 * import and export them. The constructor loads a single LibraryData, builds a seven-row layout
 * and wires every control to methods that change data.Items or its preferences and then call Save
 * and RefreshList. The list box holds names only: visible maps each list row to its index in
 * data.Items, and Selected turns the current row back into that index. Copy fills {{variable}}
 * placeholders through a prompt, puts the text on the clipboard, can record usage and can hand
 * focus back to the window last seen by the 200 ms timer. Save does nothing while writable is
 * false.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

// Biblioteca Quick Access: comandos e prompts persistentes em arquivo JSON.
internal class CommandLibrary:Form
{
    /// <summary>
    /// Drives the theme check and foreground-window tracking; its Tick handler is attached in the
    /// constructor and it is disposed on FormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer focusTimer=new System.Windows.Forms.Timer{Interval=200};
    /// <summary>
    /// Foreground window of another process, last seen by the timer; Copy returns focus here when
    /// ReturnFocus is on and the handle is still a window.
    /// </summary>
    private IntPtr previousWindow;
    private readonly ToolTip tips=new ToolTip();
    /// <summary>
    /// The only in-memory copy of the library and its preferences; every change edits this object,
    /// and Save serializes all of it at once.
    /// </summary>
    private LibraryData data;
    /// <summary>
    /// Set to false when the file exists but could not be read. Save, Edit, Delete, MoveItem, Import
    /// and favorite toggling then do nothing, so the unreadable file is never overwritten.
    /// </summary>
    private bool writable=true;
    /// <summary>
    /// Re-entrancy guard. RefreshList sets filter.SelectedItem, which raises SelectedIndexChanged
    /// and calls RefreshList again; the nested call sees this flag and returns at once.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Owner-drawn: the items are only names, and DrawItem paints each row from data.Items through
    /// visible.
    /// </summary>
    private readonly ListBox list=new ListBox{Dock=DockStyle.Fill,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=56,BorderStyle=BorderStyle.None,IntegralHeight=false,BackColor=Color.White};
    private readonly TextBox search=new TextBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,PlaceholderText="Pesquisar comandos..."};
    /// <summary>
    /// Refilled on every refresh with the four fixed views followed by the distinct categories.
    /// </summary>
    private readonly ComboBox filter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=180};
    private readonly TextBox preview=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BackColor=Color.FromArgb(32,40,48),ForeColor=Color.Honeydew,Font=new Font("Consolas",10)};
    private readonly Label status=new Label{AutoSize=true,ForeColor=Teal},count=new Label{AutoSize=true,ForeColor=Color.DimGray};
    /// <summary>
    /// Holds one pill button per filter entry; RefreshList disposes and rebuilds them each time.
    /// </summary>
    private readonly FlowLayoutPanel chips=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
    private readonly Label previewLabel=new Label{Text="Comando selecionado",AutoSize=true,ForeColor=Color.DimGray};
    private readonly Button pin=new Button{AutoSize=true};
    /// <summary>
    /// Rows in order: header, search, chips, list, preview, action bar, footer. Only the list row
    /// (3) stretches, and LayoutMode collapses row 4.
    /// </summary>
    private readonly TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(12)};
    /// <summary>
    /// Row-to-item map: visible[row] is the data.Items index shown in that list row, so its order
    /// matches the list box exactly.
    /// </summary>
    private readonly List<int> visible=new List<int>();
    /// <summary>
    /// Last Theme.Dark value seen, so the timer reapplies appearance only when the value changes.
    /// </summary>
    private bool lastDark;
    private static readonly string FilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DALNOMEX","QuickAccessPro","commands.json");
    private static readonly Color Teal=Color.FromArgb(22,135,123);
    /// <summary>
    /// Win32 calls used only for focus tracking in the timer and for returning focus after a copy.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool SetForegroundWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool IsWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern uint GetWindowThreadProcessId(IntPtr h,out uint process);

    /// <summary>
    /// With no file, returns three sample entries that are written only on the next Save. Otherwise
    /// deserializes the file; read or parse errors propagate, and a JSON null becomes
    /// InvalidDataException.
    /// </summary>
    private static LibraryData LoadData()
    {
        if(!File.Exists(FilePath))return new LibraryData{Items=[
            new("Listar arquivos","Get-ChildItem","PowerShell","Lista os arquivos da pasta atual.",true),
            new("Pasta atual","Get-Location","PowerShell","Mostra o caminho atual.",false),
            new("Versão do Windows","ver","CMD","Exibe a versão no Prompt de Comando.",false)]};
        return JsonSerializer.Deserialize<LibraryData>(File.ReadAllText(FilePath))??throw new InvalidDataException("Biblioteca inválida");
    }
    /// <summary>
    /// Reads the file again on each access, and any failure counts as false.
    /// </summary>
    public static bool OpenAtStartup{get{try{return LoadData().Startup;}catch{return false;}}}

    public CommandLibrary(Icon icon)
    {
        // On failure the library starts empty and writable is cleared, so no later Save can
        // replace the unreadable file.
        try{data=LoadData();}
        catch(Exception ex){data=new LibraryData();writable=false;MessageBox.Show("Biblioteca não carregada; arquivo preservado. "+ex.Message);}
        // Saved width and height are raised to the minimum size, e.g. a stored W of 0 gives 440.
        Text="Biblioteca de Comandos — dalnomex Quick Access";Icon=icon;Font=new Font("Segoe UI",10);MinimumSize=new Size(440,360);Size=new Size(Math.Max(440,data.W),Math.Max(360,data.H));
        StartPosition=FormStartPosition.CenterScreen;var bounds=new Rectangle(data.X,data.Y,Width,Height);
        // The saved position is used only when a rectangle at that position with the current size
        // overlaps some screen's working area; otherwise the window stays centered.
        if(data.RestoreBounds&&Screen.AllScreens.Any(s=>s.WorkingArea.IntersectsWith(bounds))){StartPosition=FormStartPosition.Manual;Location=bounds.Location;}
        // The window opens on top only when both RememberPin and Pinned are true.
        TopMost=data.RememberPin&&data.Pinned;BackColor=Color.FromArgb(245,245,245);Font=new Font("Segoe UI",9);root.BackColor=BackColor;Controls.Add(root);
        // Row 3 gets 100 percent and every other row sizes to its content, so the list takes all
        // remaining height.
        for(int i=0;i<7;i++)root.RowStyles.Add(new RowStyle(i==3?SizeType.Percent:SizeType.AutoSize,i==3?100:0));
        var header=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=3,Margin=new Padding(0,0,0,8)};header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.ColumnStyles.Add(new ColumnStyle());header.ColumnStyles.Add(new ColumnStyle());
        var titleStack=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Dock=DockStyle.Fill};
        var titleRow=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0)};titleRow.Controls.Add(new PictureBox{Image=Glyph("clipboard",Teal),Size=new Size(22,22),SizeMode=PictureBoxSizeMode.CenterImage,Margin=new Padding(0,0,4,0)});titleRow.Controls.Add(new Label{Text="Biblioteca de Comandos",Font=new Font("Segoe UI Semibold",10),AutoSize=true,Margin=new Padding(0,3,0,0)});
        titleStack.Controls.Add(titleRow);titleStack.Controls.Add(new Label{Text="dalnomex Quick Access",ForeColor=Color.DimGray,AutoSize=true,Margin=new Padding(26,0,0,0)});header.Controls.Add(titleStack,0,0);
        // Pinning writes TopMost into data.Pinned and saves it at once; whether it is restored on
        // the next start depends on RememberPin.
        Style(pin,false);pin.Width=34;pin.AutoSize=false;pin.Click+=(_,_)=>{TopMost=!TopMost;data.Pinned=TopMost;UpdatePin();Save();};header.Controls.Add(pin,1,0);
        var configure=Pill("",false);configure.Image=Glyph("settings",Color.DimGray);configure.AutoSize=false;configure.Width=34;configure.AccessibleName="Preferências";configure.Click+=(_,_)=>Preferences();header.Controls.Add(configure,2,0);
        root.Controls.Add(header,0,0);
        var top=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=2,Margin=new Padding(0,0,0,4)};top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));top.ColumnStyles.Add(new ColumnStyle());
        // The left padding of 32 leaves room for the search icon that is painted, not hosted as a
        // control.
        var searchPanel=new RoundedPanel{Dock=DockStyle.Fill,Height=34,Padding=new(32,8,12,5),BackColor=Color.White,Tag="theme-surface"};searchPanel.Controls.Add(search);searchPanel.Paint+=(_,e)=>{using var icon=Glyph("search",Theme.Muted);e.Graphics.DrawImage(icon,10,8);};top.Controls.Add(searchPanel,0,0);
        // Index -1 makes Edit create a new entry.
        var add=Pill("+ Novo",true);add.Click+=(_,_)=>Edit(-1);top.Controls.Add(add,1,0);
        root.Controls.Add(top,0,1);root.Controls.Add(chips,0,2);root.Controls.Add(list,0,3);
        var lower=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=1,RowCount=2,Margin=new Padding(0,8,0,4)};lower.RowStyles.Add(new RowStyle(SizeType.AutoSize));lower.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The preview is docked Top while it is sized, then switched to Fill once it is inside the
        // rounded box, so it fills the box minus the padding.
        lower.Controls.Add(previewLabel,0,0);preview.BorderStyle=BorderStyle.None;preview.Dock=DockStyle.Top;preview.Height=52;preview.Font=new Font("Consolas",9);var previewBox=new RoundedPanel{Dock=DockStyle.Top,Height=64,Padding=new(9,6,9,6),BackColor=preview.BackColor};preview.Dock=DockStyle.Fill;previewBox.Controls.Add(preview);lower.Controls.Add(previewBox,0,1);root.Controls.Add(lower,0,4);
        FlowLayoutPanel Bar()=>new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true,Margin=new Padding(0,3,0,3)};
        static Button AddButton(FlowLayoutPanel target,string text,Action action,bool primary=false){var button=Pill(text,primary);button.Click+=(_,_)=>action();target.Controls.Add(button);return button;}
        // Duplicate passes the selected entry as a template with index -1, so the result is added
        // as a new item and the original is untouched.
        var bar=Bar();var copy=AddButton(bar,"Copiar comando",()=>Copy(),true);Decorate(copy,"copy",Color.White);Decorate(AddButton(bar,"Editar",()=>{if(Selected()>=0)Edit(Selected());}),"pencil",Color.DimGray);Decorate(AddButton(bar,"Duplicar",()=>{int i=Selected();if(i>=0)Edit(-1,null,data.Items[i]);}),"copy",Color.DimGray);
        // This button's own action is empty; the handler attached below opens the menu under it.
        var more=AddButton(bar,"",()=>{},false);more.Image=Glyph("more",Color.DimGray);more.AutoSize=false;more.Width=34;more.AccessibleName="Mais opções";
        var menu=new ContextMenuStrip();void Menu(string n,Action a)=>menu.Items.Add(n,null,(_,_)=>a());
        // Paste opens a new entry with the clipboard text as its content, and a clipboard failure
        // is shown as an error. Compact mode is toggled, laid out and saved straight away.
        Menu("Excluir",()=>Delete());Menu("Mover para cima",()=>MoveItem(-1));Menu("Mover para baixo",()=>MoveItem(1));Menu("Colar texto",()=>{try{Edit(-1,Clipboard.GetText());}catch(Exception ex){Error(ex);}});Menu("Exportar",Export);Menu("Importar",Import);Menu("Modo compacto",()=>{data.Compact=!data.Compact;LayoutMode();Save();});Menu("Preferências",Preferences);
        // The menu is themed just before each show, so a theme change since the last show is
        // applied.
        more.Click+=(_,_)=>{Theme.Menu(menu);menu.Show(more,new Point(0,more.Height));};
        root.Controls.Add(bar,0,5);
        var footer=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=2};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle());footer.Controls.Add(count,0,0);footer.Controls.Add(status,1,0);footer.Padding=new Padding(0,8,0,0);footer.Paint+=(_,e)=>{using var p=new Pen(Theme.Line);e.Graphics.DrawLine(p,0,0,footer.Width,0);};root.Controls.Add(footer,0,6);

        search.TextChanged+=(_,_)=>RefreshList();filter.SelectedIndexChanged+=(_,_)=>RefreshList();
        // The preview shows the full, multi-line content of the selected entry, or nothing when no
        // row is selected.
        list.SelectedIndexChanged+=(_,_)=>{int i=Selected();preview.Text=i<0?"":data.Items[i].Content;};
        // Double-click copies only left of the rightmost 72 px. The star and copy icons sit there
        // and are handled by MouseUp, so a double-click on them does not copy twice.
        list.DoubleClick+=(_,_)=>{if(data.DoubleCopy&&list.PointToClient(Cursor.Position).X<list.ClientSize.Width-72)Copy();};
        list.KeyDown+=(_,e)=>{if(data.EnterCopy&&e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;Copy();}};
        // Right-edge hit zones: the last 36 px copy, and the 36 px before them toggle Favorite.
        // For a 300 px wide list, x ≥ 264 copies and 228 ≤ x < 264 toggles. The row is selected
        // before copying because Copy reads the selection, and RefreshList(index) keeps the
        // toggled entry selected.
        list.MouseUp+=(_,e)=>{if(e.Button!=MouseButtons.Left)return;int row=list.IndexFromPoint(e.Location);if(row<0||row>=visible.Count)return;int index=visible[row];if(e.X>=list.ClientSize.Width-36){list.SelectedIndex=row;Copy();}else if(e.X>=list.ClientSize.Width-72&&writable){data.Items[index]=data.Items[index] with{Favorite=!data.Items[index].Favorite};Save();RefreshList(index);}};
        // Paints each row from data.Items: terminal icon, name, and (with ShowPreview) a second
        // line with line breaks flattened to spaces. Both text lines leave 110 px free on the
        // right. The star sits at Right-62 (gold and filled for favorites) and the copy icon at
        // Right-28, inside the hit zones used by MouseUp. Each glyph bitmap is created and
        // disposed on every paint.
        list.DrawItem+=(_,e)=>{if(e.Index<0||e.Index>=visible.Count)return;var item=data.Items[visible[e.Index]];var b=e.Bounds;using var back=new SolidBrush(e.State.HasFlag(DrawItemState.Selected)?Theme.Selected:list.BackColor);e.Graphics.FillRectangle(back,b);using var pen=new Pen(Theme.Line);e.Graphics.DrawLine(pen,b.Left,b.Bottom-1,b.Right,b.Bottom-1);using var term=Glyph("terminal",Theme.Accent);e.Graphics.DrawImage(term,b.X+8,b.Y+9);TextRenderer.DrawText(e.Graphics,item.Name,Font,new Rectangle(b.X+32,b.Y+7,Math.Max(1,b.Width-110),20),Theme.Text,TextFormatFlags.EndEllipsis);if(data.ShowPreview)TextRenderer.DrawText(e.Graphics,item.Content.Replace("\r"," ").Replace("\n"," "),Font,new Rectangle(b.X+32,b.Y+28,Math.Max(1,b.Width-110),20),Theme.Muted,TextFormatFlags.EndEllipsis);using var favorite=Glyph("star",item.Favorite?Theme.FromHex("E5B54B"):Theme.Muted,item.Favorite);using var copyIcon=Glyph("copy",Theme.Muted);e.Graphics.DrawImage(favorite,b.Right-62,b.Y+19);e.Graphics.DrawImage(copyIcon,b.Right-28,b.Y+19);};
        tips.SetToolTip(pin,"Fixar ou desafixar janela");tips.SetToolTip(configure,"Preferências");tips.SetToolTip(copy,"Copiar comando");tips.SetToolTip(more,"Mais opções");

        var itemMenu=new ContextMenuStrip();
        itemMenu.Items.Add("Copiar",null,(_,_)=>Copy());
        itemMenu.Items.Add("Editar",null,(_,_)=>{if(Selected()>=0)Edit(Selected());});
        itemMenu.Items.Add("Duplicar",null,(_,_)=>{if(Selected()>=0)Edit(-1,null,data.Items[Selected()]);});
        itemMenu.Items.Add("Excluir",null,(_,_)=>Delete());
        list.ContextMenuStrip=itemMenu;
        // Right-click first selects the row under the pointer, so the context menu acts on that
        // row and not on the earlier selection.
        list.MouseDown+=(_,e)=>{if(e.Button==MouseButtons.Right){int row=list.IndexFromPoint(e.Location);if(row>=0)list.SelectedIndex=row;}};
        // Every 200 ms this picks up system theme changes and records the foreground window when
        // it belongs to no window of this process, message boxes and file dialogs included.
        focusTimer.Tick+=(_,_)=>{if(lastDark!=Theme.Dark){lastDark=Theme.Dark;ApplyAppearance();RefreshList();}var foreground=GetForegroundWindow();if(foreground!=IntPtr.Zero&&foreground!=Handle&&!Application.OpenForms.Cast<Form>().Any(form=>form.IsHandleCreated&&form.Handle==foreground)&&GetWindowThreadProcessId(foreground,out var process)!=0&&process!=Environment.ProcessId)previousWindow=foreground;};
        // The timer and tooltips are not owned by the form's controls, so they are disposed here.
        focusTimer.Start();FormClosed+=(_,_)=>{focusTimer.Dispose();tips.Dispose();};
        // Compact mode is stored in the file but reset at startup unless RememberCompact is set.
        if(!data.RememberCompact)data.Compact=false;
        ApplyAppearance();
        // Bounds are recorded only in the Normal state, so minimized or maximized sizes never
        // overwrite the saved ones. Save then writes them along with everything else, LastFilter
        // included.
        FormClosing+=(_,_)=>{if(WindowState==FormWindowState.Normal){data.X=Left;data.Y=Top;data.W=Width;data.H=Height;}Save();};
        UpdatePin();LayoutMode();RefreshList();
    }
    private static void Style(Button b,bool primary)
    {
        // The Tag holds the button's role as a theme-* string next to the colors set here, and
        // Theme.Apply is later called on forms that contain these buttons.
        b.Tag=primary?"theme-primary":"theme-secondary";b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=0;b.BackColor=primary?Theme.Primary:Theme.Button;b.ForeColor=primary?Color.White:Theme.Text;b.Height=30;b.Padding=new Padding(8,0,8,0);b.AutoSize=true;b.Cursor=Cursors.Hand;
        // Reshaping on each resize keeps the rounded region matching the button's current size.
        b.Resize+=(_,_)=>Round(b);Round(b);
    }
    private static Button Pill(string text,bool primary)
    {var b=new Button{Text=text};Style(b,primary);return b;}
    /// <summary>
    /// Clips the control to a rounded rectangle with corner diameter min(24, shorter side): a 30 px
    /// high button gets 24, a 20 px one gets 20. Controls under 2 px are left alone, and the old
    /// region is disposed only after the new one is set.
    /// </summary>
    private static void Round(Control c)
    {if(c.Width<2||c.Height<2)return;int r=Math.Min(24,Math.Min(c.Width,c.Height));using var p=new System.Drawing.Drawing2D.GraphicsPath();p.AddArc(0,0,r,r,180,90);p.AddArc(c.Width-r,0,r,r,270,90);p.AddArc(c.Width-r,c.Height-r,r,r,0,90);p.AddArc(0,c.Height-r,r,r,90,90);p.CloseFigure();var old=c.Region;c.Region=new Region(p);old?.Dispose();}
    // Ícones desenhados em traço.
    private static void Decorate(Button b,string name,Color color){b.Image=Glyph(name,color);b.TextImageRelation=TextImageRelation.ImageBeforeText;}
    /// <summary>
    /// Draws a named outline icon on an 18×18 bitmap. Coordinates are on a 24-unit grid scaled by
    /// 0.75. An unknown name returns a blank bitmap. The caller owns the bitmap: DrawItem disposes
    /// its own, and UpdatePin disposes the image it replaces.
    /// </summary>
    private static Bitmap Glyph(string name,Color color,bool filled=false)
    {
        var bmp=new Bitmap(18,18);using var g=Graphics.FromImage(bmp);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.ScaleTransform(.75f,.75f);
        using var p=new Pen(color,1.8f){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round,LineJoin=System.Drawing.Drawing2D.LineJoin.Round};
        void Line(params PointF[] pts)=>g.DrawLines(p,pts);void Rect(float x,float y,float w,float h)=>g.DrawRectangle(p,x,y,w,h);void Ellipse(float x,float y,float w,float h)=>g.DrawEllipse(p,x,y,w,h);PointF Point(float x,float y)=>new PointF(x,y);
        switch(name)
        {
            case "copy":Rect(8,8,12,12);Line(Point(16,5),Point(16,3),Point(3,3),Point(3,16),Point(5,16));break;
            case "terminal":Rect(3,4,18,16);Line(Point(6,8),Point(10,12),Point(6,16));Line(Point(12,16),Point(17,16));break;
            case "clipboard":Rect(5,5,14,16);Rect(9,2,6,5);Line(Point(8,11),Point(16,11));Line(Point(8,15),Point(16,15));break;
            case "search":Ellipse(3,3,13,13);Line(Point(15,15),Point(21,21));break;
            case "pencil":Line(Point(4,20),Point(5,14),Point(16,3),Point(21,8),Point(10,19),Point(4,20));Line(Point(14,5),Point(19,10));break;
            // Both pin icons share one outline; "pin-off" adds a diagonal stroke across it.
            case "pin":case "pin-off":Line(Point(9,3),Point(15,3),Point(15,9),Point(19,14),Point(5,14),Point(9,9),Point(9,3));Line(Point(12,14),Point(12,21));if(name=="pin-off")Line(Point(3,3),Point(21,21));break;
            // A 32-point gear outline. The radius follows 8, 10, 10, 8 for every four points,
            // which gives eight teeth around the inner circle.
            case "settings":Ellipse(8,8,8,8);var pts=Enumerable.Range(0,32).Select(i=>{double a=i*Math.PI/16;double r=(i%4 is 0 or 3)?8:10;return Point(12+(float)(r*Math.Cos(a)),12+(float)(r*Math.Sin(a)));}).ToArray();g.DrawPolygon(p,pts);break;
            // Ten points that alternate between radius 10 and 4.5, starting straight up at −π/2,
            // give a five-pointed star; filled only for favorites.
            case "star":var star=Enumerable.Range(0,10).Select(i=>{double a=i*Math.PI/5-Math.PI/2;double r=i%2==0?10:4.5;return Point(12+(float)(r*Math.Cos(a)),12+(float)(r*Math.Sin(a)));}).ToArray();if(filled){using var fill=new SolidBrush(color);g.FillPolygon(fill,star);}g.DrawPolygon(p,star);break;
            case "more":using(var fill=new SolidBrush(color))foreach(int x in new[]{5,12,19})g.FillEllipse(fill,x-1.5f,10.5f,3,3);break;
        }
        return bmp;}
    private void Error(Exception e)=>MessageBox.Show(this,e.Message,"DALNOMEX");
    /// <summary>
    /// The icon, tag and colors all follow TopMost. The previous image is disposed after the new
    /// one is assigned.
    /// </summary>
    private void UpdatePin(){pin.Text="";var old=pin.Image;pin.Image=Glyph(TopMost?"pin":"pin-off",TopMost?Color.White:Theme.Muted);old?.Dispose();pin.AccessibleName=TopMost?"Desafixar janela":"Fixar janela";pin.Tag=TopMost?"theme-pin":"theme-secondary";pin.BackColor=TopMost?Theme.Primary:Theme.Button;pin.ForeColor=TopMost?Color.White:Theme.Text;}
    /// <summary>
    /// In compact mode the panel holding the preview is hidden and row 4 becomes an absolute 0 px
    /// row. In normal mode the row is AutoSize again, where the zero height has no effect.
    /// </summary>
    private void LayoutMode(){previewLabel.Parent!.Visible=!data.Compact;root.RowStyles[4].SizeType=data.Compact?SizeType.Absolute:SizeType.AutoSize;root.RowStyles[4].Height=0;}

    private void Save()
    {
        // Returns without a message when loading failed, so in-memory changes in that state stay
        // unsaved.
        if(!writable)return;
        // The JSON is written to a .tmp file first and then moved over the real file. With
        // AutoBackup, the existing file is first copied to .bak (replaced on each save) and to a
        // date-stamped .bak that is created only on the first save of that day. Any exception is
        // shown, and the in-memory data stays as edited.
        try{Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);string temp=FilePath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(data,new JsonSerializerOptions{WriteIndented=true}));if(data.AutoBackup&&File.Exists(FilePath)){File.Copy(FilePath,FilePath+".bak",true);string daily=FilePath+"."+DateTime.Now.ToString("yyyy-MM-dd")+".bak";if(!File.Exists(daily))File.Copy(FilePath,daily);}File.Move(temp,FilePath,true);}catch(Exception ex){Error(ex);}
    }
    /// <summary>
    /// Returns the data.Items index of the selected row, or -1 when nothing valid is selected.
    /// </summary>
    private int Selected()=>list.SelectedIndex<0||list.SelectedIndex>=visible.Count?-1:visible[list.SelectedIndex];

    /// <summary>
    /// keep is a data.Items index to reselect after rebuilding; -1 means keep the current
    /// selection.
    /// </summary>
    private void RefreshList(int keep=-1)
    {
        if(refreshing)return;refreshing=true;
        try{
        if(keep<0)keep=Selected();
        string current=(filter.SelectedItem as string)??(data.RememberFilter?data.LastFilter:"Todos");
        filter.Items.Clear();filter.Items.AddRange(new object[]{"Todos","Favoritos","Recentes","Mais utilizados"});
        // Categories are added sorted and skip blanks; a category that equals one of the fixed
        // views is not added a second time.
        foreach(string c in data.Items.Select(i=>i.Category).Where(c=>!string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c=>c))if(!filter.Items.Contains(c))filter.Items.Add(c);
        filter.SelectedItem=filter.Items.Contains(current)?current:"Todos";current=filter.SelectedItem as string??"Todos";
        data.LastFilter=current;
        foreach(Control c in chips.Controls.Cast<Control>().ToArray())c.Dispose();
        foreach(string category in filter.Items.Cast<string>()){var chip=Pill(category,category==current);chip.Height=25;chip.Padding=new Padding(4,0,4,0);chip.Click+=(_,_)=>filter.SelectedItem=category;chips.Controls.Add(chip);}
        list.Items.Clear();visible.Clear();
        IEnumerable<int> sequence=Enumerable.Range(0,data.Items.Count);
        // "Recentes" lists only entries that have a last-use time, newest first.
        if(current=="Recentes")sequence=sequence.Where(i=>data.Items[i].Last!=null).OrderByDescending(i=>data.Items[i].Last);
        // "Mais utilizados" orders by copy count, highest first; entries never copied stay in
        // their stored order at the end.
        if(current=="Mais utilizados")sequence=sequence.OrderByDescending(i=>data.Items[i].Count);
        // OrderByDescending on a bool puts favorites first, and because the sort is stable each
        // group keeps its stored order.
        if(data.FavoritesFirst&&current=="Todos")sequence=sequence.OrderByDescending(i=>data.Items[i].Favorite);
        // A real category filter keeps only entries whose Category matches exactly.
        foreach(int i in sequence){var item=data.Items[i];if(current=="Favoritos"&&!item.Favorite)continue;if(!new[]{"Todos","Favoritos","Recentes","Mais utilizados"}.Contains(current)&&filter.Items.Contains(current)&&item.Category!=current)continue;
            // Todos é categoria virtual; pesquisa por nome, conteúdo, categoria e descrição.
            if(!(item.Name+" "+item.Content+" "+item.Category+" "+item.Description).Contains(search.Text,StringComparison.OrdinalIgnoreCase))continue;visible.Add(i);list.Items.Add(item.Name);
        }
        // Reselects keep if it is still visible, otherwise the first row; an empty list ends with
        // no selection.
        list.SelectedIndex=visible.IndexOf(keep);if(list.SelectedIndex<0&&list.Items.Count>0)list.SelectedIndex=0;
        // The count shows the total stored, not the number currently visible.
        count.Text=data.Items.Count==1?"1 comando cadastrado":$"{data.Items.Count} comandos cadastrados";status.Text=data.DoubleCopy?"Duplo clique para copiar":"Selecione e copie";
        }finally{refreshing=false;}
    }

    /// <summary>
    /// An index ≥ 0 edits that entry. -1 creates one, from the duplicate template if given,
    /// otherwise blank with the initial content.
    /// </summary>
    private void Edit(int i,string? initial=null,CommandEntry? duplicate=null)
    {
        if(!writable)return;
        var old=i<0?duplicate??new CommandEntry("",initial??"","","",false):data.Items[i];
        using var f=new Form{Text=i>=0?"Editar comando":"Novo comando",Size=new Size(560,530),StartPosition=FormStartPosition.CenterParent,Font=Font,TopMost=TopMost};
        var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1};p.AutoScroll=true;p.Padding=new(12);
        f.Controls.Add(p);TextBox Field(string label,string value,int height=26){p.Controls.Add(new Label{Text=label,AutoSize=true});var b=new TextBox{Text=value,Dock=DockStyle.Top};b.Multiline=height>30;b.Height=height;b.ScrollBars=height>30?ScrollBars.Vertical:ScrollBars.None;p.Controls.Add(b);return b;}
        // A duplicate gets " - Cópia" appended to its name so both entries can be told apart.
        var n=Field("Nome",duplicate!=null?old.Name+" - Cópia":old.Name);var c=Field("Categoria / Subcategoria",old.Category);var e=Field("Descrição opcional",old.Description);var t=Field("Comando ou texto (variáveis: {{Nome}})",old.Content,180);
        var fav=new CheckBox{Text="Favorito",Checked=old.Favorite,AutoSize=true};p.Controls.Add(fav);var ok=new Button{Text="Salvar comando",AutoSize=true,BackColor=Teal,ForeColor=Color.White};p.Controls.Add(ok);
        // Name and content must not be blank; otherwise a message is shown and the dialog stays
        // open.
        ok.Click+=(_,_)=>{if(string.IsNullOrWhiteSpace(n.Text)||string.IsNullOrWhiteSpace(t.Text)){MessageBox.Show(f,"Preencha nome e conteúdo.");return;}f.DialogResult=DialogResult.OK;};
        // New entries, duplicates included, start with zero uses and no last-use time, while an
        // edit keeps the usage history. Name and category are trimmed; content and description are
        // stored as typed.
        Theme.Apply(f);if(f.ShowDialog(this)!=DialogResult.OK)return;var entry=new CommandEntry(n.Text.Trim(),t.Text,c.Text.Trim(),e.Text,fav.Checked,i<0?0:old.Count,i<0?null:old.Last);
        // The duplicate check skips the entry being edited (k != i); for a new entry (i = -1)
        // every entry is compared.
        if(data.WarnDuplicate&&data.Items.Where((x,k)=>k!=i).Any(x=>x.Content==entry.Content)&&MessageBox.Show(this,"Conteúdo duplicado. Salvar mesmo assim?","DALNOMEX",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        // New entries go to the end, and their index is passed on so the refresh selects them.
        if(i<0)data.Items.Add(entry);else data.Items[i]=entry;i=i<0?data.Items.Count-1:i;Save();RefreshList(i);
    }
    private void Copy()
    {
        int i=Selected();if(i<0)return;string content=data.Items[i].Content;
        // A variable is text inside {{ }} with no braces or line breaks. Repeated names are
        // merged, so "{{a}} {{a}}" asks for a only once.
        string[] variables=Regex.Matches(content,@"\{\{([^{}\r\n]+)\}\}").Select(m=>m.Groups[1].Value).Distinct().ToArray();
        // O prompt só aparece quando existe pelo menos uma variável no texto.
        if(variables.Length>0){using var f=new Form{Text="Preencher variáveis",Size=new Size(520,440),StartPosition=FormStartPosition.CenterParent,TopMost=TopMost};var page=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(12)};f.Controls.Add(page);
            var fields=new Dictionary<string,TextBox>();
            foreach(string name in variables){page.Controls.Add(new Label{Text=name,AutoSize=true});var field=new TextBox{Width=440};fields[name]=field;page.Controls.Add(field);}
            // Each placeholder is replaced with its field's text, so every occurrence of a name
            // gets the same value. The result box is refreshed on each keystroke.
            string Result()=>Regex.Replace(content,@"\{\{([^{}\r\n]+)\}\}",m=>fields[m.Groups[1].Value].Text);var result=new TextBox{Width=440,Height=100,Multiline=true,ReadOnly=true};page.Controls.Add(result);foreach(TextBox b in fields.Values)b.TextChanged+=(_,_)=>result.Text=Result();result.Text=Result();
            // Closing the prompt without confirming returns before anything is copied or counted.
            var ok=new Button{Text="Copiar resultado",AutoSize=true,DialogResult=DialogResult.OK};page.Controls.Add(ok);Theme.Apply(f);if(f.ShowDialog(this)!=DialogResult.OK)return;content=Result();}
        // With TrackHistory, the use count goes up by one and the last-use time is set to now,
        // replacing the record through with.
        try{Clipboard.SetText(content);if(data.TrackHistory){data.Items[i]=data.Items[i] with{Count=data.Items[i].Count+1,Last=DateTime.Now};Save();}
        // Hides the library unless StayOpen is set. Focus is handed back only if the remembered
        // handle still names a window.
        status.Text=data.CopyNotice?"✓ Comando copiado":"";if(data.CopySound)System.Media.SystemSounds.Asterisk.Play();if(!data.StayOpen)Hide();if(data.ReturnFocus&&IsWindow(previousWindow))SetForegroundWindow(previousWindow);}
        catch(Exception e){Error(e);}
    }
    private void Delete()
    {
        // With ConfirmDelete off, the entry is removed without asking.
        int i=Selected();if(i<0||!writable)return;if(!data.ConfirmDelete||MessageBox.Show(this,"Excluir este comando?","DALNOMEX",MessageBoxButtons.YesNo)==DialogResult.Yes){data.Items.RemoveAt(i);Save();RefreshList();}
    }
    private void MoveItem(int delta)
    {
        // Swaps the selected entry with its neighbour in data.Items order, which can be an entry
        // the current filter hides. The selection follows the moved entry to index b.
        int a=Selected(),b=a+delta;if(!writable||a<0||b<0||b>=data.Items.Count)return;(data.Items[a],data.Items[b])=(data.Items[b],data.Items[a]);Save();RefreshList(b);
    }
    private void Export()
    {using var dialog=new SaveFileDialog{Filter="JSON|*.json",FileName="comandos.json"};
        if(dialog.ShowDialog(this)==DialogResult.OK)try{File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(data));}catch(Exception e){Error(e);}}

    private void Import()
    {
        if(!writable)return;using var dialog=new OpenFileDialog{Filter="JSON|*.json"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        try{var imported=JsonSerializer.Deserialize<LibraryData>(File.ReadAllText(dialog.FileName))??throw new InvalidDataException();
            // Only entries are taken from the file; its preferences are ignored. Nulls, entries
            // with a blank name or content, and any entry whose name, content and category all
            // match an existing one are skipped. Because matches are checked against the growing
            // list, a repeat inside the imported file is added only once.
            foreach(var item in imported.Items)if(item!=null&&!string.IsNullOrWhiteSpace(item.Name)&&!string.IsNullOrWhiteSpace(item.Content)&&!data.Items.Any(x=>x.Name==item.Name&&x.Content==item.Content&&x.Category==item.Category))data.Items.Add(item);Save();RefreshList();}catch(Exception e){Error(e);}
    }

    private void ApplyAppearance()
    {
        // The font size is clamped to 8–16. Setting lastDark here stops the timer from reapplying
        // the same theme on its next tick. Tags are set before Theme.Apply so those labels and
        // code boxes get their colors.
        Theme.Mode=data.Theme;lastDark=Theme.Dark;Font=new Font("Segoe UI",Math.Clamp(data.FontSize,8,16));count.Tag="theme-muted";previewLabel.Tag="theme-muted";status.Tag="theme-accent";preview.Parent!.Tag="theme-code";preview.Tag="theme-code";
        Theme.Apply(this);UpdatePin();
        // The row height grows with the font but never drops below 56: size 12 gives 60, size 10
        // gives 56.
        list.ItemHeight=Math.Max(56,data.FontSize*5);list.Invalidate();
        // Other open forms, such as an open preferences dialog, are themed along with this one.
        foreach(Form form in Application.OpenForms)if(form!=this)Theme.Apply(form);
    }

    /// <summary>
    /// Loads the file on each access and falls back to "Claro" on any failure.
    /// </summary>
    public static string SavedTheme{get{try{return LoadData().Theme;}catch{return "Claro";}}}

    private void Preferences()
    {
        using var f=new Form{Text="Preferências da Biblioteca — dalnomex Quick Access",Size=new Size(560,680),StartPosition=FormStartPosition.CenterParent,TopMost=TopMost,Font=new Font("Segoe UI",10F),BackColor=Color.FromArgb(245,245,245)};
        var page=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(16)};f.Controls.Add(page);
        // Section replaces this variable, so each AddCheck call lands in the most recently created
        // section.
        FlowLayoutPanel section=page;
        void Section(string title){section=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Width=480,BackColor=Color.White,Padding=new(12),Margin=new(0,0,0,10),Tag="theme-surface"};section.Controls.Add(new Label{Tag="theme-accent",Text=title,ForeColor=Teal,Font=new Font("Segoe UI Semibold",11),AutoSize=true});page.Controls.Add(section);}
        // Each box writes its value into data, saves and refreshes the list at once; closing the
        // dialog does not undo any change.
        void AddCheck(string label,bool value,Action<bool> change){var c=new CheckBox{Text=label,Checked=value,AutoSize=true};c.CheckedChanged+=(_,_)=>{change(c.Checked);Save();RefreshList();};section.Controls.Add(c);}
        Section("Inicialização");AddCheck("Abrir biblioteca ao iniciar Quick Access",data.Startup,v=>data.Startup=v);AddCheck("Iniciar biblioteca minimizada",data.StartMinimized,v=>data.StartMinimized=v);
        Section("Janela e posicionamento");AddCheck("Restaurar tamanho e posição",data.RestoreBounds,v=>data.RestoreBounds=v);AddCheck("Memorizar fixação",data.RememberPin,v=>data.RememberPin=v);AddCheck("Memorizar modo compacto",data.RememberCompact,v=>data.RememberCompact=v);AddCheck("Manter biblioteca aberta após copiar",data.StayOpen,v=>data.StayOpen=v);
        Section("Cópia e utilização");AddCheck("Copiar com duplo clique",data.DoubleCopy,v=>data.DoubleCopy=v);AddCheck("Copiar ao pressionar Enter",data.EnterCopy,v=>data.EnterCopy=v);AddCheck("Exibir confirmação discreta de cópia",data.CopyNotice,v=>data.CopyNotice=v);AddCheck("Emitir som ao copiar",data.CopySound,v=>data.CopySound=v);AddCheck("Retornar foco à janela anterior após copiar",data.ReturnFocus,v=>data.ReturnFocus=v);
        Section("Organização");AddCheck("Exibir favoritos primeiro",data.FavoritesFirst,v=>data.FavoritesFirst=v);AddCheck("Memorizar último filtro",data.RememberFilter,v=>data.RememberFilter=v);AddCheck("Exibir prévia na lista",data.ShowPreview,v=>data.ShowPreview=v);AddCheck("Registrar histórico de utilização",data.TrackHistory,v=>data.TrackHistory=v);
        Section("Segurança e armazenamento");AddCheck("Realizar backup automático",data.AutoBackup,v=>data.AutoBackup=v);AddCheck("Confirmar antes de excluir",data.ConfirmDelete,v=>data.ConfirmDelete=v);AddCheck("Avisar sobre comandos duplicados",data.WarnDuplicate,v=>data.WarnDuplicate=v);
        // Changing the theme restyles this window, all other open forms and this dialog, then
        // saves.
        Section("Aparência");var theme=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=220};theme.Items.AddRange(new object[]{"Claro","Escuro","Automático"});theme.SelectedItem=data.Theme;theme.SelectedIndexChanged+=(_,_)=>{data.Theme=(string)theme.SelectedItem!;ApplyAppearance();Theme.Apply(f);Save();};section.Controls.Add(theme);
        section.Controls.Add(new Label{Text="Tamanho da fonte",AutoSize=true});var font=new NumericUpDown{Minimum=8,Maximum=16,Value=Math.Clamp(data.FontSize,8,16)};font.ValueChanged+=(_,_)=>{data.FontSize=(int)font.Value;ApplyAppearance();Save();};section.Controls.Add(font);
        // Copies each public LibraryData property from a fresh default instance, except the items
        // and the saved bounds, so commands and window placement survive the reset.
        var reset=Pill("Restaurar padrões",false);reset.Click+=(_,_)=>{if(MessageBox.Show(f,"Restaurar preferências sem apagar comandos?","DALNOMEX",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;var defaults=new LibraryData();foreach(var property in typeof(LibraryData).GetProperties())if(property.Name!="Items"&&property.Name!="X"&&property.Name!="Y"&&property.Name!="W"&&property.Name!="H")property.SetValue(data,property.GetValue(defaults));
            // The window is unpinned here because TopMost is a form state and not restored from
            // the defaults; the dialog closes after saving.
            TopMost=false;UpdatePin();LayoutMode();ApplyAppearance();Save();RefreshList();f.Close();};page.Controls.Add(reset);
        page.Controls.Add(new Label{Text="Salvamento automático",ForeColor=Teal,AutoSize=true});
        Theme.Apply(f);f.ShowDialog(this);
    }
    public bool StartMinimized=>data.StartMinimized;

    // Superfície arredondada sem sombra.
    private class RoundedPanel:Panel
    {protected override void OnResize(EventArgs e){base.OnResize(e);Round(this);}
        /// <summary>
        /// Only surfaces tagged "theme-surface" get a 1 px inset border; the preview box and others
        /// draw no outline.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Tag as string=="theme-surface"){using var p=new Pen(Theme.Line);e.Graphics.DrawRectangle(p,1,1,Width-3,Height-3);}}}
}
