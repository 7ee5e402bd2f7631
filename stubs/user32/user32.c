/* Stand-in for the two User32.dll functions that UpdateClient calls; Windows itself can't be had
   here. There is no window to show or to bring forward, so both only report success.
   Built into libUser32.so, which Mono loads for DllImport("User32.dll"). */
int ShowWindowAsync(void *hWnd, int nCmdShow)
{
    return 1;
}

int SetForegroundWindow(void *hWnd)
{
    return 1;
}
