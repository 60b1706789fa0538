/* Stand-in for the Windows user32.dll call that the main window makes on each log line:
 * LockWindowUpdate does nothing here and reports success.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 */
int LockWindowUpdate(void *hwnd)
{
    (void)hwnd;
    return 1;
}
