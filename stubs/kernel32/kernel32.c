/* Stand-in for Windows' kernel32.dll, for the tests on Linux only: JavaArguments asks it for the
   ANSI code page. Linux paths are UTF-8, so it answers 65001. */
unsigned int GetACP(void) { return 65001; }
