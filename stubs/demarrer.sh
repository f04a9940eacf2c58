#!/bin/sh
# Commande de démarrage avec les remplaçants de stubs/ : Steam (SteamPath dans le registre de
# Mono), SteamCMD (dans le dossier de travail) et cmd.exe (en tête du PATH), puis le lanceur
# construit, sous Mono, avec les arguments donnés.
ici=$(cd "$(dirname "$0")" && pwd)
cle="$HOME/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$cle"
cat > "$cle/values.xml" <<FIN
<values>
<value name="SteamPath" type="string">$ici/steam</value>
</values>
FIN
travail="${XDG_DATA_HOME:-$HOME/.local/share}/RejoindreZomboid"
mkdir -p "$travail/steamcmd"
ln -sf "$ici/steamcmd.exe" "$travail/steamcmd/steamcmd.exe"
PATH="$ici:$PATH" MONO_IOMAP=all exec mono "$ici/../src/bin/Debug/net48/Rejoindre-Zomboid.exe" "$@"
