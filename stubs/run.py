# Stand-in for the Linesmith app, which the launcher starts once setup is done: prints the
# arguments it was given, one a line.
import sys

for argument in sys.argv[1:]:
    print(argument)
