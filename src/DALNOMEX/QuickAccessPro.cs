/*
 * Decides whether the program may run, either through a signed license file or through a 30-day
 * trial. A license token is a base64 payload and a base64 signature, checked against an embedded
 * RSA public key and then matched to a product string and to a hash of this machine's MachineGuid.
 * The trial start and last-seen times are kept in three copies (one registry value and two JSON
 * files). Each Days call merges and rewrites all three. Dialog builds a status form that shows the
 * device code and accepts a pasted license, and its OK or Cancel result is what Allow returns.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
internal static class LicenseGate
{
    /// <summary>
    /// Both files sit under the per-user local application data folder, and Dir must exist before
    /// either is written.
    /// </summary>
    static readonly string Dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DALNOMEX","QuickAccessPro"),License=Path.Combine(Dir,"license.txt"),Trial=Path.Combine(Dir,"trial.json");
    static readonly Color Accent=Color.FromArgb(22,135,123);
    /// <summary>
    /// Hashing a fixed prefix plus the MachineGuid gives a 64-character uppercase hex code that
    /// stays the same on one machine. It throws when the key or value is absent.
    /// </summary>
    static string Device(){using var k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DALNOMEX-QA-PRO|"+(k?.GetValue("MachineGuid") as string ?? throw new Exception("Identificador indisponível.")))));}
    /// <summary>
    /// Checks run in order: shape, signature, product, then device. The first failing step sets a
    /// user-facing error and returns null, and the signature covers the decoded payload bytes that
    /// are also deserialized.
    /// </summary>
    static Grant? Validate(string token,out string error){
        error="";
        try
        {
            // There must be exactly one dot: "AAA.BBB" splits into payload and signature, while a
            // token with zero or two dots is rejected before any decoding.
            var p=token.Trim().Split('.');if(p.Length!=2){error="Formato incompleto. Copie a licença inteira.";return null;}
            var data=Convert.FromBase64String(p[0]);using var rsa=RSA.Create();
            // The key comes from an embedded resource named public.pem. If that stream is missing,
            // the exception falls into the generic catch.
            using var key=typeof(LicenseGate).Assembly.GetManifestResourceStream("public.pem")!;using var reader=new StreamReader(key);rsa.ImportFromPem(reader.ReadToEnd());
            if(!rsa.VerifyData(data,Convert.FromBase64String(p[1]),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)){error="Assinatura inválida. Solicite a licença original ao vendedor.";return null;}
            var g=JsonSerializer.Deserialize<Grant>(data);if(g?.Product!="DALNOMEX-QA-PRO"){error="Licença de outro produto.";return null;}
            // The grant must carry exactly the hash that Device computes on this machine.
            if(g.Device!=Device()){error="Licença vinculada a outro computador.";return null;}return g;
        }catch(FormatException){error="Código incompleto ou caracteres inválidos.";return null;}
        catch{error="Não foi possível verificar a licença.";return null;}
    }
    static bool Verify(string token)=>Validate(token,out var _)!=null;
    /// <summary>
    /// Grant is the signed JSON payload, and Clock stores Unix seconds for the first trial start
    /// and the latest time seen.
    /// </summary>
    record Grant(string Product,string Customer,string Device);record Clock(long Start,long Last);
    /// <summary>
    /// Returns the remaining trial days in 0..30, or 0 when anything fails, including an unreadable
    /// record.
    /// </summary>
    static int Days(){try
    {
        Directory.CreateDirectory(Dir);var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();using var registry=Registry.CurrentUser.CreateSubKey(@"Software\DALNOMEX\QuickAccessPro")!;
        var local=registry.GetValue("Trial") as string;var roaming=File.Exists(Trial)?File.ReadAllText(Trial):null;
        var profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DALNOMEX","Evaluation","QuickAccessPro.json");var file=File.Exists(profile)?File.ReadAllText(profile):null;
        // Every copy that exists must parse. A copy holding JSON null throws here, so the catch
        // returns 0.
        var records=new[]{local,roaming,file}.Where(x=>x!=null).Select(x=>JsonSerializer.Deserialize<Clock>(x!)??throw new Exception()).ToArray();
        // Merging takes the earliest start and the latest last-seen across all copies, so deleting
        // one copy does not reset the trial. A clock more than 300 seconds behind last-seen, or a
        // start more than 300 seconds ahead of now, gives 0.
        var first=records.Length==0?now:records.Min(x=>x.Start);var last=records.Length==0?now:records.Max(x=>x.Last);if(now<last-300||first>now+300)return 0;
        // All three copies are rewritten with last-seen advanced to now, which keeps them in step
        // for the next call.
        var saved=JsonSerializer.Serialize(new Clock(first,Math.Max(now,last)));File.WriteAllText(Trial,saved);registry.SetValue("Trial",saved);Directory.CreateDirectory(Path.GetDirectoryName(profile)!);File.WriteAllText(profile,saved);
        // 2592000 seconds is 30 days. A start 29.5 days ago leaves 0.5 day, which rounds up to 1,
        // and the clamp bounds the result to 0..30.
        return Math.Clamp((int)Math.Ceiling((first+2592000-now)/86400.0),0,30);
    }catch{return 0;}}
    static bool Licensed()=>File.Exists(License)&&Verify(File.ReadAllText(License));
    /// <summary>
    /// Days runs only when no license verifies, so this call also refreshes the trial copies. Any
    /// error counts as not valid.
    /// </summary>
    public static bool Valid(){try{return Licensed()||Days()>0;}catch{return false;}}
    /// <summary>
    /// The dialog appears only when unlicensed. An OK result means the user either activated a
    /// license or chose to continue the trial.
    /// </summary>
    public static bool Allow(){try{return Licensed()||Dialog();}catch(Exception e){MessageBox.Show(e.Message);return false;}}
    public static void ShowStatus(){try{Dialog();}catch(Exception e){MessageBox.Show(e.Message);}}
    static void OpenSite(bool purchase=false){try{Process.Start(new ProcessStartInfo(purchase?"https://www.vendor-site.example/dalnomex/loja/":"https://www.vendor-site.example/"){UseShellExecute=true});}catch(Exception e){MessageBox.Show(e.Message);}}
    static bool Dialog()
    {
        // A verified license skips Days, so trial records are not touched while licensed.
        var current=File.Exists(License)?Validate(File.ReadAllText(License),out var _):null;var licensed=current!=null;var days=licensed?0:Days();
        var form=new Form{Text="DALNOMEX Quick Access Pro — Minha licença",ClientSize=new Size(720,550),StartPosition=FormStartPosition.CenterScreen,Font=new Font("Segoe UI",10),BackColor=Color.White,MinimumSize=new Size(650,500)};
        try{form.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(24)};form.Controls.Add(panel);
        void line(string text,bool heading=false){panel.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new Size(580,0),Margin=new Padding(0,5,0,5),Tag=heading?"theme-accent":null,ForeColor=heading?Accent:Color.FromArgb(45,55,65),Font=new Font("Segoe UI",heading?18:10,heading?FontStyle.Bold:FontStyle.Regular)});}
        FlowLayoutPanel row(){var r=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Width=630,Margin=new Padding(0,4,0,4)};panel.Controls.Add(r);return r;}
        Button button(string text,Action action,bool primary=false,Control? parent=null){var b=new Button{Text=text,AutoSize=true,MinimumSize=new Size(150,34),FlatStyle=FlatStyle.Flat,BackColor=primary?Accent:Color.White,ForeColor=primary?Color.White:Accent,Margin=new Padding(4,4,8,4)};b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(form,ex.Message,"DALNOMEX",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};(parent??panel).Controls.Add(b);return b;}
        line("",true);line(licensed?"Licença permanente ativa":days>0?$"Período experimental: {days} dias restantes":"Período experimental encerrado",true);
        // Days never leaves 0..30, which matches the bar's range, so setting Value cannot throw.
        if(!licensed)panel.Controls.Add(new ProgressBar{Minimum=0,Maximum=30,Value=days,Width=570,Height=12});
        if(licensed){line("Titular: "+current!.Customer);line("");var activation=Path.Combine(Dir,"activation-date.txt");line(File.Exists(activation)?"Ativação registrada: "+File.ReadAllText(activation):"Data original de ativação não registrada.");}
        line(licensed?"Computador vinculado":"1. Copie o código para comprar sua licença");
        var deviceRow=row();var device=new TextBox{Text=Device(),Width=440,ReadOnly=true,Font=new Font("Consolas",8),Margin=new Padding(0,8,4,0)};deviceRow.Controls.Add(device);
        button("Copiar código",()=>Clipboard.SetText(device.Text),false,deviceRow);
        if(!licensed)button("Comprar licença",()=>OpenSite(true),true);
        // r exists here only when licensed. The else branch creates its own row before using r.
        FlowLayoutPanel r=licensed?row():null!;
        if(licensed){button("Salvar backup da licença",()=>{using var save=new SaveFileDialog{Filter="Licença DALNOMEX (*.txt)|*.txt",FileName="DALNOMEX-QuickAccess-Pro-licenca.txt"};if(save.ShowDialog(form)==DialogResult.OK){File.Copy(License,save.FileName,true);MessageBox.Show(form,"Backup salvo com sucesso.");}},false,r);}
        else
        {
            line("");line("2. Cole a licença recebida por e-mail:");var token=new TextBox{Multiline=true,Width=570,Height=80,ScrollBars=ScrollBars.Vertical};panel.Controls.Add(token);
            r=row();button("Colar licença",()=>{if(Clipboard.ContainsText())token.Text=Clipboard.GetText();},false,r);
            button("Ativar licença",()=>{
                var grant=Validate(token.Text,out var error);if(grant==null){MessageBox.Show(form,error,"Licença não ativada",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                // The trimmed token is saved, consistent with Validate trimming it on load. The
                // local activation time is stored as text and shown later by the licensed view.
                Directory.CreateDirectory(Dir);File.WriteAllText(License,token.Text.Trim());File.WriteAllText(Path.Combine(Dir,"activation-date.txt"),DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                // Setting DialogResult closes the modal form with OK, so Allow returns true.
                MessageBox.Show(form,$"Licença ativada com sucesso!\n\nTitular: {grant.Customer}\nEdição: Pro\nValidade: permanente\n\nObrigado por adquirir o DALNOMEX Quick Access Pro.","DALNOMEX — Ativação concluída",MessageBoxButtons.OK,MessageBoxIcon.Information);form.DialogResult=DialogResult.OK;},
                true,r);
        }
        // This button returns OK while licensed or while trial days remain, and Cancel otherwise.
        // Closing the window any other way gives Cancel.
        r=row();button("Suporte",()=>OpenSite(),false,r);button(licensed?"Fechar":days>0?"Continuar avaliação":"Fechar",()=>form.DialogResult=licensed||days>0?DialogResult.OK:DialogResult.Cancel,true,r);
        Theme.Mode=CommandLibrary.SavedTheme;Theme.Apply(form);
        // After the theme is applied, buttons are recolored by matching their caption text. Any
        // change to a caption above must also change the literal it is compared with here.
        foreach(Control child in panel.Controls)
        {
            if(child is Button b&&b.Text=="Comprar licença")b.ForeColor=Theme.Accent;
            if(child is FlowLayoutPanel flow)
                foreach(Control item in flow.Controls)if(item is Button primary&&(primary.Text=="Ativar licença"||primary.Text=="Continuar avaliação"||primary.Text=="Fechar"))
                    {primary.BackColor=Accent;primary.ForeColor=Color.White;}
        }
        // The finally block disposes the form both after ShowDialog returns and when any earlier
        // step throws.
        return form.ShowDialog()==DialogResult.OK;
        }
        finally{form.Dispose();}
    }
}
/// <summary>
/// One launcher entry. Optional members default to not favorite, no confirmation preference (null),
/// automatic icon mode and no custom icon.
/// </summary>
internal record Shortcut(string Name,string Target,string Category,bool Favorite=false,bool? ConfirmBeforeOpen=null,string IconMode="auto",string? CustomIcon=null);
