@echo off
rem Prints whether the network filter driver nt_rtf64 is installed ("... is not installed." when it is not).
netcfg.exe -q nt_rtf64
