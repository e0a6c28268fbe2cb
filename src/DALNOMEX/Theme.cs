using Microsoft.Win32;
/// <summary>
/// Light and dark colours for every window and menu of the program. Mode holds LibraryData.Theme:
/// "Claro", "Escuro" or "Automático"; the last follows AppsUseLightTheme (0 means dark), read again
/// on each access so that a change of the system setting shows at the next read.
/// </summary>
internal static class Theme
{
    public static string Mode{get;set;}="Claro";
    public static bool Dark{get{if(Mode!="Automático")return Mode=="Escuro";try{using var k=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");return k?.GetValue("AppsUseLightTheme") is 0;}catch{return false;}}}
    static Color Pick(string light,string dark)=>FromHex(Dark?dark:light);
    public static Color Accent=>Pick("16877B","3DBFAF");public static Color Primary=>Pick("16877B","1F9D8F");public static Color Button=>Pick("E6EAEB","343C42");
    public static Color Text=>Pick("2D3741","E6EAEC");public static Color Muted=>Pick("6B7780","9AA5AD");public static Color Line=>Pick("DDE2E5","3A434A");
    public static Color Selected=>Pick("DCEFEC","1F4A45");public static Color Surface=>Pick("FFFFFF","252B30");static Color Back=>Pick("F5F5F5","1B2024");
    /// <summary>"RRGGBB" to an opaque colour.</summary>
    public static Color FromHex(string hex)=>Color.FromArgb(255,Color.FromArgb(Convert.ToInt32(hex,16)));
    /// <summary>
    /// Colours c and its children by the role in each Tag; untagged windows, panels, lists, boxes and
    /// buttons get the plain colours, and labels and check boxes their parent's background.
    /// </summary>
    public static void Apply(Control c)
    {
        var back=c.Parent?.BackColor??Back;
        (Color,Color)? colors=(c.Tag as string) switch{"theme-primary" or "theme-pin"=>(Primary,Color.White),"theme-secondary"=>(Button,Text),"theme-surface"=>(Surface,Text),"theme-muted"=>(back,Muted),"theme-accent"=>(back,Accent),"theme-code"=>(Pick("202830","12171B"),FromHex("F0FFF0")),
            _=>c is Form or Panel?(Back,Text):c is TextBoxBase or ListBox or ComboBox or UpDownBase?(Surface,Text):c is Button?(Button,Text):c is Label or CheckBox?(back,Text):null};
        if(colors is var (b,f)){c.BackColor=b;c.ForeColor=f;}
        foreach(Control child in c.Controls)Apply(child);
    }
    /// <summary>Colours a menu and, through their drop-downs, its submenus; labels keep the accent.</summary>
    public static void Menu(ToolStrip menu)
    {
        menu.BackColor=Surface;menu.ForeColor=Text;
        foreach(ToolStripItem item in menu.Items){item.BackColor=Surface;item.ForeColor=item is ToolStripLabel?Accent:Text;if(item is ToolStripDropDownItem d)Menu(d.DropDown);}
    }
}
