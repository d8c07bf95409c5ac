# Stand-in install script, served by the stand-in download server in stubs/; signed with a throwaway key, so the setup refuses it.
param([switch]$Install)
if ($Install) { Write-Output "Stand-in install: nothing is installed." }
exit 0
