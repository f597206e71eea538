/* Stand-in for the two functions of User32.dll that UpdateClient.HandleRunningInstance calls: there is
   no window system here to show or bring a window to the front. user32.targets builds it into
   libUser32.so beside the assemblies, where mono looks for User32.dll. */

int ShowWindowAsync(void *hWnd, int nCmdShow)
{
	return hWnd != 0;
}

int SetForegroundWindow(void *hWnd)
{
	return hWnd != 0;
}
