#!/bin/sh
# Stand-in for the previous WheelchairBuilder, another program, which the Test tab's validation run
# (and its "start builder" button) starts with a definition file's path; Files/Settings.xml names it
# (PreviousWheelchairBuilderExe). It programs nothing: it ends with 0 when the definition file
# exists, and with 4, as WheelchairBuilder does, when it is missing.
[ -f "$1" ] || exit 4
exit 0
