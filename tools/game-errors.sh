#!/usr/bin/env bash
# Builds the game with every src file (the Remove list ignored) into a private output folder, and
# prints the distinct compile errors. Usage: tools/game-errors.sh [artifacts-folder] > errors.txt
# Several people may run it at once: each gives its own folder. EXCLUDE="a.cs;b/c.cs" (paths under src/)
# leaves those files out too.
cd "$(dirname "$0")/.."
out=${1:-/tmp/game-errors-$$}
dotnet build src/Sweet_Transit.csproj -p:CompileAll=true -p:OutputType=Library "-p:ExtraRemove=${EXCLUDE//;/%3B}" --artifacts-path "$out" -nologo -v:q -clp:NoSummary 2>&1 \
  | grep -E ': error ' | sed -E 's# \[/[^]]*\]$##; s#^[^(]*/(src|lib|stubs)/#\1/#' | sort -u
