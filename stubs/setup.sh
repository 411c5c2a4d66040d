#!/usr/bin/env bash
# Writes the settings that the backup client and Windows would hold, and the stand-ins' sample
# data, for tries by hand: stubs/setup.sh [2010|2007]
#   - the data folder $ZALTETRA_DATA (default /var/lib/zaltetra): sm.ini, sbc.ini, and the sample
#     SQL Server instance, directory and Exchange organisation (with this machine's name);
#   - Mono's registry (HKLM, or $MONO_REGISTRY_PATH): SM_INI under
#     Software\TELBEBEX Elektronik GmbH\sesam, and the Exchange 2010 (v14) or 2007 (v8) setup keys.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${ZALTETRA_DATA:-/var/lib/zaltetra}
version=${1:-2010}
mkdir -p "$data/work" "$data/assembly"

cat > "$data/sm.ini" <<INI
[PATHES]
gv_ro_assembly=$data/assembly
gv_rw_work=$data/work
INI
cat > "$data/sbc.ini" <<INI
[SBC]
DbPath=$data/restore/db
DbLogPath=$data/restore/log
Granularity=2
VerifyOption=0
INI
for sample in "$here"/*/sample-*.xml; do
    name=$(basename "$sample"); name=${name#sample-}
    sed "s/@MACHINE@/$(hostname)/g" "$sample" > "$data/$name"
done

case "$version" in
    2010) key=v14; other=v8; numbers="14 3 123 4" ;;
    2007) key=v8; other=v14; numbers="8 3 83 6" ;;
    *) echo "usage: $0 [2010|2007]" >&2; exit 2 ;;
esac
set -- $numbers
cd /tmp && csharp -e "
Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\Software\TELBEBEX Elektronik GmbH\sesam\", \"SM_INI\", @\"$data/sm.ini\");
var microsoft = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\ExchangeServer\");
microsoft.DeleteSubKeyTree(\"$other\", false);
var setup = microsoft.CreateSubKey(@\"$key\Setup\");
setup.SetValue(\"MsiProductMajor\", $1); setup.SetValue(\"MsiProductMinor\", $2);
setup.SetValue(\"MsiBuildMajor\", $3); setup.SetValue(\"MsiBuildMinor\", $4);
"
echo "Settings and sample data written to $data (Exchange $version)"
