#!/bin/sh
# Stand-in for the engine's worker at "Design Automation\Bin\Das.Local.exe": runs das.local, built beside it,
# so that the launcher finds the process by that name; "$0" keeps this path in its command line.
exec "$(dirname "$0")/das.local" "$0" "$@"
