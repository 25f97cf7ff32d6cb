#!/bin/bash
# Usage: bash run.sh tests|example
# Builds the library, the SQL Server stand-in (stubs/SqlServer) and tests/ or example/, starts the
# stand-in on 127.0.0.1:1433 on a fresh database with db/esquema.sql and the folder's datos.sql,
# then runs the tests or the example under Mono in a virtual display, since a failure shows a
# message box.
set -e
cd "$(dirname "$0")"
dotnet build "$1" -v q -nologo
dotnet build stubs/SqlServer -v q -nologo
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 db/esquema.sql "$1/datos.sql" &
trap "kill $!" EXIT
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do kill -0 $!; sleep 0.2; done
if [ "$1" = tests ]; then
	xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
		tests/bin/Debug/net48/ZalroRex.Cobranzas.Tests.dll
else
	xvfb-run -a mono example/bin/Debug/net48/Ejemplo.exe
fi
