# Sourced by the other scripts: installs with apt-get what this machine lacks, and sets up Mono.
need=()
command -v mono >/dev/null 2>&1 || need+=(mono-devel)
[ -x /usr/sbin/lighttpd ] || need+=(lighttpd)
[ -e /usr/lib/lighttpd/mod_webdav.so ] || need+=(lighttpd-mod-webdav)
[ -n "${need[*]:-}" ] && { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null; }
export MONO_IOMAP=all
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
