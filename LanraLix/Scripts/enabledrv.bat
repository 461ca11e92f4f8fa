devcon.exe enable %1
