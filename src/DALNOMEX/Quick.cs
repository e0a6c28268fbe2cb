/*
 * Runs a tray-resident shortcut launcher that keeps its shortcuts in a JSON settings file. A
 * global low-level mouse hook turns a modifier plus right-click into a popup menu of those
 * shortcuts. The hook callback only flags state and posts work through a hidden control to the UI
 * thread, where ShowMenu rebuilds the menu from the shared Settings object. The manager window and
 * the edit dialog change that same object, and each change is followed by Persist, which writes
 * through a temp file and keeps backups. A 50 ms timer and the hook close an open menu when focus
 * leaves it, Escape is held or a click lands outside it. ExitThreadCore releases the hook, timers,
 * tray icon and cached images.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// Derives from ApplicationContext so a message loop runs with no main form; the tray icon is the
/// lasting UI, and ExitThread ends the loop and triggers ExitThreadCore.
/// </summary>
internal class Quick:ApplicationContext{
 /// <summary>
 /// data starts as an empty Settings and is replaced by the deserialized file in the constructor;
 /// 14 is the Win32 id for a low-level mouse hook passed to SetWindowsHookEx.
 /// </summary>
 readonly string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DALNOMEX","QuickAccessPro","settings.json");Settings data=new();const int WH_MOUSE_LL=14;
 /// <summary>
 /// dispatcher is a windowless control whose handle is created in the constructor, so the hook
 /// callback can BeginInvoke onto the UI thread through it. Hook matches the low-level mouse
 /// procedure signature (code, message, pointer to the hook struct).
 /// </summary>
 static readonly Color teal=Color.FromArgb(22,135,123);readonly Control dispatcher=new();delegate IntPtr Hook(int n,IntPtr w,IntPtr l);[DllImport("user32.dll",SetLastError=true)]static extern IntPtr SetWindowsHookEx(int id,Hook cb,IntPtr mod,uint thread);[DllImport("user32.dll")]static extern bool UnhookWindowsHookEx(IntPtr h);[DllImport("user32.dll")]static extern IntPtr CallNextHookEx(IntPtr h,int n,IntPtr w,IntPtr l);[DllImport("user32.dll")]static extern short GetAsyncKeyState(int k);[DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern IntPtr GetModuleHandle(string name);
/// <summary>
/// These calls support menu watching: the foreground window is compared against the window recorded
/// when a menu opened, and IsChild tests whether it belongs to a menu.
/// </summary>
[DllImport("user32.dll")]static extern IntPtr GetForegroundWindow();[DllImport("user32.dll")]static extern bool SetForegroundWindow(IntPtr hwnd);[DllImport("user32.dll")]static extern bool IsChild(IntPtr parent,IntPtr child);
 /// <summary>
 /// icons caches every bitmap built, under "glyph:kind" or "target:..." keys, and ExitThreadCore
 /// disposes them, so callers must not dispose returned images. licenseWatch rechecks once a minute
 /// and menuWatch polls every 50 ms. swallowed is set when the hook eats a modifier
 /// right-button-down, so that the matching button-up is eaten too.
 /// </summary>
 readonly Icon appIcon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)??SystemIcons.Application;readonly Dictionary<string,Image> icons=new();readonly System.Windows.Forms.Timer licenseWatch=new(){Interval=60000},menuWatch=new(){Interval=50};ContextMenuStrip popup;IntPtr hook;Form manager;CommandLibrary library;bool swallowed;
 /// <summary>
 /// menuForeground holds the foreground window captured when the watched menu opened; watchedMenu
 /// is the single menu currently watched, or null.
 /// </summary>
 IntPtr menuForeground;ContextMenuStrip watchedMenu;
 /// <summary>
 /// callback keeps the hook delegate referenced for the object's lifetime, so the garbage collector
 /// cannot reclaim it while native code still calls it.
 /// </summary>
 readonly NotifyIcon tray;readonly Hook callback;
 /// <summary>
 /// Order matters: the dispatcher handle exists before the hook can post to it, and on first run
 /// the examples are seeded and saved at once. Any load or save failure is reported and leaves data
 /// as the in-memory default, and a JSON "null" also becomes a fresh Settings.
 /// </summary>
 public Quick(bool silent){licenseWatch.Tick+=delegate{if(!LicenseGate.Valid()){licenseWatch.Stop();MessageBox.Show("Período experimental encerrado. Abra o aplicativo para ativar.");ExitThread();}};licenseWatch.Start();Theme.Mode=CommandLibrary.SavedTheme;dispatcher.CreateControl();try{if(File.Exists(file))data=JsonSerializer.Deserialize<Settings>(File.ReadAllText(file))??new();else{data.Items.AddRange(Examples());Save();if(!silent)MessageBox.Show("Use Ctrl + botão direito para abrir seus atalhos. Você pode editar, excluir ou adicionar exemplos no gerenciamento.","Bem-vindo ao Quick Access Pro");}}catch(Exception ex){MessageBox.Show("Configuracao nao carregada: "+ex.Message);}
 // The tray menu's Opening handler re-reads the startup and pause state each time it opens. The
 // hook covers all desktop threads (thread id 0); if it fails the tray icon is the only entry
 // point. An existing startup entry is rewritten so it points at the current executable path.
 // silent skips opening the manager.
 tray=new NotifyIcon{Icon=appIcon,Text="DALNOMEX Quick Access Pro V1.6.0",Visible=true};var menu=new ContextMenuStrip();menu.Items.Add("Abrir atalhos",null,delegate{ShowMenu();});menu.Items.Add("Cadastrar atalho",null,delegate{Manage(true);});menu.Items.Add("Gerenciar atalhos",null,delegate{Manage(false);});menu.Items.Add("Biblioteca de Comandos",Glyph("terminal"),delegate{CloseMenus();ShowLibrary();});menu.Items.Add(new ToolStripSeparator());var start=new ToolStripMenuItem("Iniciar com Windows");start.Click+=delegate{SetStartup(!StartupEnabled());};menu.Items.Add(start);var pause=new ToolStripMenuItem("Pausar atalho global");pause.Click+=delegate{data.Paused=!data.Paused;Persist();};menu.Items.Add(pause);menu.Opening+=delegate{Theme.Menu(menu);start.Checked=StartupEnabled();pause.Checked=data.Paused;};menu.Items.Add("Exportar atalhos",null,delegate{Export();});menu.Items.Add("Importar atalhos",null,delegate{Manage(false);MessageBox.Show("Use o botao Importar no gerenciamento.");});menu.Items.Add("Minha licença",null,delegate{LicenseGate.ShowStatus();});menu.Items.Add("Sobre",null,delegate{MessageBox.Show("DALNOMEX Quick Access Pro V1.6.0");});menu.Items.Add("Sair",null,delegate{ExitThread();});tray.ContextMenuStrip=menu;menu.Opened+=delegate{WatchMenu(menu);};menu.Closed+=delegate{StopWatching(menu);};menuWatch.Tick+=delegate{CheckMenu();};tray.DoubleClick+=delegate{Manage();};callback=Mouse;hook=SetWindowsHookEx(WH_MOUSE_LL,callback,GetModuleHandle(null),0);if(hook==IntPtr.Zero)MessageBox.Show("Atalho global indisponivel. Use o icone perto do relogio.");if(StartupEnabled())SetStartup(true);if(!silent)Manage();
 // ShowLibrary assigns library before StartMinimized is read, so library is non-null here.
 if(CommandLibrary.OpenAtStartup){ShowLibrary();if(library.StartMinimized)library.WindowState=FormWindowState.Minimized;}}
 /// <summary>
 /// Only the presence of the Run value counts, not whether its command matches this executable.
 /// </summary>
 bool StartupEnabled(){using var k=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");return k?.GetValue("DALNOMEXQuickAccessPro")!=null;}
 /// <summary>
 /// The command quotes the executable path, which may contain spaces, and appends --startup.
 /// DeleteValue with false does not throw when the value is absent.
 /// </summary>
 void SetStartup(bool enabled){try{using var k=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");if(enabled)k.SetValue("DALNOMEXQuickAccessPro","\""+Application.ExecutablePath+"\" --startup");else k.DeleteValue("DALNOMEXQuickAccessPro",false);}catch(Exception ex){MessageBox.Show(ex.Message);}}
 /// <summary>
 /// Writes compact JSON, unlike Save's indented output; write errors are shown rather than thrown.
 /// </summary>
 void Export(){using var d=new SaveFileDialog{Filter="JSON|*.json",FileName="atalhos.json"};if(d.ShowDialog()==DialogResult.OK)try{File.WriteAllText(d.FileName,JsonSerializer.Serialize(data));}catch(Exception ex){MessageBox.Show(ex.Message);} }
 /// <summary>
 /// Returns clipboard text only when it is a single line of at most 4096 characters and is a fully
 /// qualified path or an absolute http, https, mailto or ms-settings URI. For example "C:\Temp"
 /// passes, while "docs\a.txt" gives null. Clipboard exceptions also yield null.
 /// </summary>
 string Copied(){try{if(!Clipboard.ContainsText())return null;string t=Clipboard.GetText().Trim();if(t.Length>4096||t.Contains('\n'))return null;if(Path.IsPathFullyQualified(t))return t;if(Uri.TryCreate(t,UriKind.Absolute,out var uri)&&new[]{"http","https","mailto","ms-settings"}.Contains(uri.Scheme))return t;}catch{}return null;}
 /// <summary>
 /// Draws a 24x24 glyph once per kind and caches it; the colour is chosen per kind. Kinds with no
 /// case of their own ("pdf", "word", "code", "file", "image", "zip", "sheet") fall to the default
 /// page shape with a folded corner. Image, zip and sheet then add their own marks, and the rest
 /// get two text lines.
 /// </summary>
 Image Glyph(string kind){if(icons.TryGetValue("glyph:"+kind,out var image))return image;Bitmap b=new(24,24);using var g=Graphics.FromImage(b);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;Color c=kind=="folder"?Color.FromArgb(229,172,53):kind=="category"?teal:kind is "terminal" or "web" or "word" ?Color.FromArgb(50,118,181):kind=="pdf"?Color.Firebrick:kind=="sheet"?Color.SeaGreen:kind=="zip"?Color.Peru:kind is "app" or "image"?Color.MediumPurple:Color.SlateGray;using var body=new SolidBrush(c);using var white=new Pen(Color.White,1.7f);using var edge=new Pen(c,1.8f);switch(kind){case "folder":case "category":g.FillRectangle(body,2,5,9,5);g.FillRectangle(body,2,8,20,13);break;case "web":g.FillEllipse(body,2,2,20,20);g.DrawEllipse(white,8,3,8,18);g.DrawLine(white,3,12,21,12);g.DrawArc(white,3,6,18,8,0,180);break;case "terminal":case "app":g.FillRectangle(body,2,4,20,16);g.DrawLine(white,5,8,9,12);g.DrawLine(white,9,12,5,16);g.DrawLine(white,11,16,18,16);break;case "plus":g.DrawLine(edge,12,3,12,21);g.DrawLine(edge,3,12,21,12);break;case "settings":g.DrawEllipse(edge,4,4,16,16);g.DrawEllipse(edge,9,9,6,6);for(int i=0;i<8;i++){double a=i*Math.PI/4;g.DrawLine(edge,12+(float)Math.Cos(a)*8,12+(float)Math.Sin(a)*8,12+(float)Math.Cos(a)*11,12+(float)Math.Sin(a)*11);}break;case "drive":g.FillRectangle(body,2,7,20,12);g.DrawLine(white,5,15,19,15);break;default:g.FillPolygon(body,new[]{new Point(5,2),new Point(15,2),new Point(20,7),new Point(20,22),new Point(5,22)});g.DrawLine(white,15,3,15,8);g.DrawLine(white,15,8,19,8);if(kind=="image")g.DrawLines(white,new[]{new Point(7,18),new Point(11,12),new Point(14,16),new Point(17,11),new Point(19,18)});else if(kind=="zip"){for(int i=5;i<19;i+=3)g.DrawLine(white,11,i,14,i);}else if(kind=="sheet"){g.DrawRectangle(white,8,10,9,9);g.DrawLine(white,12,10,12,19);g.DrawLine(white,8,14,17,14);}else{g.DrawLine(white,8,12,17,12);g.DrawLine(white,8,16,17,16);}
 break;}icons["glyph:"+kind]=b;return b;}
 /// <summary>
 /// The cache key combines icon mode, custom data and resolved target, so changing any of them
 /// builds a new image. The order is custom base64 image, then the associated icon, then
 /// ms-settings or web URIs, directories ("C:\" is its own root, so drive; "C:\Users" is a folder),
 /// terminal executables and other existing .exe files. Only custom and extracted icons go under
 /// the target key; glyphs are cached by Glyph.
 /// </summary>
 Image ShortcutIcon(Shortcut s){try{var target=UniversalPaths.Resolve(s.Target);var key="target:"+s.IconMode+"|"+s.CustomIcon+"|"+target;if(icons.TryGetValue(key,out var existing))return existing;Image custom=null;if(s.IconMode=="custom"&&!string.IsNullOrEmpty(s.CustomIcon)){using var stream=new MemoryStream(Convert.FromBase64String(s.CustomIcon));using var image=Image.FromStream(stream);custom=new Bitmap(image,24,24);}else if(s.IconMode=="original"&&File.Exists(target))using(var icon=Icon.ExtractAssociatedIcon(target))if(icon!=null)custom=icon.ToBitmap();if(custom!=null){icons[key]=custom;return custom;}if(Uri.TryCreate(target,UriKind.Absolute,out var uri)&&!uri.IsFile){if(uri.Scheme=="ms-settings")return Glyph("settings");if(new[]{"http","https","mailto"}.Contains(uri.Scheme))return Glyph("web");}if(Directory.Exists(target))return Glyph(Path.GetPathRoot(target)==target?"drive":"folder");string ext=Path.GetExtension(target).ToLowerInvariant();if(new[]{"powershell.exe","pwsh.exe","cmd.exe","wt.exe"}.Contains(Path.GetFileName(target).ToLowerInvariant()))return Glyph("terminal");if(ext==".exe"&&File.Exists(target))using(var icon=Icon.ExtractAssociatedIcon(target))if(icon!=null){custom=icon.ToBitmap();icons[key]=custom;return custom;}
  // Maps the extension to a glyph kind; an empty extension, such as a folder path that does not
  // exist, still shows the folder glyph. Any exception above, for example invalid base64, falls
  // back to the file glyph.
  string category=ext switch{".pdf"=>"pdf",".xls" or ".csv" or ".xlsx"=>"sheet",".doc" or ".docx"=>"word",".zip" or ".rar" or ".7z"=>"zip",".gif" or ".bmp" or ".png" or ".jpg" or ".jpeg"=>"image",".exe" or ".msi"=>"app",".ps1" or ".bat" or ".cmd" or ".cs" or ".js" or ".py"=>"code",""=>"folder",_=>"file"};return Glyph(category);}
  catch{return Glyph("file");}}
 /// <summary>
 /// Suggests a name: the host for a non-file URI, otherwise the last path segment after trimming a
 /// trailing separator, so "C:\Docs\" gives "Docs"; a blank result uses the whole target. After
 /// saving, an open manager is closed and rebuilt so its list shows the new item.
 /// </summary>
 void AddCopied(string target){string name=Uri.TryCreate(target,UriKind.Absolute,out var uri)&&!uri.IsFile?uri.Host:Path.GetFileName(target.TrimEnd(Path.DirectorySeparatorChar));var s=Dialog(new Shortcut(string.IsNullOrWhiteSpace(name)?target:name,target,"",false,null));if(s!=null){data.Items.Add(s);Persist();if(manager!=null&&!manager.IsDisposed)manager.Close();Manage();}}
 /// <summary>
 /// Keeps defaults whose target is outside the app's own URI scheme, and scheme targets only when
 /// Available reports them usable. Each copy is created with its confirmation flag set to false.
 /// </summary>
 static List<Shortcut> Examples()=>UniversalPaths.Defaults().Where(x=>!x.Target.StartsWith("dalnomex://")||UniversalPaths.Available(x.Target)).Select(x=>new Shortcut(x.Name,x.Target,x.Category,x.Favorite,false)).ToList();
 /// <summary>
 /// Writes to a .tmp file first and only then replaces the settings file, so a failed write leaves
 /// the old file in place. Before the replace, the current file is copied to .bak and, once per
 /// calendar day, into Backups; later saves that day keep the first copy. Exceptions propagate to
 /// the caller.
 /// </summary>
 void Save(){Directory.CreateDirectory(Path.GetDirectoryName(file));var temp=file+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(data,new JsonSerializerOptions{WriteIndented=true}));if(File.Exists(file)){File.Copy(file,file+".bak",true);var backups=Path.Combine(Path.GetDirectoryName(file),"Backups");Directory.CreateDirectory(backups);var backup=Path.Combine(backups,DateTime.Now.ToString("yyyy-MM-dd")+".json");if(!File.Exists(backup))File.Copy(file,backup);}File.Move(temp,file,true);}
 /// <summary>
 /// Wraps Save for UI handlers, so a disk error shows a message instead of escaping an event
 /// handler.
 /// </summary>
 void Persist(){try{Save();}catch(Exception ex){MessageBox.Show(ex.Message,"Erro ao salvar");}}
 /// <summary>
 /// Hit-tests a screen point against a visible menu and, recursively, its open submenus; hidden
 /// menus never count.
 /// </summary>
 static bool ContainsPoint(ToolStripDropDown menu,Point point){if(!menu.Visible)return false;if(menu.Bounds.Contains(point))return true;foreach(ToolStripItem item in menu.Items)if(item is ToolStripDropDownItem child&&child.HasDropDownItems&&ContainsPoint(child.DropDown,point))return true;return false;}
 /// <summary>
 /// Same recursion as ContainsPoint but by window handle. The IsHandleCreated check avoids forcing
 /// creation of a handle just to compare it.
 /// </summary>
 static bool ContainsWindow(ToolStripDropDown menu,IntPtr hwnd){if(!menu.Visible||hwnd==IntPtr.Zero)return false;if(menu.IsHandleCreated&&(menu.Handle==hwnd||IsChild(menu.Handle,hwnd)))return true;foreach(ToolStripItem item in menu.Items)if(item is ToolStripDropDownItem child&&child.HasDropDownItems&&ContainsWindow(child.DropDown,hwnd))return true;return false;}
 /// <summary>
 /// Only one menu is watched at a time: opening a second closes the first. The foreground window is
 /// captured now so CheckMenu can spot a later focus change.
 /// </summary>
 void WatchMenu(ContextMenuStrip menu){if(watchedMenu!=null&&watchedMenu!=menu)watchedMenu.Close();watchedMenu=menu;menuForeground=GetForegroundWindow();menuWatch.Start();}
 /// <summary>
 /// Stops only when the closing menu is the one watched, so a late Closed event from an old menu
 /// cannot cancel watching of a newer one.
 /// </summary>
 void StopWatching(ContextMenuStrip menu){if(watchedMenu==menu){watchedMenu=null;menuWatch.Stop();}}
 /// <summary>
 /// Drops watching once the menu is gone or hidden. Otherwise closes it when Escape is down (high
 /// bit 0x8000) or when focus moved to a window that is neither the recorded one nor part of the
 /// menu, for example after Alt+Tab to another application.
 /// </summary>
 void CheckMenu(){var menu=watchedMenu;if(menu==null||menu.IsDisposed||!menu.Visible){watchedMenu=null;menuWatch.Stop();return;}var foreground=GetForegroundWindow();if((GetAsyncKeyState(0x1B)&0x8000)!=0||(foreground!=IntPtr.Zero&&foreground!=menuForeground&&!ContainsWindow(menu,foreground)))menu.Close();}
 /// <summary>
 /// Closes both the shortcut popup and the tray menu, so the two are never open together.
 /// </summary>
 void CloseMenus(){popup?.Close();tray.ContextMenuStrip?.Close();}
 /// <summary>
 /// A negative code must be passed straight on. An unrecognised Modifier maps to Ctrl. A
 /// right-button-down with the modifier held (and not paused) returns 1 so other programs never see
 /// it; its button-up is eaten even if the modifier was released, and only then is the menu shown.
 /// Any other button-down while a menu is watched reads the screen point from the hook struct and
 /// closes that captured menu if the click lies outside it. All UI work is posted so the callback
 /// returns quickly.
 /// </summary>
 IntPtr Mouse(int n,IntPtr w,IntPtr l){if(n>=0){int message=w.ToInt32();int key=data.Modifier=="Alt"?0x12:data.Modifier=="Shift"?0x10:0x11;if(!data.Paused&&message==0x0204&&(GetAsyncKeyState(key)&0x8000)!=0){swallowed=true;dispatcher.BeginInvoke(new Action(CloseMenus));return (IntPtr)1;}if(message==0x0205&&swallowed){swallowed=false;dispatcher.BeginInvoke(new Action(ShowMenu));return (IntPtr)1;}if(message is 0x0201 or 0x0204 or 0x0207 or 0x020B){var menu=watchedMenu;if(menu!=null){Point point=new(Marshal.ReadInt32(l,0),Marshal.ReadInt32(l,4));dispatcher.BeginInvoke(new Action(()=>{if(!menu.IsDisposed&&menu.Visible&&!ContainsPoint(menu,point))menu.Close();}));}}}
   // Hands every event that was not eaten to the next hook in the chain.
   return CallNextHookEx(hook,n,w,l);}
 /// <summary>
 /// Asks by default only for fully qualified paths with an executable, script or shortcut
 /// extension, for example "C:\tools\x.ps1". URLs, relative paths and resolution errors give false.
 /// </summary>
 static bool DefaultConfirmation(string target){try{string resolved=UniversalPaths.Resolve(target);return Path.IsPathFullyQualified(resolved)&&new[]{".exe",".bat",".cmd",".ps1",".msi",".lnk",".url",".vbs",".js",".scr",".com"}.Contains(Path.GetExtension(resolved).ToLowerInvariant());}catch{return false;}}
 /// <summary>
 /// An explicit true or false on the shortcut wins; null falls back to the extension rule.
 /// </summary>
 static bool NeedsConfirmation(Shortcut s)=>s.ConfirmBeforeOpen??DefaultConfirmation(s.Target);
 /// <summary>
 /// Accepts only fully qualified paths that exist, the four URI schemes, or the literal
 /// "shell:MyComputerFolder". The confirmation defaults to No. A .ps1 runs through powershell.exe
 /// -NoProfile -File without shell execute, so the file's association is not used; the special
 /// folder goes through explorer.exe and everything else is shell-executed. Errors are shown in a
 /// message box.
 /// </summary>
 void Open(Shortcut s){try{string target=UniversalPaths.Resolve(s.Target);var isPath=Path.IsPathFullyQualified(target);var isUri=Uri.TryCreate(target,UriKind.Absolute,out var uri)&&new[]{"http","https","mailto","ms-settings"}.Contains(uri.Scheme);if(!isPath&&!isUri&&target!="shell:MyComputerFolder")throw new Exception("Endereco nao suportado. Use caminho absoluto ou URL.");if(isPath&&!File.Exists(target)&&!Directory.Exists(target))throw new Exception("Local nao encontrado.");if(NeedsConfirmation(s)&&MessageBox.Show("Abrir este atalho?\n"+s.Name+"\n"+target,"Confirmar",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;if(Path.GetExtension(target).Equals(".ps1",StringComparison.OrdinalIgnoreCase)&&isPath)Process.Start(new ProcessStartInfo("powershell.exe"){UseShellExecute=false,ArgumentList={"-NoProfile","-File",target}});else if(target=="shell:MyComputerFolder")Process.Start(new ProcessStartInfo("explorer.exe",target){UseShellExecute=true});else Process.Start(new ProcessStartInfo(target){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(ex.Message,"DALNOMEX");}}
 /// <summary>
 /// Doubling "&amp;" keeps names from being read as menu mnemonics. Targets in the app's URI scheme
 /// show the resolved location in the tooltip. Menus close before Open runs, so any confirmation
 /// box is not hidden behind them.
 /// </summary>
 ToolStripMenuItem Item(Shortcut s){var m=new ToolStripMenuItem(s.Name.Replace("&","&&"));m.Click+=delegate{CloseMenus();Open(s);};m.ToolTipText=s.Target.StartsWith("dalnomex://")?s.Target+" → "+UniversalPaths.Resolve(s.Target):s.Target;m.Image=ShortcutIcon(s);return m;}
 /// <summary>
 /// Rebuilt on every show. Layout is title, search box, a Results submenu hidden until text is
 /// typed, favourites, then categories; favourites also appear in their category. "Work / Reports"
 /// splits and trims into nested submenus, reused by text when Tag is "category". The search
 /// matches name, target and category case-insensitively, and Enter opens the first result.
 /// SetForegroundWindow runs before WatchMenu, so the recorded foreground reflects that request.
 /// </summary>
 void ShowMenu(){CloseMenus();popup?.Dispose();popup=new ContextMenuStrip{ShowImageMargin=true,Font=new Font("Segoe UI",10)};popup.Items.Add(new ToolStripLabel("dalnomex Quick Access"){ForeColor=teal});var search=new ToolStripTextBox{ToolTipText="Pesquisar atalhos"};popup.Items.Add(search);var results=new ToolStripMenuItem("Resultados");popup.Items.Add(results);results.Visible=false;search.TextChanged+=(_,e)=>{results.DropDownItems.Clear();foreach(var s in data.Items.Where(s=>(s.Name+" "+s.Target+" "+s.Category).Contains(search.Text,StringComparison.OrdinalIgnoreCase)))results.DropDownItems.Add(Item(s));results.Visible=search.Text.Length>0;};search.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter&&results.DropDownItems.Count>0){e.SuppressKeyPress=true;results.DropDownItems[0].PerformClick();popup?.Close();}};foreach(var s in data.Items.Where(s=>s.Favorite))popup.Items.Add(Item(s));popup.Items.Add(new ToolStripSeparator());foreach(var group in data.Items.GroupBy(s=>s.Category)){if(string.IsNullOrWhiteSpace(group.Key)){foreach(var s in group)popup.Items.Add(Item(s));continue;}var items=popup.Items;foreach(var part in group.Key.Split('/',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)){var menu=items.OfType<ToolStripMenuItem>().FirstOrDefault(x=>x.Tag as string=="category"&&x.Text==part);if(menu==null)items.Add(menu=new ToolStripMenuItem(part){Tag="category",Image=Glyph("category")});items=menu.DropDownItems;}foreach(var s in group)items.Add(Item(s));}popup.Items.Add(new ToolStripSeparator());var copied=Copied();if(copied!=null)popup.Items.Add("Cadastrar endereco copiado",null,delegate{CloseMenus();AddCopied(copied);});popup.Items.Add("Biblioteca de Comandos",Glyph("terminal"),delegate{CloseMenus();ShowLibrary();});popup.Items.Add("Adicionar atalho",Glyph("plus"),delegate{CloseMenus();Manage(true);});popup.Items.Add("Gerenciar atalhos",Glyph("settings"),delegate{CloseMenus();Manage();});popup.AutoClose=true;popup.Opened+=delegate{SetForegroundWindow(popup.Handle);WatchMenu(popup);};popup.Closed+=delegate{if(popup!=null)StopWatching(popup);};Theme.Menu(popup);popup.Show(Cursor.Position);}
 /// <summary>
 /// Reuses the library window unless it was disposed, and restores it if minimized before
 /// activating it.
 /// </summary>
 void ShowLibrary(){if(library==null||library.IsDisposed)library=new CommandLibrary(appIcon);library.Show();if(library.WindowState==FormWindowState.Minimized)library.WindowState=FormWindowState.Normal;library.Activate();}
 /// <summary>
 /// Only one manager exists. If it is already open, an add runs the dialog and then closes and
 /// rebuilds the window, because its refresh function belongs to the old instance. A new manager
 /// stacks a title, the shortcut list and a footer.
 /// </summary>
 void Manage(bool add=false){if(manager!=null&&!manager.IsDisposed){manager.Activate();if(add){var added=Dialog(new Shortcut("","",""));if(added!=null){data.Items.Add(added);Persist();manager.Close();Manage();}}return;}manager=new(){Icon=appIcon,Text="dalnomex Quick Access — Gerenciar atalhos",Size=new(850,650),MinimumSize=new(650,520),StartPosition=FormStartPosition.CenterScreen,Font=new("Segoe UI",10)};var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new(16)};p.RowStyles.Add(new(SizeType.AutoSize));p.RowStyles.Add(new(SizeType.Percent,100));p.RowStyles.Add(new(SizeType.AutoSize));manager.Controls.Add(p);var title=new Label{Text="dalnomex Quick Access  |  Meus atalhos",ForeColor=teal,Font=new("Segoe UI",18,FontStyle.Bold),AutoSize=true};
  // Owner-drawn rows take their icon from data.Items by the same index, which relies on refresh
  // adding items in data order. The bounds check guards against the two lists differing.
  p.Controls.Add(title);var list=new ListBox{Dock=DockStyle.Fill,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=30};list.DrawItem+=(a,e)=>{using var brush=new SolidBrush((e.State&DrawItemState.Selected)!=0?Theme.Selected:Theme.Surface);e.Graphics.FillRectangle(brush,e.Bounds);if(e.Index>=0&&e.Index<data.Items.Count){e.Graphics.DrawImage(ShortcutIcon(data.Items[e.Index]),e.Bounds.X+3,e.Bounds.Y+3,24,24);TextRenderer.DrawText(e.Graphics,list.Items[e.Index].ToString(),e.Font,new Rectangle(e.Bounds.X+32,e.Bounds.Y,e.Bounds.Width-32,e.Bounds.Height),Theme.Text,TextFormatFlags.VerticalCenter);}e.DrawFocusRectangle();};p.Controls.Add(list);
   // The footer stacks the action buttons above the options row; both flow panels wrap on narrow
   // windows.
   var foot=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=1,RowCount=2};p.Controls.Add(foot);var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};foot.Controls.Add(panel);var options=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};foot.Controls.Add(options);
  // Rebuilds the display list from data.Items in order, keeping list index equal to data index for
  // every handler below.
  void refresh(){list.Items.Clear();foreach(var s in data.Items)list.Items.Add((s.Favorite?"★ ":"")+s.Name+"  |  "+s.Category+"  |  "+s.Target);}
  // Only the "Adicionar" button gets a Tag value. doEdit replaces the item at the selected index
  // with the Shortcut the dialog returns; cancel, or Editar with no selection, changes nothing.
  void addButton(string text,Action action){var b=new Button{Text=text,AutoSize=true,Height=35,Margin=new(4),Tag=text=="Adicionar"?"theme-primary":null};b.Click+=(_,__)=>action();panel.Controls.Add(b);}void doEdit(bool isNew){int i=list.SelectedIndex;if(!isNew&&i<0)return;var s=Dialog(isNew?new("","",""):data.Items[i]);if(s==null)return;if(isNew)data.Items.Add(s);else data.Items[i]=s;Persist();refresh();}
  // Excluir removes the entry only after a Yes. move swaps neighbours and reselects the moved
  // item; moving index 0 up gives j = -1 and returns without change.
  addButton("Adicionar",()=>doEdit(true));addButton("Editar",()=>doEdit(false));addButton("Abrir",()=>{if(list.SelectedIndex>=0)Open(data.Items[list.SelectedIndex]);});addButton("Excluir atalho",()=>{int i=list.SelectedIndex;if(i>=0&&MessageBox.Show("Remover somente o atalho?","DALNOMEX",MessageBoxButtons.YesNo)==DialogResult.Yes){data.Items.RemoveAt(i);Persist();refresh();}});void move(int delta){int i=list.SelectedIndex,j=i+delta;if(i<0||j<0||j>=data.Items.Count)return;(data.Items[i],data.Items[j])=(data.Items[j],data.Items[i]);Persist();refresh();list.SelectedIndex=j;}addButton("Subir",()=>move(-1));addButton("Descer",()=>move(1));
   // Exemplos adds only defaults whose target is not Equivalent to an existing one, so repeated
   // clicks do not duplicate and user items stay.
   addButton("Exportar",()=>{using var d=new SaveFileDialog{Filter="JSON|*.json",FileName="atalhos.json"};if(d.ShowDialog()==DialogResult.OK)try{File.WriteAllText(d.FileName,JsonSerializer.Serialize(data));}catch(Exception ex){MessageBox.Show(ex.Message);} });addButton("Exemplos",()=>{foreach(var example in Examples())if(!data.Items.Any(x=>UniversalPaths.Equivalent(x.Target,example.Target)))data.Items.Add(example);Persist();refresh();MessageBox.Show("Exemplos disponíveis adicionados sem remover seus atalhos.");});
  // Merges instead of replacing: nulls, blank names or targets, and items equal to an existing one
  // on name, target, category and favourite are skipped. A file that deserializes to null raises
  // an error that is shown.
  addButton("Importar",()=>{using var d=new OpenFileDialog{Filter="JSON|*.json"};if(d.ShowDialog()==DialogResult.OK)try{var imported=JsonSerializer.Deserialize<Settings>(File.ReadAllText(d.FileName))??throw new Exception("Arquivo invalido");foreach(var s in imported.Items)if(s!=null&&!string.IsNullOrWhiteSpace(s.Name)&&!string.IsNullOrWhiteSpace(s.Target)&&!data.Items.Any(a=>a.Name==s.Name&&a.Target==s.Target&&a.Category==s.Category&&a.Favorite==s.Favorite))data.Items.Add(s);Persist();refresh(); }catch(Exception ex){MessageBox.Show(ex.Message);} });
  // The selected text becomes data.Modifier, which the hook reads on every mouse event, so the
  // change applies without a restart. A saved value not in the list leaves the combo empty.
  var combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};combo.Items.AddRange(new object[]{"Ctrl","Alt","Shift"});combo.SelectedItem=data.Modifier;combo.SelectedIndexChanged+=(_,__)=>{data.Modifier=combo.Text;Persist();};options.Controls.Add(new Label{Text="Botão direito +",AutoSize=true,Margin=new(3,8,3,3)});options.Controls.Add(combo);
  // Checked is set before the handler is attached, so loading the box does not rewrite the
  // registry. When add is true the dialog opens right after the manager is shown.
  var startup=new CheckBox{Text="Iniciar com Windows",AutoSize=true};startup.Checked=StartupEnabled();startup.CheckedChanged+=(_,e)=>SetStartup(startup.Checked);options.Controls.Add(startup);list.DoubleClick+=delegate{doEdit(false);};refresh();Theme.Apply(manager);manager.Show();if(add)doEdit(true);}
 /// <summary>
 /// Modal editor; Field adds a label and text box to the vertical layout and returns the box. The
 /// universal picker lists only defaults in the app's URI scheme, and choosing one fills the target
 /// and, if blank, the name.
 /// </summary>
 Shortcut Dialog(Shortcut s){using var f=new Form{Icon=appIcon,Text="Cadastrar atalho",Size=new(680,530),StartPosition=FormStartPosition.CenterParent,Font=new("Segoe UI",10)};var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,AutoScroll=true,Padding=new(15)};f.Controls.Add(p);TextBox Field(string label,string value){p.Controls.Add(new Label{Text=label,AutoSize=true});TextBox txt=new(){Text=value,Dock=DockStyle.Top};p.Controls.Add(txt);return txt;}TextBox n=Field("Nome",s.Name),t=Field("Endereco (site, pasta ou arquivo)",s.Target);var pickers=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true};p.Controls.Add(pickers);Button universal=new(){Text="Destino universal",AutoSize=true};pickers.Controls.Add(universal);universal.Click+=delegate{using var pick=new Form{Text="Destino universal",Width=470,Height=400,StartPosition=FormStartPosition.CenterParent};var choices=UniversalPaths.Defaults().Where(x=>x.Target.StartsWith("dalnomex://")).ToArray();var items=new ListBox{Dock=DockStyle.Fill};foreach(var choice in choices)items.Items.Add(choice.Name);pick.Controls.Add(items);var ok=new Button{Text="Selecionar",Dock=DockStyle.Bottom,Height=38};pick.Controls.Add(ok);ok.Click+=delegate{if(items.SelectedIndex<0)return;var choice=choices[items.SelectedIndex];t.Text=choice.Target;if(string.IsNullOrWhiteSpace(n.Text))n.Text=choice.Name;pick.DialogResult=DialogResult.OK;};pick.ShowDialog(f);};Button folder=new(){Text="Procurar pasta",AutoSize=true};folder.Click+=delegate{using var dlg=new FolderBrowserDialog();if(dlg.ShowDialog()==DialogResult.OK)t.Text=dlg.SelectedPath;};pickers.Controls.Add(folder);Button file=new(){Text="Procurar arquivo",AutoSize=true};file.Click+=delegate{using var dlg=new OpenFileDialog();if(dlg.ShowDialog()==DialogResult.OK)t.Text=dlg.FileName;};pickers.Controls.Add(file);TextBox c=Field("Categoria / Subcategoria (separe com /)",s.Category);
   // The confirmation box follows DefaultConfirmation as the target is typed, until the user
   // clicks it or the shortcut already holds an explicit value. Icon mode indexes are 0 auto, 1
   // original, 2 custom.
   CheckBox fav=new(){Text="Favorito",Checked=s.Favorite,AutoSize=true},confirm=new(){Text="Perguntar antes de abrir",Checked=NeedsConfirmation(s),AutoSize=true};bool confirmationEdited=false;confirm.Click+=delegate{confirmationEdited=true;};t.TextChanged+=delegate{if(!confirmationEdited&&!s.ConfirmBeforeOpen.HasValue)confirm.Checked=DefaultConfirmation(t.Text);};var optionPanel=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true};p.Controls.Add(optionPanel);optionPanel.Controls.Add(fav);optionPanel.Controls.Add(confirm);p.Controls.Add(new Label{Text="Icone do atalho",AutoSize=true});var iconPanel=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};p.Controls.Add(iconPanel);var mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=245};mode.Items.AddRange(new object[]{"Identificar automaticamente","Icone original do arquivo","Icone personalizado"});mode.SelectedIndex=s.IconMode=="custom"?2:s.IconMode=="original"?1:0;iconPanel.Controls.Add(mode);string custom=s.CustomIcon;Button chooseIcon=new(){Text="Escolher icone",AutoSize=true};iconPanel.Controls.Add(chooseIcon);var preview=new PictureBox{Width=28,Height=28,SizeMode=PictureBoxSizeMode.Zoom};iconPanel.Controls.Add(preview);
   // updateIcon previews through ShortcutIcon using a temporary Shortcut. A chosen image is
   // resized to 32x32, stored as base64 PNG and switches mode to custom; the menu later draws it
   // at 24x24. The result is a new trimmed Shortcut whose confirmation is always explicit, or null
   // on cancel.
   void updateIcon(){preview.Image=ShortcutIcon(new(n.Text,t.Text,c.Text,fav.Checked,confirm.Checked,mode.SelectedIndex==2?"custom":mode.SelectedIndex==1?"original":"auto",custom));}chooseIcon.Click+=delegate{using var o=new OpenFileDialog{Filter="Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.ico"};if(o.ShowDialog()!=DialogResult.OK)return;try{using var source=Image.FromFile(o.FileName);using var bitmap=new Bitmap(source,32,32);using var stream=new MemoryStream();bitmap.Save(stream,ImageFormat.Png);custom=Convert.ToBase64String(stream.ToArray());mode.SelectedIndex=2;updateIcon();}catch(Exception ex){MessageBox.Show(ex.Message);}};mode.SelectedIndexChanged+=(_,__)=>updateIcon();t.TextChanged+=(_,__)=>updateIcon();updateIcon();Button save=new(){Text="Salvar atalho",BackColor=teal,ForeColor=Color.White,AutoSize=true};p.Controls.Add(save);save.Click+=delegate{if(string.IsNullOrWhiteSpace(n.Text)||string.IsNullOrWhiteSpace(t.Text)){MessageBox.Show("Preencha nome e endereco.");return;}f.DialogResult=DialogResult.OK;};f.AcceptButton=save;Theme.Apply(f);return f.ShowDialog(manager!=null&&!manager.IsDisposed?manager:null)==DialogResult.OK?new Shortcut(n.Text.Trim(),t.Text.Trim(),c.Text.Trim(),fav.Checked,confirm.Checked,mode.SelectedIndex==2?"custom":mode.SelectedIndex==1?"original":"auto",custom):null;}
 /// <summary>
 /// Stops the timers and unhooks before disposing the tray icon, cached images and dispatcher, so
 /// no timer tick or hook callback reaches disposed objects.
 /// </summary>
 protected override void ExitThreadCore(){licenseWatch.Stop();licenseWatch.Dispose();library?.Close();menuWatch.Stop();menuWatch.Dispose();watchedMenu=null;if(hook!=IntPtr.Zero)UnhookWindowsHookEx(hook);tray.Visible=false;tray.Dispose();popup?.Dispose();foreach(var icon in icons.Values)icon.Dispose();dispatcher.Dispose();base.ExitThreadCore();}
}
