#!/bin/sh
# Stand-in for the AWG Manager install script: installs the awg-manager package (list entry,
# /opt/bin/awg-manager, init script, settings) from the stand-in's files and starts it.
S=/opt/share/standin/awg-manager V=1.0.0
echo "Installing awg-manager ($V) to root..."
cp $S/awg-manager /opt/bin/awg-manager && cp $S/S99awg-manager /opt/etc/init.d/S99awg-manager || exit 1
mkdir -p /opt/etc/awg-manager && { [ -f /opt/etc/awg-manager/settings.json ] || cp $S/settings.json /opt/etc/awg-manager/; }
sed -i '/^awg-manager /d' /opt/lib/opkg/installed && echo "awg-manager $V" >>/opt/lib/opkg/installed
echo "Configuring awg-manager."
/opt/etc/init.d/S99awg-manager restart && echo "AWG Manager started. Установлено: $V"
