/* Stand-in for Windows' uxtheme.dll, for the one call the forms make: SetWindowTheme, which sets a
 * control's visual theme. Mono draws its own controls and has no Windows themes, so the call
 * changes nothing and answers S_OK, as Windows does. */
int SetWindowTheme(void *hwnd, const void *subAppName, const void *subIdList)
{
    (void)hwnd; (void)subAppName; (void)subIdList;
    return 0;
}
