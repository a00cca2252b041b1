#!/bin/bash
# Starts the launcher against the update server stand-in, which publishes the game stand-in and a few MB of data.
set -e;cd "$(dirname "$0")/..";port=${PORT:-8765}
for p in src stubs/UpdateServer stubs/Game;do dotnet build -v q --nologo $p;done
r=$(mktemp -d);w=$r/DarkAgeOfAvalon/Binaries/Win64;mkdir -p $w $r/DarkAgeOfAvalon/Content
cp stubs/Game/bin/Debug/net48/DarkAgeOfAvalon.exe $w/;seq 1000000|head -c 5000000 >$r/DarkAgeOfAvalon/Content/data.pak
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe $r 1.0.0 $port & trap "kill $!;rm -rf $r" EXIT
AVALON_UPDATES=http://127.0.0.1:$port/ mono src/bin/Debug/net48/AvalonLauncher.exe
