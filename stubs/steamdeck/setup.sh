#!/bin/sh
# Stand-in for a Steam Deck (a device): Debian's OpenSSH server on 127.0.0.1:2222, user deck
# (password steamdeck), with a small SteamOS-like layout in /home/deck and an "SD card" under
# /run/media. Idempotent; run as root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
id deck >/dev/null 2>&1 || useradd -m -s /bin/bash deck
echo deck:steamdeck | chpasswd
install -m 755 "$here/systemd-inhibit" /usr/local/bin/systemd-inhibit
ssh-keygen -A >/dev/null
mkdir -p /run/sshd

home=/home/deck
steam=$home/.local/share/Steam
card=/run/media/mmcblk0p1
user=$steam/userdata/12345678

game() { # library appid name installdir
    apps=$1/steamapps
    mkdir -p "$apps/common/$4" "$apps/compatdata/$2/pfx/drive_c/users/steamuser/Saved Games" "$apps/shadercache/$2" "$apps/workshop/content/$2/1001"
    printf '"AppState"\n{\n\t"appid"\t\t"%s"\n\t"name"\t\t"%s"\n\t"installdir"\t\t"%s"\n}\n' "$2" "$3" "$4" > "$apps/appmanifest_$2.acf"
    head -c 300000 /dev/urandom > "$apps/common/$4/game.bin"
    echo "save of $3" > "$apps/compatdata/$2/pfx/drive_c/users/steamuser/Saved Games/save.dat"
    head -c 40000 /dev/urandom > "$apps/shadercache/$2/cache.foz"
    echo "workshop item" > "$apps/workshop/content/$2/1001/item.txt"
    mkdir -p "$user/$2/remote" "$user/760/remote/$2/screenshots"
    echo "cloud save" > "$user/$2/remote/save.txt"
    head -c 2000 /dev/urandom > "$user/760/remote/$2/screenshots/20261201_1.jpg"
}

mkdir -p "$steam/steamapps" "$user/config" "$home/Downloads" "$home/Emulation/roms/snes" "$home/Emulation/saves/retroarch" \
    "$card/Emulation/roms/gba" "$card/Emulation/saves" "$card/SteamLibrary/steamapps"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t\t"label"\t\t""\n\t}\n\t"1"\n\t{\n\t\t"path"\t\t"%s"\n\t\t"label"\t\t""\n\t}\n}\n' \
    "$steam" "$card/SteamLibrary" > "$steam/steamapps/libraryfolders.vdf"
game "$steam" 620 "Portal 2" "Portal 2"
game "$steam" 1145360 "Hades" "Hades"
game "$card/SteamLibrary" 413150 "Stardew Valley" "Stardew Valley"
echo '"UserLocalConfigStore" { }' > "$user/config/localconfig.vdf"
echo "readme" > "$home/Downloads/readme.txt"
head -c 100000 /dev/urandom > "$home/Emulation/roms/snes/game.sfc"
head -c 50000 /dev/urandom > "$card/Emulation/roms/gba/game.gba"
chown -R deck:deck "$home" /run/media

pid=$(cat /run/copy2deck-steamdeck-sshd.pid 2>/dev/null || true)
if [ -z "$pid" ] || ! grep -q sshd "/proc/$pid/cmdline" 2>/dev/null; then
    /usr/sbin/sshd -f "$here/sshd_config"
fi
