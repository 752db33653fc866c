#!/bin/bash
# Builds the Windows stand-in, setup.exe, MelraVia.exe and the tests, then runs the tests under Mono.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/libwinapi.so stubs/winapi.c
dotnet build tests/Tests.csproj
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
MONO_IOMAP=all xvfb-run -a mono "${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/Tests.dll -noshadow "$@"
