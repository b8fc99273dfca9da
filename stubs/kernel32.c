/*
 * Stand-in for Windows here: the two kernel32 console calls that the command-line mode makes.
 * A process on this machine already has its terminal, so both do nothing and report success.
 * stubs/diskforge builds this into libkernel32.dll.so, where .NET looks for "kernel32.dll".
 */
int AttachConsole(unsigned int process_id) { (void)process_id; return 1; }
int AllocConsole(void) { return 1; }
