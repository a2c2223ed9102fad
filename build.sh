#!/usr/bin/env bash
# Builds the program, the stand-ins in stubs/ and the tests.
set -e
cd "$(dirname "$0")"
dotnet build tests/RenlaRel.Tests/RenlaRel.Tests.csproj -nologo -v q -clp:NoSummary
gcc -shared -fPIC -O2 -Wall -o stubs/ole32/libole32.dll.so stubs/ole32/ole32.c
