/// <summary>
/// Win32 message, key and shell-notification codes (standard Win32 values) used with WinAPI.
/// </summary>
public enum WM
{
    WM_KEYDOWN = 0x0100,
    WM_KEYUP = 0x0101,
    WM_SETTINGCHANGE = 0x001A
}

public enum KEYCODE
{
    VK_F5 = 0x74
}

public enum SHCNE : uint
{
    SHCNE_ASSOCCHANGED = 0x08000000
}

public enum SHCNF : uint
{
    SHCNF_IDLIST = 0x0000
}
