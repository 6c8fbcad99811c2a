/* Stand-in for the two Windows calls window.cs makes: user32.dll SetProcessDPIAware and dwmapi.dll
   DwmSetWindowAttribute. The build compiles it into libuser32.so and libdwmapi.so beside
   Lornetro.exe, where Mono finds them. Under X11 there is no DPI awareness or caption colour to set. */

int SetProcessDPIAware(void)
{
    return 1;
}

int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{
    return 0;
}
