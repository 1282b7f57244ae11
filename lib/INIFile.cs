/// <summary>
/// The INI reader/writer that RBExch2010, GarleVik, CalreNor and VelreVel build with a file path:
/// FenneFen's IniFile (kernel32 private-profile calls) under the name those parts use.
/// </summary>
public class INIFile : FenneFen.IniFile
{
    public INIFile(string INIPath) : base(INIPath) { }
}
