@echo off
dotnet build "%~dp0src\MidnightCaseFiles.csproj" -c Release || exit /b 1
start "" "%~dp0src\bin\Release\net48\MidnightCaseFiles.exe"
