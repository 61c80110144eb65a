/* Test capsule DLL: exports the five ASEX strings that getRomPEBiosInfo and getZipPEBiosInfo read. */
__declspec(dllexport) const char ASEX_major_version[] = "08";
__declspec(dllexport) const char ASEX_minor_version[] = "01";
__declspec(dllexport) const char ASEX_date[] = "2008/07/01";
__declspec(dllexport) const char ASEX_Model_String[] = "P5Q-PRO";
__declspec(dllexport) const char ASEX_systemflag[] = "1";
