/// <summary>
/// Universal destinations: a target written dalnomex://name names a place that every user has,
/// at a different path on each machine, so a shortcut saved on one machine opens the same place on
/// another.
/// </summary>
internal static class UniversalPaths
{
    static string Folder(Environment.SpecialFolder f)=>Environment.GetFolderPath(f);
    static readonly Dictionary<string,Func<string>> Places=new(StringComparer.OrdinalIgnoreCase){
        ["desktop"]=()=>Folder(Environment.SpecialFolder.DesktopDirectory),["documents"]=()=>Folder(Environment.SpecialFolder.MyDocuments),
        ["downloads"]=()=>Path.Combine(Folder(Environment.SpecialFolder.UserProfile),"Downloads"),["pictures"]=()=>Folder(Environment.SpecialFolder.MyPictures),
        ["music"]=()=>Folder(Environment.SpecialFolder.MyMusic),["videos"]=()=>Folder(Environment.SpecialFolder.MyVideos),["home"]=()=>Folder(Environment.SpecialFolder.UserProfile)};
    /// <summary>A dalnomex://name target becomes that place's path for the current user; any other target comes back as it was.</summary>
    public static string Resolve(string target)=>target.StartsWith("dalnomex://",StringComparison.OrdinalIgnoreCase)&&Places.TryGetValue(target.Substring(11).TrimEnd('/'),out var place)?place():target;
    /// <summary>The built-in shortcuts: the universal destinations, then plain examples of the other kinds that Open handles.</summary>
    public static IEnumerable<Shortcut> Defaults()=>new Shortcut[]{new("Área de Trabalho","dalnomex://desktop","Pastas",true),new("Documentos","dalnomex://documents","Pastas",true),new("Downloads","dalnomex://downloads","Pastas",true),
        new("Imagens","dalnomex://pictures","Pastas"),new("Músicas","dalnomex://music","Pastas"),new("Vídeos","dalnomex://videos","Pastas"),new("Pasta pessoal","dalnomex://home","Pastas"),
        new("Este computador","shell:MyComputerFolder","Sistema"),new("Configurações de rede","ms-settings:network","Sistema / Configurações"),new("Pesquisa Google","https://www.google.com","Web")};
    public static bool Available(string target)=>Directory.Exists(Resolve(target));
    /// <summary>Both targets lead to the same place once resolved, case and a trailing separator aside.</summary>
    public static bool Equivalent(string a,string b)=>string.Equals(Resolve(a).TrimEnd('\\','/'),Resolve(b).TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase);
}
