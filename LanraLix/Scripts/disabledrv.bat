devcon.exe disable %1
