#!/usr/bin/env bash
# Runs the example end to end: starts the SQL Server stand-in and an SMTP server on this machine,
# runs the example, shows the mail that the SMTP server received, then stops both servers.
set -eu
cd "$(dirname "$0")/.."
dotnet build -v q stubs/SqlServer && dotnet build -v q example
mail=$(mktemp -d)
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 db/Schema.sql & sql=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$mail/box" & smtp=$!
trap 'kill $sql $smtp' EXIT
until (: </dev/tcp/127.0.0.1/14330 && : </dev/tcp/127.0.0.1/2525) 2>/dev/null; do sleep 0.2; done
MONO_IOMAP=all xvfb-run -a mono example/bin/Debug/net48/Example.exe
echo "--- mail received:"
cat "$mail"/box/new/*
