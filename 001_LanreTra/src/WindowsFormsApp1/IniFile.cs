/*
 * Wraps the Windows private-profile API to read and write keys in one INI file whose path is set
 * at construction.
 */
using System.Runtime.InteropServices;

namespace WindowsFormsApp1 {
public class IniFile
{
    public string Path;

    [DllImport("kernel32")]
    private static extern long WritePrivateProfileString(string Section, string Key,
        string Value, string FilePath);

    [DllImport("kernel32")]
    private static extern int GetPrivateProfileString(string Section, string Key, string Definition,
        System.Text.StringBuilder ReturnValue, int Size, string FilePath);

    // Constructor for IniFile class
    public IniFile(string INIPath)
    {
        Path = INIPath;
    }

    public void IniWriteValue(string Section, string Key, string Value)
    {
        WritePrivateProfileString(Section, Key, Value, Path);
    }

    public string IniReadValue(string Section, string Key)
    {
        // The buffer holds 1024 characters including the terminator, so longer values come back
        // cut to 1023.
        var temp = new System.Text.StringBuilder(1024);
        GetPrivateProfileString(Section, Key, "", temp, 1024, Path);
        return temp.ToString();
    }

  /// <summary>
  /// A missing key and an empty stored value both read back as "", so both return DefaultValue.
  /// </summary>
  public string IniReadValue(string Section, string Key, string DefaultValue)
{
    string value = "";
    var returnValue = new System.Text.StringBuilder(1024);
    GetPrivateProfileString(Section, Key, "", returnValue, 1024, Path);
    value = returnValue.ToString();

    if (value == "")
    {
        value = DefaultValue;
    }

    return value;
}

}

}
