#!/usr/bin/env bash
# Builds PC_Scope with its stubs and starts it under Mono, on $DISPLAY or, without one, on Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q src/PC_Scope.csproj
# Mono keeps its own registry: stand-in for the Windows .NET 4.8 install that Form1_Load checks.
csharp -e 'using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) k.SetValue("Release", 528040);'
cd src/bin/Debug/net48
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono PC_Scope.exe; else exec xvfb-run -a -s "-screen 0 1280x1024x24" mono PC_Scope.exe; fi
