#!/usr/bin/env bash
# Stand-in for what a Photoshop (or Photoshop Elements) install leaves behind: it writes
# HKLM\Software\Adobe\<hostName>\<version>\PluginPath, default value <pluginFolder>, into
# Mono's registry (as root, HKLM lives under /etc/mono/registry), where the plug-in models read it.
set -eu
if [ $# -ne 3 ]; then
    echo "Usage: $0 <hostName> <version> <pluginFolder>" >&2
    exit 1
fi
HOST_KEY="Software\\Adobe\\$1\\$2\\PluginPath" PLUGIN_FOLDER="$3" csharp -e '
    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Environment.GetEnvironmentVariable("HOST_KEY")))
    {
        key.SetValue("", Environment.GetEnvironmentVariable("PLUGIN_FOLDER"));
    }'
