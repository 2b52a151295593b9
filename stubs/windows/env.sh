# Stand-in for what Windows supplies to a DraviVex run: the registry values (HKLM\SOFTWARE\DraviVex
# and HKLM\SOFTWARE\Microsoft\.NETFramework InstallRoot), the event log and the Windows tools.
# Source it from the checkout: ". stubs/windows/env.sh [run folder]" (default: run/ in the checkout).
# It writes the settings anew with this checkout's paths and sets MONO_REGISTRY_PATH, MONO_IOMAP,
# MONO_EVENTLOG_TYPE, PATH (the tool stand-ins in stubs/windows/tools first) and the ANSI code page.
DRAVIVEX_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
DRAVIVEX_RUN="$(mkdir -p "${1:-$DRAVIVEX_ROOT/run}" && cd "${1:-$DRAVIVEX_ROOT/run}" && pwd)"
DRAVIVEX_DATA_PORT="${DRAVIVEX_DATA_PORT:-8089}"
export DRAVIVEX_ROOT DRAVIVEX_RUN DRAVIVEX_DATA_PORT
mkdir -p "$DRAVIVEX_RUN/registry/LocalMachine/software/dravivex" \
         "$DRAVIVEX_RUN/registry/LocalMachine/software/microsoft/.netframework" \
         "$DRAVIVEX_RUN/install" "$DRAVIVEX_RUN/imagecache" "$DRAVIVEX_RUN/eventlog" "$DRAVIVEX_RUN/framework/v1.1.4322" \
         "$DRAVIVEX_RUN/locale"
# The .NET Framework tools that the code starts from InstallRoot\v1.1.4322\ and InstallRoot\.
for _t in regasm.exe gacutil.exe installutil.exe; do
  ln -sf "$DRAVIVEX_ROOT/stubs/windows/tools/windows-tool" "$DRAVIVEX_RUN/framework/v1.1.4322/$_t"
  ln -sf "$DRAVIVEX_ROOT/stubs/windows/tools/windows-tool" "$DRAVIVEX_RUN/framework/$_t"
done
unset _t

_dravivex_value() { printf '<value name="%s"\ntype="%s">%s</value>\n' "$1" "$2" "$3"; }
{
  echo "<values>"
  _dravivex_value Enabled string True
  _dravivex_value Company string Example
  _dravivex_value Password string secret
  _dravivex_value DataWS string "http://127.0.0.1:$DRAVIVEX_DATA_PORT/DataTransfer.asmx"
  _dravivex_value DataFilePath string "$DRAVIVEX_RUN/LocalData.dat"
  _dravivex_value DataTimer int 2
  _dravivex_value WSTimeout int 1
  _dravivex_value DebugLogPath string "$DRAVIVEX_RUN"
  _dravivex_value ImageCachePath string "$DRAVIVEX_RUN/imagecache"
  _dravivex_value InstallPath string "$DRAVIVEX_RUN/install"
  _dravivex_value ActiveDirectory string "LDAP://127.0.0.1:${DRAVIVEX_LDAP_PORT:-3890}/dc=example,dc=com"
  _dravivex_value ADEnabled string False
  _dravivex_value SensyAdminEmail string "sensycheck@example.com"
  _dravivex_value UpdateSetting int 0
  _dravivex_value UpdateHour int 24
  _dravivex_value Version string "3.0"
  echo "</values>"
} > "$DRAVIVEX_RUN/registry/LocalMachine/software/dravivex/values.xml"
{
  echo "<values>"
  _dravivex_value InstallRoot string "$DRAVIVEX_RUN/framework/"
  echo "</values>"
} > "$DRAVIVEX_RUN/registry/LocalMachine/software/microsoft/.netframework/values.xml"
unset -f _dravivex_value

# Windows' ANSI code page: Mono takes Encoding.Default from the locale, and an ISO-8859-1 locale
# (made once, from Debian's package locales) gives Windows-1252, one byte per character.
[ -d "$DRAVIVEX_RUN/locale/en_US.ISO-8859-1" ] || localedef -i en_US -f ISO-8859-1 "$DRAVIVEX_RUN/locale/en_US.ISO-8859-1"
export LOCPATH="$DRAVIVEX_RUN/locale"
export LC_ALL=en_US.ISO-8859-1 2>/dev/null   # for the programs started; bash itself keeps its locale

export MONO_REGISTRY_PATH="$DRAVIVEX_RUN/registry"
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:$DRAVIVEX_RUN/eventlog"
case ":$PATH:" in *":$DRAVIVEX_ROOT/stubs/windows/tools:"*) ;; *) export PATH="$DRAVIVEX_ROOT/stubs/windows/tools:$PATH";; esac
