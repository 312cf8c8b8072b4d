#!/bin/sh
# Stand-in for the measuring device: a pseudo-terminal at $1 that echoes back every byte written to it.
exec socat "pty,rawer,link=$1" exec:cat
